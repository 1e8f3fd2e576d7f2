/*
 * Queries a flight booking engine for one search and turns its result and detail pages into
 * itinerary results in the shared cache. GetItems opens a session to get a JSESSIONID cookie,
 * posts the form built by CreatePostParameters, follows the redirect script to the result list,
 * and hands the XHTML to ExtractItems. ExtractItems collects detail URLs, up to maxItemsToCollect
 * of them, and queues one ParseFlightRouteRows call per URL on a thread pool. Those queued calls
 * read the WebHelper, cookies, query and session key that GetItems stored in fields, so GetItems
 * must run first. Errors in the three main methods are caught and passed to LogError rather than
 * rethrown.
 */
#define CODE_ANALYSIS

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.Pool;

using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Flight;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
	using Flight = FenriTor.Indexus.ObjectModel.Basic.Flight.Flight;
	using DateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;

	/// <summary>
	/// One merchant loader whose fields carry the state of the current search from GetItems into
	/// the queued detail parses.
	/// </summary>
	[Serializable]
	public class Ferienknaller : TemplateBase, ITemplateBase
	{
		// ferienknaller
		private string searchUrl = "http://www.direct-res.de/engine/searchTrip.do;jsessionid=";
		/// <summary>
		/// Set twice in GetItems: first to searchUrl plus the session id, later to the result-list
		/// URL. That last value becomes RedirectData.Path of every itinerary.
		/// </summary>
		private string baseUrl = string.Empty;
		/// <summary>
		/// Page requested first, only to obtain the session cookies.
		/// </summary>
		private string uri = "http://www.direct-res.de/engine/initSearchTrip.do?xzu=188";
		private string currenSessionKey = null;
		/// <summary>
		/// Default cap on detail pages. It is replaced only by a positive maxItems passed to
		/// GetItems.
		/// </summary>
		private int maxItemsToCollect = 30;
		/// <summary>
		/// Session cookies from the first request, sent with every later request, including those
		/// made from pool threads.
		/// </summary>
		private CookieCollection cc = null;
		private WebHelper webHelper = null;
		private AirplaneQuery query;
		private string locName = "Ferienknaller";
		private string qulifiedName =  "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Ferienknaller";
		private string presentationName = "http://www.ferienknaller.de/";
		public override string Name { get { return locName; } }
		public override string QulifiedName { get { return qulifiedName; } }
		public override string PresentationName { [System.Diagnostics.DebuggerStepThrough] get { return presentationName; } }
		/// <summary>
		/// Runs one search. It sets the thread culture, fetches the session, posts the query,
		/// follows the redirect to the result list and passes the converted page to ExtractItems.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
		public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
		{
			try	
			{
				// int.Parse and AppendFormat on this thread use this culture, so the form values
				// follow cInfo.
				Thread.CurrentThread.CurrentCulture = cInfo;
				Thread.CurrentThread.CurrentUICulture = cInfo;
				// Zero or a negative maxItems keeps the current cap, which starts at 30.
				if(maxItems > 0)
					maxItemsToCollect = maxItems;
				currenSessionKey = sessionID;

				// A query that is not an AirplaneQuery throws InvalidCastException here, and the
				// outer catch logs it.
				this.query = (AirplaneQuery)query;

				#region block form initial information
				Uri url = new Uri(uri);
				webHelper = new WebHelper();
				cc = new CookieCollection();
				cc = webHelper.GetSession(url);
				// The session id is appended to the search URL. If the cookie is missing, the
				// indexer returns null, and the resulting NullReferenceException is logged by the
				// outer catch.
				baseUrl = searchUrl + cc["JSESSIONID"].Value;
				#endregion

				string postContent = CreatePostParameters(this.query);
				string datacoming = string.Empty;
				datacoming = webHelper.GetPage(new Uri(baseUrl), postContent);
				if(!string.IsNullOrEmpty(datacoming))
				{
					// IndexOf > 0 treats a match at position 0 as absent. Without both markers the
					// method returns without logging.
					if(datacoming.IndexOf("listFlights.do") > 0 && datacoming.IndexOf("self.location") > 0)
					{
						datacoming = datacoming.Substring((datacoming.IndexOf("listFlights.do")));
						datacoming = datacoming.Substring(0,(datacoming.IndexOf("self.location")));
						// Keeps the text from "listFlights.do" up to "self.location" and then
						// drops its last two characters. For example, "listFlights.do?a=1XY"
						// becomes "listFlights.do?a=1".
						datacoming = datacoming.Substring(0,datacoming.Length -2);
					}
					else
						return;
					baseUrl = "http://www.direct-res.de/engine/" + datacoming;
					// A GET with an empty body and the session cookies. The page is then turned
					// into XHTML so that XmlDocument can load it.
					datacoming = webHelper.GetPage(new Uri(baseUrl),"", cc);
					datacoming = webHelper.ConvertToXHtml(datacoming);

					ExtractItems(datacoming, cc["JSESSIONID"].Value);
				}
				else
				{
					LogError(new Exception("Info : content of base request is empty. Seems to some problem in framed uri"));
				}
			}
			catch(Exception ex)
			{
				LogError(ex);
			}
		}

		/// <summary>
		/// Reads the result list and collects detail URLs mapped to an airport text. Once at least
		/// one is found, it registers the expected count and queues a detail parse for each.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		public override void ExtractItems(string content, string currentSessionKey)
		{
			if(content == null)
			{
				LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without "
					+ "verifying whether that argument is null (Nothing in Visual Basic)." 
					+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
				return;
			}
			// Only this null check reads currentSessionKey. SaveData and the registration below
			// use the field set by GetItems.
			if(currentSessionKey == null)
			{
				LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without "
					+ "verifying whether that argument is null (Nothing in Visual Basic)." 
					+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
				return;
			}

			// Keys are detail URLs and values are the airport text. The Count of this table is
			// what RegisterForStartSearch receives.
			Hashtable detailUrlToAirportHash = new Hashtable();
			XmlDocument doc = null;
			XmlElement root = null;
			StringBuilder xpathNode = null;
			XmlNodeList htmlNodes = null;
			string detailUrl = string.Empty;
			XPath objXPath = null;
			XmlElement htmlNode = null;
			string airport = string.Empty;
			try
			{
				doc = new XmlDocument();
				doc.LoadXml(content);
				SaveData(doc, currenSessionKey);
				
				root = doc.DocumentElement;
				xpathNode = new StringBuilder();
				xpathNode.Append("/html/body/br");
				// Each result sits one nested br deeper than the one before. The first pass
				// queries /html/body/br/table/..., the second /html/body/br/br/table/..., and so
				// on.
				htmlNodes = 
					root.SelectNodes(xpathNode + "/table/tr/td/table/form/tr/" 
					+ "td[3]/input[1]");

				detailUrl = string.Empty;
				objXPath = new XPath();
				do
				{
					if(htmlNodes != null && htmlNodes.Count > 0)
					{
						// Only the first matching input at each depth is used. Its value attribute
						// becomes fpiIndex.
						htmlNode = (XmlElement) htmlNodes.Item(0);
						if(htmlNode != null)
						{
							detailUrl = "http://www.direct-res.de/engine/initTripDetail.do?" 
								+ "fpiIndex=" + htmlNode.Attributes["value"].Value + "&Submit=Ausw%C3%A4hlen";
							// The airport text is read at the same br depth as the current result.
							airport = xpathNode + "/table/tr[2]/td/table[2]/tr[1]/td[3]/text()";
							airport = objXPath.RunXPathExpressionText(doc, airport, false);
							// The check runs before the add, so up to maxItemsToCollect entries are kept.
							// Hashtable.Add throws on a repeated detail URL, and the catch below
							// then ends the whole extraction.
							if(detailUrlToAirportHash.Count < maxItemsToCollect)
								detailUrlToAirportHash.Add(detailUrl, airport);
							else
								break;
						}
						// One more br level moves to the next result. The loop ends when that
						// depth yields no nodes or when the cap is reached.
						xpathNode.Append("/br");
						htmlNodes = 
							root.SelectNodes(xpathNode + "/table/tr/td/table/form/tr/" 
							+ "td[3]/input[1]");
					}
				}while(htmlNodes != null && htmlNodes.Count > 0);
				// With no results nothing is registered or queued, and the method ends silently.
				if(detailUrlToAirportHash.Count > 0)
				{
					RegisterForStartSearch(query, currenSessionKey, locName, detailUrlToAirportHash.Count);
					DeletegateDetailDoc rowAssignerDelegate = 
						new DeletegateDetailDoc(ParseFlightRouteRows);
					// The pool is initialised before any request is posted. Hashtable enumeration
					// does not follow insertion order, so the jobs run in no set order.
					ThreadPoolManagementRequestDetail.ThreadPoolInit();
					foreach (DictionaryEntry deDetailUrl in detailUrlToAirportHash)
					{
						// Each job receives the URL and the airport text as strings, matching the
						// two parameters of ParseFlightRouteRows.
						object[] args = new object[] { deDetailUrl.Key.ToString(),  deDetailUrl.Value.ToString()};
						ThreadPoolManagementRequestDetail.PostRequest(rowAssignerDelegate, args);
					}
				}
			}
			catch(Exception ex)
			{
				LogError(ex);
			}
		}

		/// <summary>
		/// Fetches one detail page and builds an itinerary from its segment rows, split into
		/// outbound and return flights. It clears this merchant's empty cache entries, then adds a
		/// priced itinerary to the cache.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		private void ParseFlightRouteRows(string detailUrl, string returnAirport)
		{
			// The lock on the instance lets only one detail parse run at a time. Every parse
			// shares webHelper, cc and the query fields.
			lock(this)
			{
				// These flags, together with direction below, decide for each segment row whether
				// it goes to the outbound or the return list.
				bool isTo = true,
					isBack = true;
				string data = string.Empty;
				try
				{
					data = webHelper.GetPage(new Uri(detailUrl),"", cc);
					if(!string.IsNullOrEmpty(data))
					{
						// This is the same redirect-script extraction as on the result page. If no
						// redirect is found, the first response is the detail page itself.
						if(data.IndexOf("showTripDetail.do") > 0 && data.IndexOf("self.location") > 0 )
						{
							data = data.Substring((data.IndexOf("showTripDetail.do")));
							data = data.Substring(0,(data.IndexOf("self.location")));
							data = data.Substring(0,data.Length -2);

							detailUrl = "http://www.direct-res.de/engine/" + data;
							data = webHelper.GetPage(new Uri(detailUrl),"", cc);
						}
						data = webHelper.ConvertToXHtml(data);
					}
					// An empty response skips the XHTML conversion. LoadXml then throws on the
					// empty string, and the catch at the end logs it.
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(data);
					SaveData(doc, currenSessionKey);

					XmlElement root = doc.DocumentElement;
					XmlNodeList flightRows = 
						root.SelectNodes("/html/body/table/tr/td/table/form/"
						+ "tr/td/table[@class='ibeBoxSegmente']/tr");
					// flightRows counts the tr elements across all segment tables. Its Count sets
					// how many times the loop below runs.
					if(flightRows != null && flightRows.Count > 0)
					{
						// The key is built from the session and the query id, so all merchants of
						// one search share this cache entry.
						string cacheKey = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
						// getting from cache what we have in items
						SearchItemCache sItemCache = GetAvailableItemToMemCached(cacheKey);
						if(sItemCache != null && 
							sItemCache.Result != null && 
							sItemCache.Result.Count > 0)
						{
							// Removing an item shifts the later ones down, so i-- makes the same
							// index be checked again.
							for (int i = 0; i < sItemCache.Result.Count; i++)
							{
								ItineraryResultBase ir = sItemCache.Result[i];
								// Only placeholders of this merchant that have no results are
								// removed. Other merchants' entries are left as they are.
								if(!ir.HasResults && ir.MerchantID == MerchantId)
								{
									sItemCache.Result.Remove(ir);
									i--;
								}
							}
						}
						// saving back in cache the cleaned cache... for this merchant...
						SaveAvailableItemSharedCache(cacheKey, sItemCache);
						// now going and getting Itinerary result merged...
						ItineraryResultBase itineraryResult = new ItineraryResultBase();
						itineraryResult.HasResults = true;
						itineraryResult.FareDestinationBack = new List<Flight>();
						itineraryResult.FareDestinationTo = new List<Flight>();
						
						itineraryResult.AffiliatePath = TemplateAffliliatePath;
						itineraryResult.RedirectData.Path = baseUrl;
						itineraryResult.RedirectData.CookieCollection = cc;
						
						itineraryResult.UserSessionId = currenSessionKey;
						itineraryResult.MerchantID = MerchantId;
						itineraryResult.TemplateID = TemplateId;
		
						XPath objXPath = new XPath();
						// 1 - forward, 2 - back
						int direction = 0;
						// The index is 1-based because XPath positions start at 1. Pass i reads
						// the first row of the i-th segment table.
						for(int i = 1; i <= flightRows.Count; i++)
						{
							string xpathQuery = string.Format("/html/body/table/tr/td/table/"
								+ "form/tr/td/table[@class='ibeBoxSegmente'][{0}]/tr[1]", i);
							string departureLocation = xpathQuery + "/td[3]/text()";

							departureLocation = objXPath.RunXPathExpressionText(doc, departureLocation, false);
							// Keeps the text after the first comma. For example, "Berlin, TXL"
							// becomes "TXL". A comma at position 0 leaves the text as it is.
							if(departureLocation.IndexOf(',') > 0)
								departureLocation = departureLocation.Split(',')[1].Trim();

							string datetime1 = xpathQuery +  "/td[2]/text()";
							datetime1 = objXPath.RunXPathExpressionText(doc, datetime1, false);
							// Split() with no arguments splits on whitespace, and runs of spaces
							// produce empty tokens that count in the indexes. Tokens 2, 1 and 5
							// feed the Date, and token 3 is h:m:s.
							string[] arrDatetime1 = datetime1.Split();
							DateTime dateTime = new DateTime();
							try
							{
								// A bad date is logged and leaves the default Date, and the row
								// goes on. A bad time below has no inner catch, so it ends the
								// whole detail page.
								dateTime.Date = new Date(int.Parse(arrDatetime1[2].Trim()), 
									HelperDateTime.MapGermanMonth(arrDatetime1[1].Trim()), 
									int.Parse(arrDatetime1[5].Trim()));
							}catch(Exception ex)
							{ LogError(ex); }
							dateTime.Time = new Time(int.Parse(arrDatetime1[3].Split(":".ToCharArray())[0].Trim()), 
								int.Parse(arrDatetime1[3].Split(":".ToCharArray())[1].Trim()), 
								int.Parse(arrDatetime1[3].Split(":".ToCharArray())[2].Trim()));

							// The arrival date and time sit after the br in the same cell and are
							// parsed the same way as the departure.
							string datetimeArrival = xpathQuery +  "/td[2]/br/text()";
							datetimeArrival = objXPath.RunXPathExpressionText(doc, datetimeArrival, false);
							string[] arrDatetimeArrival = datetimeArrival.Split();
							DateTime dateTimeArrival = new DateTime();
							try
							{
								dateTimeArrival.Date = new Date(int.Parse(arrDatetimeArrival[2].Trim()), 
									HelperDateTime.MapGermanMonth(arrDatetimeArrival[1].Trim()), 
									int.Parse(arrDatetimeArrival[5].Trim()));
							}catch(Exception ex)
							{ LogError(ex); }
							dateTimeArrival.Time = new Time(int.Parse(arrDatetimeArrival[3].Split(":".ToCharArray())[0].Trim()), 
								int.Parse(arrDatetimeArrival[3].Split(":".ToCharArray())[1].Trim()), 
								int.Parse(arrDatetimeArrival[3].Split(":".ToCharArray())[2].Trim()));

							string arrivalLocation = xpathQuery +  "/td[3]/br/text()";
							arrivalLocation = objXPath.RunXPathExpressionText(doc, arrivalLocation, false);
							if(arrivalLocation.IndexOf(',') > 0)
								arrivalLocation = arrivalLocation.Split(',')[1].Trim();

							// flyTime is built from Hours, Minutes and Seconds only, so whole days
							// drop out. For example, 10:00 to 12:30 on the same day gives 2:30:00,
							// while 26 hours gives 2:00:00.
							TimeSpan span = new TimeSpan();
							System.DateTime  dateTimeFrom = new System.DateTime(
								dateTime.Date.Year,
								dateTime.Date.Month,
								dateTime.Date.Day,
								dateTime.Time.Hour,
								dateTime.Time.Minute,
								dateTime.Time.Second);
							System.DateTime  dateTimeTo = new System.DateTime(
								dateTimeArrival.Date.Year,
								dateTimeArrival.Date.Month,
								dateTimeArrival.Date.Day,
								dateTimeArrival.Time.Hour,
								dateTimeArrival.Time.Minute,
								dateTimeArrival.Time.Second);
							span = dateTimeTo.Subtract(dateTimeFrom);

							DateTime flyTime = new DateTime();
							flyTime.Time = new Time(
								span.Hours,
								span.Minutes,
								span.Seconds);

							string airline = xpathQuery +  "/td[3]/br/br/span/text()";
							airline = objXPath.RunXPathExpressionText(doc, airline, false);
							string flightNumber = xpathQuery +  "/td[3]/br/br/span/li/text()";
							flightNumber = objXPath.RunXPathExpressionText(doc, flightNumber, false);

							Flight flight = new Flight();
							flight.FlightInformation = new FlightInformation();
							flight.NumberMerchant = PresentationName;
							flight.FlightInformation.DepartureFrom = departureLocation;
							flight.FlightInformation.DepartureDateTime = dateTime;

							flight.FlightInformation.ArrivalAt = arrivalLocation;
							flight.FlightInformation.ArrivalDateTime = dateTimeArrival;

							flight.FlightInformation.AddFlyTime = flyTime.Time;
							// Each segment is stored as its own direct flight, with zero stops.
							flight.FlightInformation.AddNoOfStops = 0;

							flight.Airline = airline;
							flight.NumberNum = flightNumber;
		
							string value = xpathQuery + "/td[5]/text()";
							value = objXPath.RunXPathExpressionText(doc, value, false);
							// Every row up to and including the first one with text in the fifth
							// cell goes to FareDestinationTo, and every later row goes to
							// FareDestinationBack. With 4 rows and text in row 2, rows 1 and 2 are
							// outbound and rows 3 and 4 are return. With no such text, all rows
							// are outbound.
							if(isTo)
							{
								if(!string.IsNullOrEmpty(value))
								{
									direction = 1;
									isBack = false;
									isTo = false;
								}
							}

							if(isBack || direction < 2)
							{
								// Moving to 2 right after the marker row sends every following row
								// to the else branch.
								if(direction == 1) direction = 2;
								itineraryResult.FareDestinationTo.Add(flight);
							}
							else
							{
								itineraryResult.FareDestinationBack.Add(flight);
							}
						}
						#region price calculator
						// A round trip needs both lists filled, and a one-way trip needs outbound
						// flights. Any other trip type is never priced or cached. A null session
						// key throws on Length, and the catch logs it.
						if((query.TripType == AirplaneTripType.RoundTrip && itineraryResult != null && 
							itineraryResult.UserSessionId.Length > 0 && 
							itineraryResult.FareDestinationBack.Count > 0 && 
							itineraryResult.FareDestinationTo.Count > 0) 
							||
							(query.TripType == AirplaneTripType.OneWay && itineraryResult != null && 
							itineraryResult.UserSessionId.Length > 0 && 
							itineraryResult.FareDestinationTo.Count > 0))
						{
							itineraryResult.FareComponent = new FareComponent();
							string amount = "/html/body/table/tr/td/table/form/tr/td/hr/table/tr[1]/td[2]/text()";
							amount = objXPath.RunXPathExpressionText(doc, amount, false);

							amount = amount.Trim();
							// The last two whitespace tokens are taken as currency and amount. An
							// amount of one token (EUR299,00) is read whole; an empty one sets no
							// total, and the itinerary is logged below.
							string[] amountParts = amount.Split();
							if(amount.Length > 0)
							{
								string currency = amountParts.Length > 1 ? amountParts[amountParts.Length - 2].Trim() : string.Empty;
								string fare = amountParts[amountParts.Length - 1].Trim();

								// ParseCurrency is expected to return an amount and a currency
								// separated by a space. The two parts become the Currency
								// arguments in that order.
								string parsedFare = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(currency + fare);
								string[] fareParts = parsedFare.Split(' ');
								itineraryResult.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(fareParts[0], fareParts[1]);
							}
							// Only itineraries with a parsed total reach the cache. Otherwise the
							// result is logged as info.
							if(itineraryResult.FareComponent.FareAmountTotal != null)
							{
								SaveIternaryItemsToCache(itineraryResult, query, currenSessionKey);
							}
							else
							{
								LogError(new Exception("Info: data not added to cache because it's seems not be valid."
									+ Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString()
									+ "'." + Environment.NewLine + "Data:" + itineraryResult.ToString() ));
							}
						}
						#endregion
					}
				}
				catch(Exception ex)
				{ LogError(ex); }
			}
		}
		#region Private Method
		#region form post parameters and get Searched items
		/// <summary>
		/// Builds the URL-encoded form body for the search post from the query. The body includes
		/// every field the form expects, with fixed empty or "false" values for the unused ones.
		/// </summary>
		private string CreatePostParameters(AirplaneQuery query)
		{
			// This check reads the field this.query, not the parameter. GetItems sets the field to
			// the same object just before the call.
			if(this.query == null)
			{	
				LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without "
					+ "verifying whether that argument is null (Nothing in Visual Basic)." 
					+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
				new ArgumentNullException("An externally visible method dereferences one of its reference arguments without "
					+ "verifying whether that argument is null (Nothing in Visual Basic)." 
					+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			StringBuilder postcontent = new StringBuilder();
			string cabinClass = string.Empty;

			// DayOfWeek.ToString("d") gives the enum's number, with Sunday as 0. For example, a
			// Wednesday gives "3" and so "Mi".
			string [] arrDayOfWeek = new string[] {"So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"};
			postcontent.AppendFormat("tripType={0}", (query.TripType == AirplaneTripType.RoundTrip)? "RT" : "OW");
			postcontent.Append("&");
			postcontent.AppendFormat("origin={0}", query.From);
			postcontent.Append("&");
			postcontent.AppendFormat("destination={0}", query.To);
			postcontent.Append("&");
			System.DateTime dateTime = new System.DateTime(query.Departure.Date.Year, query.Departure.Date.Month, query.Departure.Date.Day);
			postcontent.AppendFormat("departureDayOfWeek={0}", arrDayOfWeek[int.Parse(dateTime.DayOfWeek.ToString("d"))]);
			postcontent.Append("&");
			postcontent.AppendFormat("departureDay={0}", query.Departure.Date.GetTwoLetterDay());
			postcontent.Append("&");
			postcontent.AppendFormat("departureMonthYear={0}", query.Departure.Date.GetTwoLetterMonth() + "-" + query.Departure.Date.Year);
			postcontent.Append("&");
			postcontent.AppendFormat("departureFlex={0}", (query.FlexibilityDeparture)? "1" : "0");
			postcontent.Append("&");
			// The return date is always sent, even for one-way trips, so Return must hold a valid
			// date or System.DateTime throws.
			dateTime = new System.DateTime(query.Return.Date.Year, query.Return.Date.Month, query.Return.Date.Day);
			postcontent.AppendFormat("returnDayOfWeek={0}", arrDayOfWeek[int.Parse(dateTime.DayOfWeek.ToString("d"))]);
			postcontent.Append("&");
			postcontent.AppendFormat("returnDay={0}", query.Return.Date.GetTwoLetterDay());
			postcontent.Append("&");
			postcontent.AppendFormat("returnMonthYear={0}", query.Return.Date.GetTwoLetterMonth() + "-" + query.Return.Date.Year);
			postcontent.Append("&");
			postcontent.AppendFormat("returnFlex={0}", (query.FelxibilityReturn)? "1" : "0");
			postcontent.Append("&");
			postcontent.AppendFormat("adultCount={0}", query.PassengerAmountAdults);
			postcontent.Append("&");
			postcontent.AppendFormat("childCount={0}", query.PassengerAmountChildern);
			postcontent.Append("&");
			postcontent.AppendFormat("infantCount={0}", query.PassengerAmountInfants);
			postcontent.Append("&");
			// The cabin class maps Business to C, Economy to Y and First to F. Any other class
			// sends an empty serviceClass.
			if(query.CabinClass == FlightAirplaneCabinClass.Business)
			{
				cabinClass = "C";
			}
			if(query.CabinClass == FlightAirplaneCabinClass.Economy)
			{
				cabinClass = "Y";
			}
			if(query.CabinClass == FlightAirplaneCabinClass.First)
			{
				cabinClass = "F";
			}
			postcontent.AppendFormat("serviceClass={0}", cabinClass);
			postcontent.Append("&");
			postcontent.AppendFormat("airline={0}", "");
			postcontent.Append("&");
			postcontent.AppendFormat("departureTime={0}", "");
			postcontent.Append("&");
			postcontent.AppendFormat("returnTime={0}", "");
			postcontent.Append("&");
			postcontent.AppendFormat("isStatesSearchOrigin={0}", "false");
			postcontent.Append("&");
			postcontent.AppendFormat("isStatesSearchDestination={0}", "false");
			postcontent.Append("&");
			postcontent.AppendFormat("statesSearchOrigin={0}", "");
			postcontent.Append("&");
			postcontent.AppendFormat("statesSearchDestination={0}", "");
			postcontent.Append("&");
			postcontent.AppendFormat("Submit3={0}", "Suchen");
			// The body ends with a trailing '&' after Submit3.
			postcontent.Append("&");
			return postcontent.ToString();
		}
		#endregion
		#region Helper Method
		/// <summary>
		/// Every error goes to SaveError under the qualified class name, together with a snapshot
		/// of the current query.
		/// </summary>
		public virtual void LogError(Exception ex)
		{
			SaveError(qulifiedName, ex, FormSearchQueryDetails());
        }
		/// <summary>
		/// Builds "Name=value;" pairs from the query field, so it needs a query to have been
		/// assigned first. TripType is last and has no trailing semicolon.
		/// </summary>
		public string FormSearchQueryDetails()
		{
			StringBuilder searchParameter = new StringBuilder();
			searchParameter.AppendFormat("CabinClass={0}", this.query.CabinClass); searchParameter.Append(";");
			searchParameter.AppendFormat("Departure={0}", this.query.Departure.Date); searchParameter.Append(";");
			searchParameter.AppendFormat("FelxibilityReturn={0}", this.query.FelxibilityReturn); searchParameter.Append(";");
			searchParameter.AppendFormat("From={0}", this.query.From); searchParameter.Append(";");
			searchParameter.AppendFormat("NonstopFlight={0}", this.query.NonstopFlight); searchParameter.Append(";");
			searchParameter.AppendFormat("PassengerAmountAdults={0}", this.query.PassengerAmountAdults); searchParameter.Append(";");
			searchParameter.AppendFormat("PassengerAmountChildern={0}", this.query.PassengerAmountChildern); searchParameter.Append(";");
			searchParameter.AppendFormat("PassengerAmountInfants={0}", this.query.PassengerAmountInfants); searchParameter.Append(";");
			searchParameter.AppendFormat("PassengerAmountYouth={0}", this.query.PassengerAmountYouth); searchParameter.Append(";");
			searchParameter.AppendFormat("Return={0}", this.query.Return.Date); searchParameter.Append(";");
			searchParameter.AppendFormat("To={0}", this.query.To); searchParameter.Append(";");
			searchParameter.AppendFormat("TripType={0}", this.query.TripType);
			return searchParameter.ToString();
		}
		#endregion
		#endregion
	}
}
