/*
 * Runs one flight search against a merchant's web booking client and stores each offer it finds as
 * an itinerary result in the shared cache. GetItems sets the thread culture and item limit, and
 * stores the query and session key in fields. It then fetches the start page, reads a template
 * session id from it, posts the search form built by CreatePostParameters, and loads the result
 * list. ExtractItems parses that list by XPath into outbound and return flights with a fare, and
 * reads the query, session key and list URL from fields that GetItems set, so GetItems must run
 * first. LogError attaches the query details from FormSearchQueryDetails once a query is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Text;
using System.Xml;
using System.Threading;
using System.Globalization;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Interface;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    /// <summary>
    /// The search state lives in instance fields and is overwritten by each GetItems call, so one
    /// instance should not run two searches at the same time.
    /// </summary>
    [Serializable]
    public class Quelle : TemplateBase, ITemplateBase
    {
        /// <summary>
        /// Holds the caller's session id from GetItems; ExtractItems builds its cache key and each
        /// result's UserSessionId from this field rather than from its own parameter.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private String currenSessionKey;
        /// <summary>
        /// Starts as the bare client path; GetItems extends it into the result list URL, and
        /// ExtractItems copies that URL into each result's redirect path.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private String baseUrl = "http://flug.kq-travel.de/eKarstadt/webclient";
        /// <summary>
        /// Start page requested first, whose markup carries the template session id.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private String uri = "http://flug.kq-travel.de/eKarstadt/webclient?cmd=b2cwizard.query&design=RQ&b2clogin=true&affiliate=QUEL001&destination=";
        /// <summary>
        /// Upper bound on offers read per search; it keeps the last positive maxItems passed to
        /// GetItems.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private int maxItemsToCollect = 30;
        /// <summary>
        /// Created anew on each GetItems call and reused for all three requests of that search.
        /// </summary>
        public WebHelper webHelper;
        public XPath xpathHelper;
        /// <summary>
        /// Set by GetItems from the IQuery argument; ExtractItems and FormSearchQueryDetails read
        /// it and need it non-null.
        /// </summary>
        public AirplaneQuery query;

        /// <summary>
        /// Returned by Name, PresentationName and QulifiedName; presentationName is also written
        /// into each flight's NumberMerchant, and qulifiedName names the source of logged errors.
        /// </summary>
        private String locName = @"Quelle";
        private String presentationName = @"http://www.quelle.de/";
        private String qulifiedName = @"FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Quelle";

        public override String Name { get { return locName; } }

        public override String PresentationName { [DebuggerStepThrough]get { return presentationName; } }

        public override String QulifiedName { get { return qulifiedName; } }

        /// <summary>
        /// Does the request sequence for one search and hands the final page to ExtractItems; any
        /// exception along the way is logged through LogError and not rethrown, so a failed search
        /// adds nothing to the cache.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "content")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nStartIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nEndIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempContent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "scriptcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "queryStringParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "baseURI")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "locURI")]
        public override void GetItems(IQuery query, int maxItems, System.Globalization.CultureInfo cInfo, String sessionID)
        {
            try
            {

                // The culture set here is also used later by DateTime.Parse and int.Parse in
                // ExtractItems, so dates on the result page are read with the caller's culture.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;
                // Zero or a negative value keeps the current limit, which is 30 unless an earlier
                // call changed it.
                if (maxItems > 0)
                    maxItemsToCollect = maxItems;
                this.currenSessionKey = sessionID;
                // The cast throws InvalidCastException for any other IQuery type; the catch below
                // logs it and the search stops.
                this.query = (AirplaneQuery)query;

                webHelper = new WebHelper();
                String content = String.Empty;
                // An empty second argument is passed for this first request, and the later post
                // passes the form string in the same position.
                content = webHelper.GetPage(new Uri(uri), String.Empty);
                content = webHelper.ConvertToXHtml(content);

                XmlDocument document = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the converted page.
                document.XmlResolver = null;
                document.LoadXml(content);
                // Stores the parsed start page under the caller's session key.
                base.SaveData(document, currenSessionKey);

                String templateSessionID = String.Empty;
                // Reads the value after the first "sessionid" text: it skips to the first "=" plus
                // one more character, then stops one character before the next ">". For the text
                // sessionid" value="X1"> the steps give value="X1">, then X1">, then X1. If
                // "sessionid" is missing, IndexOf returns -1 and Substring throws, which ends the
                // search through the catch.
                templateSessionID = content.Substring(content.IndexOf("sessionid"));
                templateSessionID = templateSessionID.Substring(templateSessionID.IndexOf("=") + 2);
                templateSessionID = templateSessionID.Substring(0, templateSessionID.IndexOf(">") - 1);
                // baseUrl is a field and keeps an earlier search's list URL when GetItems runs again
                // on this instance, so the post and the list URL start from the bare path.
                baseUrl = baseUrl.Split('?')[0];

                // The form carries the template session id, so this post belongs to the session
                // opened by the start page.
                String postContent = this.CreatePostParameters(this.query, templateSessionID);
                // The response to the post is not parsed; the results are read from the list page
                // requested next.
                content = webHelper.GetPage(new Uri(baseUrl), postContent);

                // Builds the list URL, for example <bare path>?sessionid=X1&cmd=b2cflight.list&,
                // which later also becomes each result's redirect path.
                baseUrl = baseUrl + @"?sessionid=" + templateSessionID + @"&cmd=b2cflight.list&";
                // The list page is decoded with code page 1252 instead of the helper's default.
                Encoding encoding = Encoding.GetEncoding(1252);
                content = webHelper.GetPage(new Uri(baseUrl), string.Empty, encoding);
                content = webHelper.ConvertToXHtml(content);
                // Parses the list page and writes the offers to the cache under the caller's
                // session key.
                ExtractItems(content, currenSessionKey);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Turns the XHTML list page into ItineraryResultBase objects and saves each complete one
        /// with SaveIternaryItemsToCache. It first clears this merchant's placeholder entries from
        /// the cache. Then, for each offer, it reads the airline and fare from the offer's first
        /// table, and reads one flight from every second row of its second table. A parse error
        /// logs the exception and stops the remaining offers, while an offer that fails the
        /// validity test is only logged and skipped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(String content, String currentSessionKey)
        {

            // A null argument is logged, not thrown, and the method returns without touching the
            // cache.
            if (content == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                return;
            }

            if (currentSessionKey == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                return;
            }

            try
            {
                // Flights of an offer go to the outbound list until a divider row is seen, after
                // which they go to the return list; it is reset for each offer.
                Boolean isOutbound = true;

                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(content);
                // Stores the parsed list page under currentSessionKey, the one place where this
                // method uses its parameter instead of the field.
                base.SaveData(document, currentSessionKey);

                XmlElement root = document.DocumentElement;
                // Each match is a br element with at least three TABLE children, and the number of
                // matches is taken as the number of offers on the page.
                XmlNodeList tableList = root.SelectNodes(@"//br/TABLE[3]");

                XPath path = new XPath();

                // With no matches, the cache is left unchanged and no offers are read.
                if (tableList != null && tableList.Count > 0)
                {
                    //Remove all existing records
                    String locstrKey = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), String.Empty);
                    // The cache key comes from the session key field and the query id, so
                    // ExtractItems needs the query that GetItems stored.
                    SearchItemCache cachedCollection = base.GetAvailableItemToMemCached(locstrKey);
                    if (cachedCollection != null && cachedCollection.Result != null && cachedCollection.Result.Count > 0)
                    {
                        for (int locj = 0; locj < cachedCollection.Result.Count; locj++)
                        {
                            // Removes only this merchant's entries marked HasResults false,
                            // leaving other merchants' entries and real results.
                            if (cachedCollection.Result[locj].HasResults == false && cachedCollection.Result[locj].MerchantID == MerchantId)
                            {
                                cachedCollection.Result.Remove(cachedCollection.Result[locj]);
                                // Removal shifts the next entry into the current index, so the
                                // index is stepped back to check that entry too; with [P1, P2]
                                // both matching, P1 goes, locj drops to -1 and the loop checks P2
                                // at index 0.
                                locj--;
                            }
                        }
                    }
                    // The collection is written back under the same key whether or not anything
                    // was removed.
                    base.SaveAvailableItemSharedCache(locstrKey, cachedCollection);
                    //Remove all existing records

                    String topXPathExpression = @"/html/body/form/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/input/table/tr/td/br/br/br/input/input/input/br/br";
                    // Checks whether offer tables sit directly under the fixed path.
                    XmlNodeList tableNodes = root.SelectNodes(topXPathExpression + @"/TABLE");
                    if (tableNodes != null && tableNodes.Count > 0)
                    {
                        // Drops the last "/br" when tables were found, because the loop adds one
                        // "/br" before reading each offer; the first offer then reads from the
                        // fixed path and each later offer from one br level deeper.
                        topXPathExpression = topXPathExpression.Substring(0, topXPathExpression.LastIndexOf("/"));
                    }

                    // Offers are 1-based and capped by both the match count and the limit; with 40
                    // matches and the default 30, offers 1 to 30 are read.
                    for (int i = 1; i <= tableList.Count && i <= maxItemsToCollect; i++)
                    {
                        isOutbound = true;
                        topXPathExpression += @"/br";
                        // Each offer starts with empty flight lists and is marked HasResults true,
                        // which keeps it out of the placeholder removal above on a later run.
                        ItineraryResultBase result = new ItineraryResultBase();
                        result.HasResults = true;
                        result.FareDestinationBack = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                        result.FareDestinationTo = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                        result.AffiliatePath = TemplateAffliliatePath;
                        // The redirect path is the list URL that GetItems built, including the
                        // template session id.
                        result.RedirectData.Path = baseUrl;
                        result.RedirectData.CookieCollection = null;
                        result.UserSessionId = currenSessionKey;
                        result.MerchantID = MerchantId;
                        result.TemplateID = TemplateId;

                        String strXPathExpression = topXPathExpression + @"/TABLE[1]/TR/TD[1]/text()";
                        String airline = path.RunXPathExpressionText(document, strXPathExpression, false);
                        // Keeps the text after the first "-" and cuts it before a "(" if one
                        // follows; "7 - Sample Air (SA)" becomes "Sample Air (SA)" and then
                        // "Sample Air". A "(" at index 0 is kept.
                        airline = airline.Substring(airline.IndexOf("-") + 1).Trim();
                        if (airline.IndexOf("(") > 0)
                        {
                            airline = airline.Substring(0, airline.IndexOf("(")).Trim();
                        }

                        // Flight rows are the even rows of the second table; each odd row after a
                        // flight is checked below for the divider.
                        XmlNodeList rowList = root.SelectNodes(topXPathExpression + @"/TABLE[2]/TR");
                        // With 5 rows, j takes 2 and 4, so two flights are read.
                        for (int j = 2; j <= rowList.Count; j += 2)
                        {
                            strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/td[2]/a/text()", j);
                            String flightNumber = path.RunXPathExpressionText(document, strXPathExpression, false);

                            strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/TD[1]/text()", j);
                            String departureAirport = path.RunXPathExpressionText(document, strXPathExpression, false);
                            // Takes the code between the first "(" and the first ")"; "City (ABC)"
                            // gives "ABC". Text without parentheses makes Substring throw and ends
                            // the remaining offers through the outer catch.
                            departureAirport = departureAirport.Substring(departureAirport.IndexOf("(") + 1, departureAirport.IndexOf(")") - departureAirport.IndexOf("(") - 1);

                            strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/TD[2]/text()", j);
                            String arriveAirport = path.RunXPathExpressionText(document, strXPathExpression, false);
                            arriveAirport = arriveAirport.Substring(arriveAirport.IndexOf("(") + 1, arriveAirport.IndexOf(")") - arriveAirport.IndexOf("(") - 1);

                            strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/TD[3]/text()", j);
                            String departTime = path.RunXPathExpressionText(document, strXPathExpression, false);
                            // When the cell has no direct text, the time is read from a span
                            // inside the cell instead.
                            if (String.IsNullOrEmpty(departTime.Trim()))
                            {
                                strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/TD[3]/span/text()", j);
                                departTime = path.RunXPathExpressionText(document, strXPathExpression, false);
                            }
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime departDate = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            // The text is split on spaces, with the date as the first part and the
                            // clock time as the second; "12.03.2024 08:15" gives Time(8, 15).
                            String departTimeString = departTime.Split(' ')[1].Trim();
                            departDate.Time = new Time(int.Parse(departTimeString.Split(':')[0].Trim()), int.Parse(departTimeString.Split(':')[1].Trim()));
                            try
                            {
                                // DateTime.Parse uses the culture that GetItems set on the thread.
                                departDate.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(System.DateTime.Parse(departTime.Split(' ')[0].Trim()));
                            }
                            catch
                            {
                                try
                                {
                                    // In the fallback, the day comes from the first two
                                    // characters, the month comes from the rest through
                                    // HelperDateTime.MapGermanMonth, and the year is the current
                                    // year. If this also fails, only the error is logged, and the
                                    // flight keeps whatever Date the new DateTime object started
                                    // with.
                                    departDate.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(departTime.Substring(0, 2)), HelperDateTime.MapGermanMonth(departTime.Substring(2).Trim()), System.DateTime.Now.Year);
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                }
                            }

                            strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/TD[4]/text()", j);
                            String arrivalTime = path.RunXPathExpressionText(document, strXPathExpression, false);

                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime arrivalDate = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            // Arrival is read the same way as departure, but without the span
                            // fallback, so an empty cell makes the index throw.
                            String arrivalTimeString = arrivalTime.Split(' ')[1].Trim();
                            arrivalDate.Time = new Time(int.Parse(arrivalTimeString.Split(':')[0].Trim()), int.Parse(arrivalTimeString.Split(':')[1].Trim()));
                            try
                            {
                                // Same parse, then the same day-and-month fallback, as for the
                                // departure date.
                                arrivalDate.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(System.DateTime.Parse(arrivalTime.Split(' ')[0].Trim()));
                            }
                            catch
                            {
                                try
                                {
                                    arrivalDate.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(arrivalTime.Substring(0, 2)), HelperDateTime.MapGermanMonth(arrivalTime.Substring(2).Trim()), System.DateTime.Now.Year);
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                }
                            }

                            strXPathExpression = topXPathExpression + String.Format(@"/TABLE[2]/TR[{0}]/TD[6]/text()", j);
                            String interval = path.RunXPathExpressionText(document, strXPathExpression, false);
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime period = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            // The duration is hours and minutes separated by ":"; "2:35" gives
                            // Time(2, 35).
                            period.Time = new Time(int.Parse(interval.Split(':')[0].Trim()), int.Parse(interval.Split(':')[1].Trim()));

                            FenriTor.Indexus.ObjectModel.Basic.Flight.Flight flight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                            flight.FlightInformation = new FlightInformation();
                            flight.NumberMerchant = PresentationName;
                            flight.Airline = airline;
                            flight.NumberNum = flightNumber;
                            // Every flight is stored as having no stops, since each row holds one
                            // flight.
                            flight.FlightInformation.AddNoOfStops = 0;
                            flight.FlightInformation.ArrivalAt = arriveAirport;
                            flight.FlightInformation.DepartureFrom = departureAirport;
                            flight.FlightInformation.ArrivalDateTime = arrivalDate;
                            flight.FlightInformation.DepartureDateTime = departDate;
                            flight.FlightInformation.AddFlyTime = period.Time;
                            // A flight read while isOutbound is still true goes to the outbound
                            // list, even when the divider follows it, so the divider starts the
                            // return part with the next flight.
                            if (isOutbound == true)
                            {
                                // Looks at the row right after this flight.
                                XmlNodeList childNodeList = root.SelectNodes(String.Format(topXPathExpression + @"/TABLE[2]/TR[{0}]/td[2]", j + 1));
                                if (childNodeList != null && childNodeList.Count > 0)
                                {
                                    XmlElement childRoot = (XmlElement)childNodeList.Item(0);
                                    // Throws if the cell has no class attribute; the outer catch
                                    // then logs the error and the remaining offers are skipped.
                                    String strClass = childRoot.Attributes["class"].Value;
                                    if (strClass == "fdivider2")
                                    {
                                        isOutbound = false;
                                    }

                                }
                                result.FareDestinationTo.Add(flight);
                            }
                            else
                            {
                                result.FareDestinationBack.Add(flight);
                            }
                        }

                        // A round trip needs at least one outbound and one return flight, and a
                        // one-way trip needs outbound flights. Any other trip type fails both
                        // tests and is logged as invalid.
                        if ((query.TripType == AirplaneTripType.RoundTrip && result != null && result.UserSessionId.Length > 0 && result.FareDestinationBack.Count > 0 && result.FareDestinationTo.Count > 0)
                            || (query.TripType == AirplaneTripType.OneWay && result != null && result.UserSessionId.Length > 0 && result.FareDestinationTo.Count > 0))
                        {
                            // A new FareComponent is created before the fare is read; if the fare
                            // cell is empty, FareAmountTotal keeps whatever value the constructor
                            // gave it.
                            result.FareComponent = new FareComponent();


                            strXPathExpression = topXPathExpression + @"/TABLE[1]/TR/TD[2]/b/text()";
                            String fareAmount = path.RunXPathExpressionText(document, strXPathExpression, false);
                            if (fareAmount.Length > 0)
                            {
                                // The fare text is split on spaces into a currency and an amount,
                                // which are joined again without a space for
                                // Currency.ParseCurrency. The result of ParseCurrency is then
                                // split on a space into the two values passed to the Currency
                                // constructor.
                                String locCurrency = fareAmount.Split(' ')[0].Trim();
                                String locvalue = fareAmount.Split(' ')[1].Trim();
                                String[] strArray = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(locCurrency + locvalue).Split(' ');
                                result.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(strArray[0], strArray[1]);

                            }

                            // Only an offer with a fare amount is saved.
                            if (result.FareComponent.FareAmountTotal != null)
                            {
                                this.SaveIternaryItemsToCache(result, query, currenSessionKey);
                            }
                            else
                            {
                                // An offer with no fare is logged as an info entry together with
                                // its data, and is not cached.
                                LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + result));
                            }
                        }
                        else
                        {
                            // An offer without the flights its trip type needs is logged with its
                            // data and skipped, and the loop goes on to the next offer.
                            LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + result));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or caching ends the whole extraction; offers already
                // saved stay in the cache.
                LogError(ex);
            }
        }

        /// <summary>
        /// Builds the form body as name=value pairs joined by "&amp;", with a trailing "&amp;".
        /// Values are appended as they are, and this method does no URL encoding. The parameter
        /// query supplies the trip data.
        /// </summary>
        private String CreatePostParameters(AirplaneQuery query, string templateSessionId)
        {
            if (this.query == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder stringbuilder = new StringBuilder();
            String cabinClass = String.Empty;
            // These pairs have fixed values; only sessionid and the pairs after ONEWAY depend on
            // the search.
            stringbuilder.AppendFormat("simpleMode={0}", "false");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("sessionid={0}", templateSessionId);
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("cmd={0}", "b2cwizard.query");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("open_jaw={0}", "");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("depDepartureAt={0}", "true");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("retDepartureAt={0}", "true");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("b2clogin={0}", "true");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("design={0}", "RQ");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("trip_search={0}", "true");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("GDS={0}", "on");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("CHARTER={0}", "CHARTER");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("WEB={0}", "WEB");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("STADAF={0}", "STADAF");
            stringbuilder.Append("&");
            // A round trip sends "R", and every other trip type sends "O".
            stringbuilder.AppendFormat("ONEWAY={0}", (query.TripType == AirplaneTripType.RoundTrip) ? "R" : "O");
            stringbuilder.Append("&");
            // direct_flights is sent with an empty value and only for nonstop searches; otherwise
            // the pair is omitted.
            if (query.NonstopFlight)
            {
                stringbuilder.AppendFormat("direct_flights={0}", "");
                stringbuilder.Append("&");
            }
            stringbuilder.AppendFormat("origin={0}", query.From);
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("destination={0}", query.To);
            stringbuilder.Append("&");
            // Business maps to "C", Economy to "Y" and First to "F"; any other class sends
            // service_class with an empty value.
            if (query.CabinClass == FlightAirplaneCabinClass.Business)
            {
                cabinClass = "C";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.Economy)
            {
                cabinClass = "Y";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.First)
            {
                cabinClass = "F";
            }
            stringbuilder.AppendFormat("service_class={0}", cabinClass);
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("airlines={0}", "0");
            stringbuilder.Append("&");
            // The departure date is sent as separate two-letter day and month fields, without a
            // year.
            stringbuilder.AppendFormat("DEPDAY1={0}", query.Departure.Date.GetTwoLetterDay());
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("DEPMONTH1={0}", query.Departure.Date.GetTwoLetterMonth());
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("deptime={0}", "");
            stringbuilder.Append("&");
            // The return date and time fields are sent only for round trips, so one-way searches
            // never read query.Return here.
            if (query.TripType == AirplaneTripType.RoundTrip)
            {
                stringbuilder.AppendFormat("DEPDAY2={0}", query.Return.Date.GetTwoLetterDay());
                stringbuilder.Append("&");
                stringbuilder.AppendFormat("DEPMONTH2={0}", query.Return.Date.GetTwoLetterMonth());
                stringbuilder.Append("&");
                stringbuilder.AppendFormat("rettime={0}", "");
                stringbuilder.Append("&");
            }
            // Flexible dates send "3" and fixed dates send "0", separately for outbound and
            // return.
            stringbuilder.AppendFormat("flex_out={0}", (query.FlexibilityDeparture) ? "3" : "0");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("flex_in={0}", (query.FelxibilityReturn) ? "3" : "0");
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("adults={0}", query.PassengerAmountAdults);
            stringbuilder.Append("&");
            // The child count is sent as childyouth, and infants are sent on their own.
            stringbuilder.AppendFormat("childyouth={0}", query.PassengerAmountChildern);
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("infants={0}", query.PassengerAmountInfants);
            stringbuilder.Append("&");
            stringbuilder.AppendFormat("CONTINUE={0}", "Flüge und Preise anzeigen");
            stringbuilder.Append("&");
            return stringbuilder.ToString();
        }

        /// <summary>
        /// Every error is stored with the current search details once GetItems has assigned query;
        /// an error before that is stored without them.
        /// </summary>
        public virtual void LogError(Exception ex)
        {
            // Errors are filed under the fully qualified class name string.
            base.SaveError(qulifiedName, ex, (query == null) ? String.Empty : FormSearchQueryDetails());
        }

        /// <summary>
        /// Formats the stored query as name=value pairs separated by ";", with no trailing
        /// separator, for error logs. It needs the query field to be set, which LogError checks
        /// before calling it. The values use the thread culture that GetItems set.
        /// </summary>
        public String FormSearchQueryDetails()
        {
            StringBuilder details = new StringBuilder();
            details.AppendFormat("CabinClass={0}", query.CabinClass);
            details.Append(";");
            details.AppendFormat("Departure={0}", query.Departure.Date);
            details.Append(";");
            details.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            details.Append(";");
            details.AppendFormat("From={0}", query.From);
            details.Append(";");
            details.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            details.Append(";");
            details.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            details.Append(";");
            details.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            details.Append(";");
            details.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            details.Append(";");
            details.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            details.Append(";");
            // Return is read for every trip type, so the query needs a Return value even for
            // one-way searches.
            details.AppendFormat("Return={0}", query.Return.Date);
            details.Append(";");
            details.AppendFormat("To={0}", query.To);
            details.Append(";");
            details.AppendFormat("TripType={0}", query.TripType);
            return details.ToString();
        }
    }
}
