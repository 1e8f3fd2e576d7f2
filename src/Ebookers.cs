/*
 * Scrapes flight offers from a travel merchant's website and stores them as itineraries in the
 * shared search cache. GetItems sets the thread culture, gets session cookies from the site root
 * and builds a search URL with CreateQueryString. It then keeps refetching while the page carries
 * a meta-refresh link, found by WaitingPage, until a page with a marked comment block arrives.
 * ExtractItems walks that result table, builds a detail URL for each offer from its form inputs,
 * and posts each URL with the offer's return airport to a request pool that runs
 * ParseFlightRouteRows. That worker polls the detail page the same way, splits its flights into
 * outbound and return legs, adds fees and price through ParseFlightFeeRows and saves the itinerary
 * to the cache. The workers read the query, cookies, helpers and session key that GetItems stored
 * in instance fields, so GetItems must run first.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

using FenriTor.Indexus.BusinessObject.Loader.Merchants;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Pool;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;

#endregion

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    /// <summary>
    /// Per-search state lives in instance fields that every GetItems call overwrites; a second
    /// GetItems call on the same instance replaces state that earlier detail workers may still be
    /// reading.
    /// </summary>
    [Serializable]
    public class Ebookers : TemplateBase, ITemplateBase
    {
        #region Field Decleration

        /// <summary>
        /// Start of every search URL; CreateQueryString appends the first parameter directly after
        /// it, so the value must end with '?' or '&amp;'.
        /// </summary>
        private String baseUrl = "http://www.ebookers.com/afo/flights/step2.html?";

        #endregion

        #region Field Decleration

        /// <summary>
        /// Site root: GetItems opens the session on it, ExtractItems puts it before each form
        /// action, and WaitingPage, through Path, puts it before each refresh target.
        /// </summary>
        private String uri = "http://www.ebookers.de";
        /// <summary>
        /// ExtractItems stops scanning result rows once it has collected this many detail URLs.
        /// </summary>
        private int maxItemsToCollect = 30;
        /// <summary>
        /// The caller's session ID, not the site's SID cookie; it forms part of the shared cache
        /// key and is passed to SaveData and to cache registration.
        /// </summary>
        public string currenSessionKey;
        /// <summary>
        /// Cookie name looked up in cc; its value becomes the SID URL parameter, the key
        /// ExtractItems receives, and each itinerary's UserSessionId.
        /// </summary>
        private const string constSessionID = "SessionID";
        /// <summary>
        /// One cookie collection shared by every request of a search, including those made on pool
        /// threads, and stored in each itinerary's RedirectData.
        /// </summary>
        public CookieCollection cc;

        /// <summary>
        /// The helpers and the query are set by GetItems and later read by ParseFlightRouteRows on
        /// pool threads; before GetItems runs they are null.
        /// </summary>
        public FenriTor.Indexus.Common.WebHelper webHelper;
        public XPath xpathHelper;
        public AirplaneQuery query;

        private string locName = "Ebookers";

        /// <summary>
        /// LogError appends this to every error location tag.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Ebookers";

        /// <summary>
        /// Copied into each parsed flight's NumberMerchant.
        /// </summary>
        private String presentationName = "http://www.ebookers.de/";
        #endregion

        #region Property Decleration
        /// <summary>
        /// Exposes baseUrl, the prefix CreateQueryString builds on.
        /// </summary>
        public virtual String BasePath
        {
            get { return baseUrl; }
            set { baseUrl = value; }
        }

        /// <summary>
        /// Exposes uri; GetItems and WaitingPage read it through this property, while ExtractItems
        /// reads the field, so overriding the property does not change detail URLs.
        /// </summary>
        public virtual String Path
        {
            get { return uri; }
            set { uri = value; }
        }

        /// <summary>
        /// GetItems sets the cap through this property, but ExtractItems compares against the
        /// backing field.
        /// </summary>
        public virtual int MaxItemsToCollect
        {
            get { return maxItemsToCollect; }
            set { maxItemsToCollect = value; }
        }

        public override string Name
        {
            get
            {
                return locName;
            }
        }

        public override string QulifiedName
        {
            get
            {
                return qulifiedName;
            }
        }

        public override string PresentationName
        {
            [System.Diagnostics.DebuggerStepThrough]
            get
            {
                return presentationName;
            }
        }
        #endregion

        #region Method Decleration

        /// <summary>
        /// Runs the search on the calling thread only up to the dispatch of detail pages;
        /// itineraries reach the cache later from pool workers, so returning does not mean any
        /// results are stored. Any exception is logged with tag '1:' and the method returns
        /// quietly.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            // A failure at any step below, such as a query that is not an AirplaneQuery failing
            // the cast, ends the search with nothing dispatched.
            try
            {
                // The culture set here feeds the LANG parameter in CreateQueryString and is the
                // culture that date and number parsing on this thread use.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;

                // if max result is less thean zero, keep default value of Max result is 30
                // otherwise assigned passed max results to the property MaxItemsToCollect
                if (maxItems > 0)
                    MaxItemsToCollect = maxItems;

                currenSessionKey = sessionID; // keep local session key 

                // convert Query to local
                this.query = (AirplaneQuery)query;

                // Path must be an absolute URI; a malformed value throws UriFormatException, which
                // the catch below logs.
                Uri url = new Uri(Path);

                webHelper = new WebHelper();
                xpathHelper = new XPath();

                cc = new CookieCollection();
                // The empty collection is replaced by the one GetSession returns; the SID
                // parameter and the later requests depend on it holding the session cookie.
                cc = webHelper.GetSession(url);
                // The full search URL is kept apart from the base address, so a second call on the
                // same instance builds its query on the base address again.
                string searchUrl = CreateQueryString(this.query, cc);

                // Starting true makes the loop body run at least once; it stays true only while
                // holding pages keep supplying a refresh link.
                bool isWaiting = true;
                string content = String.Empty;

                #region do ...while
                // special operation for retrieving result.
                // because this website nedd 2 times page navigatation.
                do
                {
                    // Each pass fetches searchUrl with the same cookie collection, so the session
                    // cookie set by GetSession carries through the holding pages to the result
                    // page.
                    content = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(searchUrl), string.Empty, cc));

                    #region Nedstat monitor

                    // The presence of this marked comment block is what identifies the final
                    // result page, and the block is cut out before the page is parsed.
                    string begin = "<!-- BEGIN Nedstat Code-->";
                    string end = "<!-- END Nedstat monitor-->";
                    if (content.Contains(begin))
                    {
                        // Keeps the text before the begin marker and resumes one character past
                        // the end marker. Example: begin at index 100 and end at index 300 with
                        // the 27-character end marker, so characters 0 to 99 plus everything from
                        // index 328 on are kept.
                        string firstPart = content.Substring(0, content.IndexOf(begin));
                        firstPart += content.Substring(content.IndexOf(end) + end.Length + 1);
                        content = firstPart;
                        isWaiting = false;
                    }
                    #endregion
                    // Runs whenever isWaiting is still true; once the Nedstat block has been
                    // stripped, isWaiting is false and the current content is kept as the result
                    // page.
                    if (isWaiting)
                    {
                        // searchUrl is assigned with the next page navigation link.
                        searchUrl = WaitingPage(content, "/html/body/meta/meta");
                        //check is it ok?
                        isWaiting = (searchUrl.Length == 0) ? false : true;
                    }

                    // If WaitingPage finds no refresh link before the marked page appears, the
                    // loop also ends and the unstripped page is parsed as the result.
                    if (isWaiting)
                    {
                        // An 800 ms pause comes only between polls, never after the final page.
                        Thread.Sleep(800); 
                    }
                } while (isWaiting); 
                #endregion

                // Passes the site's SID cookie value; when cc has no such cookie the name indexer
                // gives null, the Value access throws, and the catch logs it without extracting
                // anything.
                ExtractItems(content, cc[constSessionID].Value);
            }
            catch (Exception exception) { LogError("1:", exception); }
        }

        /// <summary>
        /// Turns the result page into at most maxItemsToCollect detail URLs, each paired with the
        /// offer's return airport code, and posts them to the request pool; it returns before any
        /// detail page is parsed. The session key argument goes only to SaveData, while
        /// registration and the workers use the currenSessionKey field.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // Null inputs are logged with tags '2:' and '3:' instead of being thrown, and nothing
            // is extracted.
            if (content == null)
            {
                this.LogError("2:", new ArgumentNullException(@"An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
            }
            else if (currentSessionKey == null)
            {
                this.LogError("3:", new ArgumentNullException(@"An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
            }
            else
            {
                // Maps each detail URL to its return airport code; a repeated URL makes Add throw,
                // which reaches the catch with tag '4:' and skips the dispatch for the whole page.
                Hashtable hashKey = new Hashtable();
                try
                {
                    #region XML
                    XmlDocument doc = new XmlDocument();
                    // Without a resolver, LoadXml does not fetch any external DTD or entity the
                    // converted markup refers to.
                    doc.XmlResolver = null;
                    doc.LoadXml(content);
                    SaveData(doc, currentSessionKey);
                    XmlElement root = doc.DocumentElement;
                    // XPath steps are case-sensitive, so the mixed TR/TD/TABLE and tr/td/table
                    // steps must match the element names exactly as the XHTML conversion produced
                    // them.
                    XmlNodeList xnodes = root.SelectNodes("/html/body/div/table/tr/td/table/tr/td/table/TR/TD/TABLE/tr");
                    for (int ii = 0; ii < xnodes.Count; ii++)
                    {
                        XmlElement nodeGroup;
                        nodeGroup = (XmlElement)xnodes[ii];
                        // FirstChild may be a text node (e.g. a spacer row's "&nbsp;"); the row
                        // is then not an offer and is skipped by the check below.
                        nodeGroup = nodeGroup.FirstChild as XmlElement;
                        // A row counts as an offer only when its first cell's first element
                        // carries a name attribute.
                        XmlElement nodeStlye = (nodeGroup == null) ? null : nodeGroup.FirstChild as XmlElement;
                        if (nodeGroup != null
                            && nodeStlye != null
                            && nodeStlye.HasAttribute("name")
                          )
                        {
                            // XPath positions are 1-based while ii starts at 0, so each row is
                            // looked up at its own position ii + 1.
                            string elementPosition = string.Format("/html/body/div/table/tr/td/table/tr/td/table/TR/TD/TABLE/tr[{0}]/td/table/TR/td/br/br/br/br/div/form", ii + 1);

                            // The path is absolute, so it is evaluated from the document root even
                            // though nodeGroup is the context node; only ii + 1 ties it to this
                            // row.
                            XmlElement node = (XmlElement)nodeGroup.SelectSingleNode(elementPosition);
                            if (node != null && node.HasAttribute("action"))
                            {
                                // Builds uri + form action + '?' + name=value pairs from four
                                // inputs. For example, action '/d' with inputs a=1, b=2, c=3, e=4
                                // gives uri + '/d?a=1&b=2&c=3&e=4'. Values are appended without
                                // URL escaping, and a row missing any of the four inputs is
                                // dropped.
                                StringBuilder result = new StringBuilder();
                                string action = node.GetAttribute("action");
                                result.Append(uri);
                                result.Append(action);
                                result.Append("?");

                                string tmp_XPath = elementPosition + "/input[1]";

                                XmlElement input0 = (XmlElement)nodeGroup.SelectSingleNode(tmp_XPath);
                                if (input0 != null && input0.HasAttributes && input0.HasAttribute("name") && input0.HasAttribute("value"))
                                {
                                    result.Append(input0.GetAttribute("name"));
                                    result.Append("=");
                                    result.Append(input0.GetAttribute("value"));
                                    tmp_XPath = elementPosition + "/input[2]";

                                    XmlElement input1 = (XmlElement)nodeGroup.SelectSingleNode(tmp_XPath);
                                    if (
                                        input1 != null
                                        && input1.HasAttributes
                                        && input1.HasAttribute("name")
                                        && input1.HasAttribute("value")
                                        )
                                    {
                                        result.Append("&");
                                        result.Append(input1.GetAttribute("name"));
                                        result.Append("=");
                                        result.Append(input1.GetAttribute("value"));

                                        // The third input is looked up as a child of input[2], and
                                        // the fourth as a child of that one
                                        // (input[2]/input/input), not as siblings.
                                        tmp_XPath = tmp_XPath + "/input";
                                        XmlElement input2 = (XmlElement)nodeGroup.SelectSingleNode(tmp_XPath);
                                        if (input2 != null
                                            && input2.HasAttributes
                                            && input2.HasAttribute("name")
                                            && input2.HasAttribute("value"))
                                        {
                                            result.Append("&");
                                            result.Append(input2.GetAttribute("name"));
                                            result.Append("=");
                                            result.Append(input2.GetAttribute("value"));
                                            tmp_XPath = tmp_XPath + "/input";
                                            XmlElement input3 = (XmlElement)nodeGroup.SelectSingleNode(tmp_XPath);
                                            if (input3 != null
                                                && input3.HasAttributes
                                                && input3.HasAttribute("name")
                                                && input3.HasAttribute("value"))
                                            {
                                                result.Append("&");
                                                result.Append(input3.GetAttribute("name"));
                                                result.Append("=");
                                                result.Append(input3.GetAttribute("value"));

                                                // Reads the bold heading text of the same row, found
                                                // through ii + 1 like the form above.
                                                string returnAirport = string.Format("/html/body/div/table/tr/td/table/tr/td/table/TR/TD/TABLE/tr[{0}]/td/table/TR/TD/span/B/text()", ii + 1);
                                                returnAirport = xpathHelper.RunXPathExpressionText(doc, returnAirport, false, 1);

                                                if (returnAirport != null && returnAirport.Length > 0)
                                                {
                                                    string[] st = returnAirport.Split(' ');
                                                    // The last space-separated token has its first and
                                                    // last characters removed: '(XYZ)' has length 5, so
                                                    // Substring(1, 3) gives 'XYZ'. A token shorter than
                                                    // two characters throws, which ends the page scan in
                                                    // the catch.
                                                    returnAirport = st[st.Length - 1].Trim().Substring(1, st[st.Length - 1].Length - 2);
                                                }
                                                else
                                                {
                                                    // Fallback reads a fixed row of the page and takes
                                                    // the text between brackets after the first '-'; if
                                                    // that also finds nothing this row is skipped and the
                                                    // rows already collected are still processed.
                                                    returnAirport = "/html/body/div/table/tr/td/table/tr/td/table/tr[8]/td/TABLE/TR/TD/B/text()";
                                                    returnAirport = xpathHelper.RunXPathExpressionText(doc, returnAirport, false);
                                                    if (returnAirport != null && returnAirport.Length > 0)
                                                    {
                                                        string[] st = returnAirport.Split('-');
                                                        returnAirport = st[1].Trim().Substring(st[1].IndexOf("["), st[1].IndexOf("]") - st[1].IndexOf("[") - 1);
                                                    }
                                                    else continue;
                                                }

                                                // Once maxItemsToCollect entries exist, break leaves
                                                // the row loop; with the default of 30, the 31st
                                                // qualifying row ends the scan. Rows without a
                                                // usable airport never count toward the cap.
                                                if (hashKey.Count < maxItemsToCollect)
                                                {
                                                    hashKey.Add(result.ToString(), returnAirport);
                                                }
                                                else
                                                { break; }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion

                    // Nothing is registered or dispatched for a page with no usable offers.
                    if (hashKey.Count > 0)
                    {
                        #region DataSerialize

                        // Passes the number of detail requests about to be posted, together with
                        // the query and the caller's session key.
                        RegisterForStartSearch(query, currenSessionKey, locName, hashKey.Count);

                        // The delegate runs once per entry on pool threads; each parameter array
                        // must hold the detail URL first and the return airport second, matching
                        // ParseFlightRouteRows' parameter order.
                        DeletegateDetailDoc d = new DeletegateDetailDoc(ParseFlightRouteRows);
                        // The request pool is initialised before the first PostRequest.
                        ThreadPoolManagementRequestDetail.ThreadPoolInit();

                        foreach (DictionaryEntry entry in hashKey)
                        {
                            //get key PRICE
                            object[] parameters = new object[] { entry.Key.ToString(), entry.Value.ToString() };
                            // Hashtable enumeration order is unspecified, so detail pages are
                            // posted in no fixed relation to their order on the result page.
                            ThreadPoolManagementRequestDetail.PostRequest(d, parameters);
                        }
                        #endregion
                    }
                }
                catch (Exception exception) { LogError("4:", exception); }
            }
        }

        /// <summary>
        /// Collects a detail page's fee table into a new FareComponent on fare; it replaces any
        /// existing FareComponent when the table has rows and leaves fare untouched when it has
        /// none.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private void ParseFlightFeeRows(XmlDocument doc, ItineraryResultBase fare)
        {
            XmlElement root = doc.DocumentElement;

            XmlNodeList xnodes = root.SelectNodes("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table/tr");
            // A local helper is used here, separate from the xpathHelper field.
            XPath xpathHelper = new XPath();

            if (xnodes != null && xnodes.Count > 0)
            {

                FareComponent comp = new FareComponent();
                // Reading starts at the sixth row, so the rows before it never contribute fees.
                for (int ii = 6; ii < xnodes.Count; ii++)
                {
                    string XPath_pFareTax = string.Format("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table/tr[{0}]/td[@class='klein'][1]/text()", ii);
                    string XPath_pFareBase = string.Format("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table/tr[{0}]/td[@class='klein'][2]/text()", ii);
                    string XPath_pFareCharge = string.Format("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table/tr[{0}]/td[@class='klein'][3]/text()", ii);
                    string XPath_pFareChargeB = string.Format("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table/tr[{0}]/td[@class='klein'][4]/text()", ii);

                    XPath_pFareTax = xpathHelper.RunXPathExpressionText(doc, XPath_pFareTax, false);
                    XPath_pFareBase = xpathHelper.RunXPathExpressionText(doc, XPath_pFareBase, false);
                    XPath_pFareCharge = xpathHelper.RunXPathExpressionText(doc, XPath_pFareCharge, false);
                    XPath_pFareChargeB = xpathHelper.RunXPathExpressionText(doc, XPath_pFareChargeB, false);

                    // A row is added only when all four 'klein' cells have text, as
                    // 'tax+|+base+|+charge+|+chargeB+=+'. For example, cells 1, 2, 3, 4 give
                    // '1+|+2+|+3+|+4+=+', so cells are separated by '+|+' and each row ends with
                    // '+=+'.
                    if (!string.IsNullOrEmpty(XPath_pFareTax) && !string.IsNullOrEmpty(XPath_pFareBase) && !string.IsNullOrEmpty(XPath_pFareCharge) &&
                         !string.IsNullOrEmpty(XPath_pFareChargeB))
                        comp.FareAmountDetails += XPath_pFareTax + "+|+" + XPath_pFareBase + "+|+" + XPath_pFareCharge + "+|+" + XPath_pFareChargeB + "+=+";
                }

                // The component is assigned even when no row was complete, leaving
                // FareAmountDetails at its initial value.
                fare.FareComponent = comp;
            }
        }

        /// <summary>
        /// Worker run once per detail URL. It polls until the detail page is final, clears this
        /// merchant's result-less entries from the shared cache entry, sorts each flight row into
        /// outbound or return legs, and caches the itinerary when it is complete for the trip type.
        /// It relies on webHelper, cc, query and currenSessionKey having been set by GetItems.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ParseFlightRouteRows(string detailUrl, string returnAirport)
        {
            // isFromAirport sends flights to the outbound list until the switch, flagFristTo lets
            // that switch happen at most once, and isWaiting drives polling as in GetItems.
            bool isFromAirport = true; bool isWaiting = true; bool flagFristTo = true;
            string content = String.Empty;

            do
            {
                // Every worker fetches through the same cc collection, so cookies the site sets
                // during one detail request are visible to the others.
                content = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(detailUrl), string.Empty, cc));
                #region Nedstat monitor

                string begin = "<!-- BEGIN Nedstat Code-->";
                string end = "<!-- END Nedstat monitor-->";
                if (content.Contains(begin))
                {
                    string firstPart = content.Substring(0, content.IndexOf(begin));
                    firstPart += content.Substring(content.IndexOf(end) + end.Length + 1);
                    content = firstPart;
                    isWaiting = false;
                }
                #endregion
                if (isWaiting)
                {
                    // detailUrl is assigned with the next page navigation link, if there is one;
                    // otherwise it keeps the address of the page just fetched.
                    string nextUrl = WaitingPage(content, "/html/head/meta");
                    //check is it ok?
                    isWaiting = (nextUrl.Length == 0) ? false : true;
                    if (isWaiting) detailUrl = nextUrl;
                }

                if (isWaiting)
                {
                    // A 500 ms pause comes between detail holding pages.
                    Thread.Sleep(500);
                }
            } while (isWaiting);
            #region xml
            // Failures from fetching, loading or cache access above the try below are not caught
            // in this method and propagate to the pool thread running it.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(content);
            SaveData(doc, currenSessionKey);

            #region XML PARSING
            XmlElement root = doc.DocumentElement;
            // Flight rows of the left-aligned table.
            XmlNodeList xnodes = root.SelectNodes("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table[@align='left']/tr");

            #region xml


            // A detail page without such rows leaves the cache untouched and saves nothing.
            if (xnodes != null && xnodes.Count > 0)
            {
                // Every worker of a search builds the same key from the caller's session and the
                // query Id, so they all share one cache entry.
                string cacheKey = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
                // The detail pages of this search run on several pool threads; the lock keeps
                // another one from adding its itinerary between this read and write-back, where
                // the write-back of the older copy would drop it.
                lock (this)
                {
                    SearchItemCache cachedData = GetAvailableItemToMemCached(cacheKey);

                    if (cachedData != null && cachedData.Result != null && cachedData.Result.Count > 0)
                    {
                        // Indexing backwards, so a removal shifts only entries already visited.
                        for (int kk = cachedData.Result.Count - 1; kk >= 0; kk--)
                        {
                            ItineraryResultBase item = cachedData.Result[kk];
                            // Only this merchant's entries without results are removed; entries
                            // that have results, and other merchants' entries, stay.
                            if (!item.HasResults && item.MerchantID == this.MerchantId)
                            {
                                cachedData.Result.Remove(item);
                            }
                        }
                    }

                    // The entry is written back even when nothing was removed, including when the
                    // lookup returned null.
                    SaveAvailableItemSharedCache(cacheKey, cachedData);
                }
                // The itinerary is marked as having results from the start; whether it is cached
                // depends on the checks after the row loop.
                ItineraryResultBase itinerary = new ItineraryResultBase();
                itinerary.HasResults = true;

                itinerary.FareDestinationBack = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                itinerary.FareDestinationTo = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();

                itinerary.AffiliatePath = TemplateAffliliatePath;
                // detailUrl holds the last URL fetched, after any refresh hops.
                itinerary.RedirectData.Path = detailUrl;
                itinerary.RedirectData.CookieCollection = cc;
                itinerary.UserSessionId = currenSessionKey;
                itinerary.MerchantID = MerchantId;
                itinerary.TemplateID = TemplateId;

                XPath path = new XPath();
                try
                {
                    // Reads rows 5, 7, 9 and so on; rows 1 to 4 and the even-numbered rows are
                    // never parsed.
                    for (int ii = 5; ii < xnodes.Count; ii += 2)
                    {
                        string exprItem = string.Format("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table[@align='left']/tr[{0}]", ii);

                        // Set to the SID cookie value on every row; a missing cookie throws here,
                        // and the catch with tag '8:' drops the itinerary.
                        itinerary.UserSessionId = cc[constSessionID].Value;
                        string exprDepartureAirport = exprItem + "/td[2]/span/b/text()";
                        exprDepartureAirport = path.RunXPathExpressionText(doc, exprDepartureAirport, false);
                        SaveData(doc, currenSessionKey);
                        // Rows with no departure airport text are skipped before any other field
                        // is parsed.
                        if (string.IsNullOrEmpty(exprDepartureAirport)) continue;

                        // Cell 2 holds the bold departure airport, then time, date and terminal
                        // after successive br elements; cell 3 has the same layout for arrival;
                        // cell 4 holds the airline text and then three more texts.
                        string exprDateF = exprItem + "/td[2]/br/span/br/text()";
                        exprDateF = path.RunXPathExpressionText(doc, exprDateF, false);

                        string exprDateB = exprItem + "/td[2]/br/span/br/br/text()";
                        exprDateB = path.RunXPathExpressionText(doc, exprDateB, false);

                        string exprID = exprItem + "/td[2]/br/span/br/br/BR/br/text()";
                        exprID = path.RunXPathExpressionText(doc, exprID, false);

                        string exprArrivalAirport = exprItem + "/td[3]/span/b/text()";
                        exprArrivalAirport = path.RunXPathExpressionText(doc, exprArrivalAirport, false);

                        string exprDateF1 = exprItem + "/td[3]/br/span/br/text()";
                        exprDateF1 = path.RunXPathExpressionText(doc, exprDateF1, false);

                        string exprDateB1 = exprItem + "/td[3]/br/span/br/br/text()";
                        exprDateB1 = path.RunXPathExpressionText(doc, exprDateB1, false);

                        string exprID1 = exprItem + "/td[3]/br/span/br/br/BR/br/text()";
                        exprID1 = path.RunXPathExpressionText(doc, exprID1, false);

                        string exprAirline = exprItem + "/td[4]/text()";
                        exprAirline = path.RunXPathExpressionText(doc, exprAirline, false);

                        string exprFlyTime0 = exprItem + "/td[4]/br/text()";
                        exprFlyTime0 = path.RunXPathExpressionText(doc, exprFlyTime0, false);

                        string exprPlaneID = exprItem + "/td[4]/br/br/text()";
                        exprPlaneID = path.RunXPathExpressionText(doc, exprPlaneID, false);

                        string ExP_Food = exprItem + "/td[4]/br/br/br/text()";
                        ExP_Food = path.RunXPathExpressionText(doc, ExP_Food, false);

                        // exprFreeText stays empty and is stored as AdditionalInfo unchanged.
                        string exprFlyTime = string.Empty, exprPlaneIDType = string.Empty, exprFood = string.Empty, exprFreeText = string.Empty;

                        // Flight Information
                        FenriTor.Indexus.ObjectModel.Basic.Flight.Flight itineraryFlight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                        itineraryFlight.NumberMerchant = PresentationName;
                        itineraryFlight.FlightInformation = new FlightInformation();

                        // A colon in the first text after the airline marks it as the flight time.
                        // Otherwise that text names the code-share carrier, the remaining texts
                        // move down by one, and food is not read.
                        if (exprFlyTime0.Contains(":"))
                        {
                            exprFlyTime = exprFlyTime0; exprPlaneIDType = exprPlaneID; exprFood = ExP_Food;
                        }
                        else
                        {
                            exprFlyTime = exprPlaneID; exprPlaneIDType = ExP_Food;
                            itineraryFlight.CodeShare = true;
                            itineraryFlight.FlightInformation.CodeSharedBy = exprFlyTime0;
                        }

                        // Only an airline text with exactly one '#' fills Airline and NumberNum;
                        // otherwise both stay unset.
                        string[] result = exprAirline.Trim().Split('#');
                        if (result != null && result.Length == 2)
                        {
                            // ID+PLANE NO
                            itineraryFlight.Airline = result[0].Trim();
                            // PLANE NAME
                            itineraryFlight.NumberNum = result[1].Trim();
                        }
                        // TYPE
                        itineraryFlight.FlightInformation.AddAirplaneType = exprPlaneIDType.Split(':')[1].Trim();

                        // The plane type above is the text after its first colon; a text without a
                        // colon throws, and the catch with tag '8:' drops the whole itinerary. Fly
                        // time is the second space-separated token split on '.', so 'label 2.15'
                        // gives 2 hours 15 minutes.
                        string[] hoursMinutes = exprFlyTime.Trim().Split(' ')[1].Trim().Split('.');
                        itineraryFlight.FlightInformation.AddFlyTime = new Time(Int32.Parse(hoursMinutes[0]), Int32.Parse(hoursMinutes[1]), 0);
                        // FOOD
                        if (exprFood.Contains(":")) itineraryFlight.FlightInformation.Food = exprFood.Split(':')[1].Trim();
                        itineraryFlight.FlightInformation.AdditionalInfo = exprFreeText;
                        // Every flight row is recorded with zero stops.
                        itineraryFlight.FlightInformation.AddNoOfStops = 0;   // nostop => 0 

                        // arrival airport
                        string[] st = exprArrivalAirport.Split(' ');
                        // Same bracket stripping as for the return airport: the last token loses
                        // its first and last characters.
                        exprArrivalAirport = st[st.Length - 1].Trim().Substring(1, st[st.Length - 1].Length - 2);
                        itineraryFlight.FlightInformation.ArrivalAt = exprArrivalAirport; //to & back

                        // arrival time
                        FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime arrivalDateTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                        string[] splittime = exprDateF1.Trim().Split(':');
                        // The text is split on ':' with a label before the first colon: 'label:
                        // 10:35' gives ['label', ' 10', '35'] and a time of 10:35.
                        arrivalDateTime.Time = new Time(Int32.Parse(splittime[1].Trim()), Int32.Parse(splittime[2].Trim()));

                        try
                        {
                            // Parses with the executing thread's culture; on failure it falls back
                            // to day, month-word and year tokens following a label.
                            arrivalDateTime.Date = new Date(System.DateTime.Parse(exprDateB1));
                        }
                        catch
                        {
                            string[] date = exprDateB1.Trim().Split(' ');
                            try
                            {
                                // The year token is offset by 2000; if this fallback also fails,
                                // the error is logged with tag '5:', the Date stays unset, and the
                                // flight is still kept.
                                arrivalDateTime.Date = new Date(Int32.Parse(date[1]), HelperDateTime.MapGermanMonth(date[2]), 2000 + Int32.Parse(date[3]));
                            }
                            catch (Exception exception) { LogError("5:", exception); }
                        }
                        // The arrival terminal on the next line is stored as read, even when
                        // empty.
                        itineraryFlight.FlightInformation.ArrivalDateTime = arrivalDateTime;

                        // terminal
                        itineraryFlight.FlightInformation.ArrivalTerminal = exprID1;

                        // departure time 
                        FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime departureDateTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                        string[] splittime1 = exprDateF.Trim().Split(':');
                        // Departure time and date use the same parsing as arrival; fallback
                        // failures are logged with tag '6:'.
                        departureDateTime.Time = new Time(Int32.Parse(splittime1[1].Trim()), Int32.Parse(splittime1[2].Trim()));

                        try
                        {
                            departureDateTime.Date = new Date(System.DateTime.Parse(exprDateB));
                        }
                        catch
                        {
                            string[] date = exprDateB.Trim().Split(' ');
                            try
                            {
                                departureDateTime.Date = new Date(Int32.Parse(date[1]), HelperDateTime.MapGermanMonth(date[2]), 2000 + Int32.Parse(date[3]));
                            }
                            catch (Exception exception) { LogError("6:", exception); }
                        }
                        itineraryFlight.FlightInformation.DepartureDateTime = departureDateTime;

                        // from airport
                        string[] st1 = exprDepartureAirport.Split(' ');
                        // The departure airport code is stripped of its brackets before the
                        // comparison with returnAirport below, so both sides use the bare code.
                        exprDepartureAirport = st1[st1.Length - 1].Trim().Substring(1, st1[st1.Length - 1].Length - 2);
                        itineraryFlight.FlightInformation.DepartureFrom = exprDepartureAirport;
                        // terminal
                        itineraryFlight.FlightInformation.FlightInfoDepartureTerminal = exprID;

                        // The first flight that leaves from the offer's return airport starts the
                        // return leg; it and every later row go to FareDestinationBack, whatever
                        // airport they leave from.
                        if (flagFristTo)
                        {
                            if (exprDepartureAirport.Equals(returnAirport))
                            {
                                isFromAirport = false;
                                flagFristTo = false;
                            }
                        }

                        // Before the switch, rows are added to the outbound list in page order.
                        if (isFromAirport)
                        {
                            itinerary.FareDestinationTo.Add(itineraryFlight);
                        }
                        else
                        {
                            itinerary.FareDestinationBack.Add(itineraryFlight);
                        }
                    }

                    // A round trip needs both legs, a one-way trip needs the outbound leg, and
                    // both need a non-empty session ID; any other trip type is never cached.
                    if (
                       (
                         (query.TripType == AirplaneTripType.RoundTrip)
                         && (itinerary != null)
                         && (itinerary.UserSessionId.Length > 0)
                         && (itinerary.FareDestinationBack.Count > 0)
                         && (itinerary.FareDestinationTo.Count > 0)
                        )
                        || ((query.TripType == AirplaneTripType.OneWay)
                            && (itinerary != null)
                            && (itinerary.UserSessionId.Length > 0)
                            && (itinerary.FareDestinationTo.Count > 0))
                       )
                    {
                        // ParseFlightFeeRows has to run first, because it creates the
                        // FareComponent that the total price below is written into.
                        ParseFlightFeeRows(doc, itinerary);
                        string tmp_price = root.SelectSingleNode("/html/body/div/table/tr/td/table/tr/td/table/tr/td/table/tr/th/text()").Value;
                        // The header text is normalised by ParseCurrency and split on a space.
                        string[] priceAndCurrency = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(tmp_price).Split(' ');
                        // Only exactly two parts, amount then currency, set FareAmountTotal;
                        // otherwise the total stays unset and the itinerary is still saved.
                        if (priceAndCurrency != null && priceAndCurrency.Length == 2)
                        {
                            itinerary.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(priceAndCurrency[0], priceAndCurrency[1]);
                        }

                        // Cache writes from parallel workers of the same search are serialised on
                        // this instance.
                        lock (this)
                        {
                            SaveIternaryItemsToCache(itinerary, query, currenSessionKey);
                        }
                    }
                    else
                    {
                        // Rejected itineraries are logged with tag '7:' as information, including
                        // their string form.
                        this.LogError("7:", new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine
                                                                  + "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine
                                                                  + "Data:" + itinerary.ToString()));
                    }
                }
                catch (Exception exception) { LogError("8:", exception); }
            }
            #endregion
            #endregion

            #endregion
        }

        /// <summary>
        /// Finds the next URL of a holding page. The value after the first '=' in the second
        /// attribute of the element at exprXPath has its quotes removed and is prefixed with Path.
        /// The result is empty when the element is missing, the root is null or the content fails
        /// to load.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public virtual string WaitingPage(string content, string exprXPath)
        {
            if (content == null && exprXPath == null)
            { throw new ArgumentNullException(@"An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)."); }
            string result = String.Empty;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(content);
                XmlElement root = xmlDoc.DocumentElement;

                #region waiting
                if (root != null)
                {
                    XmlElement xelement = (XmlElement)root.SelectSingleNode(exprXPath);
                    if (xelement != null && xelement.HasAttribute("http-equiv"))
                    {
                        // The attribute is read by position, so the refresh target must be the
                        // element's second attribute. Example: a value '0;URL="/next"' becomes
                        // '/next' after the '=' cut and quote removal, and then Path + '/next'.
                        string nextUrl = xelement.Attributes[1].Value;
                        nextUrl = nextUrl.Substring(nextUrl.IndexOf("=") + 1);
                        nextUrl = nextUrl.Replace("\"", String.Empty);
                        result = Path + nextUrl;
                    }
                    else
                    {
                        // An empty return tells both polling loops that the current page is their
                        // last one.
                        return String.Empty;
                    }
                }
                #endregion
            }
            catch (Exception exception) { LogError("9:", exception); }
            // Load or lookup failures are logged with tag '9:' and also give an empty result,
            // which ends polling.
            return result;
        }

        /// <summary>
        /// Appends the search parameters to baseUrl as name=value pairs joined by '&amp;'. The SID
        /// comes from the cc field and the nonstop flag from the query field, both set by GetItems
        /// before this call.
        /// </summary>
        public virtual String CreateQueryString(AirplaneQuery query, CookieCollection cc)
        {
            if (query == null)
            {
                LogError("10:", new ArgumentNullException(@"An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException(@"An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder builder = new StringBuilder();
            String ticketClass = String.Empty;
            builder.Append(baseUrl);

            // SID is included only when the session cookie exists.
            if (this.cc != null && this.cc[constSessionID] != null)
            {
                builder.AppendFormat("SID={0}", this.cc[constSessionID].Value);
                builder.Append("&");
            }

            // Boolean values format as 'True' and 'False', so this appends forecenewtrip=True.
            builder.AppendFormat("forecenewtrip={0}", true);
            builder.Append("&");

            // The culture name set by GetItems, such as de-DE.
            builder.AppendFormat("LANG={0}", Thread.CurrentThread.CurrentUICulture.Name);
            builder.Append("&");

            // The version is fixed whatever the culture.
            builder.AppendFormat("VERSION={0}", "DE");
            builder.Append("&");

            // Currency code is taken from the query's price name.
            builder.AppendFormat("CURRENCY={0}", query.Price.Name);
            builder.Append("&");

            builder.AppendFormat("checkAFO={0}", true);
            builder.Append("&");

            builder.AppendFormat("AFO={0}", true);
            builder.Append("&");

            builder.AppendFormat("OPENJAW={0}", false);
            builder.Append("&");

            builder.AppendFormat("chkrdate={0}", "false");
            builder.Append("&");

            // Flexible dates are sent as 2 and fixed dates as 0.
            builder.AppendFormat("checkFLEXO={0}", query.FlexibilityDeparture ? 2 : 0);
            builder.Append("&");

            builder.AppendFormat("checkFLEXI={0}", query.FelxibilityReturn ? 2 : 0);
            builder.Append("&");

            //DEPARTURE FROM AIRPORT 
            builder.AppendFormat("DEP={0}", query.From);
            builder.Append("&");

            //DEPARTURE TO AIRPORT 
            builder.AppendFormat("LARR={0}", query.To);
            builder.Append("&");

            // The open-jaw fields mirror the route, with LOJDEP as the destination and OJARR as
            // the origin, while OPENJAW stays False.
            builder.AppendFormat("LOJDEP={0}", query.To);
            builder.Append("&");

            builder.AppendFormat("OJARR={0}", query.From);
            builder.Append("&");

            // The day is formatted as a plain number, so 7 rather than 07.
            builder.AppendFormat("DAY_DATE={0}", query.Departure.Date.Day);  //only numbers instead of 01  02 07 
            builder.Append("&");

            // An int added to a string concatenates, giving the year number followed directly by
            // GetTwoLetterMonth's text.
            builder.AppendFormat("MONTH_DATE={0}", query.Departure.Date.Year + query.Departure.Date.GetTwoLetterMonth());
            builder.Append("&");

            builder.AppendFormat("TIME={0}", "0");
            builder.Append("&");

            // The return date and time are sent for one-way trips too; TYPE tells the site which
            // of them applies.
            builder.AppendFormat("DAY_RDATE={0}", query.Return.Date.Day);  //only numbers instead of 01  02 07 
            builder.Append("&");

            builder.AppendFormat("MONTH_RDATE={0}", query.Return.Date.Year + query.Return.Date.GetTwoLetterMonth());
            builder.Append("&");

            builder.AppendFormat("RTIME={0}", "0");
            builder.Append("&");

            builder.AppendFormat("PAX0={0}", query.PassengerAmountAdults); // passenger 
            builder.Append("&");

            builder.AppendFormat("PAX1={0}", query.PassengerAmountChildern); // children 
            builder.Append("&");

            builder.AppendFormat("PAX2={0}", query.PassengerAmountInfants); // infant 
            builder.Append("&");

            // Cabin classes other than these three leave COS empty.
            if (query.CabinClass == FlightAirplaneCabinClass.Business) ticketClass = "C";
            if (query.CabinClass == FlightAirplaneCabinClass.Economy) ticketClass = "Y";
            if (query.CabinClass == FlightAirplaneCabinClass.First) ticketClass = "F";
            builder.AppendFormat("COS={0}", ticketClass);
            builder.Append("&");

            // TYPE closes the string with no trailing '&' unless DIRECT follows.
            builder.AppendFormat("TYPE={0}", (query.TripType == AirplaneTripType.RoundTrip) ? "R" : "O");

            // DIRECT is added only for nonstop searches, as '&DIRECT=True'.
            if (this.query.NonstopFlight)
            {
                builder.Append("&");

                builder.AppendFormat("DIRECT={0}", true);
            }

            return builder.ToString();
        }

        /// <summary>
        /// LogError records error information.
        /// </summary>
        /// <param name="location">current method information, </param>
        /// <param name="ex">Error or Exception information catched in try-catch block</param>
        public virtual void LogError(string location, Exception ex)
        {
            // The location tag gets the qualified class name appended and the query details
            // attached; FormSearchQueryDetails dereferences the query field, so logging depends on
            // GetItems having set it.
            base.SaveError(location + " " + qulifiedName, ex, FormSearchQueryDetails());
        }

        /// <summary>
        /// FormSearchQueryDetails format user inputing informations into string.
        /// </summary>
        /// <returns>inputing informations string</returns>
        public string FormSearchQueryDetails()
        {
            // Fields are written as 'Name=value' and joined by ';'; dates use their ToString form.
            StringBuilder detailBuilder = new StringBuilder();
            detailBuilder.AppendFormat("CabinClass={0}", query.CabinClass);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("Departure={0}", query.Departure.Date);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("From={0}", query.From);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("Return={0}", query.Return.Date);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("To={0}", query.To);
            detailBuilder.Append(";");
            detailBuilder.AppendFormat("TripType={0}", query.TripType);
            // The string has no trailing separator after TripType.
            return detailBuilder.ToString();
        }
        #endregion
    }
}
