/*
 * Searches an airline booking site for flights that match an AirplaneQuery and stores each priced
 * itinerary it finds in the shared search cache. GetItems loads the start page, takes the session
 * URL from it, and posts the search form built by CreatePostParameter. It converts the result page
 * to XHTML and passes it to ExtractItems. ExtractItems turns outward rows, or pairs of outward and
 * return rows, into cart post strings, up to maxItemsToCollect of them, and queues each one on a
 * thread pool that runs ParseFlightRouteRows. GetItems must run first, because it sets the query,
 * web helper and session key that every later step and LogError read.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Diagnostics.CodeAnalysis;

using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.DBConnection;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Pool;
using FenriTor.Indexus.Common.StaticData;
using FenriTor.Indexus.Common.Tags;
using FenriTor.Indexus.ObjectModel.Basic;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight {
	/// <summary>
	/// One instance holds the state of one search: GetItems fills the fields, and the detail
	/// workers that ExtractItems queues all read them afterwards.
	/// </summary>
	[Serializable]
	public class Condor : FenriTor.Indexus.ObjectModel.SearchBase.TemplateBase, FenriTor.Indexus.Common.IndexusInterface.ITemplateBase {
		#region Variables
		/// <summary>
		/// Session-specific result URL taken from the start page; every search post in GetItems
		/// goes to this URL.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		private string baseUrl = string.Empty;
		/// <summary>
		/// Start page fetched without post data; its markup must contain the session result URL or
		/// GetItems cannot go on.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		private string uri = "http://www12.condor.com/tcf-de/flugergebnis.jsp";
		/// <summary>
		/// Upper bound on the number of detail requests ExtractItems queues; GetItems replaces it
		/// only when a positive maxItems is passed, so 0 or a negative value keeps 30.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		private int maxItemsToCollect = 30;
		/// <summary>
		/// Session key set by GetItems and used for SaveData, for the cache key, and for
		/// UserSessionId on every itinerary.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		private string currenSessionKey;
		#endregion

		#region Properties
		private string locName = "Condor";
		public override string Name {
			get {
				return locName;
			}
		}

		private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Condor";
		public override string QulifiedName {
			get {
				return qulifiedName;
			}
		}

		private string presentationName = "http://www.condor.de/";
		public override string PresentationName {
			[System.Diagnostics.DebuggerStepThrough]
			get {
				return presentationName;
			}
		}

		/// <summary>
		/// Cast of the query passed to GetItems; the thread-pool workers, CreatePostParameter and
		/// FormSearchQueryDetails all read this shared field.
		/// </summary>
		private FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery query;
		/// <summary>
		/// One WebHelper is created per GetItems call and shared by every detail worker, which is
		/// one reason ParseFlightRouteRows locks on the instance.
		/// </summary>
		private FenriTor.Indexus.Common.WebHelper webHelper;
		#endregion

		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "baseURI")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempContent")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nStartIndex")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nEndIndex")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "locURI")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempcontent")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "scriptcontent")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "queryStringParameter")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "content")]
		public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID) {
			try {
				// The culture must be set before any parsing, because int.Parse and the
				// DateTime.Parse in ParseFlightRouteRows read the current thread culture.
				System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
				System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;
				if (maxItems > 0)
					this.maxItemsToCollect = maxItems;
				this.currenSessionKey = sessionID;
				this.query = (AirplaneQuery)query;
				webHelper = new WebHelper();

				string content = string.Empty;

				// The first request has empty post data and serves only to reveal the URL that
				// carries the session id.
				content = webHelper.GetPage(new Uri(uri), "");
				// LastIndexOf returns -1 when the session URL is absent, and Substring(-1) then
				// throws; the catch below logs that and nothing is searched.
				baseUrl = content.Substring(content.LastIndexOf("http://www12.condor.com/tcf-de/flugergebnis.jsp;jsessionid="));
				// Cuts the text at the first ">" and also drops the character right before it, so
				// for text ending in =abc"> only =abc remains.
				baseUrl = baseUrl.Substring(0, baseUrl.IndexOf(">") - 1);

				content = webHelper.GetPage(new Uri(baseUrl), CreatePostParameter(this.query));
				// The page is converted to XHTML so that XmlDocument.LoadXml in ExtractItems can
				// parse it.
				content = webHelper.ConvertToXHtml(content);
				this.ExtractItems(content, this.currenSessionKey);
			} catch (Exception ex) {
				LogError(ex);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		[SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
		public override void ExtractItems(string content, string currentSessionKey) {
			// A null argument is only logged, not thrown, so callers see no exception and no items
			// are queued.
			if (content == null) {
				LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
			} else if (currentSessionKey == null) {
				LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
			} else {
				// Maps each cart post string (key) to the form action URL (value); Hashtable.Add
				// throws on a key that is already present, and the catch below would then log it
				// and post nothing.
				Hashtable urls = new Hashtable();
				try {
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(content);
					base.SaveData(doc, currenSessionKey);
					XmlElement docRoot = doc.DocumentElement;
					string actionParam = string.Empty;
					// The action of the first form becomes the detail URL for every queued
					// request; when there is no form it stays empty.
					XmlNodeList nl1 = docRoot.SelectNodes("/html/body/div/div/div/form");
					if (nl1.Count > 0) {
						XmlElement nElement1 = (XmlElement)nl1.Item(0);
						actionParam = nElement1.Attributes["action"].Value;
					}

					// Outward tables sit under the div with class Hin and return tables under the
					// div with class Rueck; both are counted here and then revisited by 1-based
					// position.
					string xPathSearcher0 = "/html/body/div/div/div/form/div/div[@class='Hin']/table";
					XmlNodeList listChild0 = docRoot.SelectNodes(xPathSearcher0);
					string xPathSearcher1 = "/html/body/div/div/div/form/div/div[@class='Rueck']/table";
					XmlNodeList listChild1 = docRoot.SelectNodes(xPathSearcher1);

					#region reading
					// XPath positions start at 1, so i, j, m and k run from 1 up to each count.
					for (int i = 1; i <= listChild0.Count; i++) {
						XmlNodeList listChild0InRange = docRoot.SelectNodes(xPathSearcher0 + string.Format("[{0}]/tr[@class='evenRow' or @class='oddRow']", i));
						for (int j = 1; j <= listChild0InRange.Count; j++) {
							string headXPath1 = string.Format(
								"/html/body/div/div/div/form/div/div[@class='Hin']/table[{0}]",
								i
							);
							// Points at the input in the j-th even or odd row of outward table i;
							// its value attribute identifies the outward vacancy.
							headXPath1 = headXPath1 + string.Format("/tr[@class='evenRow' or @class='oddRow'][{0}]/td/input", j);
							// Round trips pair each outward row with every return row; one-way
							// trips post one request for each outward row.
							if (query.TripType == AirplaneTripType.RoundTrip) {
								for (int m = 1; m <= listChild1.Count; m++) {
									XmlNodeList listChild1InRange = docRoot.SelectNodes(xPathSearcher1 + string.Format("[{0}]/tr[@class='evenRow' or @class='oddRow']", m));
									for (int k = 1; k <= listChild1InRange.Count; k++) {
										string headXPath2 = string.Format(
											"/html/body/div/div/div/form/div/div[@class='Rueck']/table[{0}]",
											m
										);
										headXPath2 = headXPath2 + string.Format("/tr[@class='evenRow' or @class='oddRow'][{0}]/td/input", k);

										XPath pathRoot = new XPath();
										// The third td of a row holds a date split by dots; the
										// third part is a two-digit year to which 2000 is added,
										// the second is the month and the first is the day.
										string dateFrom1 = headXPath1.Replace("/input", "[3]/text()");
										dateFrom1 = pathRoot.RunXPathExpressionText(doc, dateFrom1, false);
										System.DateTime dtFrom1 = new System.DateTime(2000 + int.Parse(dateFrom1.Split('.')[2].Trim()), int.Parse(dateFrom1.Split('.')[1].Trim()), int.Parse(dateFrom1.Split('.')[0].Trim()));

										string dateFrom2 = headXPath2.Replace("/input", "[3]/text()");
										dateFrom2 = pathRoot.RunXPathExpressionText(doc, dateFrom2, false);
										System.DateTime dtFrom2 = new System.DateTime(2000 + int.Parse(dateFrom2.Split('.')[2].Trim()), int.Parse(dateFrom2.Split('.')[1].Trim()), int.Parse(dateFrom2.Split('.')[0].Trim()));

										// Skips any pair whose return date is the same day as the
										// outward date or earlier, so a return row dated the same
										// day is never combined with that outward row.
										if (dtFrom2 <= dtFrom1)
											continue;

										// Builds the cart request from both selected vacancies; it
										// ends in "&", which the redirect data later relies on
										// being joinable.
										StringBuilder parameters = new StringBuilder();
										XmlElement nElement1 = (XmlElement)docRoot.SelectNodes(headXPath1).Item(0);
										parameters.AppendFormat("outwardVacancies={0}", nElement1.Attributes["value"].Value);
										parameters.AppendFormat("&");
										XmlElement nElement2 = (XmlElement)docRoot.SelectNodes(headXPath2).Item(0);
										parameters.AppendFormat("returnVacancies={0}", nElement2.Attributes["value"].Value);
										parameters.AppendFormat("&");
										parameters.AppendFormat("operationType={0}", "cart");
										parameters.AppendFormat("&");

										// Once the cap is reached, break leaves only the k loop;
										// the outer loops still run, but every later check fails
										// too, so no more than maxItemsToCollect entries are
										// added.
										if (urls.Count < maxItemsToCollect) {
											urls.Add(parameters.ToString(), actionParam);
										} else {
											break;
										}
									}
								}
							} else {
								// One-way cart requests carry fixed paging fields alongside the
								// outward vacancy and no return vacancy.
								StringBuilder parameters = new StringBuilder();
								XmlElement nElement1 = (XmlElement)docRoot.SelectNodes(headXPath1).Item(0);
								parameters.AppendFormat("outwardVacancies={0}", nElement1.Attributes["value"].Value);
								parameters.AppendFormat("&");
								parameters.AppendFormat("outwardOffset={0}", "0");
								parameters.AppendFormat("&");
								parameters.AppendFormat("outwardSize={0}", "15");
								parameters.AppendFormat("&");
								parameters.AppendFormat("outwardLimit={0}", "15");
								parameters.AppendFormat("&");
								parameters.AppendFormat("outwardCount={0}", "20");
								parameters.AppendFormat("&");
								parameters.AppendFormat("outwardWindow={0}", "0");
								parameters.AppendFormat("&");
								parameters.AppendFormat("operationType={0}", "cart");
								parameters.AppendFormat("&");

								if (urls.Count < maxItemsToCollect) {
									urls.Add(parameters.ToString(), actionParam);
								} else {
									break;
								}
							}
						}
					}
					#endregion
					// Nothing is registered or queued when no row produced a request, so a result
					// page without rows leaves the cache untouched.
					if (urls.Count > 0) {
						// The request count is registered before any worker starts, so that count
						// is known before the first result comes in.
						base.RegisterForStartSearch(query, currenSessionKey, locName, urls.Count);
						DeletegateDetailDoc deleg = new DeletegateDetailDoc(ParseFlightRouteRows);
						ThreadPoolManagementRequestDetail.ThreadPoolInit();
						// Each args array holds the post string and then the URL, matching the
						// parameter order of ParseFlightRouteRows.
						foreach (DictionaryEntry de in urls) {
							object[] args = { de.Key.ToString(), de.Value.ToString() };
							ThreadPoolManagementRequestDetail.PostRequest(deleg, args);
						}
					}
				} catch (Exception ex) {
					LogError(ex);
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		private void ParseFlightRouteRows(string postParameterDetail, string detailUrl) {
			// Serializes the workers of one instance, because they share webHelper, query and the
			// cache entry they prune and save.
			lock (this) {
				string strXmlData = string.Empty;
				try {
					strXmlData = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(detailUrl), postParameterDetail));
					XmlDocument xdoc = new XmlDocument();
					xdoc.LoadXml(strXmlData);

					base.SaveData(xdoc, currenSessionKey);

					XmlElement docRoot = xdoc.DocumentElement;

					// The first evenRow of the detail table is read as the outward flight; the
					// loop below switches to the first oddRow for the return flight.
					string xPathSearcher0 = "/html/body/div/div/div/form/div/table/tr[@class='evenRow'][1]";
					XmlNodeList listChild0 = docRoot.SelectNodes(xPathSearcher0);
					XPath pathRoot = new XPath();
					if (listChild0 != null && listChild0.Count > 0) {
						// The key combines the session and the query id, so all workers of one
						// search read and write the same cache entry.
						string searchCache_ID = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
						SearchItemCache cacheItems = base.GetAvailableItemToMemCached(searchCache_ID);
						if (cacheItems != null && cacheItems.Result != null && cacheItems.Result.Count > 0) {
							// Walks backwards so that Remove does not shift the items still to be
							// visited.
							for (int i = cacheItems.Result.Count - 1; i >= 0; i--) {
								ItineraryResultBase resItem = cacheItems.Result[i];
								// Drops this merchant's entries that have no results before a real
								// result is added; entries of other merchants are kept.
								if (resItem.HasResults == false && resItem.MerchantID == this.MerchantId) {
									cacheItems.Result.Remove(resItem);
								}
							}
						}
						// Saves whatever the cache returned, pruned or not, including a null when
						// nothing was cached.
						base.SaveAvailableItemSharedCache(searchCache_ID, cacheItems);
						ItineraryResultBase itineraryResult = new ItineraryResultBase();
						itineraryResult.HasResults = true;

						itineraryResult.FareDestinationBack = new System.Collections.Generic.List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
						itineraryResult.FareDestinationTo = new System.Collections.Generic.List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
						itineraryResult.AffiliatePath = TemplateAffliliatePath;
						itineraryResult.RedirectData.Path = detailUrl;
						// The stored post data gets a leading "&" so it can be appended to other
						// query text.
						itineraryResult.RedirectData.DataToPost = "&" + postParameterDetail;
						itineraryResult.RedirectData.CookieCollection = null;
						itineraryResult.UserSessionId = currenSessionKey;
						itineraryResult.MerchantID = this.MerchantId;
						itineraryResult.TemplateID = this.TemplateId;

						// j = 0 fills the outward list and j = 1 the return list; a one-way query
						// skips the second pass.
						for (int j = 0; j < 2; j++) {
							if (j != 0) {
								xPathSearcher0 = "/html/body/div/div/div/form/div/table/tr[@class='oddRow'][1]";
							}
							string from = xPathSearcher0 + "/td[@class='col2']/text()";
							from = pathRoot.RunXPathExpressionText(xdoc, from, false);
							string from_StationCode = from.Split('-')[0].Trim();
							// Takes the text between the parentheses on each side of the dash, so
							// "Town (ABC) - Other (XYZ)" gives ABC and XYZ.
							from_StationCode = from_StationCode.Substring(from_StationCode.IndexOf("(") + 1, from_StationCode.IndexOf(")") - from_StationCode.IndexOf("(") - 1);
							string to_StationCode = from.Split('-')[1].Trim();
							to_StationCode = to_StationCode.Substring(to_StationCode.IndexOf("(") + 1, to_StationCode.IndexOf(")") - to_StationCode.IndexOf("(") - 1);

							string dateFrom = xPathSearcher0 + "/td[@class='col3']/text()";
							dateFrom = pathRoot.RunXPathExpressionText(xdoc, dateFrom, false);
							// Keeps the token after the first space in the col3 text as the
							// departure date.
							dateFrom = dateFrom.Split(' ')[1].Trim();

							string timeFromTo = xPathSearcher0 + "/td[@class='col4']/text()";
							timeFromTo = pathRoot.RunXPathExpressionText(xdoc, timeFromTo, false);
							string timeFrom = timeFromTo.Split('-')[0].Trim();
							// col4 holds departure and arrival times joined by a dash, each
							// written as hours:minutes.
							string timeTo = timeFromTo.Split('-')[1].Trim();

							FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime dtFrom = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
							dtFrom.Time = new Time(int.Parse(timeFrom.Split(':')[0].Trim()), int.Parse(timeFrom.Split(':')[1].Trim()));
							try {
								// Tries a culture-aware parse first; if that fails, reads the date
								// as day.month-name.two-digit-year through
								// HelperDateTime.MapGermanMonth, and if that fails too, only logs.
								dtFrom.Date = new Date(System.DateTime.Parse(dateFrom));
							} catch {
								try {
									dtFrom.Date = new Date(int.Parse(dateFrom.Split('.')[0].Trim()), HelperDateTime.MapGermanMonth(dateFrom.Split('.')[1].Trim()), 2000 + int.Parse(dateFrom.Split('.')[2].Trim()));
								} catch (Exception ex) {
									LogError(ex);
								}
							}

							string dateTo = xPathSearcher0 + "/td[@class='col5']/text()";
							dateTo = pathRoot.RunXPathExpressionText(xdoc, dateTo, false);

							FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime dtTo = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
							dtTo.Time = new Time(int.Parse(timeTo.Split(':')[0].Trim()), int.Parse(timeTo.Split(':')[1].Trim()));
							// A col5 value starting with "+" puts arrival on the next calendar
							// day, into the next month or year where the departure is the last
							// day; otherwise arrival keeps the departure date.
							if (dateTo.Trim().IndexOf("+") == 0) {
								dtTo.Date = new Date(new System.DateTime(dtFrom.Date.Year, dtFrom.Date.Month, dtFrom.Date.Day).AddDays(1));
							} else {
								dtTo.Date = dtFrom.Date;
							}

							string airRes = xPathSearcher0 + "/td[@class='col7']/text()";
							airRes = pathRoot.RunXPathExpressionText(xdoc, airRes, false);
							string flightNum = airRes.Split(';')[1].Trim();
							// The col7 cell holds airline;flightnumber. The airline part has
							// "&nbsp" stripped and is then mapped through StaticData.
							string airLine = airRes.Split(';')[0].Trim().Replace("&nbsp", "");
							airLine = StaticData.GetAirline(airLine);

							System.DateTime startTime = new System.DateTime(dtFrom.Date.Year, dtFrom.Date.Month, dtFrom.Date.Day, dtFrom.Time.Hour, dtFrom.Time.Minute, dtFrom.Time.Second);
							System.DateTime endTime = new System.DateTime(dtTo.Date.Year, dtTo.Date.Month, dtTo.Date.Day, dtTo.Time.Hour, dtTo.Time.Minute, dtTo.Time.Second);
							// Only Hours and Minutes of the difference are kept, so whole days are
							// dropped; 22:30 to 01:15 on the next day gives 2 h 45 min.
							TimeSpan flightTime = endTime.Subtract(startTime);
							FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime flightTimeNew = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
							flightTimeNew.Time = new Time(flightTime.Hours, flightTime.Minutes);

							string numOfStops = xPathSearcher0 + "/td[@class='col8']/text()";
							numOfStops = pathRoot.RunXPathExpressionText(xdoc, numOfStops, false);
							// Any col8 text that does not start with "nonstop" is counted as
							// exactly one stop.
							if (numOfStops.Trim().IndexOf("nonstop") == 0) {
								numOfStops = "0";
							} else {
								numOfStops = "1";
							}

							FenriTor.Indexus.ObjectModel.Basic.Flight.Flight flight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
							flight.FlightInformation = new FenriTor.Indexus.ObjectModel.Basic.Flight.FlightInformation();
							// NumberMerchant receives the site address from PresentationName, not
							// a flight number; the flight number goes into NumberNum.
							flight.NumberMerchant = PresentationName;
							flight.FlightInformation.DepartureFrom = from_StationCode;
							flight.FlightInformation.ArrivalAt = to_StationCode;
							flight.FlightInformation.DepartureDateTime = dtFrom;
							flight.FlightInformation.ArrivalDateTime = dtTo;
							flight.FlightInformation.AddFlyTime = flightTimeNew.Time;
							flight.Airline = airLine;
							flight.NumberNum = flightNum;
							flight.FlightInformation.AddNoOfStops = int.Parse(numOfStops);
							if (j == 0) {
								itineraryResult.FareDestinationTo.Add(flight);
							} else {
								itineraryResult.FareDestinationBack.Add(flight);
							}

							//this will parse only outward journey if flight is one-way
							if (query.TripType == AirplaneTripType.OneWay) {
								// Together with the loop's own increment this moves j from 0 to 2,
								// so a one-way query ends after the outward pass.
								j++;
							}
						}
						#region pirice info
						itineraryResult.FareComponent = new FenriTor.Indexus.ObjectModel.Basic.Flight.FareComponent();
						string price = "/html/body/div/div/div/form/div/div/div[@class='amount insuranceIncludedDiv']/text()";
						price = pathRoot.RunXPathExpressionText(xdoc, price, false);
						// ParseCurrency must yield exactly two space-separated parts, amount and
						// then currency; any other shape leaves FareAmountTotal null, and the
						// result is then logged instead of cached.
						string[] priceinfo = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(price).Split(' ');
						if (priceinfo.Length == 2) {
							itineraryResult.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(priceinfo[0], priceinfo[1]);
						}

						#endregion
						// A round trip needs both an outward and a return flight, a one-way trip
						// only an outward flight, and both need a non-empty session id;
						// itineraries that fail this are dropped silently.
						if (((this.query.TripType == AirplaneTripType.RoundTrip &&
														itineraryResult != null &&
														itineraryResult.UserSessionId.Length > 0 &&
														itineraryResult.FareDestinationBack.Count > 0) &&
														itineraryResult.FareDestinationTo.Count > 0) ||
														(this.query.TripType == AirplaneTripType.OneWay &&
														itineraryResult != null &&
														itineraryResult.UserSessionId.Length > 0 &&
														itineraryResult.FareDestinationTo.Count > 0)) {
							if (itineraryResult.FareComponent.FareAmountTotal != null) {
								base.SaveIternaryItemsToCache(itineraryResult, query, this.currenSessionKey);
							} else {
								LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + itineraryResult.ToString()));
							}
						}
					}
				} catch (Exception ex) {
					LogError(ex);
				}
			}
		}

		#region Inner workers
		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		private string CreatePostParameter(AirplaneQuery query) {
			if (this.query == null) {
				throw new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).");
			}

			StringBuilder s = new StringBuilder();
			// Round trips send type 2 and state 1, anything else sends type 1 and state 0.
			s.AppendFormat("flightVacancyType={0}", (query.TripType == AirplaneTripType.RoundTrip ? "2" : "1"));
			s.Append("&");
			s.AppendFormat("origin={0}", query.From);
			s.Append("&");

			s.AppendFormat("outwardDay={0}", query.Departure.Date.Day);
			s.Append("&");

			// The month/year codes are counted from this fixed reference month. The absolute
			// difference is added to 1279, so months before or after it give the same code.
			// Example: a departure in October 2006 gives c = 12*0 + 10 - 8 = 2, so outwardCode = 1281.
			System.DateTime staticDate = new System.DateTime(2006, 8, 10);
			System.DateTime from = new System.DateTime(query.Departure.Date.Year, query.Departure.Date.Month, query.Departure.Date.Day);
			// The return date is read even for one-way queries, so query.Return must always hold a
			// valid date.
			System.DateTime to = new System.DateTime(query.Return.Date.Year, query.Return.Date.Month, query.Return.Date.Day);

			int c = 0;
			c = 12 * (from.Year - staticDate.Year) + from.Month - staticDate.Month;
			c = Math.Abs(c);
			int outwardCode = 1279;
			outwardCode = c + outwardCode;

			int returnCode = 1279;
			// Coded the same way as the outward month; 14 months after the reference month gives
			// 1279 + 14 = 1293.
			c = 12 * (to.Year - staticDate.Year) + to.Month - staticDate.Month;
			c = Math.Abs(c);
			returnCode = c + returnCode;

			s.AppendFormat("outwardMonthYear={0}", outwardCode);
			s.Append("&");
			// Economy maps to template 2; every other cabin class maps to 3.
			s.AppendFormat("tariffTemplate={0}", (query.CabinClass == FlightAirplaneCabinClass.Economy ? "2" : "3"));
			s.Append("&");
			s.AppendFormat("flightClass={0}", "1");
			s.Append("&");
			s.AppendFormat("partyAdults={0}", query.PassengerAmountAdults);
			s.Append("&");
			s.AppendFormat("partyChildren={0}", query.PassengerAmountChildern);
			s.Append("&");
			s.AppendFormat("partyInfants={0}", query.PassengerAmountInfants);
			s.Append("&");
			s.AppendFormat("destination={0}", query.To);
			s.Append("&");
			s.AppendFormat("returnDay={0}", query.Return.Date.Day);
			s.Append("&");
			s.AppendFormat("returnMonthYear={0}", returnCode);
			s.Append("&");
			s.AppendFormat("priceClasses={0}", "");
			s.Append("&");
			s.AppendFormat("origins={0}", "");
			s.Append("&");
			s.AppendFormat("destinations={0}", "");
			s.Append("&");
			s.AppendFormat("outwardDates={0}", "");
			s.Append("&");
			s.AppendFormat("durations={0}", "");
			s.Append("&");
			s.AppendFormat("flightClasses={0}", "");
			s.Append("&");
			s.AppendFormat("backURL={0}", "");
			s.Append("&");
			s.AppendFormat("state={0}", (query.TripType == AirplaneTripType.RoundTrip ? "1" : "0"));
			s.Append("&");
			s.AppendFormat("operationType={0}", "search");
			s.Append("&");

			return s.ToString();
		}

		/// <summary>
		/// Every error is saved with the qualified class name and a summary of the current query,
		/// so the query must already be stored when this is called.
		/// </summary>
		private void LogError(System.Exception ex) {
			base.SaveError(this.qulifiedName, ex, this.FormSearchQueryDetails());
		}

		/// <summary>
		/// Joins the main query fields as Name=value pairs separated by semicolons for the error
		/// log; it dereferences this.query and its Departure and Return without checks.
		/// </summary>
		public string FormSearchQueryDetails() {
			StringBuilder formtext = new StringBuilder();
			formtext.AppendFormat("CabinClass={0}", this.query.CabinClass);
			formtext.Append(";");
			formtext.AppendFormat("Departure={0}", this.query.Departure.Date);
			formtext.Append(";");
			formtext.AppendFormat("FelxibilityReturn={0}", this.query.FelxibilityReturn);
			formtext.Append(";");
			formtext.AppendFormat("From={0}", this.query.From);
			formtext.Append(";");
			formtext.AppendFormat("NonstopFlight={0}", this.query.NonstopFlight);
			formtext.Append(";");
			formtext.AppendFormat("PassengerAmountAdults={0}", this.query.PassengerAmountAdults);
			formtext.Append(";");
			formtext.AppendFormat("PassengerAmountChildern={0}", this.query.PassengerAmountChildern);
			formtext.Append(";");
			formtext.AppendFormat("PassengerAmountInfants={0}", this.query.PassengerAmountInfants);
			formtext.Append(";");
			formtext.AppendFormat("PassengerAmountYouth={0}", this.query.PassengerAmountYouth);
			formtext.Append(";");
			formtext.AppendFormat("Return={0}", this.query.Return.Date);
			formtext.Append(";");
			formtext.AppendFormat("To={0}", this.query.To);
			formtext.Append(";");
			formtext.AppendFormat("TripType={0}", this.query.TripType);
			return formtext.ToString();
		}
		#endregion
	}
}
