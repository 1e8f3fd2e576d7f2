/*
 * Searches a merchant's flight website and turns the offers it lists into itinerary results in the
 * shared search cache. GetItems sets the thread culture and fetches the home page for session
 * cookies. It then builds the search query string, downloads the result page and hands it to
 * ExtractItems on the same thread. ExtractItems collects detail page addresses up to a cap and
 * posts one ParseFlightRouteRows call per address to a thread pool. Each worker reads the search
 * state that GetItems stored in instance fields (helpers, cookies, query, session key, search
 * URL), so GetItems has to run first; every failure goes through LogError, which reads the query
 * as well.
 */
#define CODE_ANALYSIS

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    #region Directives

    using System.Diagnostics;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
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
    using FenriTor.Indexus.Common.IndexusInterface;
    using FenriTor.Indexus.Common.Pool;
    using FenriTor.Indexus.ObjectModel.Basic.Currency;
    using FenriTor.Indexus.ObjectModel.Basic.DateTime;
    using FenriTor.Indexus.ObjectModel.Basic.Fee;
    using FenriTor.Indexus.ObjectModel.Basic.Flight;
    using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
    using FenriTor.Indexus.ObjectModel.Branches.Query;
    using FenriTor.Indexus.ObjectModel.SearchBase;

    using DateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;
    using Currency = FenriTor.Indexus.ObjectModel.Basic.Currency.Currency;
    #endregion Directives

    /// <summary>
    /// Merchant loader whose per-search state lives in instance fields rather than in parameters.
    /// Each GetItems call overwrites those fields, and the pool threads started by ExtractItems
    /// keep reading them after GetItems returns. Two searches run on one instance at once would
    /// therefore share cookies, query and session key.
    /// </summary>
    [Serializable]
    public class Opodo : TemplateBase, FenriTor.Indexus.Common.IndexusInterface.ITemplateBase
    {
        #region Constants 

        /// <summary>
        /// Cookie name that GetItems looks up in the session cookies to get the value passed to
        /// ExtractItems. If the cookie is absent, the CookieCollection indexer yields null, reading
        /// Value throws, and the catch in GetItems logs the error, so no items are extracted.
        /// </summary>
        private const string constSessionID = "JSESSIONID";
        /// <summary>
        /// Start marker of a script element. Both page parsers repeatedly cut from this marker
        /// through the next closing script tag, so script bodies never reach the XML parser.
        /// </summary>
        private const string scriptOpenTag = "<script ";

        #endregion Constants 

        #region Variables

        /// <summary>
        /// A recommendation id is appended to this prefix to form each detail page address; those
        /// addresses are the keys of the table that ExtractItems hands to the workers.
        /// </summary>
        private string detailBaseUrl = "http://www.opodo.de/opodo/FlightDetailsServlet?RECOMM_REF=";
        /// <summary>
        /// GetItems keeps the part up to and including the '?' and appends a fresh query string.
        /// The finished value is later stored as the redirect path of every result.
        /// </summary>
        private string baseUrl = "http://www.opodo.de/opodo/AvailabilityServlet?";
        /// <summary>
        /// Caller's session key, set by GetItems. It is used for SaveData, cache keys,
        /// RegisterForStartSearch and UserSessionId. ExtractItems only null-checks its own second
        /// parameter and uses this field instead.
        /// </summary>
        private string currenSessionKey;

        /// <summary>
        /// Session cookies from the home page request. They are sent with the search request and
        /// with every detail request made by the workers, and they are copied into each result's
        /// redirect data.
        /// </summary>
        private CookieCollection cc = null;
        /// <summary>
        /// Created anew by each GetItems call and shared by ExtractItems and all worker threads for
        /// downloading and XHTML conversion.
        /// </summary>
        private WebHelper webHelper = null;
        /// <summary>
        /// Used only by ExtractItems to read the gross total; ParseFlightRouteRows creates its own
        /// local instance.
        /// </summary>
        private FenriTor.Indexus.Common.Helper.XPath xpathHelper = null;

        /// <summary>
        /// Home page address, fetched only so that the session cookies can be collected before
        /// searching.
        /// </summary>
        private string uri = @"http://www.opodo.de/Jsp/opodo/SearchServlet?Int_IdHO_1.0_ENAV_FLI&locale=de_DE";
        /// <summary>
        /// Set by GetItems from the caller's query. CreateQueryString, the workers and
        /// FormSearchQueryDetails read it, and LogError goes through FormSearchQueryDetails, so it
        /// needs to be set before an error is logged.
        /// </summary>
        private AirplaneQuery query;

        /// <summary>
        /// Upper bound on the number of detail pages collected per search. It starts at 30, and
        /// GetItems replaces it only when the caller passes a positive maxItems.
        /// </summary>
        private int maxItemsToCollect = 30;

        /// <summary>
        /// Merchant name returned by Name and passed to RegisterForStartSearch.
        /// </summary>
        private string locName = "Opodo";    
        /// <summary>
        /// Passed to SaveError as the source of every logged error.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Opodo";
        /// <summary>
        /// Returned by PresentationName and written into NumberMerchant of each parsed flight.
        /// </summary>
        private string presentationName = "http://www.opodo.de/";

        #endregion Variables

        #region Propertys

        /// <summary>
        /// Name of the merchant.
        /// </summary>
        public override string Name
        {
            get { return this.locName; }
        }

        /// <summary>
        /// Qualified name of the merchant.
        /// </summary>
        public override string QulifiedName
        {
            get { return this.qulifiedName; }
        }

        /// <summary>
        /// The value is stored as NumberMerchant on every Flight built from a detail page.
        /// </summary>
        public override string PresentationName
        {
            [DebuggerStepThrough]
            get { return this.presentationName; }
        }

        #endregion Propertys

        /// <summary>
        /// Starts a search: stores the search state, gets cookies, sends the search request and
        /// extracts the offers. The method itself returns nothing; results reach the cache later,
        /// from the pool threads posted by ExtractItems.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            // Any failure, including a query of a type other than AirplaneQuery, ends the search
            // here and is only logged.
            try
            {
                // The culture applies to work done on this thread, such as the number formatting
                // in CreateQueryString. The pool threads that parse detail pages keep their own
                // culture.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;

                // Zero or a negative count keeps the current cap, which is 30 unless an earlier
                // call on this instance changed it.
                if (maxItems > 0)
                    this.maxItemsToCollect = maxItems;

                this.currenSessionKey = sessionID;
                // The cast throws InvalidCastException for any other query type, and the catch
                // below logs it.
                this.query = (AirplaneQuery)query;

                Uri requestUrl = new Uri(this.uri);

                // New helper instances replace those of an earlier call; the workers of that
                // earlier call share these fields too.
                this.webHelper = new WebHelper();
                this.xpathHelper = new FenriTor.Indexus.Common.Helper.XPath();

                // Download homepage for cookies.
                this.cc = this.webHelper.GetSession(requestUrl);

                // Waits two seconds after the cookie request before sending the search request.
                Thread.Sleep(2000);

                // CreateQueryString reads both its parameter and this.query, so the field has to
                // be assigned before this call.
                string query_args = CreateQueryString(this.query);
                // The field keeps the search URL for the redirect path; the query string replaces
                // the one of an earlier call on this instance.
                this.baseUrl = this.baseUrl.Substring(0, this.baseUrl.IndexOf('?') + 1) + query_args;

                string pageContent = string.Empty;

                // Convert home page to xhtml.
                pageContent = this.webHelper.ConvertToXHtml(this.webHelper.GetPage(new Uri(this.baseUrl), string.Empty, this.cc));
                // The search result page is parsed synchronously here; only the detail pages are
                // handled on pool threads.
                ExtractItems(pageContent, this.cc[constSessionID].Value);
            }
            catch (Exception ex)
            {
                // Exceptions do not reach the caller; an empty search simply produces no cached
                // items.
                LogError(ex);
            }
        }

        /// <summary>
        /// Reads the search result page and posts one detail page job per recommendation id to the
        /// thread pool. At most maxItemsToCollect jobs are posted, and the search is registered
        /// with that count just before posting. Nothing is registered when the page yields no gross
        /// total or no ids.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // A null page is logged and ends the method before anything is registered or posted.
            if (content == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                return;
            }

            // The parameter is only checked here; the rest of the method uses the currenSessionKey
            // field.
            if (currentSessionKey == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                return;
            }

            // Waits half a second before parsing the page.
            Thread.Sleep(500);

            // Keys are detail page addresses and values the gross total string. Hashtable.Add
            // throws on a duplicate key, so a recommendation id that appears twice ends extraction
            // in the catch below, before anything is registered or posted.
            Hashtable items = new Hashtable();
            try
            {
                 XmlDocument xDoc = new XmlDocument();
                 // With no resolver, LoadXml does not fetch external DTDs or entities that the
                 // page refers to.
                 xDoc.XmlResolver = null;

                // Each pass keeps the text before the first script start tag and the text after
                // the first closing script tag, skipping its 9 characters. For example, "a<script
                // x>b</script>c" becomes "ac". The body runs once before the condition is checked,
                // and the loop repeats until no start tag remains.
                do
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append(content.Substring(0, content.IndexOf(scriptOpenTag)));
                    stringBuilder.Append(content.Substring(content.IndexOf("</script>") + 9));

                    content = stringBuilder.ToString();
                }
                while (content.Contains(scriptOpenTag));

                // When a '}' remains, everything from the first '}' up to the marker comment is
                // dropped. The marker must be present: without it IndexOf returns -1, Substring
                // throws, and the catch logs the error.
                if (content.Contains("}"))
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append(content.Substring(0, content.IndexOf("}")));
                    stringBuilder.Append(content.Substring(content.IndexOf(@"<!-- END : Code for sorting highlighting etc. of the Header which is NO LONGER EXISTANT - SO HAVE REMOVED ALL OF IT -->")));

                    content = stringBuilder.ToString();
                }

                // Drops the cell and row end tags that directly precede the body end tag. LoadXml
                // rejects any end tag that has no matching open element.
                content = content.Replace("</td></tr></body>", "</body>");

                // LoadXml throws XmlException on markup that is not well-formed, which ends
                // extraction in the catch. After a successful load the parsed page is stored with
                // SaveData under the session key.
                xDoc.LoadXml(content);
                SaveData(xDoc, this.currenSessionKey);

                XmlElement xRoot = xDoc.DocumentElement;

                // Input elements directly under body; each value attribute holds a bracketed,
                // comma-separated id list.
                XmlNodeList xNodeList = xRoot.SelectNodes("/html/body/input");

                string grossTotalXPathExpression = "/html/body/input/table/tr/td/table/tr[2]/td/span/text()";
                string grossTotal = this.xpathHelper.RunXPathExpressionText(xDoc, grossTotalXPathExpression, false);

                // An empty or missing total means the page is treated as having no offers: nothing
                // is collected, registered or posted.
                if (!string.IsNullOrEmpty(grossTotal))
                {
                    // Delte last caracter '?'.
                    grossTotal = grossTotal.Substring(0, grossTotal.Length - 1);

                    // Every input element contributes ids until the cap is reached; all collected
                    // addresses share the same gross total.
                    for (int i = 0; i < xNodeList.Count; i++)
                    {
                        string detailPageUrl = string.Empty;
                        string recoContent = string.Empty;
                        XmlElement xNode = (XmlElement)xNodeList[i];
                        recoContent = xNode.GetAttribute("current_page_reco_list");

                        // A missing value attribute makes Attributes["value"] null and the access
                        // throws. The first and last characters are then cut off and the rest is
                        // split on commas. For example "[x,101,102]" becomes "x,101,102", giving
                        // three parts.
                        recoContent = xNode.Attributes["value"].Value;
                        recoContent = recoContent.Substring(1, recoContent.Length - 2);
                        string[] reco_ids = recoContent.Split(",".ToCharArray());

                        // Get details ID.
                        for (int j = 1; j < reco_ids.Length; j++)
                        {
                            // The loop starts at index 1, so part 0 never becomes an address; with
                            // the example above, ids 101 and 102 produce two detail addresses.
                            detailPageUrl = this.detailBaseUrl + reco_ids[j];
                            // Once the cap is reached, break leaves only the inner loop. The outer
                            // loop keeps going, but every later input breaks on its first id, so
                            // nothing more is added.
                            if (items.Count < this.maxItemsToCollect)
                                items.Add(detailPageUrl, grossTotal);
                            else
                                break;
                        }
                    }

                    if (items.Count > 0)
                    {
                        // Called with the final number of detail pages before any job is posted.
                        RegisterForStartSearch(query, currenSessionKey, this.locName, items.Count);

                        // Delegate part goes here.
                        DeletegateDetailDoc del = new DeletegateDetailDoc(ParseFlightRouteRows);
                        // The pool is initialised before the first PostRequest.
                        ThreadPoolManagementRequestDetail.ThreadPoolInit();
                        foreach (DictionaryEntry item in items)
                        {
                            // The argument order matches ParseFlightRouteRows: the detail address
                            // first, then the gross total string.
                            object[] args = new object[2] { item.Key.ToString(), item.Value.ToString() };
                            // Hashtable enumeration order is unspecified, so jobs are not posted
                            // in the order the ids appeared on the page.
                            ThreadPoolManagementRequestDetail.PostRequest(del, args);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Runs on a pool thread once per detail address. It downloads the page and first removes
        /// this merchant's cached entries that have no results. It then parses the outbound and
        /// return segment tables into Flight objects and reads the fares. The finished itinerary is
        /// saved to the cache only when it passes the trip type check and a total price is present.
        /// Any exception drops this one page.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ParseFlightRouteRows(string detailPageUrl, string returnAirport)
        {
            string pageContent = string.Empty;
            try
            {
                // Uses the cookies and helper shared from GetItems, so those fields must still
                // belong to the same search.
                pageContent = this.webHelper.ConvertToXHtml(this.webHelper.GetPage(new Uri(detailPageUrl), string.Empty, this.cc));
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;

                // Same script removal as in ExtractItems. The '}' cut and the body end tag repair
                // are not applied here.
                do
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append(pageContent.Substring(0, pageContent.IndexOf(scriptOpenTag)));
                    stringBuilder.Append(pageContent.Substring(pageContent.IndexOf("</script>") + 9));

                    pageContent = stringBuilder.ToString();
                }
                while (pageContent.Contains(scriptOpenTag));

                xDoc.LoadXml(pageContent);
                // Stores the parsed detail page under the session key before any field is read.
                SaveData(xDoc, this.currenSessionKey);

                XmlElement xRoot = xDoc.DocumentElement;

                // In this code, the td[1] table fills FareDestinationTo and the td[3] table fills
                // FareDestinationBack.
                XmlNodeList depTable = xRoot.SelectNodes("/html/body/div/div/table/td[1]/table");
                XmlNodeList retTable = xRoot.SelectNodes("/html/body/div/div/table/td[3]/table");
                // A fresh helper per call, so concurrent workers do not share one instance.
                FenriTor.Indexus.Common.Helper.XPath xpathHelper = new FenriTor.Indexus.Common.Helper.XPath();

                // When neither table exists, the method ends without touching the cache or logging
                // anything.
                if ((depTable != null && depTable.Count > 0) || (retTable != null && retTable.Count > 0))
                {
                    // There are routes. Process it.

                    // Cancel all flights without entries
                    string idCache = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
                    // The cache key combines the session key and the query id, so all workers of
                    // one search read and write the same entry.
                    SearchItemCache searchItemCache = GetAvailableItemToMemCached(idCache);
                    // Removes this merchant's entries whose HasResults is false. After a removal
                    // the next element slides into slot i, and i-- makes the loop test that slot
                    // again. For example, removing at index 2 leaves i at 2 for the next check.
                    if (searchItemCache != null && searchItemCache.Result != null && searchItemCache.Result.Count > 0)
                        for (int i = 0; i < searchItemCache.Result.Count; i++)
                        {
                            ItineraryResultBase removeThis = searchItemCache.Result[i];
                            if (!removeThis.HasResults && removeThis.MerchantID == this.MerchantId)
                            {
                                searchItemCache.Result.Remove(removeThis);
                                i--;
                            }
                        }
                    // Written back whether or not anything was removed, including when the lookup
                    // returned null.
                    SaveAvailableItemSharedCache(idCache, searchItemCache);
                    // Cancel all flights without entries

                    ItineraryResultBase itemToAddToCollection = new ItineraryResultBase();

                    // Marked as having results, so the cleanup step above does not remove it when
                    // later detail pages run.
                    itemToAddToCollection.HasResults = true;
                    itemToAddToCollection.FareDestinationBack = new List<Flight>();
                    itemToAddToCollection.FareDestinationTo = new List<Flight>();
                    itemToAddToCollection.AffiliatePath = TemplateAffliliatePath;
                    // The redirect data carries the full search address built in GetItems together
                    // with the session cookies.
                    itemToAddToCollection.RedirectData.Path = this.baseUrl;
                    itemToAddToCollection.RedirectData.CookieCollection = this.cc;
                    itemToAddToCollection.UserSessionId = this.currenSessionKey;
                    itemToAddToCollection.MerchantID = this.MerchantId;
                    itemToAddToCollection.TemplateID = this.TemplateId;

                    // Outbound segments. Every row index below is relative to the td[1] table.
                    if (depTable != null && depTable.Count > 0)
                    {
                        string basePossition = "/html/body/div/div/table/td[1]/table";
                        string flightNumberPosition = basePossition + "/tr[1]/td[2]/text()";
                        string numberOfFlightsOut = xpathHelper.RunXPathExpressionText(xDoc, flightNumberPosition, false);

                        int countFlights = 0;
                        // The header cell either says Direktflug, which means one segment, or
                        // carries a stop count after the first comma. The segment count is stops +
                        // 1, read from three characters past the comma up to the first &nbsp. For
                        // example, a count of 1 yields two segments.
                        if (numberOfFlightsOut.IndexOf("Direktflug") > 0)
                        {
                            countFlights = 1;
                        }
                        else
                        {
                            numberOfFlightsOut = numberOfFlightsOut.Substring(numberOfFlightsOut.IndexOf(",") + 3);
                            countFlights = int.Parse(numberOfFlightsOut.Substring(0, numberOfFlightsOut.IndexOf("&nbsp")).Trim()) + 1;
                        }

                        // Row cursor across all segments. Without the extra skip at the departure
                        // row, segment 1 uses rows 3, 4 and 5 for departure, arrival and details.
                        // Segment 2 uses rows 8, 9 and 10, and segment 3 uses rows 12, 13 and 14.
                        // Row 1 holds the header.
                        int UpdatePossition = 0;
                        for (int j = 0; j < countFlights; j++)
                        {
                            // The header date is read anew for every segment, so all segments
                            // start from the same date. Only an arrival after midnight moves a
                            // segment's arrival date to the next day.
                            string flightDateStringPosition = basePossition + "/tr[1]/td[2]/span/text()";
                            string flightDateString = xpathHelper.RunXPathExpressionText(xDoc, flightDateStringPosition, false);

                            if (j == 0)
                                UpdatePossition += 2;
                            if (j == 1)
                                UpdatePossition += 1;

                            UpdatePossition += 1;
                            string DepartureCity = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/text()", UpdatePossition);
                            DepartureCity = xpathHelper.RunXPathExpressionText(xDoc, DepartureCity, false);
                            // A departure row without '(' is taken as an extra row: the cursor
                            // moves one row down, which shifts every later row of this and the
                            // following segments.
                            if (DepartureCity.IndexOf('(') < 0)
                            {
                                UpdatePossition += 1;
                                DepartureCity = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/text()", UpdatePossition);
                                DepartureCity = xpathHelper.RunXPathExpressionText(xDoc, DepartureCity, false);
                            }
                            // Text with at least one '(' takes the contents of the last pair, so
                            // "Name (X) (ABC)" gives "ABC". Text with no '(' gives everything
                            // before the first ')'. If ')' is missing too, Substring throws and
                            // the page is dropped.
                            if (DepartureCity.Split('(').Length == 1)
                                DepartureCity = DepartureCity.Substring(DepartureCity.IndexOf("(") + 1, DepartureCity.IndexOf(")") - DepartureCity.IndexOf("(") - 1).Trim();
                            else
                                DepartureCity = DepartureCity.Substring(DepartureCity.LastIndexOf("(") + 1, DepartureCity.LastIndexOf(")") - DepartureCity.LastIndexOf("(") - 1).Trim();

                            // The airport name is the span inside the same list item as the city
                            // text.
                            string DepartureAirport = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/span/text()", UpdatePossition);
                            DepartureAirport = xpathHelper.RunXPathExpressionText(xDoc, DepartureAirport, false);

                            DateTime Departure = new DateTime();
                            string DepartureTimeValue = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[3]/span/text()", UpdatePossition);
                            DepartureTimeValue = xpathHelper.RunXPathExpressionText(xDoc, DepartureTimeValue, false);
                            // The time text is split at ':' into hour and minute, so "07:45" gives
                            // Time(7, 45). Text without a ':' or with non-numeric parts throws,
                            // and the outer catch drops the whole page.
                            Departure.Time = new Time(int.Parse(DepartureTimeValue.Split(':')[0].Trim()), int.Parse(DepartureTimeValue.Split(':')[1].Trim()));

                            // The first attempt uses System.DateTime.Parse with the current
                            // thread's culture. The fallback splits the header at spaces, parses
                            // parts 1 and 3 as numbers and maps part 2 through
                            // HelperDateTime.MapGermanMonth; part 0 is ignored. If both fail, the
                            // error is logged and Date keeps its default.
                            try
                            {
                                Departure.Date = new Date(System.DateTime.Parse(flightDateString));
                            }
                            catch
                            {
                                try
                                {
                                    Departure.Date = new Date(int.Parse(flightDateString.Split(' ')[1].Trim()), HelperDateTime.MapGermanMonth(flightDateString.Split(' ')[2].Trim()), int.Parse(flightDateString.Split(' ')[3].Trim()));
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                }
                            }

                            // The arrival row directly follows the departure row and uses the same
                            // list item layout.
                            UpdatePossition += 1;
                            string ArrivalCity = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/text()", UpdatePossition);
                            ArrivalCity = xpathHelper.RunXPathExpressionText(xDoc, ArrivalCity, false);
                            if (ArrivalCity.Split('(').Length == 1)
                                ArrivalCity = ArrivalCity.Substring(ArrivalCity.IndexOf("(") + 1, ArrivalCity.IndexOf(")") - ArrivalCity.IndexOf("(") - 1).Trim();
                            else
                                ArrivalCity = ArrivalCity.Substring(ArrivalCity.LastIndexOf("(") + 1, ArrivalCity.LastIndexOf(")") - ArrivalCity.LastIndexOf("(") - 1).Trim();
                            string ArrivalAirport = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/span/text()", UpdatePossition);
                            ArrivalAirport = xpathHelper.RunXPathExpressionText(xDoc, ArrivalAirport, false);

                            DateTime Arrival = new DateTime();
                            string ArrivalTimeValue = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[3]/span/text()", UpdatePossition);
                            ArrivalTimeValue = xpathHelper.RunXPathExpressionText(xDoc, ArrivalTimeValue, false);
                            Arrival.Time = new Time(int.Parse(ArrivalTimeValue.Split(':')[0].Trim()), int.Parse(ArrivalTimeValue.Split(':')[1].Trim()));

                            try
                            {
                                // Arrival uses the same header date as departure; an arrival
                                // after midnight is moved to the next day below.
                                Arrival.Date = new Date(System.DateTime.Parse(flightDateString));
                            }
                            catch
                            {
                                try
                                {
                                    Arrival.Date = new Date(int.Parse(flightDateString.Split(' ')[1].Trim()), HelperDateTime.MapGermanMonth(flightDateString.Split(' ')[2].Trim()), int.Parse(flightDateString.Split(' ')[3].Trim()));
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                }
                            }

                            // Details row: the link text in li[2] holds the airline and flight
                            // number, li[3] the aircraft type, and li[5] a code share note.
                            UpdatePossition += 1;
                            string FlightNumber = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[2]/a/text()", UpdatePossition);
                            FlightNumber = xpathHelper.RunXPathExpressionText(xDoc, FlightNumber, false);
                            // For a link text "Name (AB 123)", NumberNum becomes "AB 123" and
                            // Airline becomes "Name " (the trailing space is kept). A text without
                            // '(' makes Substring throw, and the page is dropped.
                            string flightType = FlightNumber.Substring(FlightNumber.IndexOf('(') + 1, FlightNumber.IndexOf(')') - FlightNumber.IndexOf('(') - 1).Trim();
                            string AirlineType = FlightNumber.Substring(0, FlightNumber.IndexOf('('));

                            string AirplaneKindType = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[3]/text()", UpdatePossition);
                            AirplaneKindType = xpathHelper.RunXPathExpressionText(xDoc, AirplaneKindType, false);

                            string CodeShareFligth = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[5]/text()", UpdatePossition);
                            CodeShareFligth = xpathHelper.RunXPathExpressionText(xDoc, CodeShareFligth, false);
                            // Any text in li[5] marks the segment as code share; the string "true"
                            // or "false" is turned back into a bool when the Flight is filled.
                            if (CodeShareFligth.Length > 0)
                                CodeShareFligth = "true";
                            else
                                CodeShareFligth = "false";

                            TimeSpan timeTotal = new TimeSpan();
                            TimeSpan Dept = new TimeSpan(Departure.Time.Hour, Departure.Time.Minute, Departure.Time.Second);
                            TimeSpan arrv = new TimeSpan(Arrival.Time.Hour, Arrival.Time.Minute, Arrival.Time.Second);


                            // When the arrival clock time is not later than the departure time,
                            // the flight is taken to cross midnight, so the span runs from
                            // departure to the end of the day and on to arrival. For example,
                            // 22:30 out and 01:15 in gives 24:00 - 22:30 + 01:15 = 2 h 45 min.
                            // Only clock times are compared, so the result is at most one day,
                            // kept as 24:00 for equal times. Such an arrival is the next day.
                            if (arrv > Dept) timeTotal = arrv - Dept;
                            else
                            {
                                timeTotal = new TimeSpan(24, 0, 0) - Dept + arrv;
                                // Going through System.DateTime.AddDays carries month and year
                                // ends, so the last day of a month moves to the first day of the
                                // next.
                                Arrival.Date = new Date(new System.DateTime(Arrival.Date.Year, Arrival.Date.Month, Arrival.Date.Day).AddDays(1));
                            }

                            DateTime duration = new DateTime();
                            // TotalHours is used rather than Hours because the 24-hour case has
                            // Days = 1 and Hours = 0. For example, a span of 13 h 5 min gives
                            // Time(13, 5).
                            duration.Time = new Time((int)timeTotal.TotalHours, timeTotal.Minutes);

                            Flight fl = new Flight();
                            fl.FlightInformation = new FlightInformation();

                            fl.NumberMerchant = PresentationName;
                            fl.Airline = AirlineType;
                            fl.NumberNum = flightType;
                            fl.FlightInformation.ArrivalAt = ArrivalCity;
                            fl.FlightInformation.DepartureFrom = DepartureCity;
                            // Every segment is stored with zero stops; a connection appears as
                            // several Flight entries in the same list.
                            fl.FlightInformation.AddNoOfStops = 0;
                            fl.FlightInformation.AddAirplaneType = AirplaneKindType;
                            fl.FlightInformation.FlightInfoDepartureTerminal = DepartureAirport;
                            fl.FlightInformation.ArrivalTerminal = ArrivalAirport;
                            fl.FlightInformation.AddFlyTime = duration.Time;
                            fl.FlightInformation.DepartureDateTime = Departure;
                            fl.FlightInformation.ArrivalDateTime = Arrival;
                            fl.CodeShare = bool.Parse(CodeShareFligth);
                            itemToAddToCollection.FareDestinationTo.Add(fl);

                            // Skips the row after the details row; together with the cursor steps
                            // at the top of the loop this gives the row pattern traced above.
                            UpdatePossition += 1;
                        }
                    }
                    // Return segments: this block repeats the outbound parsing step for step, but
                    // reads from the td[3] table. Any change to the row layout has to be made in
                    // both blocks.
                    if (retTable != null && retTable.Count > 0)
                    {
                        string basePossition = "/html/body/div/div/table/td[3]/table";
                        string flightNumberPosition = basePossition + "/tr[1]/td[2]/text()";
                        string numberOfFlightsOut = xpathHelper.RunXPathExpressionText(xDoc, flightNumberPosition, false);

                        int countFlights = 0;
                        // Same header rule as outbound: "Direktflug" gives one segment, otherwise
                        // the stop count after the comma plus one.
                        if (numberOfFlightsOut.IndexOf("Direktflug") > 0)
                        {
                            countFlights = 1;
                        }
                        else
                        {
                            numberOfFlightsOut = numberOfFlightsOut.Substring(numberOfFlightsOut.IndexOf(",") + 3);
                            countFlights = int.Parse(numberOfFlightsOut.Substring(0, numberOfFlightsOut.IndexOf("&nbsp")).Trim()) + 1;
                        }

                        // Row cursor restarted at 0 for the return table, with the same row
                        // pattern as outbound.
                        int UpdatePossition = 0;
                        for (int j = 0; j < countFlights; j++)
                        {
                            string flightDateStringPosition = basePossition + "/tr[1]/td[2]/span/text()";
                            string flightDateString = xpathHelper.RunXPathExpressionText(xDoc, flightDateStringPosition, false);

                            if (j == 0)
                                UpdatePossition += 2;
                            if (j == 1)
                                UpdatePossition += 1;

                            UpdatePossition += 1;
                            string DepartureCity = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/text()", UpdatePossition);
                            DepartureCity = xpathHelper.RunXPathExpressionText(xDoc, DepartureCity, false);
                            if (DepartureCity.IndexOf('(') < 0)
                            {
                                UpdatePossition += 1;
                                DepartureCity = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/text()", UpdatePossition);
                                DepartureCity = xpathHelper.RunXPathExpressionText(xDoc, DepartureCity, false);
                            }
                            if (DepartureCity.Split('(').Length == 1)
                                DepartureCity = DepartureCity.Substring(DepartureCity.IndexOf("(") + 1, DepartureCity.IndexOf(")") - DepartureCity.IndexOf("(") - 1).Trim();
                            else
                                DepartureCity = DepartureCity.Substring(DepartureCity.LastIndexOf("(") + 1, DepartureCity.LastIndexOf(")") - DepartureCity.LastIndexOf("(") - 1).Trim();

                            string DepartureAirport = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/span/text()", UpdatePossition);
                            DepartureAirport = xpathHelper.RunXPathExpressionText(xDoc, DepartureAirport, false);

                            DateTime Departure = new DateTime();
                            string DepartureTimeValue = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[3]/span/text()", UpdatePossition);
                            DepartureTimeValue = xpathHelper.RunXPathExpressionText(xDoc, DepartureTimeValue, false);
                            Departure.Time = new Time(int.Parse(DepartureTimeValue.Split(':')[0].Trim()), int.Parse(DepartureTimeValue.Split(':')[1].Trim()));

                            try
                            {
                                Departure.Date = new Date(System.DateTime.Parse(flightDateString));
                            }
                            catch
                            {
                                try
                                {
                                    Departure.Date = new Date(int.Parse(flightDateString.Split(' ')[1].Trim()), HelperDateTime.MapGermanMonth(flightDateString.Split(' ')[2].Trim()), int.Parse(flightDateString.Split(' ')[3].Trim()));
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                }
                            }

                            UpdatePossition += 1;
                            string ArrivalCity = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/text()", UpdatePossition);
                            ArrivalCity = xpathHelper.RunXPathExpressionText(xDoc, ArrivalCity, false);
                            if (ArrivalCity.Split('(').Length == 1)
                                ArrivalCity = ArrivalCity.Substring(ArrivalCity.IndexOf("(") + 1, ArrivalCity.IndexOf(")") - ArrivalCity.IndexOf("(") - 1).Trim();
                            else
                                ArrivalCity = ArrivalCity.Substring(ArrivalCity.LastIndexOf("(") + 1, ArrivalCity.LastIndexOf(")") - ArrivalCity.LastIndexOf("(") - 1).Trim();

                            string ArrivalAirport = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[1]/span/text()", UpdatePossition);
                            ArrivalAirport = xpathHelper.RunXPathExpressionText(xDoc, ArrivalAirport, false);

                            DateTime Arrival = new DateTime();
                            string ArrivalTimeValue = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[3]/span/text()", UpdatePossition);
                            ArrivalTimeValue = xpathHelper.RunXPathExpressionText(xDoc, ArrivalTimeValue, false);
                            Arrival.Time = new Time(int.Parse(ArrivalTimeValue.Split(':')[0].Trim()), int.Parse(ArrivalTimeValue.Split(':')[1].Trim()));

                            try
                            {
                                Arrival.Date = new Date(System.DateTime.Parse(flightDateString));
                            }
                            catch
                            {
                                try
                                {
                                    Arrival.Date = new Date(int.Parse(flightDateString.Split(' ')[1].Trim()), HelperDateTime.MapGermanMonth(flightDateString.Split(' ')[2].Trim()), int.Parse(flightDateString.Split(' ')[3].Trim()));
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                }
                            }

                            UpdatePossition += 1;
                            string FlightNumber = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[2]/a/text()", UpdatePossition);
                            FlightNumber = xpathHelper.RunXPathExpressionText(xDoc, FlightNumber, false);

                            string flightType = FlightNumber.Substring(FlightNumber.IndexOf('(') + 1, FlightNumber.IndexOf(')') - FlightNumber.IndexOf('(') - 1).Trim();
                            string AirlineType = FlightNumber.Substring(0, FlightNumber.IndexOf('('));

                            string AirplaneKindType = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[3]/text()", UpdatePossition);
                            AirplaneKindType = xpathHelper.RunXPathExpressionText(xDoc, AirplaneKindType, false);

                            string CodeShareFligth = string.Format(basePossition + "/tr[{0}]/td[2]/ul/li[5]/text()", UpdatePossition);
                            CodeShareFligth = xpathHelper.RunXPathExpressionText(xDoc, CodeShareFligth, false);
                            if (CodeShareFligth.Length > 0)
                                CodeShareFligth = "true";
                            else
                                CodeShareFligth = "false";

                            TimeSpan timeTotal = new TimeSpan();
                            TimeSpan Dept = new TimeSpan(Departure.Time.Hour, Departure.Time.Minute, Departure.Time.Second);
                            TimeSpan arrv = new TimeSpan(Arrival.Time.Hour, Arrival.Time.Minute, Arrival.Time.Second);


                            // Same midnight rule as outbound, including moving the arrival date
                            // one day forward.
                            if (arrv > Dept) timeTotal = arrv - Dept;
                            else
                            {
                                timeTotal = new TimeSpan(24, 0, 0) - Dept + arrv;
                                Arrival.Date = new Date(new System.DateTime(Arrival.Date.Year, Arrival.Date.Month, Arrival.Date.Day).AddDays(1));
                            }

                            DateTime duration = new DateTime();
                            duration.Time = new Time((int)timeTotal.TotalHours, timeTotal.Minutes);

                            Flight flightBack = new Flight();
                            flightBack.FlightInformation = new FlightInformation();

                            flightBack.NumberMerchant = PresentationName;
                            flightBack.Airline = AirlineType;
                            flightBack.NumberNum = flightType;
                            flightBack.FlightInformation.ArrivalAt = ArrivalCity;
                            flightBack.FlightInformation.DepartureFrom = DepartureCity;
                            flightBack.FlightInformation.AddNoOfStops = 0;
                            flightBack.FlightInformation.AddAirplaneType = AirplaneKindType;
                            flightBack.FlightInformation.FlightInfoDepartureTerminal = DepartureAirport;
                            flightBack.FlightInformation.ArrivalTerminal = ArrivalAirport;
                            flightBack.FlightInformation.AddFlyTime = duration.Time;
                            flightBack.FlightInformation.DepartureDateTime = Departure;
                            flightBack.FlightInformation.ArrivalDateTime = Arrival;
                            flightBack.CodeShare = bool.Parse(CodeShareFligth);
                            // Return segments go to FareDestinationBack; nothing here checks that
                            // they match the outbound segments.
                            itemToAddToCollection.FareDestinationBack.Add(flightBack);

                            UpdatePossition += 1;
                        }
                    }

                    // Since && binds tighter than ||, the item qualifies either as a round trip
                    // with both lists non-empty or as a one way trip with a non-empty outbound
                    // list; a session key is needed in both cases. For example, a round trip page
                    // without a return table ends up with an empty Back list and is only logged
                    // below.
                    if (query.TripType == AirplaneTripType.RoundTrip && itemToAddToCollection != null && itemToAddToCollection.UserSessionId.Length > 0
                        && itemToAddToCollection.FareDestinationBack.Count > 0 && itemToAddToCollection.FareDestinationTo.Count > 0
                        || (query.TripType == AirplaneTripType.OneWay && itemToAddToCollection != null && itemToAddToCollection.UserSessionId.Length > 0
                        && itemToAddToCollection.FareDestinationTo.Count > 0))
                    {
                        #region Price

                        // Fare table rows 2, 3 and 4, column 5, hold the adult, child and infant
                        // prices; the total comes from a separate table in the second div.
                        FareComponent fares = new FareComponent();
                        string fpPosition = "/html/body/div/div/table";
                        string adultPrice = fpPosition + "/tr[2]/td[5]/text()";
                        adultPrice = xpathHelper.RunXPathExpressionText(xDoc, adultPrice, false);
                        string childPrice = fpPosition + "/tr[3]/td[5]/text()";
                        childPrice = xpathHelper.RunXPathExpressionText(xDoc, childPrice, false);
                        string infantPrice = fpPosition + "/tr[4]/td[5]/text()";
                        infantPrice = xpathHelper.RunXPathExpressionText(xDoc, infantPrice, false);

                        string totalPricePosition = @"/html/body/div/div[2]/table/tr[2]/td[2]/text()";
                        totalPricePosition = xpathHelper.RunXPathExpressionText(xDoc, totalPricePosition, false);

                        #region Adults Price

                        // The passenger price text is "amount currency"; "123,45 XYZ" gives the
                        // value "123,45" and the name "XYZ". A text with no space makes Split('
                        // ')[1] throw, and the page is dropped. The same Currency object is used
                        // for the tax, the service fee and the discount.
                        if (adultPrice.Length > 0)
                        {
                            string Currency_Name;
                            string Currency_Value;

                            Currency_Name = adultPrice.Split(' ')[1].Trim();
                            Currency_Value = adultPrice.Split(' ')[0].Trim();
                            Currency cur = new Currency(Currency_Value, string.Empty, Currency_Name);
                            TypeAirportTax[] taxes = new TypeAirportTax[1];
                            taxes[0] = new TypeAirportTax(cur);

                            FeeService[] fs = new FeeService[1];
                            fs[0] = new FeeService(cur);

                            FeeDiscount fd = new FeeDiscount(cur);
                            FeeDetails fde = new FeeDetails(taxes, fs, fd);

                            fares.Adults = fde;
                        }
                        #endregion Adults Price

                        #region Children Price

                        // Same split as for adults; an empty cell leaves fares.Children unset.
                        if (childPrice.Length > 0)
                        {
                            string Currency_Name;
                            string Currency_Value;

                            Currency_Name = childPrice.Split(' ')[1].Trim();
                            Currency_Value = childPrice.Split(' ')[0].Trim();
                            Currency cur = new Currency(Currency_Value, string.Empty, Currency_Name);

                            TypeAirportTax[] taxes = new TypeAirportTax[1];
                            taxes[0] = new TypeAirportTax(cur);

                            FeeService[] fs = new FeeService[1];
                            fs[0] = new FeeService(cur);

                            FeeDiscount fd = new FeeDiscount(cur);
                            FeeDetails fde = new FeeDetails(taxes, fs, fd);

                            fares.Children = fde;
                        }
                        #endregion Children Price

                        #region Infants Price

                        // Same split as for adults; an empty cell leaves fares.Infants unset.
                        if (infantPrice.Length > 0)
                        {
                            string Currency_Name;
                            string Currency_Value;

                            Currency_Name = infantPrice.Split(' ')[1].Trim();
                            Currency_Value = infantPrice.Split(' ')[0].Trim();
                            Currency cur = new Currency(Currency_Value, string.Empty, Currency_Name);

                            TypeAirportTax[] taxes = new TypeAirportTax[1];
                            taxes[0] = new TypeAirportTax(cur);

                            FeeService[] fs = new FeeService[1];
                            fs[0] = new FeeService(cur);

                            FeeDiscount fd = new FeeDiscount(cur);
                            FeeDetails fde = new FeeDetails(taxes, fs, fd);

                            fares.Infants = fde;
                        }
                        #endregion Infants Price

                        // Raw texts joined with "+|+" and closed with "+=+". For example, adult
                        // "100 X", empty child and infant cells and total "T" give "100
                        // X+|++|++|+T+=+".
                        fares.FareAmountDetails = adultPrice + "+|+" + childPrice + "+|+" + infantPrice + "+|+" + totalPricePosition + "+=+";
                        itemToAddToCollection.FareComponent = fares;

                        #region Total Price

                        // When the total text is empty, the item is neither cached nor logged. The
                        // total is written currency first: "XYZ 1.234,56" gives the value
                        // "1.234,56", then "1234,56" after removing the dots, then "1234.56" after
                        // the comma replacement. ParseCurrency receives "1234.56XYZ", and its
                        // result is split at a space into the two Currency arguments.
                        if (totalPricePosition.Length > 0)
                        {
                            string Currency_Name;
                            string Currency_Value;

                            Currency_Value = totalPricePosition.Split(' ')[1].Trim();
                            Currency_Value = Currency_Value.Replace(".", "");
                            Currency_Value = Currency_Value.Replace(",", ".");
                            Currency_Name = totalPricePosition.Split(' ')[0].Trim();

                            string cur = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(Currency_Value + Currency_Name);
                            string[] cur_parts = cur.Split(' ');
                            itemToAddToCollection.FareComponent.FareAmountTotal = new Currency(cur_parts[0], cur_parts[1]);

                            // The only place where a finished itinerary reaches the cache.
                            SaveIternaryItemsToCache(itemToAddToCollection, query, this.currenSessionKey);
                        }
                        #endregion Total Price
                        #endregion Price

                    }
                    else
                        LogError(new Exception("Info: data not added to cache because it's seems not be valid."
                                               + Environment.NewLine
                                               + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'."
                                               + Environment.NewLine
                                               + "Data:" + itemToAddToCollection.ToString()));
                }
            }
            catch (Exception ex)
            {
                // A failure on one detail page does not affect the other workers of the same
                // search.
                LogError(ex);
            }
        }

        #region More Code
        /// <summary>
        /// Builds the search query string from the query's trip type, locations, dates, cabin and
        /// passenger counts. Every parameter, including the last one, is followed by '&amp;'.
        /// </summary>
        private string CreateQueryString(AirplaneQuery query)
        {
            if (this.query == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder argument = new StringBuilder();
            string cabinClass = string.Empty;

            // The parameter value is the same literal as its name.
            argument.AppendFormat("RMSCHID={0}", "RMSCHID");
            argument.Append("&");
            // Round trip maps to "R", every other trip type to "O"; the same value is sent again
            // as TRIP_TYPE.
            argument.AppendFormat("RTRIP_TYPE={0}", (query.TripType == AirplaneTripType.RoundTrip ? "R" : "O"));
            argument.Append("&");
            argument.AppendFormat("DEFAULT_FIELDS={0}", "");
            argument.Append("&");
            argument.AppendFormat("MULTISTOP_SUBMIT={0}", "N");
            argument.Append("&");
            argument.AppendFormat("TRIP_TYPE={0}", (query.TripType == AirplaneTripType.RoundTrip ? "R" : "O"));
            argument.Append("&");
            argument.AppendFormat("B_LOCATION_1={0}", query.From);
            argument.Append("&");
            argument.AppendFormat("E_LOCATION_1={0}", query.To);
            argument.Append("&");
            // Only the day number is sent here; the month parameter carries the year followed by
            // GetTwoLetterMonth().
            argument.AppendFormat("B1_DAY={0}", query.Departure.Date.Day);
            argument.Append("&");
            argument.AppendFormat("B1_MONTH={0}", (query.Departure.Date.Year.ToString() + query.Departure.Date.GetTwoLetterMonth()));
            argument.Append("&");
            argument.AppendFormat("B_TIME_TO_PROCESS_1={0}", "ANY");
            argument.Append("&");
            // The return date is sent for one way searches as well.
            argument.AppendFormat("B2_DAY={0}", query.Return.Date.Day);
            argument.Append("&");
            argument.AppendFormat("B2_MONTH={0}", (query.Return.Date.Year.ToString() + query.Return.Date.GetTwoLetterMonth()));
            argument.Append("&");
            argument.AppendFormat("B_TIME_TO_PROCESS_2={0}", "ANY");
            argument.Append("&");
            // Nonstop searches add a zero connection limit; otherwise the parameter is left out.
            if (this.query.NonstopFlight)
            {
                argument.AppendFormat("MAX_CONNECTIONS={0}", "0");
                argument.Append("&");
            }
            // Only Economy, Business and First are mapped; any other cabin class sends an empty
            // CABIN value.
            if (query.CabinClass == FlightAirplaneCabinClass.Economy)
            {
                cabinClass = "E";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.Business)
            {
                cabinClass = "B";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.First)
            {
                cabinClass = "F";
            }
            argument.AppendFormat("CABIN={0}", cabinClass);
            argument.Append("&");
            argument.AppendFormat("PREF_AIRLINE_1_DDN_EXISTS={0}", "true");
            argument.Append("&");
            argument.AppendFormat("INC_AIRLINE_1={0}", "");
            argument.Append("&");
            argument.AppendFormat("AIRLINE_SELECTED_IN_POPUP={0}", "");
            argument.Append("&");
            argument.AppendFormat("SELECTED_AIRLINE_NAME={0}", "");
            argument.Append("&");
            // Passenger counts come straight from the query; youth passengers are not sent.
            argument.AppendFormat("NUM_OF_ADTS={0}", query.PassengerAmountAdults);
            argument.Append("&");
            argument.AppendFormat("NUM_OF_CHD={0}", query.PassengerAmountChildern);
            argument.Append("&");
            argument.AppendFormat("NUM_OF_INFS={0}", query.PassengerAmountInfants);
            argument.Append("&");

            return argument.ToString();
        }

        /// <summary>
        /// Every error report carries the current search parameters; this needs the query field to
        /// be set, or FormSearchQueryDetails throws inside the error path.
        /// </summary>
        private void LogError(Exception ex)
        {
            SaveError(this.qulifiedName, ex, FormSearchQueryDetails());
        }

        /// <summary>
        /// Forms the query string and create it.
        /// </summary>
        /// <returns></returns>
        public string FormSearchQueryDetails()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendFormat("CabinClass={0}", query.CabinClass);
            strBuilder.Append(";");
            strBuilder.AppendFormat("Departure={0}", query.Departure.Date);
            strBuilder.Append(";");
            strBuilder.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            strBuilder.Append(";");
            strBuilder.AppendFormat("From={0}", query.From);
            strBuilder.Append(";");
            strBuilder.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            strBuilder.Append(";");
            strBuilder.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            strBuilder.Append(";");
            strBuilder.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            strBuilder.Append(";");
            strBuilder.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            strBuilder.Append(";");
            strBuilder.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            strBuilder.Append(";");
            strBuilder.AppendFormat("Return={0}", query.Return.Date);
            strBuilder.Append(";");
            strBuilder.AppendFormat("To={0}", query.To);
            strBuilder.Append(";");
            strBuilder.AppendFormat("TripType={0}", query.TripType);

            return strBuilder.ToString();
        }
        #endregion More Code

    }
}
