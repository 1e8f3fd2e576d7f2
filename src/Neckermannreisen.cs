/*
 * Scrapes flight offers for an airplane query from one travel site and stores them as itineraries
 * in the shared result cache. GetItems fetches the bare search page to read a session id from its
 * links, appends a query string built by CreateQueryString, fetches the result page as code page
 * 1252 and converts it to XHTML for ExtractItems. ExtractItems loads that markup into an
 * XmlDocument, removes this merchant's empty placeholder results from the cache, then walks each
 * result table and row by fixed absolute XPath paths. From each row it parses locations, dates,
 * times, flight numbers and fares into an ItineraryResultBase and saves it until maxItemsToCollect
 * are stored. The fields query, uri, currenSessionKey and maxItemsToCollect are set by GetItems
 * and read later, so GetItems must run before ExtractItems or LogError; defining CODE_ANALYSIS
 * keeps the SuppressMessage attributes, which are conditional on that symbol.
 */
#define CODE_ANALYSIS

using System;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;


namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    using DateTime = System.DateTime;
    using BasicDateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;
    using Flight = FenriTor.Indexus.ObjectModel.Basic.Flight.Flight;
    using Currency = FenriTor.Indexus.ObjectModel.Basic.Currency.Currency;
    using CurrencyHelper = FenriTor.Indexus.Common.Helper.Currency;

    /// <summary>
    /// One instance holds the state of one search at a time, because GetItems writes the query, the
    /// URL, the session key and the item limit into instance fields that ExtractItems and the
    /// logging helpers read afterwards.
    /// </summary>
    [Serializable]
    public class Neckermannreisen : TemplateBase, ITemplateBase
    {
        /// <summary>
        /// Returned unchanged by the Name property.
        /// </summary>
        private string locName = "Neckermannreisen";
        /// <summary>
        /// Besides backing QulifiedName, this is the source name LogError passes to SaveError, so
        /// every logged error of this loader carries it.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Neckermannreisen";
        /// <summary>
        /// Backs PresentationName, which ExtractItems also writes into each parsed flight's
        /// NumberMerchant.
        /// </summary>
        private string presentationName = "http://www.neckermann-reisen.de/";

        /// <summary>
        /// Ends with the session parameter name, so GetItems appends the extracted session id
        /// directly and then the query string, which begins with "?".
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string baseUrl = "http://www6.neckermann-reisen.de/nec/mixundtravel.jsp;jsessionid=";
        /// <summary>
        /// Starts as the bare search page. GetItems strips any session suffix, fetches it, then
        /// overwrites it with the full search URL, which ExtractItems stores as every itinerary's
        /// redirect path.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string uri = "http://www6.neckermann-reisen.de/nec/mixundtravel.jsp";
        /// <summary>
        /// Upper bound on itineraries saved by one ExtractItems run, counted across all result
        /// tables together. GetItems replaces it only with a positive maxItems, so the value of an
        /// earlier call on this instance stays otherwise.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private int maxItemsToCollect = 30;
        /// <summary>
        /// The caller's session id, not the site's. ExtractItems uses this field, not its own
        /// parameter, for the cache key and for every itinerary's UserSessionId.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string currenSessionKey;

        /// <summary>
        /// Set by the cast in GetItems. ExtractItems, CreateQueryString and FormSearchQueryDetails
        /// all read it, so it must be set before any of them runs, including before LogError is
        /// called.
        /// </summary>
        private AirplaneQuery query;
        /// <summary>
        /// Created anew in each GetItems call and used for both page requests and for the XHTML
        /// conversion.
        /// </summary>
        private WebHelper webHelper;

        public override string Name
        {
            get
            {
                return locName;
            }
        }
        public override string QulifiedName
        {
            get { return qulifiedName; }
        }
        public override string PresentationName
        {
            // DebuggerStepThrough makes the debugger step over this getter instead of into it.
            [DebuggerStepThrough]
            get { return presentationName; }
        }

        /// <summary>
        /// Runs one search end to end: sets the thread culture, records the limit, session key and
        /// query, makes two requests and hands the converted result page to ExtractItems. Every
        /// exception ends in the catch at the bottom and is logged, so the method always returns
        /// normally and the caller sees only what was saved to the cache.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", 
            "CA1804:RemoveUnusedLocals", MessageId = "baseURI")]
        [SuppressMessage("Microsoft.Design", 
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "tempContent")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "nStartIndex")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "nEndIndex")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "locURI")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "tempcontent")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "scriptcontent")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "queryStringParameter")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "content")]
        public override void GetItems(IQuery query, 
            int maxItems, CultureInfo cInfo, string sessionID)
        {

            try
            {


                // The culture is set on the executing thread, so DateTime.Parse, int.Parse and
                // Convert.ToString in ExtractItems all follow cInfo; the fare amounts are parsed
                // with the invariant format instead.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;

                // Zero or a negative maxItems keeps the current limit, which is 30 on a new
                // instance.
                if (maxItems > 0) maxItemsToCollect = maxItems;

                // Stored in the field because ExtractItems caches under the field value, not under
                // its parameter.
                currenSessionKey = sessionID;

                // Any IQuery that is not an AirplaneQuery makes this cast throw, and the search
                // ends in the catch below.
                this.query = (AirplaneQuery)query;

                webHelper = new WebHelper();

                // GET SESSION ID
                // uri is a field and keeps an earlier search's URL when GetItems runs again on
                // this instance, so the session is asked from the bare page.
                uri = uri.Split(';')[0];
                string content = string.Empty;
                // This first request serves only to obtain a session id; the page body is searched
                // for the link that carries it.
                content = webHelper.GetPage(new Uri(uri), "");

                // extract session id from content
                string strSessionID = string.Empty;
                // The marker string is 28 characters long, so adding 28 to its index starts the
                // substring at the first character of the id; for
                // "...mixundtravel.jsp;jsessionid=AB12?p=1..." this yields "AB12?p=1...".
                strSessionID = content.Substring(content.IndexOf("mixundtravel.jsp;jsessionid=") + 28);
                // Cuts at the first "?", so the example above leaves exactly "AB12".
                strSessionID = strSessionID.Substring(0, strSessionID.IndexOf("?"));

                // GENERATE QUERY
                uri = baseUrl + strSessionID + CreateQueryString(this.query);
                // THE CHARRASET IS WINDOWS.1252 THE ACUTAL HASN'T THE OUTPUT OF EXTENDED CHAR
                Encoding encoding = Encoding.GetEncoding(1252);
                // uri now holds the complete search URL with session and parameters; this value,
                // not the bare page, is later stored as each itinerary's redirect path.
                content = webHelper.GetPage(new Uri(uri), "", encoding);

                // REPLACE BULLING CHARS TO XHTML ENTITIES
                content = webHelper.ConvertToXHtml(content);

                // The key passed here is the caller's sessionID stored a few lines above, so the
                // parameter and the field hold the same value.
                ExtractItems(content, currenSessionKey);
                
            }
            catch (Exception e)
            {
                // Mostly catches request and session-id failures, since ExtractItems logs its own;
                // either way nothing is rethrown and no itineraries are saved for this call.
                LogError(e);
            }

        }

        /// <summary>
        /// Turns the XHTML result page into cached itineraries. It logs rather than throws on null
        /// input, saves the page, clears this merchant's placeholders, then loops over result
        /// tables (resultIndex) and their rows (rowIndex). Per row it builds an outbound flight
        /// and, for round trips, a return flight and a fare, and saves the itinerary only when it
        /// is complete and priced. Two airline keys use a different round-trip layout in which each
        /// flight spans two rows. Any exception escaping a row ends the whole extraction; earlier
        /// saved rows stay cached.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", 
            "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        [SuppressMessage("Microsoft.Performance",
            "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [SuppressMessage("Microsoft.Performance",
            "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        [SuppressMessage("Microsoft.Design", 
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", 
            "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(string content, 
            string currentSessionKey)
        {
            // Both null checks only log and then skip all parsing; the logged message is the
            // analysis rule text followed by this method's signature.
            if (content == null)
                LogError(new ArgumentNullException(
                    "An externally visible method dereferences one of its " +
                    "reference arguments without " +
                    "verifying whether that argument is null " +
                    "(Nothing in Visual Basic)." + Environment.NewLine +
                    MethodBase.GetCurrentMethod().ToString()));
            else if (currentSessionKey == null)
                LogError(new ArgumentNullException(
                    "An externally visible method dereferences one of its " +
                    "reference arguments without " +
                    "verifying whether that argument is null " +
                    "(Nothing in Visual Basic)." + Environment.NewLine +
                    MethodBase.GetCurrentMethod().ToString()));
            else
            {

                try
                {
                    // CREATE DOM    
                    XmlDocument dom = new XmlDocument();
                    // LoadXml needs well-formed XML, which is why GetItems converts the page to
                    // XHTML first; a page that still fails throws XmlException, logged in the
                    // catch at the end.
                    dom.LoadXml(content);

                    // SAVE DATA
                    base.SaveData(dom, currenSessionKey);

                    // Every path below is absolute from /html/body through the page's nested
                    // layout tables, so any change in that nesting makes them select no nodes.
                    XmlElement root = dom.DocumentElement;

                    // EXTRACT DATA
                    XmlNodeList availableFlightsNodes = root.SelectNodes(
                        "/html/body/table/tr/td/table/tr/td/table/tr/td" +
                        "/div/link/div/table/tr/td/table/tr/td/div" +
                        "/table[@class='flightResultTable']");

                    // One helper instance serves all text lookups; every call passes the document,
                    // the path and false.
                    XPath xPath = new XPath();

                    // The loop below starts at index 1 and skips the first matching table, so at
                    // least two tables are needed; with fewer, neither the placeholder cleanup nor
                    // any parsing happens.
                    if (availableFlightsNodes != null
                        && availableFlightsNodes.Count > 1)
                    {
                        // REMOVE PLACEHOLDER RESULTS OF THIS MERCHANT
                        // WHICH HAVE NO FLIGHTS

                        string strCacheKey = CacheUtil.CreateCacheKey(
                            currenSessionKey, query.Id.ToString(), string.Empty
                            );
                        // The key combines the caller's session key with the query id, the same
                        // pairing that holds the placeholder entries to clean up.
                        SearchItemCache itemsCache = 
                            base.GetAvailableItemToMemCached(strCacheKey);

                        // Without a cached list, or with an empty one, nothing is removed.
                        if (itemsCache != null && itemsCache.Result != null &&
                            itemsCache.Result.Count > 0)
                        {
                            // Only entries of this merchant that have no results are removed;
                            // entries from other merchants and this merchant's real results stay.
                            for (int i = 0; i < itemsCache.Result.Count; i++)
                            {
                                ItineraryResultBase item = 
                                    itemsCache.Result[i];
                                if (!(item.HasResults) &&
                                    item.MerchantID == MerchantId)
                                {
                                    // After removing item i the next entry slides into slot i, so
                                    // i is stepped back to examine that slot again; with [empty,
                                    // real], removing slot 0 moves the real entry to 0 and i
                                    // becomes -1, then 0 after the loop increment.
                                    itemsCache.Result.Remove(item);
                                    i--;
                                }
                            }
                        }

                        // The list is written back under the same key whether or not anything was
                        // removed, before any flight is parsed.
                        base.SaveAvailableItemSharedCache(
                            strCacheKey, itemsCache);

                        // VARIABLE FOR PARSING
                        string fligtFrom = string.Empty;
                        // These strings live outside the result loop. For round trips the two
                        // arrival fields are read once from the page header and used for every
                        // row, while the departure fields are reassigned per row; for one-way
                        // trips all are reset per row.
                        string fligtTo = string.Empty;
                        string flightLocationFrom = string.Empty;
                        string flightLocationTo = string.Empty;
                        string flightLocations = string.Empty;

                        // Round trips read both destinations once from the summary table,
                        // table[1]: the outbound block in td[1] and the return block in td[3].
                        if (query.TripType == AirplaneTripType.RoundTrip)
                        {
                            // PARSING FOR ROUND TRIP
                            string flightLocationFromXPath = 
                                "/html/body/table/tr/td/table/tr/td/table" +
                                "/tr/td/div/link/div/table/tr/td/table/tr" +
                                "/td/div/table[1]/tbody/tr[2]/td[1]/table" +
                                "/tr[2]/td[2]/text()";
                            flightLocationFromXPath = xPath.RunXPathExpressionText(dom, 
                                flightLocationFromXPath, 
                                false);

                            // Turns "A - B" into "A ;B" so a split on ";" gives the origin as part
                            // 0 and the destination as part 1.
                            flightLocationFromXPath = 
                                flightLocationFromXPath.Replace("- ", ";");

                            // Only the destination is kept here; the outbound origin comes from
                            // each row later.
                            fligtTo = 
                                flightLocationFromXPath.Split(";".ToCharArray())[1].Trim();

                            // PARSING FOR ROUND TRIP
                            string flightLocationToXPath =
                                "/html/body/table/tr/td/table/tr/td/table" +
                                "/tr/td/div/link/div/table/tr/td/table/tr" +
                                "/td/div/table[1]/tbody/tr/td[3]/table/tr[2]" +
                                "/td[2]/text()";
                            // Same summary table, return column; its part 1 after the split is the
                            // return arrival.
                            flightLocations = xPath.RunXPathExpressionText(dom, 
                                flightLocationToXPath, false);

                            flightLocations = 
                                flightLocations.Replace("- ", ";");

                            // Trim removes the space left after the separator, so "A ;B" yields
                            // "B".
                            flightLocationTo = 
                                flightLocations.Split(";".ToCharArray())[1].Trim();
                        }


                        // Node index resultIndex maps to XPath position table[resultIndex + 1], because
                        // XPath positions are 1-based and the first table is skipped. The flight
                        // rows for the same result are in form[resultIndex].
                        int itemsCollected = 0;
                        for (int resultIndex = 1; 
                            resultIndex < availableFlightsNodes.Count; 
                            resultIndex++)
                        {
                            // Reset per result table, since each table belongs to one airline.
                            string airline = string.Empty;
                            // PARSING FOR AIRLINE
                            string airlineXPath = string.Format(
                                "/html/body/table/tr/td/table/tr/td/table" +
                                "/tr/td/div/link/div/table/tr/td/table/tr" +
                                "/td/div/table[{0}]/tbody/tr/td/img", 
                                resultIndex + 1);
                            // Looks for airline logo images in the header of table number
                            // resultIndex + 1.
                            XmlNodeList airlineImgs = root.SelectNodes(airlineXPath);

                            // With exactly one logo the airline key is the image file name up to
                            // its first underscore: a src ending in "/xy_logo.gif" becomes
                            // "xy_logo.gif" and then "xy".
                            if (airlineImgs.Count == 1)
                            {
                                XmlElement airlineImg = (XmlElement)airlineImgs.Item(0);
                                airline = airlineImg.Attributes["src"].Value;
                                airline = 
                                    airline.Substring(airline.LastIndexOf("/") + 1);
                                airline = 
                                    airline.Substring(0, airline.IndexOf("_"));
                            }
                            // NO AIRLINE IMAGE FOUND, HOPE WE CATCH IT WITH TEXT NODE
                            else
                            {
                                // With no logo, or with more than one, the header span text is
                                // taken as the airline value unchanged.
                                airlineXPath = string.Format(
                                    "/html/body/table/tr/td/table/tr/td/table" +
                                    "/tr/td/div/link/div/table/tr/td/table/tr" +
                                    "/td/div/table[{0}]/tbody/tr/td/span" +
                                    "/text()", 
                                    resultIndex + 1);
                                airline = xPath.RunXPathExpressionText(dom, 
                                    airlineXPath, false);
                            }
                            
                            // One logo key is replaced by a display name; every other key keeps
                            // the file-name fragment, which the string tests below compare
                            // against.
                            if (airline == "amair")
                            {
                                airline = "American Airlines";
                            }

                            string availableFlightsPath = string.Empty;

                            // For these two keys on round trips the outbound rows sit in a nested
                            // table in the first cell of the form's first row, and each flight
                            // spans two rows, a date row and a location row; other airlines and
                            // one-way trips keep one row per flight directly under the form's
                            // table.
                            if ((airline == "ltu" || airline == "airberlin")
                                && query.TripType == AirplaneTripType.RoundTrip)
                                availableFlightsPath = String.Format(
                                    "/html/body/table/tr/td/table/tr/td" +
                                    "/table/tr/td/div/link/div/table" +
                                    "/tr/td/table/tr/td/div/form[{0}]" +
                                    "/table/tbody/tr[1]/td[1]/table" +
                                    "/tr[@class='flightResultIteratorRow']", resultIndex);
                            else
                                availableFlightsPath = String.Format(
                                    "/html/body/table/tr/td/table/tr/td" +
                                    "/table/tr/td/div/link/div/table" +
                                    "/tr/td/table/tr/td/div/form[{0}]" +
                                    "/table/tbody/tr" +
                                    "[@class='flightResultIteratorRow']", 
                                    resultIndex);

                            // Only rows with the iterator class are counted here; the positional
                            // paths built later from this path count every tr child instead.
                            XmlNodeList availableFlights = 
                                root.SelectNodes(availableFlightsPath);
                            
                            // rowIndex is a 1-based XPath row position, so it runs up to and
                            // including Count, until maxItemsToCollect itineraries are cached.
                            for (int rowIndex = 1; 
                                rowIndex <= availableFlights.Count &&
                                itemsCollected < maxItemsToCollect; 
                                rowIndex++)
                            {
                                // One itinerary per row, filled in below and saved only if it
                                // passes the completeness check at the end.
                                ItineraryResultBase itinerary = 
                                    new ItineraryResultBase();
                                
                                // Marks the entry as a real result, unlike the placeholders
                                // removed above, which are recognised by HasResults being false.
                                itinerary.HasResults = true;
                                itinerary.FareDestinationBack =
                                    new List<Flight>();
                                itinerary.FareDestinationTo = 
                                    new List<Flight>();
                                itinerary.AffiliatePath = 
                                    TemplateAffliliatePath;
                                // The full search URL built in GetItems, including the site
                                // session id.
                                itinerary.RedirectData.Path = 
                                    uri;
                                itinerary.RedirectData.CookieCollection = 
                                    null;
                                // The caller's session key; an empty key makes the save check at
                                // the end fail for every row.
                                itinerary.UserSessionId = 
                                    currenSessionKey;
                                itinerary.MerchantID = 
                                    MerchantId;
                                itinerary.TemplateID = 
                                    TemplateId;

                                // Round trips read the outbound departure location from the row;
                                // one-way trips read both locations from the row in the else
                                // branch.
                                if (query.TripType == AirplaneTripType.RoundTrip)
                                {
                                    if (airline == "ltu" || airline == "airberlin")
                                    {
                                        // Rebuilt on every row because the return-leg step below
                                        // points availableFlightsPath at the return table; without
                                        // this the next row would read its outbound data from the
                                        // return table.
                                        availableFlightsPath = String.Format(
                                            "/html/body/table/tr/td/table" +
                                            "/tr/td/table/tr/td/div/link" +
                                            "/div/table/tr/td/table/tr/td" +
                                            "/div/form[{0}]/table/tbody/tr[1]" +
                                            "/td[1]/table/tr[@class=" +
                                            "'flightResultIteratorRow']", 
                                            resultIndex);

                                        // Replacing the class predicate with "{0}" turns the step
                                        // into a positional tr[n]; with rowIndex 3 this reads
                                        // tr[4], the location row that follows the date row in
                                        // this layout.
                                        fligtFrom = String.Format(
                                            availableFlightsPath.Replace(
                                                "@class='flightResultIteratorRow'", 
                                                "{0}"), rowIndex + 1);
                                        fligtFrom = fligtFrom + "/td[2]/text()";
                                    }
                                    else
                                    {
                                        availableFlightsPath = String.Format(
                                            "/html/body/table/tr/td/table/tr" +
                                            "/td/table/tr/td/div/link/div/table" +
                                            "/tr/td/table/tr/td/div/form[{0}]" +
                                            "/table/tbody/tr" +
                                            "[@class='flightResultIteratorRow']", 
                                            resultIndex);

                                        // Here location and date share one row, so the row itself,
                                        // tr[rowIndex], is used.
                                        fligtFrom = String.Format(
                                            availableFlightsPath.Replace(
                                                "@class='flightResultIteratorRow'", 
                                                "{0}"), rowIndex);
                                        fligtFrom = 
                                            fligtFrom + "/td[1]/table/tr/td[2]/br/text()";
                                    }
                                    fligtFrom = xPath.RunXPathExpressionText(dom, 
                                        fligtFrom, false);
                                    // Drops everything up to the first space and trims, so "prefix
                                    // place" keeps "place"; text with no space makes Substring
                                    // throw and ends the extraction in the outer catch.
                                    fligtFrom = fligtFrom.Substring(
                                        fligtFrom.IndexOf(" ")).Trim();
                                }
                                else
                                {
                                    // One-way rows hold both locations as "prefix A / prefix B";
                                    // part 0 of the split on "/" is the origin and part 1 the
                                    // destination, each with its first word removed.
                                    flightLocations = String.Format(
                                        availableFlightsPath.Replace(
                                        "@class='flightResultIteratorRow'", "{0}"), 
                                        rowIndex);
                                    flightLocations = flightLocations + 
                                        "/td[1]/table/tr[2]/td[2]/text()";
                                    flightLocations = xPath.RunXPathExpressionText(dom, 
                                        flightLocations, false);

                                    // Literal "&nbsp;" sequences are removed so they cannot remain
                                    // inside the split parts.
                                    flightLocations = 
                                        flightLocations.Replace("&nbsp;", "");

                                    fligtFrom = flightLocations.Split("/".ToCharArray())[0].Trim();
                                    fligtFrom = fligtFrom.Substring(
                                        fligtFrom.IndexOf(" ")).Trim();
                                    fligtTo = flightLocations.Split("/".ToCharArray())[1].Trim();
                                    fligtTo = fligtTo.Substring(
                                        fligtTo.IndexOf(" ")).Trim();
                                }

                                // When a location is still empty, the summary table's outbound
                                // text "A - B" fills only the missing value or values, origin from
                                // part 0 and destination from part 1.
                                if (String.IsNullOrEmpty(
                                    fligtFrom) || String.IsNullOrEmpty(fligtTo))
                                {
                                    string flightLocationsXPath =
                                        string.Empty;

                                    flightLocationsXPath =
                                        "/html/body/table/tr/td/table/tr/td/table" +
                                        "/tr/td/div/link/div/table/tr" +
                                        "/td/table/tr/td/div/table[1]" +
                                        "/tbody/tr[2]/td[1]/table/tr[2]" +
                                        "/td[2]/text()";

                                    flightLocationsXPath =
                                        xPath.RunXPathExpressionText(dom,
                                        flightLocationsXPath, false);

                                    flightLocationsXPath =
                                        flightLocationsXPath.Replace("- ", ";");
                                    if (String.IsNullOrEmpty(
                                        fligtFrom) && String.IsNullOrEmpty(fligtTo))
                                    {
                                        fligtFrom =
                                        flightLocationsXPath.Split(
                                        ";".ToCharArray())[0].Trim();
                                        fligtTo =
                                        flightLocationsXPath.Split(
                                        ";".ToCharArray())[1].Trim();
                                    }
                                    else if (String.IsNullOrEmpty(fligtFrom))
                                    {
                                        fligtFrom =
                                        flightLocationsXPath.Split(
                                        ";".ToCharArray())[0].Trim();
                                    }
                                    else if (String.IsNullOrEmpty(fligtTo))
                                    {
                                        fligtTo =
                                        flightLocationsXPath.Split(
                                        ";".ToCharArray())[1].Trim();
                                    }
                                }
                                //parse date and time
                                BasicDateTime fromDateTime = new BasicDateTime();
                                // fromDateTime and toDateTime hold the outbound departure and
                                // arrival, fromDateFlight and toDateFlight the return ones;
                                // timeEnroute is reused for both legs.
                                BasicDateTime toDateTime = new BasicDateTime();

                                BasicDateTime fromDateFlight = new BasicDateTime();
                                BasicDateTime toDateFlight = new BasicDateTime();

                                BasicDateTime timeEnroute = new BasicDateTime();
                                string strDepartureArrivalDateTime = string.Empty;

                                string strDepartureDate = string.Empty;
                                string strDepartureTime = string.Empty;
                                string strArrivalTime = string.Empty;

                                string strFlightNumbers = string.Empty;

                                // Assigned in both branches of every duration calculation before
                                // it is read.
                                TimeSpan timeOfManualFlightTime;

                                // create details xpath for outbound
                                Flight FlightTo = new Flight();
                                FlightTo.FlightInformation = new FlightInformation();

                                Flight FlightFrom = new Flight();
                                FlightFrom.FlightInformation = new FlightInformation();

                                // extract first departure date time
                                if ((airline == "ltu" || airline == "airberlin") 
                                    && query.TripType == AirplaneTripType.RoundTrip)
                                {
                                    // The date text has the form "x, dd.MM.yy, HH:mm - HH:mm";
                                    // part 0 of the comma split is ignored, part 1 is the date and
                                    // part 2 the time range, split again on "-". For "x, 02.06.09,
                                    // 10:15 - 13:40" this gives date "02.06.09", departure "10:15"
                                    // and arrival "13:40".
                                    strDepartureArrivalDateTime = String.Format(
                                        availableFlightsPath
                                            .Replace("@class='flightResultIteratorRow'"
                                            , "{0}")
                                        , rowIndex);
                                    strDepartureArrivalDateTime =
                                        strDepartureArrivalDateTime + "/td[2]/text()";
                                    strDepartureArrivalDateTime =
                                        xPath.RunXPathExpressionText(dom,
                                        strDepartureArrivalDateTime, false);

                                    // A row with no date text adds nothing; the for loop simply
                                    // moves on to the next row.
                                    if (String.IsNullOrEmpty(strDepartureArrivalDateTime))
                                        
                                        continue;
                                    
                                    

                                    strDepartureDate =
                                        strDepartureArrivalDateTime.Split(
                                        ",".ToCharArray())[1].Trim();

                                    strDepartureTime =
                                        strDepartureArrivalDateTime.Split(
                                        ",".ToCharArray())[2].Trim().Split(
                                        "-".ToCharArray())[0].Trim();

                                    strArrivalTime =
                                        strDepartureArrivalDateTime.Split(
                                        ",".ToCharArray())[2].Trim().Split(
                                        "-".ToCharArray())[1].Trim();

                                    // parse date and time
                                    fromDateTime.Time = new Time(
                                        int.Parse(strDepartureTime.Split(":".ToCharArray())[0].Trim()),
                                        int.Parse(strDepartureTime.Split(":".ToCharArray())[1].Trim()));
                                    try
                                    {
                                        // DateTime.Parse uses the thread culture set from cInfo in
                                        // GetItems, so whether "dd.MM.yy" parses here depends on
                                        // that culture; any failure falls to the manual parse.
                                        fromDateTime.Date = new Date(DateTime.Parse(strDepartureDate));

                                    }
                                    catch
                                    {
                                        // parse manually 02.06.09 (dd.MM.YY)
                                        try
                                        {
                                            // The manual parse takes the day from part 0, passes
                                            // part 1 to MapGermanMonth for the month and adds 2000
                                            // to part 2, so "02.06.09" yields day 2 and year 2009.
                                            fromDateTime.Date = new Date(
                                                int.Parse(strDepartureDate.Split(".".ToCharArray())[0].Trim())
                                                , HelperDateTime.MapGermanMonth(strDepartureDate.Split(".".ToCharArray())[1].Trim())
                                                , 2000 + int.Parse(strDepartureDate.Split(".".ToCharArray())[2].Trim())
                                                );
                                        }
                                        catch (Exception e)
                                        {
                                            // A failed manual parse is logged, and the row is
                                            // skipped together with its paired second row.
                                            LogError(e);
                                            rowIndex++;
                                            continue;
                                        }
                                    }
                                    // Parsed the same way as the departure time: hours before the
                                    // colon, minutes after it.
                                    toDateTime.Time = new Time(
                                        int.Parse(strArrivalTime.Split(":".ToCharArray())[0].Trim()),
                                        int.Parse(strArrivalTime.Split(":".ToCharArray())[1].Trim()));
                                    // A System.DateTime copy of the departure date is used so that
                                    // AddDays below handles month and year ends, for example the
                                    // last day of December moving to the first of January of the
                                    // next year.
                                    DateTime tempDate = new DateTime(fromDateTime.Date.Year,
                                      fromDateTime.Date.Month,
                                      fromDateTime.Date.Day);
                                    // The arrival date is the departure date. An arrival time not
                                    // later than the departure time moves it to the next day below.
                                    toDateTime.Date = new Date(tempDate.Day, tempDate.Month, tempDate.Year);

                                    // calculate flight Time ( this is wrong as its only works for fast flights, less than 24 hours)
                                    TimeSpan fromTime = new
                                    TimeSpan(fromDateTime.Time.Hour, fromDateTime.Time.Minute,
                                     fromDateTime.Time.Second);
                                    TimeSpan toTime = new TimeSpan(toDateTime.Time.Hour, toDateTime.Time.Minute,
                                        toDateTime.Time.Second);

                                    // calculate the flighttime
                                    // same day flight from 12:00 - 15 Uhr a.d.
                                    if (toTime > fromTime)
                                    {
                                        // Arrival later than departure on the same day: 12:00 to
                                        // 15:00 gives 3:00, and the arrival date stays the
                                        // departure date.
                                        timeOfManualFlightTime = toTime - fromTime;
                                    }
                                    // note night flight from 23 Uhr - 05 Uhr.
                                    else
                                    {
                                        // Overnight flight: 23:00 to 05:00 gives 24:00 − 23:00 +
                                        // 05:00 = 6:00, and the arrival is on the next day. Equal
                                        // times give a whole day, kept as 24:00.
                                        timeOfManualFlightTime = new TimeSpan(24, 0, 0) - fromTime + toTime;
                                        toDateTime.Date = new Date(tempDate.AddDays(1));
                                    }

                                    // parse data
                                    timeEnroute.Time = new Time((int)timeOfManualFlightTime.TotalHours, timeOfManualFlightTime.Minutes,
                                        timeOfManualFlightTime.Seconds);


                                    // create details xpath for outbound
                                    strFlightNumbers = String.Format(
                                        availableFlightsPath
                                        .Replace("@class='flightResultIteratorRow'", "{0}"), rowIndex);
                                    strFlightNumbers = strFlightNumbers + "/*";

                                    XmlNodeList flightRouteList = root.SelectNodes(strFlightNumbers);
                                    // Item(2) is the third cell, which holds the flight numbers;
                                    // Item returns null when fewer cells exist, and the InnerText
                                    // access below then throws and ends the extraction.
                                    XmlElement flightRouteElement = (XmlElement)flightRouteList.Item(2);

                                    // Text such as "AB123, CD456"; it becomes NumberNum and the
                                    // basis for the stop count.
                                    strFlightNumbers = flightRouteElement.InnerText.Trim();


                                }
                                else
                                {
                                    // Standard layout: the date text is in the first cell's nested
                                    // table, second cell, in the same comma and dash format as
                                    // above.
                                    strDepartureArrivalDateTime = String.Format(
                                        availableFlightsPath
                                            .Replace("@class='flightResultIteratorRow'", "{0}")
                                        , rowIndex);
                                    strDepartureArrivalDateTime =
                                        strDepartureArrivalDateTime + "/td[1]/table/tr/td[2]/text()";
                                    strDepartureArrivalDateTime =
                                        xPath.RunXPathExpressionText(dom,
                                        strDepartureArrivalDateTime, false);

                                    // As above, a row without date text is skipped and nothing is
                                    // saved for it.
                                    if (String.IsNullOrEmpty(strDepartureArrivalDateTime))
                                        continue;
                                    

                                    strDepartureDate =
                                        strDepartureArrivalDateTime.Split(
                                        ",".ToCharArray())[1].Trim();

                                    strDepartureTime =
                                        strDepartureArrivalDateTime.Split(
                                        ",".ToCharArray())[2].Trim().Split(
                                        "-".ToCharArray())[0].Trim();

                                    strArrivalTime =
                                        strDepartureArrivalDateTime.Split(
                                        ",".ToCharArray())[2].Trim().Split(
                                        "-".ToCharArray())[1].Trim();

                                    // parse date and time
                                    fromDateTime.Time = new Time(
                                        int.Parse(strDepartureTime.Split(":".ToCharArray())[0].Trim()),
                                        int.Parse(strDepartureTime.Split(":".ToCharArray())[1].Trim()));
                                    try
                                    {
                                        fromDateTime.Date = new Date(DateTime.Parse(strDepartureDate));

                                    }
                                    catch
                                    {
                                        // parse manually 02.06.09 (dd.MM.YY)
                                        try
                                        {
                                            fromDateTime.Date = new Date(
                                                int.Parse(strDepartureDate.Split(".".ToCharArray())[0].Trim())
                                                , HelperDateTime.MapGermanMonth(strDepartureDate.Split(".".ToCharArray())[1].Trim())
                                                , 2000 + int.Parse(strDepartureDate.Split(".".ToCharArray())[2].Trim())
                                                );
                                        }
                                        catch (Exception e)
                                        {
                                            LogError(e);
                                            // Rows are not paired in this layout, so only the
                                            // current row is skipped.
                                            continue;
                                        }
                                    }
                                    toDateTime.Time = new Time(
                                        int.Parse(strArrivalTime.Split(":".ToCharArray())[0].Trim()),
                                        int.Parse(strArrivalTime.Split(":".ToCharArray())[1].Trim()));
                                    // Same next-day handling as above: tempDate is advanced by
                                    // AddDays when the arrival time is not after the departure
                                    // time.
                                    DateTime tempDate = new DateTime(fromDateTime.Date.Year,
                                      fromDateTime.Date.Month,
                                      fromDateTime.Date.Day);
                                    toDateTime.Date = new Date(tempDate.Day, tempDate.Month, tempDate.Year);

                                    // calculate flight Time ( this is wrong as its only works for fast flights, less than 24 hours)
                                    TimeSpan fromTime = new
                                        TimeSpan(fromDateTime.Time.Hour, fromDateTime.Time.Minute,
                                        fromDateTime.Time.Second);
                                    TimeSpan toTime = new TimeSpan(toDateTime.Time.Hour, toDateTime.Time.Minute,
                                        toDateTime.Time.Second);

                                    // calculate the flighttime
                                    // same day flight from 12:00 - 15 Uhr a.d.
                                    if (toTime > fromTime)
                                    {
                                        timeOfManualFlightTime = toTime - fromTime;
                                    }
                                    // note night flight from 23 Uhr - 05 Uhr.
                                    else
                                    {
                                        timeOfManualFlightTime = new TimeSpan(24, 0, 0) - fromTime + toTime;
                                        toDateTime.Date = new Date(tempDate.AddDays(1));
                                    }

                                    // parse data
                                    timeEnroute.Time = new Time((int)timeOfManualFlightTime.TotalHours, timeOfManualFlightTime.Minutes,
                                        timeOfManualFlightTime.Seconds);


                                    // create details xpath for outbound
                                    strFlightNumbers = String.Format(
                                        availableFlightsPath
                                        .Replace("@class='flightResultIteratorRow'", "{0}"), rowIndex);
                                    // The flight-number cell lives in the first cell's nested
                                    // table here, not directly under the row.
                                    strFlightNumbers = strFlightNumbers + "/td[1]/table/tr/*";

                                    XmlNodeList flightRouteList = root.SelectNodes(strFlightNumbers);
                                    XmlElement flightRouteElement = (XmlElement)flightRouteList.Item(2);

                                    strFlightNumbers = flightRouteElement.InnerText.Trim();
                                }
                                
                                
                                FlightTo.NumberMerchant = PresentationName;
                                FlightTo.Airline = airline; //airline
                                FlightTo.FlightInformation.DepartureFrom =
                                    fligtFrom;
                                FlightTo.FlightInformation.ArrivalAt = 
                                    fligtTo;
                                // Stops are the number of comma-separated flight numbers minus
                                // one: "AB123, CD456" gives 1, a single number gives 0.
                                FlightTo.FlightInformation.AddNoOfStops = 
                                    strFlightNumbers.Split(
                                    ",".ToCharArray()).Length - 1;
                                FlightTo.FlightInformation.AddFlyTime = 
                                    timeEnroute.Time;
                                FlightTo.FlightInformation.DepartureDateTime = 
                                    fromDateTime;
                                FlightTo.FlightInformation.ArrivalDateTime = 
                                    toDateTime;
                                FlightTo.NumberNum = strFlightNumbers;

                                // The outbound flight is added before the return leg is parsed,
                                // but a skipped return leg discards the whole itinerary, since it
                                // is never saved.
                                itinerary.FareDestinationTo.Add(FlightTo);


                                // create details xpath for inbound
                                if (query.TripType == AirplaneTripType.RoundTrip)
                                {
                                    // Only round trips have a return leg; for the two special keys
                                    // the return rows sit in the third cell of the form's first
                                    // row.
                                    if (airline == "ltu" || airline == "airberlin")
                                    {
                                        // This reassignment is what the rebuild at the start of
                                        // the outbound step undoes for the next row.
                                        availableFlightsPath =
                                            String.Format(
                                        "/html/body/table/tr/td/table/tr/td" +
                                        "/table/tr/td/div/link/div/table/tr" +
                                        "/td/table/tr/td/div/form[{0}]/table" +
                                        "/tbody/tr[1]/td[3]/table/tr" +
                                        "[@class='flightResultIteratorRow']", 
                                        resultIndex);
                                    }

                                    // extract return departure location
                                    if (airline == "ltu" || airline == "airberlin")
                                    {
                                        // As with the outbound part, the return location is read
                                        // from the next row, rowIndex + 1.
                                        flightLocationFrom = 
                                            String.Format(
                                            availableFlightsPath
                                                .Replace(
                                                "@class='flightResultIteratorRow'",
                                                "{0}")
                                            , rowIndex + 1);

                                        flightLocationFrom = 
                                            flightLocationFrom + "/td[2]/text()";
                                    }
                                    else
                                    {
                                        flightLocationFrom = 
                                            String.Format(
                                            availableFlightsPath
                                                .Replace(
                                                "@class='flightResultIteratorRow'", 
                                                "{0}"), rowIndex);
                                        flightLocationFrom = 
                                            flightLocationFrom + 
                                            "/td[3]/table/tr/td[1]/br/text()";
                                    }
                                    // Both layouts produce an XPath string here; this call
                                    // replaces it with the selected text.
                                    flightLocationFrom = xPath.RunXPathExpressionText(dom, 
                                        flightLocationFrom, false);

                                    // flightLocationTo normally already holds the arrival read
                                    // from the summary table, so this fallback mostly fills an
                                    // empty return departure from the summary table's return
                                    // column.
                                    if (String.IsNullOrEmpty(
                                        flightLocationFrom) || String.IsNullOrEmpty(flightLocationTo))
                                    {
                                        string flightLocationsXPath =
                                            string.Empty;

                                        flightLocationsXPath =
                                            "/html/body/table/tr/td/table" +
                                            "/tr/td/table/tr/td/div/link/div" +
                                            "/table/tr/td/table/tr/td/div" +
                                            "/table[1]/tbody/tr/td[3]/table" +
                                            "/tr[2]/td[2]/text()";

                                        flightLocationsXPath =
                                            xPath.RunXPathExpressionText(
                                            dom, flightLocationsXPath, false);

                                        flightLocationsXPath =
                                            flightLocationsXPath.Replace("- ", ";");
                                        if (String.IsNullOrEmpty(
                                            flightLocationFrom) && String.IsNullOrEmpty(flightLocationTo))
                                        {
                                            flightLocationFrom =
                                                flightLocationsXPath.Split(
                                                ";".ToCharArray())[0].Trim();
                                            flightLocationTo =
                                                flightLocationsXPath.Split(
                                                ";".ToCharArray())[1].Trim();
                                        }
                                        else if (String.IsNullOrEmpty(flightLocationFrom))
                                        {
                                            flightLocationFrom =
                                                flightLocationsXPath.Split(
                                                ";".ToCharArray())[0].Trim();
                                        }
                                        else if (String.IsNullOrEmpty(flightLocationTo))
                                        {
                                            flightLocationTo =
                                                flightLocationsXPath.Split(
                                                ";".ToCharArray())[1].Trim();
                                        }
                                    }
                                    else
                                    {
                                        // The leading word is dropped only for values read from
                                        // the row; values taken from the summary table in the
                                        // fallback stay as they are.
                                        if (!String.IsNullOrEmpty(flightLocationFrom))
                                            flightLocationFrom =
                                                flightLocationFrom.Substring(
                                                flightLocationFrom.IndexOf(" ")).Trim();
                                    }
                                    
                                    if (airline == "ltu" || airline == "airberlin")
                                    {
                                        // extract first return departure date time

                                        strDepartureArrivalDateTime = String.Format(
                                            availableFlightsPath
                                                .Replace(
                                                "@class='flightResultIteratorRow'",
                                                "{0}")
                                            , rowIndex);
                                        // In the return table the date row is again tr[rowIndex],
                                        // the same position as the outbound date row.
                                        strDepartureArrivalDateTime =
                                            strDepartureArrivalDateTime + "/td[2]/text()";
                                        strDepartureArrivalDateTime =
                                            xPath.RunXPathExpressionText(dom,
                                            strDepartureArrivalDateTime, false);

                                        // An empty return date skips the paired second row as
                                        // well, and the outbound flight already built for this row
                                        // is dropped with the itinerary.
                                        if (String.IsNullOrEmpty(strDepartureArrivalDateTime))
                                        {
                                            rowIndex++;
                                            continue;
                                        }

                                        strDepartureDate =
                                            strDepartureArrivalDateTime.Split(
                                            ",".ToCharArray())[1].Trim();

                                        strDepartureTime =
                                            strDepartureArrivalDateTime.Split(
                                            ",".ToCharArray())[2].Trim().Split(
                                            "-".ToCharArray())[0].Trim();

                                        strArrivalTime =
                                            strDepartureArrivalDateTime.Split(
                                            ",".ToCharArray())[2].Trim().Split(
                                            "-".ToCharArray())[1].Trim();

                                        // parse date and time
                                        fromDateFlight.Time = new Time(
                                            int.Parse(strDepartureTime.Split(":".ToCharArray())[0].Trim()),
                                            int.Parse(strDepartureTime.Split(":".ToCharArray())[1].Trim()));
                                        try
                                        {
                                            fromDateFlight.Date = new Date(DateTime.Parse(strDepartureDate));

                                        }
                                        catch
                                        {
                                            // parse manually 02.06.09 (dd.MM.YY)
                                            try
                                            {
                                                fromDateFlight.Date = new Date(
                                                    int.Parse(strDepartureDate.Split(".".ToCharArray())[0].Trim())
                                                    , HelperDateTime.MapGermanMonth(strDepartureDate.Split(".".ToCharArray())[1].Trim())
                                                    , 2000 + int.Parse(strDepartureDate.Split(".".ToCharArray())[2].Trim())
                                                    );
                                            }
                                            catch (Exception e)
                                            {
                                                LogError(e);
                                                rowIndex++;
                                                continue;
                                            }
                                        }
                                        toDateFlight.Time = new Time(
                                            int.Parse(strArrivalTime.Split(":".ToCharArray())[0].Trim()),
                                            int.Parse(strArrivalTime.Split(":".ToCharArray())[1].Trim()));
                                        DateTime tempDate = new DateTime(fromDateFlight.Date.Year,
                                          fromDateFlight.Date.Month,
                                          fromDateFlight.Date.Day);
                                        toDateFlight.Date = new Date(tempDate.Day, tempDate.Month, tempDate.Year);

                                        // calculate flight Time ( this is wrong as its only works for fast flights, less than 24 hours)
                                        TimeSpan fromTime = new
                                            TimeSpan(fromDateFlight.Time.Hour, fromDateFlight.Time.Minute,
                                            fromDateFlight.Time.Second);
                                        TimeSpan toTime = new TimeSpan(toDateFlight.Time.Hour, toDateFlight.Time.Minute,
                                            toDateFlight.Time.Second);

                                        // calculate the flighttime
                                        // same day flight from 12:00 - 15 Uhr a.d.
                                        if (toTime > fromTime)
                                        {
                                            timeOfManualFlightTime = toTime - fromTime;
                                        }
                                        // note night flight from 23 Uhr - 05 Uhr.
                                        else
                                        {
                                            timeOfManualFlightTime = new TimeSpan(24, 0, 0) - fromTime + toTime;
                                            // The return arrival moves to the next day in the same
                                            // way as the outbound one.
                                            toDateFlight.Date = new Date(tempDate.AddDays(1));
                                        }

                                        // parse data
                                        timeEnroute.Time = new Time((int)timeOfManualFlightTime.TotalHours, timeOfManualFlightTime.Minutes,
                                            timeOfManualFlightTime.Seconds);

                                        // create details xpath for inbound
                                        strFlightNumbers = String.Format(
                                            availableFlightsPath
                                            .Replace("@class='flightResultIteratorRow'", "{0}"), rowIndex);
                                        strFlightNumbers = strFlightNumbers + "/*";

                                        XmlNodeList flightRouteList = root.SelectNodes(strFlightNumbers);
                                        // As for the outbound leg, the third child of the return
                                        // row holds the flight numbers.
                                        XmlElement flightRouteElement = (XmlElement)flightRouteList.Item(2);

                                        strFlightNumbers = flightRouteElement.InnerText.Trim();
                                    }
                                    else
                                    {
                                        // extract first return departure date time

                                        strDepartureArrivalDateTime = String.Format(
                                            availableFlightsPath
                                                .Replace(
                                                "@class='flightResultIteratorRow'",
                                                "{0}")
                                            , rowIndex);
                                        // Standard layout: the return date text is in the third
                                        // cell's nested table, first cell, of the same row as the
                                        // outbound data.
                                        strDepartureArrivalDateTime =
                                            strDepartureArrivalDateTime + "/td[3]/table/tr/td[1]/text()";
                                        strDepartureArrivalDateTime =
                                            xPath.RunXPathExpressionText(dom,
                                            strDepartureArrivalDateTime, false);

                                        // No return date means no saved itinerary for this row.
                                        if (String.IsNullOrEmpty(strDepartureArrivalDateTime))
                                            continue;
                                        

                                        strDepartureDate =
                                            strDepartureArrivalDateTime.Split(
                                            ",".ToCharArray())[1].Trim();

                                        strDepartureTime =
                                            strDepartureArrivalDateTime.Split(
                                            ",".ToCharArray())[2].Trim().Split(
                                            "-".ToCharArray())[0].Trim();

                                        strArrivalTime =
                                            strDepartureArrivalDateTime.Split(
                                            ",".ToCharArray())[2].Trim().Split(
                                            "-".ToCharArray())[1].Trim();

                                        // parse date and time
                                        fromDateFlight.Time = new Time(
                                            int.Parse(strDepartureTime.Split(":".ToCharArray())[0].Trim()),
                                            int.Parse(strDepartureTime.Split(":".ToCharArray())[1].Trim()));
                                        try
                                        {
                                            fromDateFlight.Date = new Date(DateTime.Parse(strDepartureDate));

                                        }
                                        catch
                                        {
                                            // parse manually 02.06.09 (dd.MM.YY)
                                            try
                                            {
                                                fromDateFlight.Date = new Date(
                                                    int.Parse(strDepartureDate.Split(".".ToCharArray())[0].Trim())
                                                    , HelperDateTime.MapGermanMonth(strDepartureDate.Split(".".ToCharArray())[1].Trim())
                                                    , 2000 + int.Parse(strDepartureDate.Split(".".ToCharArray())[2].Trim())
                                                    );
                                            }
                                            catch (Exception e)
                                            {
                                                LogError(e);
                                                // A return date that cannot be parsed skips only
                                                // this row here.
                                                continue;
                                            }
                                        }
                                        toDateFlight.Time = new Time(
                                            int.Parse(strArrivalTime.Split(":".ToCharArray())[0].Trim()),
                                            int.Parse(strArrivalTime.Split(":".ToCharArray())[1].Trim()));
                                        DateTime tempDate = new DateTime(fromDateFlight.Date.Year,
                                          fromDateFlight.Date.Month,
                                          fromDateFlight.Date.Day);
                                        toDateFlight.Date = new Date(tempDate.Day, tempDate.Month, tempDate.Year);

                                        // calculate flight Time ( this is wrong as its only works for fast flights, less than 24 hours)
                                        TimeSpan fromTime = new
                                            TimeSpan(fromDateFlight.Time.Hour, fromDateFlight.Time.Minute,
                                            fromDateFlight.Time.Second);
                                        TimeSpan toTime = new TimeSpan(toDateFlight.Time.Hour, toDateFlight.Time.Minute,
                                            toDateFlight.Time.Second);

                                        // calculate the flighttime
                                        // same day flight from 12:00 - 15 Uhr a.d.
                                        if (toTime > fromTime)
                                        {
                                            timeOfManualFlightTime = toTime - fromTime;
                                        }
                                        // note night flight from 23 Uhr - 05 Uhr.
                                        else
                                        {
                                            timeOfManualFlightTime = new TimeSpan(24, 0, 0) - fromTime + toTime;
                                            toDateFlight.Date = new Date(tempDate.AddDays(1));
                                        }

                                        // parse data
                                        timeEnroute.Time = new Time((int)timeOfManualFlightTime.TotalHours, timeOfManualFlightTime.Minutes,
                                            timeOfManualFlightTime.Seconds);

                                        // create details xpath for inbound
                                        strFlightNumbers = String.Format(
                                            availableFlightsPath
                                            .Replace("@class='flightResultIteratorRow'", "{0}"), rowIndex);
                                        strFlightNumbers = strFlightNumbers + "/td[3]/table/tr/*";

                                        XmlNodeList flightRouteList = root.SelectNodes(strFlightNumbers);
                                        // In this layout the return flight numbers are the second
                                        // child, Item(1), of the third cell's inner row, not the
                                        // third child as elsewhere.
                                        XmlElement flightRouteElement = (XmlElement)flightRouteList.Item(1);

                                        strFlightNumbers = flightRouteElement.InnerText.Trim();
                                        
                                        
                                    }

                                    // Mirrors the outbound flight, using the return locations and
                                    // the fromDateFlight and toDateFlight values.
                                    FlightFrom.NumberMerchant = PresentationName;
                                    FlightFrom.Airline = airline; //airline
                                    FlightFrom.FlightInformation.DepartureFrom =
                                        flightLocationFrom;
                                    FlightFrom.FlightInformation.ArrivalAt = 
                                        flightLocationTo;
                                    // Same comma count as for the outbound leg.
                                    FlightFrom.FlightInformation.AddNoOfStops = 
                                        strFlightNumbers.Split(
                                        ",".ToCharArray()).Length - 1;
                                    FlightFrom.FlightInformation.AddFlyTime = 
                                        timeEnroute.Time;
                                    FlightFrom.FlightInformation.DepartureDateTime = 
                                        fromDateFlight;
                                    FlightFrom.FlightInformation.ArrivalDateTime = 
                                        toDateFlight;
                                    FlightFrom.NumberNum = strFlightNumbers;

                                    // After this a round trip has one flight in each direction,
                                    // which the save check at the end requires.
                                    itinerary.FareDestinationBack.Add(FlightFrom);

                                    // calculate fareComponents
                                    if (airline == "ltu" || airline == "airberlin")
                                    {

                                        // calculate fareComponents
                                        itinerary.FareComponent = 
                                            new FareComponent();

                                        // The fares are read from this block's own form.
                                        String strFlightFareOutbound =
                                            String.Format(
                                            "/html/body/table/tr/td/table/tr" +
                                            "/td/table/tr/td/div/link/div" +
                                            "/table/tr/td/table/tr/td/div" +
                                            "/form[{0}]/table/tbody/tr/td[1]" +
                                            "/table/tr[{1}]" +
                                            "/td[5]/text()", 
                                            resultIndex, rowIndex);

                                        // The fare text is read from the outbound date row, fifth
                                        // cell, of this result's form.
                                        strFlightFareOutbound = xPath.RunXPathExpressionText(dom,
                                            strFlightFareOutbound, 
                                            false);

                                        // The currency starts 7 characters after the start of
                                        // "&nbsp;". That is the 6-character entity plus one more
                                        // character.
                                        string strCurrency = 
                                            strFlightFareOutbound.Substring(
                                            strFlightFareOutbound.IndexOf(
                                            "&nbsp;") + 7).Trim();
                                        // The amount is everything before "&nbsp;", written with
                                        // "." for thousands and "," for decimals; "1.234,50"
                                        // becomes "1234,50" and then "1234.50", which the
                                        // invariant format parses below.
                                        strFlightFareOutbound = 
                                            strFlightFareOutbound.Substring(0, 
                                            strFlightFareOutbound.IndexOf(
                                            "&nbsp;"));

                                        strFlightFareOutbound = 
                                            strFlightFareOutbound.Replace(".", "");
                                        strFlightFareOutbound = 
                                            strFlightFareOutbound.Replace(",", ".");

                                        String strFlightFareReturn =
                                            String.Format(
                                            "/html/body/table/tr/td/table/tr" +
                                            "/td/table/tr/td/div/link/div" +
                                            "/table/tr/td/table/tr/td/div" +
                                            "/form[{0}]/table/tbody/tr/td[3]" +
                                            "/table/tr[{1}]/td[5]/text()", 
                                            resultIndex, rowIndex);
                                        
                                        // The return fare is read from the same row position in
                                        // the return column; its currency text is ignored and the
                                        // outbound currency is used for the total.
                                        strFlightFareReturn = 
                                            xPath.RunXPathExpressionText(dom, 
                                            strFlightFareReturn, false);
                                        
                                        // Only the part before "&nbsp;" is kept, then normalised
                                        // the same way as the outbound amount.
                                        strFlightFareReturn = 
                                            strFlightFareReturn.Substring(0, 
                                            strFlightFareReturn.IndexOf("&nbsp;"));
                                        
                                        strFlightFareReturn = 
                                            strFlightFareReturn.Replace(
                                            ".", "");
                                        strFlightFareReturn = 
                                            strFlightFareReturn.Replace(
                                            ",", ".");

                                        // The total is (outbound + return) times (adults +
                                        // children); infants are not counted. For 99.5 and 120
                                        // with two adults the total is 439. Convert.ToString
                                        // formats it with the thread culture from cInfo.
                                        string strFare=
                                            Convert.ToString(
                                            (Double.Parse(strFlightFareOutbound, 
                                               NumberFormatInfo.InvariantInfo) +
                                            Double.Parse(strFlightFareReturn, 
                                                NumberFormatInfo.InvariantInfo)) 
                                                * (query.PassengerAmountAdults +
                                                query.PassengerAmountChildern));

                                        // Amount and currency text are joined without a space, and
                                        // the ParseCurrency result is split on spaces.
                                        string[] strFareSplit = 
                                            CurrencyHelper.ParseCurrency(
                                            strFare + strCurrency).Split(" ".ToCharArray());
                                        // "amount CODE": exactly two parts, as in the standard
                                        // layout below.
                                        if (strFareSplit.Length == 2)
                                        {
                                            itinerary.FareComponent.
                                                FareAmountTotal =
                                                new Currency(strFareSplit[0],
                                                strFareSplit[1]);
                                        }

                                        // Skips the paired second row; with the for loop's own
                                        // increment the next itinerary starts two rows later, so
                                        // rows 1, 3, 5 and so on are read as date rows.
                                        rowIndex++;
                                    }
                                    else
                                    {
                                        // calculate fareComponents
                                        itinerary.FareComponent =
                                            new FareComponent();
                                        // Standard round trips read one fare from the fourth cell
                                        // of the return column's nested table and use it as the
                                        // total without multiplying by passengers.
                                        string strFlightFare =
                                            String.Format(
                                            availableFlightsPath.Replace(
                                            "@class='flightResultIteratorRow'",
                                            "{0}"), rowIndex);
                                        strFlightFare = strFlightFare +
                                            "/td[3]/table/tr/td[4]/text()";
                                        strFlightFare = 
                                            xPath.RunXPathExpressionText(dom, 
                                            strFlightFare, false);
                                        
                                        // The raw cell text goes straight to ParseCurrency, with
                                        // no amount normalisation.
                                        string[] strFareSplit = 
                                            CurrencyHelper.ParseCurrency(strFlightFare
                                            ).Split(" ".ToCharArray());
                                        // With any other split result FareAmountTotal stays null,
                                        // and the save check below logs the itinerary instead of
                                        // caching it.
                                        if (strFareSplit.Length == 2)
                                        {
                                            itinerary.FareComponent.
                                                FareAmountTotal =
                                                new Currency(strFareSplit[0], 
                                                strFareSplit[1]);
                                        }
                                    }
                                }
                                else 
                                {
                                    // One-way trips read the fare from the fifth cell of the row's
                                    // first-cell table.
                                    itinerary.FareComponent = 
                                        new FareComponent();
                                    string strFlightFareOutbound =
                                        String.Format(availableFlightsPath
                                        .Replace(
                                        "@class='flightResultIteratorRow'", "{0}"),
                                        rowIndex);
                                    // The path ends in text(), so only the cell's direct text is
                                    // read.
                                    strFlightFareOutbound =
                                        strFlightFareOutbound + 
                                        "/td[1]/table/tr/td[5]/text()";
                                    
                                    strFlightFareOutbound = 
                                        xPath.RunXPathExpressionText(dom, 
                                        strFlightFareOutbound, false);
                                    
                                    // The one-way price text is "currency&nbsp;amount". After the
                                    // replacement, part [0] is the currency and part [1] is the
                                    // amount.
                                    strFlightFareOutbound = 
                                        strFlightFareOutbound.Replace("&nbsp;", " ");

                                    // Empty fare text leaves FareAmountTotal null, so the
                                    // itinerary is logged, not saved.
                                    if (strFlightFareOutbound.Length > 0)
                                    {
                                        string currency = 
                                            strFlightFareOutbound.Split(
                                            " ".ToCharArray())[0].Trim();
                                        string amount =
                                            strFlightFareOutbound.Split(
                                            " ".ToCharArray())[1].Trim();
                                        // Here the currency comes first and the amount second, the
                                        // reverse of the round-trip layout, and the split result
                                        // is indexed without a length check.
                                        string[] strFareSplit = 
                                            CurrencyHelper.ParseCurrency(
                                            currency + amount).Split(" ".ToCharArray());
                                        itinerary.FareComponent.
                                            FareAmountTotal =
                                            new Currency(strFareSplit[0], 
                                            strFareSplit[1]);
                                    }

                                }

                                // A round trip needs a non-empty session key and flights in both
                                // directions; a one-way trip needs the session key and an outbound
                                // flight. Any other trip type never saves.
                                if (
                                    ((query.TripType == AirplaneTripType.RoundTrip)
                                    && (itinerary != null)
                                    && (itinerary.UserSessionId.Length > 0)
                                    && (itinerary.FareDestinationBack.Count > 0)
                                    && (itinerary.FareDestinationTo.Count > 0)) ||
                                    ((query.TripType == AirplaneTripType.OneWay)
                                        && (itinerary != null)
                                        && (itinerary.UserSessionId.Length > 0)
                                        && (itinerary.FareDestinationTo.Count > 0)))
                                {
                                    // Without a total price the itinerary is only logged and does
                                    // not count toward the item limit.
                                    if (itinerary.FareComponent.
                                        FareAmountTotal != null)
                                    {
                                        base.SaveIternaryItemsToCache(
                                            itinerary, this.query,
                                            currenSessionKey);
                                        // Counts saved itineraries across all result tables; once
                                        // it reaches maxItemsToCollect the row loop condition
                                        // stops every remaining table before its first row.
                                        itemsCollected++;
                                    }
                                    else
                                        LogError(new Exception("Info: data not added to cache " +
                                            "because it's seems not be valid." + 
                                            Environment.NewLine + "From Method '" +
                                            MethodBase.GetCurrentMethod().ToString() +
                                            "'." + Environment.NewLine + "Data:" +
                                            itinerary.ToString()));
                                }
                                
                            }


                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in loading, selecting or parsing ends the whole extraction;
                    // itineraries already saved stay in the cache.
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Returns 5 May of the year fifteen years before the current one, used as every child's
        /// birth date in the query string.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", MessageId = "Member")]
        private static DateTime GetChildDate()
        {
            // Only the year of this value is kept; day and month are fixed below.
            DateTime childDatemember = DateTime.Now;
            childDatemember = childDatemember.AddYears(-15);
            return new DateTime(childDatemember.Year, 5, 5);
        }

        /// <summary>
        /// Returns 5 May of the previous year, used as every infant's birth date.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", MessageId = "Member")]
        private static DateTime GetInfantDate()
        {
            DateTime infantDatemember = DateTime.Now;
            infantDatemember = infantDatemember.AddYears(-1);
            return new DateTime(infantDatemember.Year, 5, 5);
        }

        /// <summary>
        /// Builds the query string appended after the session id. The null check tests the field,
        /// and the rest mostly uses the parameter; GetItems sets the field before calling, so both
        /// refer to the same query.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", 
            "CA1811:AvoidUncalledPrivateCode")]
        private string CreateQueryString(AirplaneQuery query)
        {
            if (this.query == null)
            {
                throw new ArgumentNullException(
                    "An externally visible method dereferences one of its " +
                    "reference arguments without " +
                    "verifying whether that argument is null " +
                    "(Nothing in Visual Basic).");
            }

            StringBuilder queryString = new StringBuilder();
            // The leading "?" follows the session id that GetItems puts at the end of baseUrl.
            queryString.Append("?");

            // From ( FRA )
            queryString.AppendFormat("departureAirport={0}", query.From);
            queryString.Append("&");
            // To ( PMI )
            queryString.AppendFormat("destinationAirport={0}", query.To);
            // The site is told "rt" for round trips and "ow" for any other trip type.
            queryString.Append("&");
            // TripType Oneway, Undefined or return rt
            queryString.AppendFormat("type={0}", 
                (this.query.TripType == AirplaneTripType.RoundTrip)
                ? "rt" : "ow");
            // Day and month come from GetTwoLetterDay and GetTwoLetterMonth, followed by the full
            // year.
            queryString.Append("&");
            // Date in format DD.MM.YYYY 10.01.2009
            queryString.AppendFormat("startDate={0}", 
                query.Departure.Date.GetTwoLetterDay() + "." +
                query.Departure.Date.GetTwoLetterMonth() + "." +
                query.Departure.Date.Year);
            queryString.Append("&");

            // Only round trips send a duration and an end date.
            if (query.TripType == AirplaneTripType.RoundTrip)
            {
                // Duration in days
                DateTime depart =
                    new DateTime(query.Departure.Date.Year,
                    query.Departure.Date.Month,
                    query.Departure.Date.Day);
                DateTime ret =
                    new DateTime(query.Return.Date.Year,
                    query.Return.Date.Month, query.Return.Date.Day);
                // Duration is the whole-day difference of the calendar dates: departure on the
                // 10th and return on the 17th of the same month give 7.
                TimeSpan duration
                    = ret.Subtract(depart);
                queryString.AppendFormat("duration={0}", duration.Days);
                queryString.Append("&");
                // EndDate ( DD.MM.YYYY 17.01.2009 )
                queryString.AppendFormat("endDate={0}", 
                    query.Return.Date.GetTwoLetterDay() + "." +
                    query.Return.Date.GetTwoLetterMonth() + "." +
                    query.Return.Date.Year);
            }
            // This separator precedes the passenger counts.
            queryString.Append("&");
            queryString.AppendFormat("numAdults={0}", query.PassengerAmountAdults);
            queryString.Append("&");

            // INFANTS ARE COUNTED AS CHILDREN BY THE WEBSITE
            queryString.AppendFormat("numChildren={0}", query.PassengerAmountChildern
                + query.PassengerAmountInfants);
            queryString.Append("&");

            // Children take indices 0 to c-1 with the child birth date; infants continue from
            // index c with the infant birth date, so the indices are contiguous. %5B and %5D are
            // the URL-encoded brackets, giving child[0].dobDay and so on.
            for (int i = 0; i < query.PassengerAmountChildern; i++)
            {
                // Day and month are padded to two digits; the fixed day 5 becomes "05", and the
                // month is padded the same way below.
                queryString.AppendFormat("child%5B" + i + "%5D.dobDay={0}",
                    GetChildDate().Day.ToString().Length == 2 ?
                    GetChildDate().Day.ToString() : "0" + GetChildDate().Day.ToString());
                queryString.Append("&");

                queryString.AppendFormat("child%5B" + i + "%5D.dobMonth={0}",
                    GetChildDate().Month.ToString().Length == 2 ?
                    GetChildDate().Month.ToString() : "0" + GetChildDate().Month.ToString());
                queryString.Append("&");

                queryString.AppendFormat("child%5B" + i + "%5D.dobYear={0}", GetChildDate().Year);
                queryString.Append("&");
            }

            // With one child and one infant, index 0 carries the child date and index 1 the infant
            // date.
            for (int i = query.PassengerAmountChildern; i <
                query.PassengerAmountInfants + query.PassengerAmountChildern; i++)
            {
                queryString.AppendFormat("child%5B" + i + "%5D.dobDay={0}",
                    GetInfantDate().Day.ToString().Length == 2 ?
                    GetInfantDate().Day.ToString() : "0" + GetInfantDate().Day.ToString());
                queryString.Append("&");

                queryString.AppendFormat("child%5B" + i + "%5D.dobMonth={0}",
                    GetInfantDate().Month.ToString().Length == 2 ?
                    GetInfantDate().Month.ToString() : "0" + GetInfantDate().Month.ToString());
                queryString.Append("&");

                queryString.AppendFormat("child%5B" + i + "%5D.dobYear={0}", GetInfantDate().Year);
                queryString.Append("&");
            }

            // Always sent as the target page name.
            queryString.AppendFormat("ibe_pagename={0}", "flightSearch.do");
            queryString.Append("&");

            // The last pair is sent with an empty value and has no trailing ampersand.
            queryString.AppendFormat("wait_anim_stop={0}", "");

            return queryString.ToString();
        }

        /// <summary>
        /// Passes this loader's qualified name, the exception and a summary of the current query to
        /// SaveError; building that summary needs the query field to be set.
        /// </summary>
        private void LogError(Exception ex)
        {
            this.SaveError(qulifiedName, ex, this.FormSearchQueryDetails());
        }

        /// <summary>
        /// Builds "Key=value" pairs joined by ";" with no trailing separator, for example
        /// "CabinClass=...;Departure=...;...;TripType=RoundTrip". Departure and Return contribute
        /// only their Date parts.
        /// </summary>
        public string FormSearchQueryDetails()
        {
            StringBuilder detaislStr =
                new StringBuilder();

            detaislStr.AppendFormat("CabinClass={0}",
                this.query.CabinClass);
            detaislStr.Append(";");
            detaislStr.AppendFormat("Departure={0}",
                this.query.Departure.Date);
            detaislStr.Append(";");
            detaislStr.AppendFormat("FelxibilityReturn={0}",
                this.query.FelxibilityReturn);
            detaislStr.Append(";");
            detaislStr.AppendFormat("From={0}",
                this.query.From);
            detaislStr.Append(";");
            detaislStr.AppendFormat("NonstopFlight={0}",
                this.query.NonstopFlight);
            detaislStr.Append(";");
            detaislStr.AppendFormat("PassengerAmountAdults={0}",
                this.query.PassengerAmountAdults);
            detaislStr.Append(";");
            detaislStr.AppendFormat("PassengerAmountChildern={0}",
                this.query.PassengerAmountChildern);
            detaislStr.Append(";");
            detaislStr.AppendFormat("PassengerAmountInfants={0}",
                this.query.PassengerAmountInfants);
            detaislStr.Append(";");
            detaislStr.AppendFormat("PassengerAmountYouth={0}",
                this.query.PassengerAmountYouth);
            detaislStr.Append(";");
            detaislStr.AppendFormat("Return={0}",
                this.query.Return.Date);
            detaislStr.Append(";");
            detaislStr.AppendFormat("To={0}",
                this.query.To);
            detaislStr.Append(";");
            detaislStr.AppendFormat("TripType={0}",
                this.query.TripType);

            // The result is used only as the query details passed with logged errors.
            return detaislStr.ToString();
        }




    }
}
