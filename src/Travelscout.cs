/*
 * Runs one flight search against a merchant web site and turns the result page into itinerary
 * objects. GetItems sets the thread culture, opens a cookie session, and loads a first page to
 * read a gWSDS token. It then builds the full search query with CreateQueryString, fetches the
 * result page as Windows-1252 text, converts it to XHTML and passes it to ExtractItems.
 * ExtractItems parses the page, drops this merchant's empty cache entries and builds one itinerary
 * per result table. Both methods share the baseUrl, cc, query and currenSessionKey fields, so
 * GetItems must run first, and every exception is logged through LogError instead of being
 * rethrown.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using FenriTor.Indexus.Common.IndexusInterface;
using System.Threading;
using FenriTor.Indexus.Common.Enumeration;
using System.Text;
using FenriTor.Indexus.ObjectModel.Branches;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.Basic.Flight;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    [Serializable]
    public class Travelscout : FenriTor.Indexus.ObjectModel.SearchBase.TemplateBase, ITemplateBase
    {
        /// <summary>
        /// Agent URL ending in '?'; GetItems appends the generated query string, and the finished
        /// URL is later copied into each itinerary's redirect path.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        String baseUrl = @"http://de.wwte32.com/pub/agent.dll?";

        /// <summary>
        /// Session id from the last GetItems call; ExtractItems builds its cache key and each
        /// itinerary's UserSessionId from this field, not from its own parameter.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        String currenSessionKey;

        /// <summary>
        /// Launch page whose response cookies open the session used by both later page requests.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        String uri = @"http://de.wwte32.com/pubspec/scripts/eap.asp?EAPID=YOUR-EAPID&Lang=103&OVRD=3&GOTO=FLIGHTLAUNCH&rfrr=-50722&tempid=5_FW";

        /// <summary>
        /// Session cookies plus the extra jscript cookie; the same collection is sent with both
        /// requests and handed to each itinerary's redirect data.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        CookieCollection cc;

        FenriTor.Indexus.Common.WebHelper webHelper;

        /// <summary>
        /// Defaults to 30 and is replaced only when GetItems receives a positive maxItems.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        int maxItemsToCollect = 30;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        FenriTor.Indexus.Common.Helper.XPath xpathHelper;

        /// <summary>
        /// Set by GetItems with a cast from IQuery, so any other query type throws
        /// InvalidCastException inside its try and is only logged.
        /// </summary>
        private FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery query;

        String locName = "Travelscout";
        String qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Travelscout";
        String presentationName = "http://www.travelscout24.de/";

        /// <summary>
        /// Name, QulifiedName and PresentationName return the fixed strings above; QulifiedName
        /// also labels every error passed to SaveError.
        /// </summary>
        public override string Name
        {
            get { return locName; }
        }
        public override string QulifiedName
        {
            get { return qulifiedName; }
        }
        public override string PresentationName
        {
            [DebuggerStepThrough()]
            get { return presentationName; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempContent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "content")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nStartIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nEndIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "locURI")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "scriptcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "queryStringParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "baseURI")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, String sessionID)
        {
            try
            {
                // The culture stays set on the calling thread after the method returns, so later
                // work on that thread formats with cInfo as well.
                Thread.CurrentThread.CurrentCulture = cInfo; // local definieren, siehe #13
                Thread.CurrentThread.CurrentUICulture = cInfo;

                // Zero or a negative maxItems keeps the current value, which is 30 on a new
                // instance.
                if (maxItems > 0)
                    this.maxItemsToCollect = maxItems;

                currenSessionKey = sessionID;
                this.query = (AirplaneQuery)query;

                webHelper = new FenriTor.Indexus.Common.WebHelper();
                xpathHelper = new FenriTor.Indexus.Common.Helper.XPath();

                cc = new CookieCollection();

                Uri baseURI = new Uri(uri);
                // GetSession replaces the empty collection made above, so only the cookies it
                // returns, plus the one added next, go out with the requests.
                cc = webHelper.GetSession(baseURI);
                // Adds a jscript=1 cookie with path "/" for the same host, sent alongside the
                // session cookies on both requests.
                cc.Add(new System.Net.Cookie("jscript", "1", "/", "de.wwte32.com"));

                String content = string.Empty;
                // baseUrl is a field and keeps an earlier search's query string when GetItems runs
                // again on this instance, so both pages start from the bare agent.dll URL.
                baseUrl = baseUrl.Substring(0, baseUrl.IndexOf('?') + 1);

                // Milliseconds since 1970 measured from local time, not UTC; the same value is
                // sent as zz on the first request and again inside the generated query string.
                long milliseconds = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond;
                content = webHelper.GetPage(
                    new Uri(baseUrl + @"qscr=fltw&tmid=5_FW&rfrr=-50722&eapid=YOUR-EAPID&BCheck=1,1024,768,32&zz=" + milliseconds.ToString()),
                    string.Empty, cc);
                // Skips the 6 characters of "gWSDS=" plus one more; for text gWSDS="abc"; this
                // leaves abc"; and the next line cuts one character before the semicolon, giving
                // abc. If the marker is missing, IndexOf returns -1, Substring throws, and the
                // catch below logs it.
                string gwsdsValue = content.Substring(content.IndexOf("gWSDS=")).Substring(7);
                gwsdsValue = gwsdsValue.Substring(0, (gwsdsValue.IndexOf(";") - 1));
                // baseUrl already ends with '?' after the trim above, and the generated string
                // starts with its first parameter, so the URL needs no extra separator.
                baseUrl += CreateQueryString(this.query, milliseconds.ToString(), gwsdsValue);
                // Only the result page is decoded as code page 1252; the first request uses the
                // GetPage overload without an encoding argument.
                System.Text.Encoding encoding1252 = System.Text.Encoding.GetEncoding(1252);
                content = webHelper.GetPage(new Uri(baseUrl), string.Empty, cc, encoding1252);
                // The XHTML form is needed because ExtractItems loads the text with
                // XmlDocument.LoadXml, which throws on markup that is not well formed.
                content = webHelper.ConvertToXHtml(content);

                ExtractItems(content, currenSessionKey);
            } // try
            catch (Exception ex)
            {
                // Any failure in the steps above ends the search here: the error is stored and the
                // caller gets no exception.
                LogError(ex);
            } // catch (Exception ex)
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(String content, String currentSessionKey)
        {
            // A null argument is logged and the method returns, so neither null case reaches the
            // caller as an exception.
            if (content == null)
            {
                LogError(
                    new ArgumentNullException(
                    "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
                    )
                );
                return;
            }
            if (currentSessionKey == null)
            {
                LogError(
                    new ArgumentNullException(
                    "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
                    )
                );
                return;
            }

            try
            {
                XmlDocument docMain = new XmlDocument();
                docMain.LoadXml(content);

                // The whole parsed page is stored for the session before any result table is read.
                base.SaveData(docMain, currentSessionKey);

                XmlElement elem = docMain.DocumentElement;
                // An absolute path from the root, so the match depends on the page keeping this
                // exact nesting; only tables with class flightResultTable are selected.
                XmlNodeList listNodes = elem.SelectNodes("/html/body/div/link/div/table/tr/td/table/tr/td/div/table[@class='flightResultTable']");
                FenriTor.Indexus.Common.Helper.XPath helper = new FenriTor.Indexus.Common.Helper.XPath();

                // Needs at least two matching tables; with exactly one match nothing is read and
                // the cache is left as it was.
                if (listNodes != null && listNodes.Count > 1)
                {
                    // Uses the currenSessionKey field set by GetItems; it equals the parameter
                    // when ExtractItems is called from there.
                    string cacheKey = FenriTor.Indexus.Common.Handler.CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
                    FenriTor.Indexus.ObjectModel.SearchBase.SearchItemCache cacheEntry = this.GetAvailableItemToMemCached(cacheKey);
                    if (cacheEntry != null && cacheEntry.Result != null && cacheEntry.Result.Count > 0)
                    {
                        // Decrementing m after a removal keeps the index on the entry that moved
                        // into the freed slot: removing entry 2 of 5 shifts the old entry 3 to
                        // index 2, and m-- makes the loop test index 2 again.
                        for (int m = 0; m < cacheEntry.Result.Count; m++)
                        {
                            ItineraryResultBase itineraryCached = cacheEntry.Result[m];
                            // Only entries of this merchant marked as having no results are
                            // removed; entries of other merchants and ones with results stay.
                            if (!itineraryCached.HasResults && itineraryCached.MerchantID == MerchantId)
                            {
                                cacheEntry.Result.Remove(itineraryCached);
                                m--;
                            }
                        } // for (int m = 0; m < cacheEntry.Result.Count; m++)
                    }
                    // Runs whether or not a cache entry was found, and passes cacheEntry as it is,
                    // possibly null.
                    base.SaveAvailableItemSharedCache(cacheKey, cacheEntry);

                    for (int i = 0; i < listNodes.Count; i++)
                    {
                        ItineraryResultBase locItinerary = new ItineraryResultBase();
                        locItinerary.HasResults = true;
                        locItinerary.FareDestinationBack = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                        locItinerary.FareDestinationTo = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                        locItinerary.AffiliatePath = TemplateAffliliatePath;
                        locItinerary.RedirectData.Path = baseUrl;	// wichtige Defaultangaben immer setzten, z.B. Url, CookieCollection. Damit die Redirecturl mit Parameter gesetzt werden kann
                        locItinerary.RedirectData.CookieCollection = cc;
                        locItinerary.UserSessionId = currenSessionKey;
                        locItinerary.MerchantID = this.MerchantId;
                        locItinerary.TemplateID = this.TemplateId;

                        FenriTor.Indexus.ObjectModel.Basic.Flight.Flight locFlightTo = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                        locFlightTo.FlightInformation = new FlightInformation();

                        // The outbound flight's NumberMerchant holds the presentation string, the
                        // site address returned by PresentationName.
                        locFlightTo.NumberMerchant = PresentationName;
                        locItinerary.FareDestinationTo.Add(locFlightTo);

                        // Only round trips get a return flight, so for any other trip type
                        // FareDestinationBack stays empty.
                        if (query.TripType == AirplaneTripType.RoundTrip)
                        {
                            FenriTor.Indexus.ObjectModel.Basic.Flight.Flight locFlightBack = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                            locFlightBack.FlightInformation = new FlightInformation();
                            locItinerary.FareDestinationBack.Add(locFlightBack);
                        }

                        // Round trips need both flight lists filled and one-way trips only the
                        // outbound list; any other trip type gets no FareComponent. A null
                        // UserSessionId throws here and is caught by the outer catch.
                        if (((query.TripType == AirplaneTripType.RoundTrip) && (locItinerary != null) && (locItinerary.UserSessionId.Length > 0) && ((locItinerary.FareDestinationBack.Count > 0) && (locItinerary.FareDestinationTo.Count > 0)))
                        || ((query.TripType == AirplaneTripType.OneWay) && (locItinerary != null) && (locItinerary.UserSessionId.Length > 0) && (locItinerary.FareDestinationTo.Count > 0)))
                        {
                            FareComponent fareComp = new FareComponent();
                            locItinerary.FareComponent = fareComp;
                            String xPathExpr = @"/NOBR[2]/text()";
                            // The expression is run against the whole document rather than the
                            // current result table, and the returned text replaces the expression
                            // string.
                            xPathExpr = helper.RunXPathExpressionText(docMain, xPathExpr, false);
                            if (xPathExpr.Length <= 0)
                            {
                                // An empty result is stored as an informational entry through the
                                // error log, with the itinerary's text appended.
                                LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + locItinerary.ToString()));
                            }
                        } // check if it is valid data
                    } // for (int i = 0; i < listNodes.Count; i++)
                } // if ((listNodes != null) && (listNodes.Count > 1))
            } // try
            catch (Exception ex)
            {
                // Parse and cache errors end extraction for the rest of the page; earlier
                // iterations have already run.
                LogError(ex);
            } // catch (Exception ex)
        }

        /// <summary>
        /// Builds the query string that GetItems appends to baseUrl. Every pair is followed by
        /// '&amp;', so the result ends with a trailing '&amp;'. Only trip type, airports, cities,
        /// dates, cabin class, the time value and the token come from the arguments.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        String CreateQueryString(AirplaneQuery query, string timeValue, string gwsdsValue)
        {
            if (query == null)
            {
                // Thrown rather than logged; from GetItems it lands in that method's catch.
                throw new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).");
            }

            StringBuilder stringbuilder1 = new StringBuilder();
            string strPostParameter = string.Empty;
            stringbuilder1.AppendFormat("qscr={0}", "fltw");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("tmid={0}", "5_FW");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("rfrr={0}", "-50722");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("eapid={0}", "YOUR-EAPID");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("zz={0}", timeValue);
            stringbuilder1.Append("&");
            // 2 for a round trip and 1 for every other trip type; trpt further down uses the same
            // rule.
            stringbuilder1.AppendFormat("temptrpt={0}", (query.TripType == AirplaneTripType.RoundTrip ? "2" : "1"));
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("defdate={0}", "19.09.2006");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("pcit1={0}", "");
            stringbuilder1.Append("&");
            // For a round trip the airport field is sent empty and only the city field carries
            // query.From; a one-way trip fills both with the same value. The destination pair
            // below follows the same rule.
            stringbuilder1.AppendFormat("airp1={0}", Uri.EscapeDataString(query.TripType == AirplaneTripType.RoundTrip ? "" : query.From));
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("city1={0}", Uri.EscapeDataString(query.From));
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("pctd1={0}", "");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("dair1={0}", Uri.EscapeDataString(query.TripType == AirplaneTripType.RoundTrip ? "" : query.To));
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("citd1={0}", Uri.EscapeDataString(query.To));
            stringbuilder1.Append("&");
            // Month and year are plain integer strings, so March 2007 ends as ".3.2007" without a
            // leading zero on the month.
            stringbuilder1.AppendFormat("date1={0}", query.Departure.Date.GetTwoLetterDay() + "." + query.Departure.Date.Month + "." + query.Departure.Date.Year);
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("time1={0}", "721");
            stringbuilder1.Append("&");
            // Return date and time are sent only for round trips; a one-way query omits both
            // parameters.
            if (query.TripType == AirplaneTripType.RoundTrip)
            {
                stringbuilder1.AppendFormat("date2={0}", query.Return.Date.GetTwoLetterDay() + "." + query.Return.Date.Month + "." + query.Return.Date.Year);
                stringbuilder1.Append("&");
                stringbuilder1.AppendFormat("time2={0}", "721");
                stringbuilder1.Append("&");
            }
            stringbuilder1.AppendFormat("load={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("cAdu={0}", "2");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("cSen={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("cChi={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("cInf={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("infs={0}", "2");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("bund={0}", "1");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("flcr={0}", "");
            stringbuilder1.Append("&");

            // First maps to 2, Business to 3 and PremiumEconomy to 1; any other cabin class leaves
            // tktt empty.
            if (query.CabinClass == FlightAirplaneCabinClass.First)
            {
                strPostParameter = "2";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.Business)
            {
                strPostParameter = "3";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.PremiumEconomy)
            {
                strPostParameter = "1";
            }

            stringbuilder1.AppendFormat("tktt={0}", strPostParameter);
            stringbuilder1.Append("&");

            stringbuilder1.AppendFormat("stkc={0}", "1");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("stkp={0}", "1");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("tddp={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("extr={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("cgds={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("frty={0}", "0");
            stringbuilder1.Append("&");
            // qscr appears a second time with a different value than at the start of the string;
            // rfrr is likewise repeated below, here with an empty value.
            stringbuilder1.AppendFormat("qscr={0}", "fexp");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("flag={0}", "qw");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("subm={0}", "");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("cemd={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("chgf={0}", "0");
            stringbuilder1.Append("&");
            // The token read from the first page is inserted without escaping.
            stringbuilder1.AppendFormat("wsds={0}", gwsdsValue);
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("trpt={0}", (query.TripType == AirplaneTripType.RoundTrip ? "2" : "1"));
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("rfrr={0}", "");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("qryt={0}", "0");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("shps={0}", "1");
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("diag={0}", "");
            stringbuilder1.Append("&");

            return stringbuilder1.ToString();
        }

        /// <summary>
        /// Every error from this class goes to the base class store under the qualified class name.
        /// </summary>
        private void LogError(Exception ex)
        {
            base.SaveError(this.qulifiedName, ex);
        }
    }
}
