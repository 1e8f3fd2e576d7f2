/*
 * Runs a flight search against one merchant's web site and writes the results to a shared cache.
 * GetItems sets the thread culture, opens a cookie session, builds the search query string with
 * CreateQueryString and fetches the result page as XHTML. It then hands that page to ExtractItems,
 * which collects up to maxItemsToCollect detail-page links, registers how many there are, and
 * posts each link to a thread pool that runs ParseFlightRouteRows. ParseFlightRouteRows downloads
 * a detail page, strips its scripts, reads the flight legs and the price by XPath, and saves an
 * itinerary result to the cache. The fields query, cc, webHelper, baseUrl and currenSessionKey are
 * set by GetItems and read by the later steps, so GetItems must run first.
 */
using System;
using System.Collections;

using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Globalization;
using System.Threading;
using System.Reflection;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.StaticData;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Configuration;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Pool;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using System.Xml;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using FenriTor.Indexus.ObjectModel.Basic.Currency;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
	using Flight = FenriTor.Indexus.ObjectModel.Basic.Flight.Flight;
	using Currency = FenriTor.Indexus.ObjectModel.Basic.Currency.Currency;
	using DateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;

	/// <summary>
	/// Flight loader for the merchant Ltur
	/// </summary>
	[Serializable]
	public class Ltur : TemplateBase, ITemplateBase
	{
		/// <summary>
		/// Base URL or The beginning part of the URL
		/// </summary>
		private string baseUrl = @"http://www.ltur.com/de/search.ltml?";		

		/// <summary>
		/// URL
		/// </summary>
		private string uri = @"http://www.ltur.com/de/flug/index.htm";

		/// <summary>
		/// Upper bound on the detail links gathered per search. GetItems replaces it with maxItems
		/// when that is positive, and the new value stays on the instance for later calls.
		/// </summary>
		private int maxItemsToCollect = 30;

		/// <summary>
		/// Name
		/// </summary>
		private string locName = @"Ltur";

		/// <summary>
		/// The fully qualified path name for this template object
		/// </summary>
		private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Ltur";


		public override string Name
		{ get { return locName; } }

		public override string QulifiedName
		{ get { return qulifiedName; } }


		/// <summary>
		/// Prasentation Name 
		/// </summary>
		private string presentationName = @"http://www.ltur.de/";		

		/// <summary>
		/// Shown as the merchant on every parsed flight through NumberMerchant.
		/// </summary>
		public override string PresentationName
		{
			[DebuggerStepThrough]
			get { return presentationName; }
		}

		/// <summary>
		///
		/// 	Get Available Items from Merchant to Indexus
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"), SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
		public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
		{
			// Any failure, from session setup to extraction, is passed to LogError and not
			// rethrown, so the caller simply gets no items.
			try
			{
				// Set the current Culture to the applicabel Culture
				System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                // Both cultures are set on the calling thread, so parsing and formatting done
                // here, such as the values in the query string, follow cInfo.
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;

				// Set the maximum amount of items to collect
				if (maxItems > 0)
					maxItemsToCollect = maxItems;

				// Set the current session key
				currenSessionKey = sessionID;

				// Retrive Search Parameter
				this.query = (AirplaneQuery) query;				
				
				// The start page is opened first so that the cookie collection cc holds a session,
				// which the search request and every detail request then reuse.
				Uri baseUri = new Uri(uri);
				webHelper = new WebHelper();
				cc = webHelper.GetSession(baseUri);

				// Pauses four seconds between opening the session and sending the search.
				System.Threading.Thread.Sleep(4000);
				
                
				// Create Request to the Merchant
				string qs = CreateQueryString(this.query);
				// The field keeps the search URL, reused as the referrer and redirect path for the
				// detail pages; the query string replaces the one of an earlier call on this instance.
				baseUrl = baseUrl.Substring(0, baseUrl.IndexOf('?') + 1) + qs;
				
				// Get the result
				string result = String.Empty;
				// The search page is decoded with code page 1252 and converted to XHTML so that
				// ExtractItems can load it into an XmlDocument.
				Encoding enc = System.Text.Encoding.GetEncoding(1252);				
				result = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(baseUrl), String.Empty, cc, enc));	
                
                // A second four-second pause before the links are extracted and the detail
                // requests are posted.
                System.Threading.Thread.Sleep(4000);
				// ExtractItems itself reads the currenSessionKey field for tracing and
				// registration; the argument is only null-checked there.
				ExtractItems(result, currenSessionKey);
				System.Threading.Thread.Sleep(0);
			}
			catch (Exception ex) { LogError(ex); }			
		}
		
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity"), SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public override void ExtractItems(string content, string currentSessionKey)
		{
            // A null page or a null session key is logged, and the method returns without
            // registering or posting anything.
            if (content == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." +
                    System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod()));
                return;
            }

            if (currentSessionKey == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." +
                            System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod()));
                return;
            }
            
            // Keys are absolute detail URLs and values are empty strings. Each value reaches
            // ParseFlightRouteRows as returnAirport, which that method overwrites.
            System.Collections.Hashtable detailsEntries = new Hashtable();
			try
            {
				XmlDocument doc = new XmlDocument();
				// With a null resolver the loader does not fetch external DTDs or entities
				// referenced by the converted page.
				doc.XmlResolver = null;
				doc.LoadXml(content);

				// Save for tracing
				SaveData(doc, currenSessionKey);
				
				XmlElement ndRoot = doc.DocumentElement;

				string xPath = string.Empty;

                 // Prefix joined to every relative href to form the detail URL.
                 string detailBaseUrl = "http://www.ltur.com/de/";
                           
                // Round-trip results are read from the table with class 'laender'. The link is
                // looked for in the third column first, and in the fourth column when the third
                // holds no anchors.
                if (this.query.TripType == AirplaneTripType.RoundTrip)
                {

                    // Row template; {0} is replaced by a one-based row number on each pass of the
                    // loop below.
                    xPath = "/html/body/table/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table[@class='laender']/tbody/tr[{0}]/td[3]/a";                    
                    XmlNodeList ndsDetailUrl1 = ndRoot.SelectNodes("/html/body/table/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table[@class='laender']/tbody/tr/td[3]/a");
                    
                    if (ndsDetailUrl1.Count == 0)
                    {
                        xPath = "/html/body/table/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table[@class='laender']/tbody/tr[{0}]/td[4]/a";                        
                        ndsDetailUrl1 = ndRoot.SelectNodes("/html/body/table/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table[@class='laender']/tbody/tr/td[4]/a");
                    }

                    // The number of matched anchors sets how many rows are probed, one by one.
                    // With 5 anchors, rows 1 to 5 are queried, and a row with no anchor in that
                    // column is skipped.
                    for (int i = 0; i < ndsDetailUrl1.Count; i++)
                    {
                        string detailUrl = string.Empty;
                        XmlNodeList ndsChildren = ndRoot.SelectNodes(string.Format(xPath, i + 1));
                        if (ndsChildren != null && ndsChildren.Count > 0)
                        {
                            XmlElement ndChildChild = (XmlElement)ndsChildren.Item(0);
                            detailUrl = detailBaseUrl + ndChildChild.Attributes["href"].Value;
                            // With the default of 30, the loop breaks on the first new link found
                            // once 30 distinct URLs are held. Repeated links overwrite their key
                            // and do not raise the count.
                            if (detailsEntries.Count < maxItemsToCollect)
                            {
                                // Keyed by detail URL, so a link listed twice is kept once.
                                detailsEntries[detailUrl] = "";                          
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // One-way results take the link from the fifth column of a nested table that
                    // has no class filter.
                    XmlNodeList ndsDetailUrl1 = ndRoot.SelectNodes("/html/body/table/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td[5]/a");
                    for (int i = 0; i < ndsDetailUrl1.Count; i++)
                    {
                        string detailUrl = string.Empty;
                        XmlNodeList ndsChildren = ndRoot.SelectNodes(string.Format("/html/body/table/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr[{0}]/td[5]/a", i + 1));
                        // The first anchor of row i+1 supplies the href; the row is cast without a
                        // count check.
                        XmlElement ndChildChild = (XmlElement)ndsChildren.Item(0);
                        detailUrl = detailBaseUrl + ndChildChild.Attributes["href"].Value;
                        // Like the round-trip branch, the one-way branch stops at maxItemsToCollect.
                        if (detailsEntries.Count >= maxItemsToCollect)
                        {
                            break;
                        }
                        else
                        {
                            detailsEntries[detailUrl] = ""; 
                        }
                    }
                   
                }
                // Nothing is registered or posted when no link was found.
                if (detailsEntries.Count > 0)
                    {
                        // The number of detail requests is registered for this search before any
                        // of them is posted.
                        RegisterForStartSearch(query, currenSessionKey, locName, detailsEntries.Count);
                        
                     // Each posted object array supplies the delegate's two string arguments: the
                     // detail URL and the empty value.
                     DeletegateDetailDoc del = new DeletegateDetailDoc(ParseFlightRouteRows);

                        // The detail thread pool is initialised before the first request is posted
                        // to it.
                        ThreadPoolManagementRequestDetail.ThreadPoolInit();
                        foreach (DictionaryEntry de in detailsEntries)
                        {
                            object[] o = new object[2] { de.Key.ToString(), de.Value.ToString() };
                            ThreadPoolManagementRequestDetail.PostRequest(del, o);
							
                        }
                    }                
            }
			

			catch (Exception ex) { LogError(ex); }			
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity"), SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ParseFlightRouteRows(string detailUrl, string returnAirport)
		{
			// Locking on the instance serialises detail parsing. Workers of one search then never
			// read the shared fields or rewrite the cache entry at the same time.
			lock (this)
			{
				Boolean outgoing = true;
				string detailUrlResult = string.Empty;
				try
				{
					Encoding enc = System.Text.Encoding.GetEncoding(1252);
					// The detail page is fetched with the session cookies, and the search URL in
					// baseUrl is sent as the referrer.
					detailUrlResult = webHelper.GetPage(new Uri(detailUrl), "", cc, baseUrl, enc);
                    // The page is cut to the span from "<html" through "</html>", in any case. Seven
                    // is the length of the closing tag.
                    detailUrlResult = detailUrlResult.Substring(detailUrlResult.IndexOf("<html", StringComparison.OrdinalIgnoreCase));
                    detailUrlResult = detailUrlResult.Substring(0, detailUrlResult.IndexOf("</html>", StringComparison.OrdinalIgnoreCase) + 7);

                    // replace script
                    while (detailUrlResult.Contains(scriptOpenTag))
                    {
                        // Each pass removes the first script element, from "<script" through the
                        // first "</script>" (nine characters). For example, "a<script>x</script>b"
                        // becomes "ab". The loop ends when no "<script" remains.
                        StringBuilder sb = new StringBuilder();
     
                        sb.Append(detailUrlResult.Substring(0, detailUrlResult.IndexOf(scriptOpenTag)));
                        sb.Append(detailUrlResult.Substring(detailUrlResult.IndexOf("</script>") + 9));
                        detailUrlResult = sb.ToString();

                    }

                    
                    // Conversion to XHTML happens after the scripts are removed, so the remaining
                    // markup can be loaded as XML.
                    detailUrlResult = webHelper.ConvertToXHtml(detailUrlResult);   

					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
                    doc.LoadXml(detailUrlResult);

                    // Save for tracing
					SaveData(doc, currenSessionKey);

					XmlElement ndRoot = doc.DocumentElement;
                    
                    // Rows of the route table. The loop below starts at row 2, so row 1 is never
                    // read as a leg.
                    XmlNodeList ndsFlightRoutes = ndRoot.SelectNodes("/html/body/table/tr/td/form/input/input/input/input/input/input/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr[6]/td/table/tbody/tr");
                    XmlNodeList OutgoingDestination = ndRoot.SelectNodes("/html/body/table/tr/td/table/tr/td/form/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/select/option");
					
                    // Legs are read only when the route rows exist and the destination select list
                    // matches nothing.
                    if (ndsFlightRoutes != null && ndsFlightRoutes.Count > 0 && (OutgoingDestination == null || OutgoingDestination.Count == 0))
					{	

						// cache key
						string key = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
						
						// Check for Object validity version
						SearchItemCache sic = GetAvailableItemToMemCached(key);
						// Entries from this merchant that have no results are removed before the
						// updated cache entry is written back. The i-- keeps the index on the entry
						// that moved into the removed slot.
						if (sic != null)
							if (sic.Result != null && sic.Result.Count > 0)
							{
								for (int i = 0; i < sic.Result.Count; i++)
								{
									ItineraryResultBase ird1 = sic.Result[i];
									if (!ird1.HasResults && ird1.MerchantID == MerchantId)
									{
								         sic.Result.Remove(ird1);
								         i--;
									}

								}
							}
					
						// The cleaned entry is written back before the new result is built and
						// added by SaveIternaryItemsToCache.
						SaveAvailableItemSharedCache(key, sic);
						
						// Initialize a new object result
						ItineraryResultBase ird = new ItineraryResultBase();
						// Every result from this method starts as having results. It carries the
						// search URL and cookies as redirect data, plus the session, merchant and
						// template ids.
						ird.HasResults = true;
						ird.FareDestinationBack = new List<Flight>();
						ird.FareDestinationTo = new List<Flight>();
						ird.AffiliatePath = TemplateAffliliatePath;
						ird.RedirectData.Path = baseUrl;
						ird.RedirectData.CookieCollection = cc;
						ird.UserSessionId = currenSessionKey;
						ird.MerchantID = MerchantId;
						ird.TemplateID = TemplateId;

						XPath xPath = new XPath();
                        // The returnAirport argument is replaced by the text of this cell, which
                        // later marks where the outbound legs end.
                        returnAirport = "/html/body/table/tr/td/form/input/input/input/input/input/input/table/tbody/tr/td/table/tbody/tr[3]/td/table/tbody/tr[2]/td[2]/table/tbody/tr[2]/td[2]/text()";
                        returnAirport = xPath.RunXPathExpressionText(doc, returnAirport, false);
                        returnAirport = returnAirport.Trim();
                        
                        
                        // For each row j, the nested table holds the departure in tr[1] and the
                        // arrival in tr[2]. If row j has no nested table, j is advanced once and
                        // the next row is read instead. For example, when row 3 is empty, row 4 is
                        // read and the loop continues at 5.
                        for (int j = 2; j <= ndsFlightRoutes.Count; j++)
						{									
							string parentpath = string.Format(
                                "/html/body/table/tr/td/form/input/input/input/input/input/input/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr[6]/td/table/tbody/tr[{0}]/td[2]/table/tbody",
								j);
							 XmlNodeList ndsDiv = doc.SelectNodes(parentpath);
							 if (ndsDiv == null || ndsDiv.Count < 1)
							 {
							     j++;
                                 parentpath = string.Format(
                                 "/html/body/table/tr/td/form/input/input/input/input/input/input/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr[6]/td/table/tbody/tr[{0}]/td[2]/table/tbody",
								j);
							 }
							// Depart
							string departFrom = parentpath + "/tr[1]/td[2]/text()";
							departFrom = xPath.RunXPathExpressionText(doc, departFrom, false);	
					
							string departFromValue = parentpath + "/tr[1]/td[3]/text()";
							departFromValue = xPath.RunXPathExpressionText(doc, departFromValue, false);
							
							string departFDate = String.Empty;
							// The cell is split on single spaces; the second token is taken as the
							// date and the fourth as the time, so at least four tokens are
							// required.
							departFDate = departFromValue.Split(' ')[1].Trim();

							string departFTime = String.Empty;
							departFTime = departFromValue.Split(' ')[3].Trim();
							
							DateTime departure = new DateTime();
							try
							{
							     // The date is first parsed with the current culture. If that
							     // fails, it is split on dots: day and year are read as numbers,
							     // and the month token is mapped by HelperDateTime.MapGermanMonth.
							     // If both fail, the error is logged and the date stays at its
							     // default.
							     departure.Date = new Date(System.DateTime.Parse(departFDate));                						
							}
							catch {
								try
								{
									departure.Date = new Date(int.Parse(departFDate.Split(".".ToCharArray())[0].Trim()),
																		HelperDateTime.MapGermanMonth(departFDate.Split('.')[1].Trim()),
																		int.Parse(departFDate.Split(".".ToCharArray())[2].Trim()));
								}
								catch (Exception ex)
								{
									LogError(ex);
								}
							}

							// A time such as "10:30" is split on the colon into hour 10 and minute
							// 30; a missing minute part throws and ends the whole page.
							departure.Time = new Time(int.Parse(departFTime.Split(':')[0].Trim()), int.Parse(departFTime.Split(':')[1].Trim()));
							
							// flight number
							string flightNumber = String.Empty;
							flightNumber = parentpath + "/tr[1]/td[4]/text()";
							flightNumber = xPath.RunXPathExpressionText(doc, flightNumber, false);
							
							// The first space-separated token of the flight-number cell is mapped
							// to an airline through StaticData.GetAirline, and the full cell text
							// is kept as the flight number.
							string airlineDepart = flightNumber.Split(' ')[0].Trim();
							airlineDepart = StaticData.GetAirline(airlineDepart);

							// Return from	
							string returnFrom = parentpath + "/tr[2]/td[2]/text()";
							returnFrom = xPath.RunXPathExpressionText(doc, returnFrom, false);	
					
							string returnFromValue = parentpath + "/tr[2]/td[3]/text()";
							returnFromValue = xPath.RunXPathExpressionText(doc, returnFromValue, false);
							
							string returnFDate = String.Empty;
							// The arrival cell follows the same token layout and fallback date
							// parsing as the departure cell.
							returnFDate = returnFromValue.Split(' ')[1].Trim();

							string returnFTime = String.Empty;
							returnFTime = returnFromValue.Split(' ')[3].Trim();
							
							DateTime arrival = new DateTime();
                            try
							{
							     arrival.Date = new Date(System.DateTime.Parse(returnFDate));                						
							}
							catch {
								try
								{
									arrival.Date = new Date(int.Parse(returnFDate.Split(".".ToCharArray())[0].Trim()),
																		HelperDateTime.MapGermanMonth(returnFDate.Split('.')[1].Trim()),
																		int.Parse(returnFDate.Split(".".ToCharArray())[2].Trim()));
								}
								catch (Exception ex)
								{
									LogError(ex);
								}
							}

							arrival.Time = new Time(int.Parse(returnFTime.Split(':')[0].Trim()), int.Parse(returnFTime.Split(':')[1].Trim()));

							
                            // Fly time is arrival minus departure, but only the Hours, Minutes and
                            // Seconds components are kept, so whole days drop out. For example,
                            // 10:30 to 14:45 gives 4:15, and a 26-hour span gives 2:00.
                            TimeSpan timeDiff = new TimeSpan();
                            System.DateTime dtFrom = new System.DateTime(departure.Date.Year, departure.Date.Month, departure.Date.Day, departure.Time.Hour, departure.Time.Minute, departure.Time.Second);
                            System.DateTime dtTo = new System.DateTime(arrival.Date.Year, arrival.Date.Month, arrival.Date.Day, arrival.Time.Hour, arrival.Time.Minute, arrival.Time.Second);
                            timeDiff = dtTo.Subtract(dtFrom);

                            DateTime flyTimeDepart = new DateTime();
							flyTimeDepart.Time = new Time(timeDiff.Hours, timeDiff.Minutes, timeDiff.Seconds);

							// Flight
							Flight flightDepart = new Flight();
							flightDepart.FlightInformation = new FlightInformation();
							flightDepart.NumberMerchant = PresentationName;

							//Abflug
							flightDepart.FlightInformation.DepartureFrom = departFrom;
							flightDepart.FlightInformation.DepartureDateTime = departure;

							flightDepart.FlightInformation.ArrivalAt = returnFrom;
							flightDepart.FlightInformation.ArrivalDateTime = arrival;

							// Every leg is stored as a direct flight with zero stops.
							flightDepart.FlightInformation.AddNoOfStops = 0;
							flightDepart.FlightInformation.AddFlyTime = flyTimeDepart.Time;
							flightDepart.Airline = airlineDepart;
							flightDepart.NumberNum = flightNumber;

                            // The leg whose arrival contains the return airport still goes to the
                            // outbound list; only the legs after it go to the return list. For
                            // example, with A to B, B to R, R to B and B to A, where R is the
                            // return airport, the first two are outbound and the last two are
                            // return.
                            if (outgoing)
                            {
                                if (returnFrom.Contains(returnAirport))
                                {
                                    outgoing = false;
                                
                                }

                                ird.FareDestinationTo.Add(flightDepart);
                                
                            }
                            else
                            {
                                ird.FareDestinationBack.Add(flightDepart);
                            }
						}
						// A result is priced and cached only when it has a session id and the legs
						// its trip type needs: both lists for a round trip, the outbound list for
						// one way.
						if ((this.query.TripType == AirplaneTripType.RoundTrip && ird != null 
							&& ird.UserSessionId.Length > 0 && ird.FareDestinationBack.Count > 0 && ird.FareDestinationTo.Count > 0)
							|| (this.query.TripType == AirplaneTripType.OneWay && ird != null
							&& ird.UserSessionId.Length > 0 && ird.FareDestinationTo.Count > 0))
						{
							// Fare Component 
							FareComponent fcTotal =
								new FareComponent();
							ird.FareComponent = fcTotal;
                            
                            // Dots are removed from the price text, so "1.234" becomes "1234". The
                            // first space-separated token is the currency and the second the
                            // amount; both are joined and passed to ParseCurrency, whose first two
                            // parts build the total.
                            string preis = "/html/body/table/tr/td/form/input/input/input/input/input/input/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tbody/tr/td/table/tr/td[2]/text()";
                            preis = xPath.RunXPathExpressionText(doc, preis, false);
                            preis = preis.Replace(".", "");
                            
                            if (preis.Length > 0)
                            {
                                string priceCurr = preis.Split(' ')[0].Trim();
                                string price = preis.Split(' ')[1].Trim();
                                string[] calcprice = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(priceCurr + price).Split(' ');
                                ird.FareComponent.FareAmountTotal = new Currency(calcprice[0], calcprice[1]);
                            }
							
							// When no price was read and FareAmountTotal is null, the result is
							// logged as an info error instead of being cached.
							if (ird.FareComponent.FareAmountTotal != null)
								SaveIternaryItemsToCache(ird, query, currenSessionKey);
							else
								LogError(new Exception("Info: data not added to cache because it's seems not be valid." +
									System.Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." +
									System.Environment.NewLine + "Data:" + ird.ToString()));
						}
					}
				}
				catch (Exception ex) { LogError(ex); }
			}
		}

		/// <summary>
		/// Builds the search parameters as key=value pairs joined by "&amp;": airports from From
		/// and To, the trip type, departure and return dates split into day, month and year,
		/// flexibility flags, and passenger slots.
		/// </summary>
		public virtual string CreateQueryString(AirplaneQuery query)
		{
			// A null query is logged; the reads of query below follow regardless.
			if (query == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." +
                    System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." +
                    System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod());
            }

			StringBuilder query_string = new StringBuilder();

//Webquerystring	
query_string.AppendFormat("SEA_action={0}", "f");
query_string.Append("&");

// From - Query from Airports
query_string.AppendFormat("foah={0}", query.From);
query_string.Append("&");

// To - Query to Airports
query_string.AppendFormat("destination={0}", query.To);
query_string.Append("&");

// Everything here is deducted from others, no need to insert them
// semistatic, some information must also be known
query_string.AppendFormat("zo={0}", "");
query_string.Append("&");
query_string.AppendFormat("dest_old={0}", "");
query_string.Append("&");
query_string.AppendFormat("dest_short={0}", "");
query_string.Append("&");

// static values required for the search
query_string.AppendFormat("sa={0}", query.TripType == AirplaneTripType.RoundTrip ? "FL": "FLO");
query_string.Append("&");
query_string.AppendFormat("fa={0}", "");
query_string.Append("&");
	

// Datum Hinflug
query_string.AppendFormat("start_datum_day={0}", query.Departure.Date.GetTwoLetterDay());
query_string.Append("&");
query_string.AppendFormat("start_datum_month={0}", query.Departure.Date.GetTwoLetterMonth());
query_string.Append("&");
query_string.AppendFormat("start_datum_year={0}", query.Departure.Date.Year);
query_string.Append("&");
query_string.AppendFormat("flexh={0}", query.FlexibilityDeparture ? "1" : "0");
query_string.Append("&");

// Datum Rückflug
query_string.AppendFormat("end_datum_day={0}", query.Return.Date.GetTwoLetterDay());
query_string.Append("&");
query_string.AppendFormat("end_datum_month={0}", query.Return.Date.GetTwoLetterMonth());
query_string.Append("&");
query_string.AppendFormat("end_datum_year={0}", query.Return.Date.Year);
query_string.Append("&");
query_string.AppendFormat("flexr={0}", query.FelxibilityReturn ? "1" : "0");
query_string.Append("&");

// Amount of Passengers
query_string.AppendFormat("SEA_adults={0}", query.PassengerAmountAdults);
query_string.Append("&");
// Children, then infants, fill the SEA_kids slots numbered from 1, with children sent as "11" and
// infants as "1". Only slots 1 and 2 are written. For example, 1 child and 2 infants give
// SEA_kids1=11 and SEA_kids2=1, and the third passenger is not sent.
if ((query.PassengerAmountChildern + query.PassengerAmountInfants) > 0)
{
    for (int i = 1; i <= query.PassengerAmountChildern; i++)
    {
        if (i < 3)
        {
            
            query_string.AppendFormat("SEA_kids" + i + "={0}", "11");
            query_string.Append("&");
        }
        
    }
    for (int i = query.PassengerAmountChildern + 1; i <= query.PassengerAmountInfants + query.PassengerAmountChildern; i++)
    {
        if (i < 3)
        {
            query_string.AppendFormat("SEA_kids" + i + "={0}", "1");
            query_string.Append("&");
        }
        
    }
}
else
{
    // With no children or infants, both slots are sent empty.
    query_string.AppendFormat("SEA_kids1={0}", "");
    query_string.Append("&");
    query_string.AppendFormat("SEA_kids2={0}", "");
    query_string.Append("&");
}
// The returned string ends with a trailing "&".
return query_string.ToString();
}

		// Helpers
		#region Log

		public virtual void LogError(Exception ex)
		{			
			// The query details are added to every error; while query is unset they are empty.
			base.SaveError(qulifiedName, ex, FormSearchQueryDetails());
		}
		#endregion

		/// <summary>
		/// Semicolon-joined summary of the current query, attached to every logged error; it is
		/// empty until GetItems has set the query.
		/// </summary>
		public string FormSearchQueryDetails()
		{
			if (query == null)
			{
				return string.Empty;
			}
			StringBuilder querystring = new StringBuilder();

			querystring.AppendFormat("CabinClass={0}", query.CabinClass);
			querystring.Append(";");
			querystring.AppendFormat("Departure={0}", query.Departure.Date);
			querystring.Append(";");
			querystring.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
			querystring.Append(";");
			querystring.AppendFormat("From={0}", query.From);
			querystring.Append(";");
			querystring.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
			querystring.Append(";");
			querystring.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
			querystring.Append(";");
			querystring.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
			querystring.Append(";");
			querystring.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
			querystring.Append(";");
			querystring.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
			querystring.Append(";");
			querystring.AppendFormat("Return={0}", query.Return.Date);
			querystring.Append(";");
			querystring.AppendFormat("To={0}", query.To);
			querystring.Append(";");
			querystring.AppendFormat("TripType={0}", query.TripType);

			return querystring.ToString();

		}

		private const string constSessionID = "JSESSIONID";

        /// <summary>
        /// Marker searched for by the script-removal loop, case-sensitively; upper-case script tags
        /// are left in place.
        /// </summary>
        private const string scriptOpenTag = "<script";

		/// <summary>
		/// Session key set by GetItems and used for tracing, registration and the cache key of
		/// every detail worker.
		/// </summary>
		string currenSessionKey;
		/// <summary>
		/// Cookies from the session opened in GetItems; they are sent with every detail request and
		/// stored as redirect data on each result.
		/// </summary>
		private CookieCollection cc;
        private WebHelper webHelper;
        /// <summary>
        /// Set by GetItems through a cast to AirplaneQuery; a query of another type makes the cast
        /// throw, and that error is logged.
        /// </summary>
        private AirplaneQuery query;
	}
}
