/*
 * Scrapes a merchant's flight search site for the query it is given and stores each offer found as
 * an itinerary in the shared cache. GetItems must run first: it assigns the query, session key and
 * helper fields, walks from the start page to a search form, builds the result URL from
 * CreateQueryString plus values cut out of that form and a script, downloads the results and
 * passes them to ExtractItems. ExtractItems loads the result page as XML, removes this merchant's
 * empty placeholder entries from the cache, then reads each offer table at fixed XPath positions
 * to build outbound and, for round trips, inbound segments and a total fare. Offers from two
 * carriers matched by name use a layout with separate outbound and inbound tables and two rows per
 * offer, so they take their own paths and their own price sum. Errors are caught and passed to
 * LogError, which adds a summary of the query once one is set.
 */
#define CODE_ANALYSIS

using System;
using System.Text;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.ObjectModel;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.Basic;
using FenriTor.Indexus.BusinessObject.Loader.Merchants;
using System.Collections.Generic;
using System.Xml;
using FenriTor.Indexus.Common.Helper;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    /// <summary>
    /// Serializable, and every call's working state (query, session key, helpers, result URL) lives
    /// in instance fields. Each GetItems call overwrites them, so two calls on one instance at the
    /// same time would share that state.
    /// </summary>
    [Serializable]
    public class ThomasCook : TemplateBase, ITemplateBase
    {
        #region FIELDS

        /// <summary>
        /// Start page that GetItems downloads first to find the link to the search form; BasePath
        /// reads and replaces it.
        /// </summary>
        private string baseUrl = "http://www.thomascook.de";
        /// <summary>
        /// Empty until GetItems builds the full results URL. ExtractItems then stores it as the
        /// redirect path of every itinerary, so it must be set before extraction.
        /// </summary>
        private string firstPageURL = string.Empty;
        /// <summary>
        /// Read and written only through Path; the scraping steps start from baseUrl instead.
        /// </summary>
        private string uri = "http://www.thomascook.de";
        /// <summary>
        /// Defaults to 30 and is replaced only when GetItems receives a positive maxItems, so 0 or
        /// a negative value keeps the earlier limit.
        /// </summary>
        private int maxItemsToCollect = 30;
        private string locName = "ThomasCook";
        /// <summary>
        /// Passed to SaveError by LogError as the source of every logged error.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.ThomasCook";
        /// <summary>
        /// Copied into NumberMerchant of every outbound and inbound segment that ExtractItems
        /// builds.
        /// </summary>
        private string presentationName = @"http://www.thomascook.de/";
  
        #endregion

        #region PROPERTIES

        /// <summary>
        /// Set from sessionID in GetItems. ExtractItems uses this field, not its own
        /// currentSessionKey parameter, for the cache key and for each itinerary's UserSessionId;
        /// the parameter goes only to SaveData.
        /// </summary>
        public string currenSessionKey;
        /// <summary>
        /// Created anew on each GetItems call and used for every page download and the XHTML
        /// conversion.
        /// </summary>
        public WebHelper webHelper;
        public XPath xpathHelper;
        /// <summary>
        /// Assigned by GetItems through a cast. ExtractItems, CreateQueryString and
        /// FormSearchQueryDetails read it without their own check, so GetItems has to have set it
        /// first.
        /// </summary>
        public AirplaneQuery query;

        /// <summary>
        /// Changing this value changes the page from which GetItems begins its walk to the search
        /// form.
        /// </summary>
        public virtual string BasePath
        {
            get { return baseUrl; }
            set { baseUrl = value; }
        }

        /// <summary>
        /// Gets or sets the uri field, which no step of the search reads.
        /// </summary>
        public virtual string Path
        {
            get { return uri; }
            set { uri = value; }
        }
        /// <summary>
        /// Exposes the collection limit; GetItems may overwrite it with its maxItems argument.
        /// </summary>
        public virtual int MaxItemsToCollect
        {
            get { return maxItemsToCollect; }
            set { maxItemsToCollect = value; }
        }
        /// <summary>
        /// Name, QulifiedName and PresentationName return the fixed values of the fields above;
        /// only PresentationName reaches the results.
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
            [System.Diagnostics.DebuggerStepThrough]
            get { return presentationName; }
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Runs one whole search: start page, search form page, results page, then ExtractItems.
        /// Any exception in these steps stops the rest and is logged; nothing is thrown to the
        /// caller.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        public override void GetItems(IQuery query, int maxItems, System.Globalization.CultureInfo cInfo, string sessionID)
        {
            try
            {
                // The culture stays set on the calling thread after return. It also governs
                // DateTime.Parse of the scraped dates and the Convert.ToString of prices in
                // ExtractItems.
                System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;
                // A zero or negative maxItems leaves the limit as it was.
                if (maxItems > 0) maxItemsToCollect = maxItems;
                // Any IQuery that is not an AirplaneQuery makes this cast throw; the catch below
                // logs it and the search ends.
                this.query = (AirplaneQuery)query;
                currenSessionKey = sessionID;
                webHelper = new WebHelper();
                xpathHelper = new XPath();

                // Extract some data by querying the page
                string content = string.Empty;
                // The start page is turned into XHTML so that it can be searched as text here and
                // loaded as XML later.
                content = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(baseUrl), string.Empty));

                string furtherUrl = string.Empty;
                // Keeps the text from the first "mehr" onward, so the next href found is the link
                // that follows that word. If "mehr" is absent, IndexOf gives -1, Substring throws
                // and the catch logs it.
                furtherUrl = content.Substring(content.IndexOf("mehr"));
                // The +6 skips the five characters of href= and the opening quote, so the text now
                // starts with the link itself.
                furtherUrl = furtherUrl.Substring(furtherUrl.IndexOf("href=") + 6);
                // Cuts before the character in front of the first ">", which drops the closing
                // quote. For href="X"> only X remains.
                furtherUrl = furtherUrl.Substring(0, furtherUrl.IndexOf(">") - 1);

                string newContent = string.Empty;
                // The linked page holds the search form whose hidden field and script supply the
                // extra request parameters.
                newContent = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(furtherUrl), string.Empty));

                XmlDocument doc = new XmlDocument();
                // LoadXml throws if the converted page is not well-formed XML; the catch then ends
                // the search.
                doc.LoadXml(newContent);
                XmlElement root = doc.DocumentElement;
                // Absolute path down the page's nested tables to the first input of the search
                // form; any change in that layout leaves the list empty.
                XmlNodeList nodes = root.SelectNodes("/html/body/table/tr[3]/td[3]/table/tr/td/table/tr/td/link/div/table/tr[2]/td[1]/table/tr[1]/td[2]/form/input[1]");

                // Takes the first match only. With no match the element is null and the attribute
                // reads below throw.
                XmlElement el = (XmlElement)nodes[0];
                string name = el.Attributes["name"].Value;
                // The input's name and value are later appended as one name=value pair of the
                // result request.
                string value = el.Attributes["value"].Value;

                // The fourth script block in the same table cell holds the remaining request
                // parameters.
                nodes = root.SelectNodes("/html/body/table/tr[3]/td[3]/table/tr/td/table/tr/td/link/div/table/tr[2]/td[1]/script[4]");
                string scriptFragment = nodes[0].InnerXml;
                // startPos points at the apostrophe before "&wait_anim_stop=" and endPos at the
                // "&" that begins "&ibe_standalone=false')".
                int startPos = scriptFragment.IndexOf("'&wait_anim_stop=");
                int endPos = scriptFragment.IndexOf("&ibe_standalone=false')");
                // Starts one past the apostrophe and takes endPos - startPos characters, so the
                // piece runs from "&wait_anim_stop=" up to and including the "&" at endPos. It
                // therefore begins with "&" and can be appended to the query string as it is.
                scriptFragment = scriptFragment.Substring(startPos + 1, endPos - startPos);

                // The query string from CreateQueryString, then the form field pair, then the
                // script fragment are joined in this order behind "?".
                string strPostParameter = "?" + CreateQueryString();
                strPostParameter = strPostParameter + "&" + name + "=" + value;
                strPostParameter = strPostParameter + scriptFragment;

                // Kept in the field because ExtractItems stores it as every itinerary's redirect
                // path.
                firstPageURL = furtherUrl + strPostParameter;

                string result = String.Empty;
                // Encoding for Germany!
                Encoding responseEncoding = Encoding.GetEncoding(1252);
                // The results page is read with the code page set just above rather than the
                // helper's default.
                result = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(firstPageURL), String.Empty, responseEncoding));

                // Extraction runs with the field currenSessionKey, which was set above from
                // sessionID.
                ExtractItems(result, currenSessionKey);

            }
            catch (Exception ex)
            {
                // Any failure of the steps above ends up here; the query is already set by then
                // unless the cast failed, so the log carries its details.
                LogError(ex);
            }

        }

        /// <summary>
        /// Parses a results page into itineraries and saves each complete one in the cache. It
        /// depends on query, currenSessionKey, firstPageURL and MerchantId, so GetItems has to run
        /// first.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // A null argument is logged and the method returns without touching the cache.
            if (content == null) { LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString())); return; }
            if (currentSessionKey == null) { LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString())); return; }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                // Hands the raw document to SaveData with the session key given as argument,
                // before any parsing can fail.
                SaveData(doc, currentSessionKey);

                XmlElement root = doc.DocumentElement;
                // Every offer block is a table with class flightResultTable. The first such table
                // is the search header that later fallbacks read origin and destination from.
                XmlNodeList nodes = root.SelectNodes("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[@class='flightResultTable']");
                XPath cXPath = new XPath();

                // More than one table is needed, because the first is the header; with only the
                // header no offer exists and nothing is written to the cache.
                if (nodes != null && nodes.Count > 1)
                {
                    // Correcting Cache response
                    string key = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);

                    SearchItemCache cache = GetAvailableItemToMemCached(key);

                    // Removes this merchant's placeholder entries (HasResults false) before real
                    // results are added. Other merchants' entries and entries with results stay.
                    if (cache != null && cache.Result != null && cache.Result.Count > 0)
                    {
                        for (int i = 0; i < cache.Result.Count; i++)
                        {
                            ItineraryResultBase itenrary = cache.Result[i];
                            if (!itenrary.HasResults && itenrary.MerchantID == MerchantId)
                            {
                                cache.Result.Remove(itenrary);
                                // Remove shifts later entries one place to the left, so i steps
                                // back to check the entry that moved into slot i.
                                i--;
                            }
                        }
                    }
                    
                    // The pruned cache is written back under the same key, even when no cache
                    // entry was found.
                    SaveAvailableItemSharedCache(key, cache);

                    string origin = String.Empty;
                    string destination = String.Empty;
                    string inboundOrigin = String.Empty;
                    string inboundDestination = String.Empty;

                    // For round trips the header holds text like "A - B" for each leg. Replacing
                    // "- " with ";" gives "A ;B", whose part [1] trimmed is "B". Only the two
                    // destinations are taken here; the origins come from each offer row.
                    if (query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip)
                    {
                        string stringGetThere = "/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr[2]/td[1]/table/tr[2]/td[2]/text()";
                        stringGetThere = cXPath.RunXPathExpressionText(doc, stringGetThere, false);
                        stringGetThere = stringGetThere.Replace("- ", ";");
                        destination = stringGetThere.Split(";".ToCharArray())[1].Trim();
                        // Same header, third cell: the return leg, whose destination becomes the
                        // inbound arrival for every offer.
                        stringGetThere = "/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr/td[3]/table/tr[2]/td[2]/text()";
                        stringGetThere = cXPath.RunXPathExpressionText(doc, stringGetThere, false);
                        stringGetThere = stringGetThere.Replace("- ", ";");
                        inboundDestination = stringGetThere.Split(";".ToCharArray())[1].Trim();
                    }

                    // indexAirline starts at 1 and reads table[indexAirline + 1], which skips the
                    // header. Offer table n + 1 pairs with form[n], which holds the rows of that
                    // offer.
                    for (int indexAirline = 1; indexAirline < nodes.Count; indexAirline++)
                    {
                        // Extract all infos
                        string airline = String.Empty;

                        // A carrier logo image in the offer header identifies the carrier; exactly
                        // one image is required to use it.
                        XmlNodeList nodesParent = root.SelectNodes(string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[{0}]/tbody/tr/td/img", indexAirline + 1));

                        if (nodesParent.Count == 1)
                        {
                            XmlElement elParent = (XmlElement)nodesParent.Item(0);
                            airline = elParent.Attributes["src"].Value;
                            // Keeps the image file name from the src path, then the part before
                            // its first "_". For ".../img/abc_logo.gif" this yields "abc". A name
                            // without "_" makes Substring throw and ends the extraction.
                            airline = airline.Substring(airline.LastIndexOf("/") + 1);
                            airline = airline.Substring(0, airline.IndexOf("_"));
                        }
                        else
                        {
                            // Without exactly one logo image, the carrier is read from the span
                            // text of the same header row.
                            airline = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[{0}]/tbody/tr/td/span/text()", indexAirline + 1);
                            airline = cXPath.RunXPathExpressionText(doc, airline, false);
                        }

                        // One logo code is replaced by a full display name; every other code is
                        // stored as it was read.
                        if (airline == "amair")
                        {
                            airline = "American Airlines";
                        }

                        string xXPath = string.Empty;
                        // On round trips the two named carriers put rows in a nested table inside
                        // tr[1]/td[1] (outbound) with a twin in td[3] (inbound). All other offers
                        // keep both legs in one row of the form's own table.
                        if ((airline == "ltu" || airline == "airberlin") && query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip)
                            xXPath = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[1]/td[1]/table/tr[@class='flightResultIteratorRow']", indexAirline);
                        else
                            xXPath = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[@class='flightResultIteratorRow']", indexAirline);

                        // Rows of this offer's form marked flightResultIteratorRow; their count
                        // bounds the row loop.
                        XmlNodeList nodes2 = root.SelectNodes(xXPath);

                        // i is used as a position index tr[i], not as an index into nodes2. For
                        // the two named carriers each offer takes two rows and i gets an extra
                        // step further down.
                        for (int i = 1; i <= nodes2.Count; i++)
                        {
                            // Every row, or row pair, starts a new itinerary that is saved only if
                            // it passes the checks at the end.
                            ItineraryResultBase itinerary = new ItineraryResultBase();

                            // Prepare result data
                            itinerary.HasResults = true;
                            itinerary.FareDestinationBack = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                            itinerary.FareDestinationTo = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                            itinerary.AffiliatePath = TemplateAffliliatePath;
                            // Each itinerary sends the user to the same search result URL built in
                            // GetItems.
                            itinerary.RedirectData.Path = firstPageURL;
                            // No cookies are passed along with the redirect.
                            itinerary.RedirectData.CookieCollection = null;
                            itinerary.UserSessionId = currenSessionKey;
                            itinerary.MerchantID = MerchantId;
                            itinerary.TemplateID = TemplateId;

                            // The origin is read per offer on round trips; the destination already
                            // came from the header.
                            if (query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip)
                            {
                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    xXPath = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[1]/td[1]/table/tr[@class='flightResultIteratorRow']", indexAirline);
                                    // Replacing the class test with "{0}" turns
                                    // tr[@class='flightResultIteratorRow'] into tr[{0}], here tr[i
                                    // + 1]. For i = 1 this addresses the second row, which holds
                                    // the airports of the offer whose dates are in row 1.
                                    origin = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i + 1);

                                    XmlNodeList checkNodes = root.SelectNodes(origin + "/td");
                                    // The airport text is taken from td[2] only when the row has
                                    // exactly two cells; otherwise the row path itself is
                                    // evaluated.
                                    if (checkNodes.Count == 2)
                                    {
                                        origin = origin + "/td[2]/text()";
                                    }
                                }
                                else
                                {
                                    xXPath = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[@class='flightResultIteratorRow']", indexAirline);
                                    // For other carriers the origin is in the first cell of row i,
                                    // inside a nested table, as text after a br element.
                                    origin = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    origin = origin + "/td[1]/table/tr/td[2]/br/text()";
                                }
                                // RunXPathExpressionText is called with false as its last argument
                                // here, as at every other call in this method.
                                origin = cXPath.RunXPathExpressionText(doc, origin, false);
                                // Drops the text up to the first space and trims. For "word Name"
                                // this keeps "Name". Text without a space makes Substring throw.
                                origin = origin.Substring(origin.IndexOf(" ")).Trim();
                            }
                            else
                            {
                                // One-way rows give both airports in one cell as "X / Y" text,
                                // with non-breaking space entities removed first.
                                string stringQueryNodes = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                stringQueryNodes = stringQueryNodes + "/td[1]/table/tr[2]/td[2]/text()";
                                stringQueryNodes = cXPath.RunXPathExpressionText(doc, stringQueryNodes, false);
                                stringQueryNodes = stringQueryNodes.Replace("&nbsp;", "");
                                // Part [0] of the split on "/" becomes the origin and part [1] the
                                // destination, each losing its first word as above. A cell without
                                // "/" has no part [1] and throws.
                                origin = stringQueryNodes.Split("/".ToCharArray())[0].Trim();
                                origin = origin.Substring(origin.IndexOf(" ")).Trim();
                                destination = stringQueryNodes.Split("/".ToCharArray())[1].Trim();
                                destination = destination.Substring(destination.IndexOf(" ")).Trim();
                            }

                            // Empty airports are filled from the header table's first leg, so a
                            // row that lacks them still yields an itinerary.
                            if (String.IsNullOrEmpty(origin) || String.IsNullOrEmpty(destination))
                            {
                                // Extract origin and destination!
                                string stringGetThere = string.Empty;

                                stringGetThere = "/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr[2]/td[1]/table/tr[2]/td[2]/text()";
                                stringGetThere = cXPath.RunXPathExpressionText(doc, stringGetThere, false);
                                stringGetThere = stringGetThere.Replace("- ", ";");

                                if (String.IsNullOrEmpty(origin))
                                {
                                    // Part [0] of the "A ;B" header text is the outbound origin.
                                    origin = stringGetThere.Split(";".ToCharArray())[0].Trim();
                                }
                                if (String.IsNullOrEmpty(destination))
                                {
                                    // Part [1] is the outbound destination.
                                    destination = stringGetThere.Split(";".ToCharArray())[1].Trim();
                                }
                            }

                            // Extract dates
                            Indexus.ObjectModel.Basic.DateTime.DateTime outboundDepartureDateTime = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            // Fresh date objects for every row, so no value from an earlier offer
                            // remains when a field cannot be read.
                            Indexus.ObjectModel.Basic.DateTime.DateTime outboundArrivalDateTime = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            Indexus.ObjectModel.Basic.DateTime.DateTime outboundFlyingTime = new Indexus.ObjectModel.Basic.DateTime.DateTime();

                            Indexus.ObjectModel.Basic.DateTime.DateTime inboundDepartureDateTime = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            Indexus.ObjectModel.Basic.DateTime.DateTime inBoundArrivalDateTime = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            Indexus.ObjectModel.Basic.DateTime.DateTime inboundFlyingTime = new Indexus.ObjectModel.Basic.DateTime.DateTime();

                            string stringDate = string.Empty;
                            string datex = string.Empty;
                            string timestart = string.Empty;
                            string timeEnd = string.Empty;
                            string numeru = string.Empty;
                            // Holds the flight time of whichever leg was computed last; each leg
                            // sets it again before use.
                            TimeSpan timeDifference = new TimeSpan();

                            // Each segment gets its own FlightInformation so that setting airports
                            // and times does not fail on a null member.
                            Indexus.ObjectModel.Basic.Flight.Flight originSegment = new Indexus.ObjectModel.Basic.Flight.Flight();
                            originSegment.FlightInformation = new Indexus.ObjectModel.Basic.Flight.FlightInformation();

                            Indexus.ObjectModel.Basic.Flight.Flight destinationSegment = new Indexus.ObjectModel.Basic.Flight.Flight();
                            destinationSegment.FlightInformation = new Indexus.ObjectModel.Basic.Flight.FlightInformation();

                            // The row's date cell has the form "weekday, date, start - end". Split
                            // on ",", part [1] is the date and part [2] the times. For "Mo,
                            // 12.05.08, 07:10 - 09:45" the date is "12.05.08", the start "07:10"
                            // and the end "09:45".
                            if ((airline == "ltu" || airline == "airberlin") && query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip)
                            {
                                stringDate = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                stringDate = stringDate + "/td[2]/text()";
                                stringDate = cXPath.RunXPathExpressionText(doc, stringDate, false);
                                // A row without date text is skipped; its itinerary is dropped, as
                                // it was never saved.
                                if (String.IsNullOrEmpty(stringDate)) continue;
                                datex = stringDate.Split(",".ToCharArray())[1].Trim();
                                timestart = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                timeEnd = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                // Hours and minutes come from splitting "hh:mm" on ":". Seconds
                                // are not part of the page text.
                                outboundDepartureDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timestart.Split(":".ToCharArray())[0].Trim()), int.Parse(timestart.Split(":".ToCharArray())[1].Trim()));
                                try
                                {
                                    // First tries DateTime.Parse, which follows the thread culture
                                    // set in GetItems.
                                    outboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(DateTime.Parse(datex));
                                }
                                catch
                                {
                                    try
                                    {
                                        // Fallback for "day.month.year" text: the day and a
                                        // two-digit year are parsed as numbers, the year gets 2000
                                        // added ("08" becomes 2008), and the middle part goes
                                        // through MapGermanMonth, whose result is used as the
                                        // month.
                                        outboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(datex.Split(".".ToCharArray())[0].Trim()), FenriTor.Indexus.Common.Helper.HelperDateTime.MapGermanMonth(datex.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(datex.Split(".".ToCharArray())[2].Trim()));
                                    }
                                    catch (Exception ex)
                                    {
                                        // If both tries fail, the error is logged and the date
                                        // keeps the value the new DateTime object was created
                                        // with.
                                        LogError(ex);
                                    }
                                }
                                outboundArrivalDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timeEnd.Split(":".ToCharArray())[0].Trim()), int.Parse(timeEnd.Split(":".ToCharArray())[1].Trim()));
                                // A plain System.DateTime of the departure day, used only to
                                // derive the arrival day.
                                DateTime dateTime = new DateTime(outboundDepartureDateTime.Date.Year, outboundDepartureDateTime.Date.Month, outboundDepartureDateTime.Date.Day);

                                // Departure and arrival clock times as TimeSpans, so they can be
                                // compared and subtracted.
                                TimeSpan ts1 = new TimeSpan(outboundDepartureDateTime.Time.Hour, outboundDepartureDateTime.Time.Minute, outboundDepartureDateTime.Time.Second);
                                TimeSpan ts2 = new TimeSpan(outboundArrivalDateTime.Time.Hour, outboundArrivalDateTime.Time.Minute, outboundArrivalDateTime.Time.Second);

                                // If arrival is not later than departure, the flight passes
                                // midnight: it arrives on the next day, and the fly time wraps over
                                // a whole day. For example, 22:30 to 01:15 on 12.05.08 arrives on
                                // 13.05.08 after 24:00 - 22:30 + 01:15 = 02:45.
                                outboundArrivalDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(ts2 > ts1 ? dateTime : dateTime.AddDays(1));
                                if (ts2 > ts1)
                                    timeDifference = ts2 - ts1;
                                else
                                    timeDifference = new TimeSpan(24, 0, 0) - ts1 + ts2;

                                // TotalHours, cast to int, keeps the whole hours. For 07:10 to
                                // 09:45 the difference is 2:35, stored as 2 hours 35 minutes.
                                outboundFlyingTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)timeDifference.TotalHours, timeDifference.Minutes, timeDifference.Seconds);

                                numeru = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                numeru = numeru + "/*";
                                XmlNodeList vlNodes = root.SelectNodes(numeru);
                                // The third child element of the row holds the flight numbers. A
                                // row with fewer children gives null here and throws on InnerText.
                                XmlElement elVl = (XmlElement)vlNodes.Item(2);
                                // The text may list several numbers separated by commas, which
                                // sets the stop count below.
                                numeru = elVl.InnerText.Trim();
                            }
                            else
                            {
                                stringDate = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                // For other carriers and for one-way rows the date is in the
                                // second cell of the nested table of row i's first cell.
                                stringDate = stringDate + "/td[1]/table/tr/td[2]/text()";
                                stringDate = cXPath.RunXPathExpressionText(doc, stringDate, false);
                                // An empty date cell skips this row without saving anything.
                                if (String.IsNullOrEmpty(stringDate)) continue;
                                datex = stringDate.Split(",".ToCharArray())[1].Trim();
                                timestart = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                timeEnd = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                outboundDepartureDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timestart.Split(":".ToCharArray())[0].Trim()), int.Parse(timestart.Split(":".ToCharArray())[1].Trim()));
                                try
                                {
                                    outboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(DateTime.Parse(datex));
                                }
                                catch
                                {
                                    try
                                    {
                                        // Same day.month.year fallback as for the other layout.
                                        outboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(datex.Split(".".ToCharArray())[0].Trim()), FenriTor.Indexus.Common.Helper.HelperDateTime.MapGermanMonth(datex.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(datex.Split(".".ToCharArray())[2].Trim()));
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex);
                                    }
                                }
                                outboundArrivalDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timeEnd.Split(":".ToCharArray())[0].Trim()), int.Parse(timeEnd.Split(":".ToCharArray())[1].Trim()));
                                // The arrival day is derived in the same way as in the branch
                                // above.
                                DateTime dateTime = new DateTime(outboundDepartureDateTime.Date.Year, outboundDepartureDateTime.Date.Month, outboundDepartureDateTime.Date.Day);

                                TimeSpan ts1 = new TimeSpan(outboundDepartureDateTime.Time.Hour, outboundDepartureDateTime.Time.Minute, outboundDepartureDateTime.Time.Second);
                                TimeSpan ts2 = new TimeSpan(outboundArrivalDateTime.Time.Hour, outboundArrivalDateTime.Time.Minute, outboundArrivalDateTime.Time.Second);

                                // Same rule as the branch above: arrival not later than departure
                                // moves the arrival to the next day.
                                outboundArrivalDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(ts2 > ts1 ? dateTime : dateTime.AddDays(1));
                                if (ts2 > ts1)
                                    timeDifference = ts2 - ts1;
                                else
                                    timeDifference = new TimeSpan(24, 0, 0) - ts1 + ts2;

                                // Flight time of the outbound leg, in whole hours, minutes and
                                // seconds.
                                outboundFlyingTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)timeDifference.TotalHours, timeDifference.Minutes, timeDifference.Seconds);

                                numeru = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                // Flight numbers are the third child of the nested table row in
                                // td[1].
                                numeru = numeru + "/td[1]/table/tr/*";
                                XmlNodeList vlNodes = root.SelectNodes(numeru);
                                XmlElement elVl = (XmlElement)vlNodes.Item(2);
                                numeru = elVl.InnerText.Trim();
                            }

                            // Indexus.ObjectModel
                            originSegment.NumberMerchant = PresentationName;
                            // The outbound segment takes the carrier and airports found above.
                            originSegment.Airline = airline;
                            originSegment.FlightInformation.DepartureFrom = origin;
                            originSegment.FlightInformation.ArrivalAt = destination;
                            // Stops are the number of comma-separated flight numbers minus one.
                            // "AB 1, AB 2" gives two parts and one stop; a single number gives
                            // zero.
                            originSegment.FlightInformation.AddNoOfStops = (numeru.Split(",".ToCharArray()).Length) - 1;
                            originSegment.FlightInformation.AddFlyTime = outboundFlyingTime.Time;
                            originSegment.FlightInformation.DepartureDateTime = outboundDepartureDateTime;
                            originSegment.FlightInformation.ArrivalDateTime = outboundArrivalDateTime;
                            originSegment.NumberNum = numeru;

                            // The outbound leg is added before the inbound leg is read; the
                            // itinerary is saved at the end only if both checks pass.
                            itinerary.FareDestinationTo.Add(originSegment);

                            // For round trips the inbound leg is read next, then the price;
                            // one-way offers go straight to the price read from td[1].
                            if (query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip)
                            {
                                // For the two named carriers the inbound rows live in the td[3]
                                // table, so xXPath now points there. Other carriers keep the path
                                // of the form's own table.
                                if (airline == "ltu" || airline == "airberlin")
                                    xXPath = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[1]/td[3]/table/tr[@class='flightResultIteratorRow']", indexAirline);

                                // Return
                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    // Same row pairing as on the outbound side: the airport row of
                                    // offer i is row i + 1.
                                    inboundOrigin = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i + 1);

                                    XmlNodeList checkNodes = root.SelectNodes(inboundOrigin + "/td");

                                    // As on the outbound side, td[2] is read only when the row has
                                    // exactly two cells.
                                    if (checkNodes.Count == 2)
                                    {
                                        inboundOrigin = inboundOrigin + "/td[2]/text()";
                                    }
                                }
                                else
                                {
                                    inboundOrigin = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    // For other carriers the inbound airport is in the third cell
                                    // of row i, after a br element.
                                    inboundOrigin = inboundOrigin + "/td[3]/table/tr/td[1]/br/text()";
                                }

                                // Empty when the path matches no text, which triggers the header
                                // fallback below.
                                inboundOrigin = cXPath.RunXPathExpressionText(doc, inboundOrigin, false);
                                // If either inbound airport is missing, both are taken from the
                                // header's third cell, which holds the return leg as "A - B".
                                if (String.IsNullOrEmpty(inboundOrigin) || String.IsNullOrEmpty(inboundDestination))
                                {
                                    // Extract origin and destination!
                                    string stringGetBack = string.Empty;

                                    stringGetBack = "/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr[2]/td[3]/table/tr[2]/td[2]/text()";
                                    stringGetBack = cXPath.RunXPathExpressionText(doc, stringGetBack, false);
                                    stringGetBack = stringGetBack.Replace("- ", ";");

                                    if (String.IsNullOrEmpty(inboundOrigin))
                                    {
                                        inboundOrigin = stringGetBack.Split(";".ToCharArray())[0].Trim();
                                    }
                                    if (String.IsNullOrEmpty(inboundDestination))
                                    {
                                        inboundDestination = stringGetBack.Split(";".ToCharArray())[1].Trim();
                                    }
                                }
                                else if (!String.IsNullOrEmpty(inboundOrigin))
                                {
                                    // When both values were present, only the origin's first word
                                    // is removed, as for the outbound origin.
                                    inboundOrigin = inboundOrigin.Substring(inboundOrigin.IndexOf(" ")).Trim();
                                }

                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    stringDate = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    stringDate = stringDate + "/td[2]/text()";
                                    stringDate = cXPath.RunXPathExpressionText(doc, stringDate, false);
                                    // An empty inbound date skips the whole row pair: the extra
                                    // i++ together with the loop step moves past both rows.
                                    if (String.IsNullOrEmpty(stringDate)) { i++; continue; }
                                    datex = stringDate.Split(",".ToCharArray())[1].Trim();
                                    timestart = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                    timeEnd = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                    // Inbound times and dates are parsed in the same way as the
                                    // outbound ones.
                                    inboundDepartureDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timestart.Split(":".ToCharArray())[0].Trim()), int.Parse(timestart.Split(":".ToCharArray())[1].Trim()));
                                    try
                                    {
                                        inboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(DateTime.Parse(datex));
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            // Same day.month.year fallback with 2000 added to the
                                            // year.
                                            inboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(datex.Split(".".ToCharArray())[0].Trim()), FenriTor.Indexus.Common.Helper.HelperDateTime.MapGermanMonth(datex.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(datex.Split(".".ToCharArray())[2].Trim()));
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError(ex);
                                        }
                                    }
                                    inBoundArrivalDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timeEnd.Split(":".ToCharArray())[0].Trim()), int.Parse(timeEnd.Split(":".ToCharArray())[1].Trim()));
                                    // The inbound arrival day is derived from the inbound
                                    // departure day.
                                    DateTime dateTime = new DateTime(inboundDepartureDateTime.Date.Year, inboundDepartureDateTime.Date.Month, inboundDepartureDateTime.Date.Day);

                                    TimeSpan ts1 = new TimeSpan(inboundDepartureDateTime.Time.Hour, inboundDepartureDateTime.Time.Minute, inboundDepartureDateTime.Time.Second);
                                    TimeSpan ts2 = new TimeSpan(inBoundArrivalDateTime.Time.Hour, inBoundArrivalDateTime.Time.Minute, inBoundArrivalDateTime.Time.Second);

                                    // Arrival not later than departure puts the arrival on the
                                    // next day, as on the outbound leg.
                                    inBoundArrivalDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(ts2 > ts1 ? dateTime : dateTime.AddDays(1));
                                    if (ts2 > ts1)
                                        timeDifference = ts2 - ts1;
                                    else
                                        timeDifference = new TimeSpan(24, 0, 0) - ts1 + ts2;

                                    // Inbound flight time, which is stored on the inbound segment.
                                    inboundFlyingTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)timeDifference.TotalHours, timeDifference.Minutes, timeDifference.Seconds);
                                    
                                    numeru = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    numeru = numeru + "/*";
                                    XmlNodeList vlNodes = root.SelectNodes(numeru);
                                    // The third child of the inbound row holds its flight numbers,
                                    // as on the outbound side.
                                    XmlElement elVl = (XmlElement)vlNodes.Item(2);
                                    numeru = elVl.InnerText.Trim();
                                }
                                else
                                {
                                    stringDate = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    // For other carriers the inbound date is the first cell of the
                                    // nested table in td[3] of the same row.
                                    stringDate = stringDate + "/td[3]/table/tr/td[1]/text()";
                                    stringDate = cXPath.RunXPathExpressionText(doc, stringDate, false);
                                    // An empty inbound date skips this row; the outbound segment
                                    // already built is dropped with its itinerary.
                                    if (String.IsNullOrEmpty(stringDate)) continue;
                                    datex = stringDate.Split(",".ToCharArray())[1].Trim();
                                    timestart = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                    timeEnd = stringDate.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                    inboundDepartureDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timestart.Split(":".ToCharArray())[0].Trim()), int.Parse(timestart.Split(":".ToCharArray())[1].Trim()));
                                    try
                                    {
                                        inboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(DateTime.Parse(datex));
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            inboundDepartureDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(datex.Split(".".ToCharArray())[0].Trim()), FenriTor.Indexus.Common.Helper.HelperDateTime.MapGermanMonth(datex.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(datex.Split(".".ToCharArray())[2].Trim()));
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError(ex);
                                        }
                                    }
                                    inBoundArrivalDateTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time(int.Parse(timeEnd.Split(":".ToCharArray())[0].Trim()), int.Parse(timeEnd.Split(":".ToCharArray())[1].Trim()));
                                    DateTime dateTime = new DateTime(inboundDepartureDateTime.Date.Year, inboundDepartureDateTime.Date.Month, inboundDepartureDateTime.Date.Day);

                                    TimeSpan ts1 = new TimeSpan(inboundDepartureDateTime.Time.Hour, inboundDepartureDateTime.Time.Minute, inboundDepartureDateTime.Time.Second);
                                    TimeSpan ts2 = new TimeSpan(inBoundArrivalDateTime.Time.Hour, inBoundArrivalDateTime.Time.Minute, inBoundArrivalDateTime.Time.Second);

                                    inBoundArrivalDateTime.Date = new Indexus.ObjectModel.Basic.DateTime.Date(ts2 > ts1 ? dateTime : dateTime.AddDays(1));
                                    if (ts2 > ts1)
                                        timeDifference = ts2 - ts1;
                                    else
                                        timeDifference = new TimeSpan(24, 0, 0) - ts1 + ts2;

                                    inboundFlyingTime.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)timeDifference.TotalHours, timeDifference.Minutes, timeDifference.Seconds);

                                    numeru = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    numeru = numeru + "/td[3]/table/tr/*";
                                    XmlNodeList vlNodes = root.SelectNodes(numeru);
                                    // Here the second child, not the third, of the nested inbound
                                    // row holds the flight numbers.
                                    XmlElement elVl = (XmlElement)vlNodes.Item(1);
                                    numeru = elVl.InnerText.Trim();
                                }

                                destinationSegment.NumberMerchant = PresentationName;
                                destinationSegment.Airline = airline;

                                // The inbound segment takes the airports found above and the stop
                                // count from its own flight numbers.
                                destinationSegment.FlightInformation.DepartureFrom = inboundOrigin;
                                destinationSegment.FlightInformation.ArrivalAt = inboundDestination;
                                destinationSegment.FlightInformation.AddNoOfStops = (numeru.Split(",".ToCharArray()).Length) - 1;
                                destinationSegment.FlightInformation.AddFlyTime = inboundFlyingTime.Time;
                                destinationSegment.FlightInformation.DepartureDateTime = inboundDepartureDateTime;
                                destinationSegment.FlightInformation.ArrivalDateTime = inBoundArrivalDateTime;
                                destinationSegment.NumberNum = numeru;

                                // The inbound leg is stored in FareDestinationBack, which the
                                // round-trip save check below requires.
                                itinerary.FareDestinationBack.Add(destinationSegment);

                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    itinerary.FareComponent = new Indexus.ObjectModel.Basic.Flight.FareComponent();
                                    // ltu/airberlin prices are per leg and per person. They are in
                                    // td[5] of row i, in the outbound (td[1]) and inbound (td[3])
                                    // tables of this offer's form.
                                    string price = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr/td[1]/table/tr[{1}]/td[5]/text()", indexAirline, i);
                                    // The outbound price for this pair, read from row i.
                                    price = cXPath.RunXPathExpressionText(doc, price, false);
                                    // The currency is the text after "&nbsp;". The +7 skips that
                                    // six-character entity and one more character.
                                    string priceCurrencyGetThere = price.Substring(price.IndexOf("&nbsp;") + 7).Trim();
                                    // The amount is the text before "&nbsp;". German-style numbers
                                    // are made invariant: "1.234,50" loses "." and gets "." for
                                    // ",", giving "1234.50".
                                    price = price.Substring(0, price.IndexOf("&nbsp;"));
                                    price = price.Replace(".", "");
                                    price = price.Replace(",", ".");
                                    string inboundPrice = string.Format("/html/body/table/tr/td/table/tr/td/table/tr/td/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr/td[3]/table/tr[{1}]/td[5]/text()", indexAirline, i);
                                    inboundPrice = cXPath.RunXPathExpressionText(doc, inboundPrice, false);
                                    // The inbound price of the same row is cleaned the same way;
                                    // its currency is not read, only the outbound one.
                                    inboundPrice = inboundPrice.Substring(0, inboundPrice.IndexOf("&nbsp;"));
                                    inboundPrice = inboundPrice.Replace(".", "");
                                    inboundPrice = inboundPrice.Replace(",", ".");

                                    // Both leg prices are added and multiplied by adults plus
                                    // children. For 1234.50 and 100.00 with two adults and one
                                    // child the total is 1334.50 × 3 = 4003.5. Convert.ToString
                                    // formats it with the thread culture set in GetItems.
                                    string totalPrice = System.Convert.ToString((double.Parse(price, System.Globalization.CultureInfo.InvariantCulture) + double.Parse(inboundPrice, System.Globalization.CultureInfo.InvariantCulture)) * (query.PassengerAmountAdults + query.PassengerAmountChildern));

                                    // The total and the outbound currency are joined and passed to
                                    // Currency.ParseCurrency. Its result is split on spaces and
                                    // used only if it yields exactly two parts, amount and
                                    // currency; otherwise no fare total is set.
                                    string[] tempPriceResult = Currency.ParseCurrency(totalPrice + priceCurrencyGetThere).Split(new char[] { ' ' });
                                    if (tempPriceResult != null && tempPriceResult.Length == 2)
                                    {
                                        itinerary.FareComponent.FareAmountTotal = new Indexus.ObjectModel.Basic.Currency.Currency(tempPriceResult[0], tempPriceResult[1]);
                                    }

                                    // The extra step moves past the second row of the pair, so the
                                    // next pass starts at the next offer.
                                    i++;
                                }
                                else
                                {
                                    itinerary.FareComponent = new Indexus.ObjectModel.Basic.Flight.FareComponent();
                                    string priceCurrency = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                    // For other carriers the round-trip total is in td[4] of the
                                    // nested table in the row's third cell, as "amount currency".
                                    priceCurrency = priceCurrency + "/td[3]/table/tr/td[4]/text()";
                                    priceCurrency = cXPath.RunXPathExpressionText(doc, priceCurrency, false);
                                    // An empty price text leaves FareAmountTotal unset, so the
                                    // itinerary is logged and not saved below.
                                    if (priceCurrency.Length > 0)
                                    {
                                        string firstPart = priceCurrency.Split(" ".ToCharArray())[0].Trim();
                                        string secondPart = priceCurrency.Split(" ".ToCharArray())[1].Trim();
                                        // The currency part loses its first character before it is
                                        // joined to the amount.
                                        secondPart = secondPart.Substring(1);
                                        string[] tempPriceResult = Currency.ParseCurrency(firstPart + secondPart).Split(" ".ToCharArray());
                                        // Unlike the branch above, this assumes ParseCurrency
                                        // returns two parts; fewer throw and end the extraction.
                                        itinerary.FareComponent.FareAmountTotal = new Indexus.ObjectModel.Basic.Currency.Currency(tempPriceResult[0], tempPriceResult[1]);
                                    }
                                }
                            }
                            else
                            {
                                itinerary.FareComponent = new Indexus.ObjectModel.Basic.Flight.FareComponent();
                                string priceCurrency = string.Format(xXPath.Replace("@class='flightResultIteratorRow'", "{0}"), i);
                                // One-way prices are in td[5] of the nested table in the row's
                                // first cell.
                                priceCurrency = priceCurrency + "/td[1]/table/tr/td[5]/text()";
                                priceCurrency = cXPath.RunXPathExpressionText(doc, priceCurrency, false);
                                // "&nbsp;" becomes a space here, so that the Split on ' '
                                // separates amount from currency.
                                priceCurrency = priceCurrency.Replace("&nbsp;", " ");
                                if (priceCurrency.Length > 0)
                                {
                                    string firstPart = priceCurrency.Split(" ".ToCharArray())[0].Trim();
                                    string secondPart = priceCurrency.Split(" ".ToCharArray())[1].Trim();
                                    // As for round trips, the first character of the currency part
                                    // is dropped before it is joined to the amount.
                                    secondPart = secondPart.Substring(1);
                                    string[] tempPriceResult = Currency.ParseCurrency(firstPart + secondPart).Split(" ".ToCharArray());
                                    itinerary.FareComponent.FareAmountTotal = new Indexus.ObjectModel.Basic.Currency.Currency(tempPriceResult[0], tempPriceResult[1]);
                                }
                            }

                            // A round trip is kept only with both an outbound and an inbound leg,
                            // a one-way offer with an outbound leg, and both need a session id.
                            // Other trip types never match and are dropped quietly.
                            if ((query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip &&
                                itinerary != null && itinerary.UserSessionId.Length > 0 && itinerary.FareDestinationBack.Count > 0 && itinerary.FareDestinationTo.Count > 0) ||
                                (query.TripType == Common.Enumeration.AirplaneTripType.OneWay && itinerary != null && itinerary.UserSessionId.Length > 0 && itinerary.FareDestinationTo.Count > 0))
                            {
                                // Without a total fare the offer is not cached but logged as
                                // information through LogError.
                                if (itinerary.FareComponent.FareAmountTotal != null)
                                {
                                    // Saved under the session key field and the query, which
                                    // SaveIternaryItemsToCache receives along with the itinerary.
                                    SaveIternaryItemsToCache(itinerary, query, currenSessionKey);
                                }
                                else
                                {
                                    LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + itinerary.ToString()));
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while parsing ends the whole page: offers saved before it stay in
                // the cache, later ones are not read.
                LogError(ex);
            }

        }
        /// <summary>
        /// Builds the search part of the result URL from the query. Every pair is followed by
        /// "&amp;", so the result ends with "&amp;". Needs query to have been set by GetItems.
        /// </summary>
        public virtual string CreateQueryString()
        {
            if (query == null) { LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString())); new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()); }
            StringBuilder stringbuilder1 = new StringBuilder();
            // The query's From and To are inserted as they are, without URL encoding.
            stringbuilder1.AppendFormat("departureAirport={0}", query.From);
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("destinationAirport={0}", query.To);
            stringbuilder1.Append("&");
            // The trip type is sent as "rt" for round trips and "ow" for all others.
            stringbuilder1.AppendFormat("type={0}", query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip ? "rt" : "ow");
            stringbuilder1.Append("&");
            // The start date is written day.month.year from the two-letter day and month helpers
            // and the full year.
            string dateLeave = query.Departure.Date.GetTwoLetterDay() + "." + query.Departure.Date.GetTwoLetterMonth() + "." + query.Departure.Date.Year;
            stringbuilder1.AppendFormat("startDate={0}", dateLeave);
            stringbuilder1.Append("&");
            
            // Duration and endDate are sent only for round trips. One-way searches send type=ow
            // and no return fields. The duration is the days from departure to return, so
            // 28.05 to 04.06 gives 7.
            if (query.TripType == Common.Enumeration.AirplaneTripType.RoundTrip)
            {
                // Subtracting the two System.DateTime values gives a TimeSpan whose Days is the
                // stay in whole days.
                stringbuilder1.AppendFormat("duration={0}", (new DateTime(query.Return.Date.Year, query.Return.Date.Month, query.Return.Date.Day) - new DateTime(query.Departure.Date.Year, query.Departure.Date.Month, query.Departure.Date.Day)).Days);
                stringbuilder1.Append("&");
                // The return date uses the same day.month.year format as the start date.
                string dateReturn = query.Return.Date.GetTwoLetterDay() + "." + query.Return.Date.GetTwoLetterMonth() + "." + query.Return.Date.Year;
                stringbuilder1.AppendFormat("endDate={0}", dateReturn);
                stringbuilder1.Append("&");
            }

            // Only adults and children are sent; the query's youth and infant counts are not part
            // of the request.
            stringbuilder1.AppendFormat("numAdults={0}", query.PassengerAmountAdults);
            stringbuilder1.Append("&");
            stringbuilder1.AppendFormat("numChildren={0}", query.PassengerAmountChildern);
            stringbuilder1.Append("&");

            // The result still ends with "&"; GetItems adds "&" and the form pair directly after
            // it.
            return stringbuilder1.ToString();
        }
        /// <summary>
        /// Every error is stored with the qualified class name and a summary of the query, once
        /// GetItems has assigned it.
        /// </summary>
        public virtual void LogError(Exception ex)
        {
            SaveError(qulifiedName, ex, (query == null) ? string.Empty : FormSearchQueryDetails());
        }
        /// <summary>
        /// Joins the main query fields as "Key=value" pairs separated by ";", with no separator
        /// after the last pair. It reads query without a check, which is why LogError calls it only
        /// when query is set.
        /// </summary>
        public string FormSearchQueryDetails()
        {
            StringBuilder stringBuilder1 = new StringBuilder();

            stringBuilder1.AppendFormat("CabinClass={0}", query.CabinClass);
            stringBuilder1.Append(";");
            // Departure and Return are written through the Date's own string form.
            stringBuilder1.AppendFormat("Departure={0}", query.Departure.Date);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("From={0}", query.From);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("Return={0}", query.Return.Date);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("To={0}", query.To);
            stringBuilder1.Append(";");
            stringBuilder1.AppendFormat("TripType={0}", query.TripType);            
            
            // Only the error log uses this text; it plays no part in the search requests.
            return stringBuilder1.ToString();
        }
        #endregion

    }
}
