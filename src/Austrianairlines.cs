/*
 * Runs a flight search against one booking site and turns its pages into itinerary results.
 * GetItems opens a cookie session, posts the search form, converts the reply to XHTML and hands it
 * to ExtractItems. ExtractItems decides whether the reply is a matrix or a tabular result page,
 * builds one detail post string per selectable flight or flight pair, up to maxItemsToCollect, and
 * posts each string to a thread pool. There, ParseFlightRouteRows fetches the detail page, builds
 * Flight objects, splits them into outbound and return legs, reads the fares and saves the
 * itinerary to the cache. The instance fields filled by GetItems and ExtractItems (cookies, query,
 * airport legend, post strings) are later read by those pool threads, so GetItems must run first
 * on each instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Extensions;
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

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    /// <summary>
    /// Merchant loader for one flight booking site; the TemplateBase base class supplies the page
    /// saving, caching, error logging and search registration that the methods below call.
    /// </summary>
    [Serializable()]
    public class Austrianairlines : TemplateBase, ITemplateBase
    {
        /// <summary>
        /// Name of the session cookie; its value goes out as the "ossess" field at the front of
        /// every post and becomes each itinerary's UserSessionId.
        /// </summary>
        private const string constSessionID = "ossess";
        /// <summary>
        /// Every search and detail request is a POST to this address with "?" appended; it also
        /// becomes the redirect path stored on each result.
        /// </summary>
        private string baseUrl = "https://book.austrian.com/app/fb.fly";
        /// <summary>
        /// Used only to open the cookie session in GetItems; no form data is posted to it.
        /// </summary>
        private string uri = "https://book.austrian.com/app/fb.fly?pos=de&l=de";
        /// <summary>
        /// Upper bound on detail requests per search, counted as entries in the hashtable in
        /// ExtractItems; GetItems replaces the default of 30 only when the caller passes a positive
        /// value.
        /// </summary>
        private int maxItemsToCollect = 30;
        /// <summary>
        /// Copy of the search post string, written into RedirectData.DataToPost of each itinerary
        /// so the search can be replayed from a result.
        /// </summary>
        private string tempPostParameter = string.Empty;
        /// <summary>
        /// Caller's session id, not the cookie value; it keys SaveData, the shared cache and
        /// SaveIternaryItemsToCache.
        /// </summary>
        private string currenSessionKey;
        /// <summary>
        /// Cookies from GetSession, reused by every later request so that detail pages belong to
        /// the same server session; pool threads read it too.
        /// </summary>
        private CookieCollection cc;
        private WebHelper webHelper;
        private XPath xpathHelper;
        /// <summary>
        /// Set in GetItems and read by ExtractItems, the pool threads,
        /// CreateDetailTablePostParameters and FormSearchQueryDetails.
        /// </summary>
        private AirplaneQuery query = null;
        /// <summary>
        /// Hidden input to CreateDetailPostParameters: ExtractItems must assign it just before each
        /// call, because the builder reads the field, not a parameter.
        /// </summary>
        private string selFlight = string.Empty;
        /// <summary>
        /// Legend lines of the form "code = name" taken from a tabular result page;
        /// ParseFlightRouteRows uses them to turn airport names into codes and falls back to
        /// fromAirport and toAirport when the list is empty.
        /// </summary>
        private ArrayList airportList;
        /// <summary>
        /// Set only on the matrix path, from the text before and after the first comma of the route
        /// line; toAirport keeps everything after that comma, including any "=" part.
        /// </summary>
        private string fromAirport = string.Empty;
        private string toAirport = string.Empty;
        /// <summary>
        /// Either of these two names in a detail row is replaced by CodeForVienna, but only when
        /// the airport legend is empty.
        /// </summary>
        private const string GermanVienna = "Wien International";
        private const string EnglishVienna = "Vienna International";
        private const string CodeForVienna = "VIE";
        /// <summary>
        /// On the tabular path, an anchor code equal to the first of these values is replaced by
        /// the second before it is looked up in the legend.
        /// </summary>
        private const string CodeForRioDeJaneiroOption1 = "RIO";
        private const string CodeForRiodDeJaneiroOption2 = "GIG";
        /// <summary>
        /// Values of the hidden input that tells ExtractItems which result layout it got; the same
        /// strings are reused as "action" and "from" values in the posts.
        /// </summary>
        private const string SearchResultMatrix = "flightmatrix";
        private const string SearchResultTabular = "avail";

        /// <summary>
        /// Returns locName, which also labels this loader in RegisterForStartSearch.
        /// </summary>
        public override string Name
        {
            get
            {
                return locName;
            }
        }

        /// <summary>
        /// Returns qulifiedName, the same string LogError passes to SaveError as the error source.
        /// </summary>
        public override string QulifiedName
        {
            get
            {
                return qulifiedName;
            }
        }

        /// <summary>
        /// Returns presentationName, which ParseFlightRouteRows stores as NumberMerchant on every
        /// Flight it builds.
        /// </summary>
        public override string PresentationName
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return presentationName;
            }
        }

        #region Private Members

        private string locName = "Austrianairlines";
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Austrianairlines";
        private string presentationName = "http://www.aua.com/";

        #endregion Private Members

        /// <summary>
        /// Entry point: resets per-search state, opens a session, posts the search and passes the
        /// converted page to ExtractItems. Every failure is logged and swallowed, so the caller
        /// gets no exception and simply receives no results.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            try
            {
                // The caller's culture is set on this thread so that the parsing and formatting
                // that follow use it. It flows with each posted request, so the pool threads
                // running ParseFlightRouteRows use it too.
                System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;

                // A zero or negative maxItems keeps whatever value the field already holds on this
                // instance.
                if (maxItems > 0)
                    this.maxItemsToCollect = maxItems;
                currenSessionKey = sessionID;

                // A query that is not an AirplaneQuery makes this cast throw InvalidCastException,
                // which the catch below logs.
                this.query = (AirplaneQuery)query;
                // This local Uri shadows the string field of the same name and is built from it.
                Uri uri = new Uri(this.uri);
                // Helpers and the legend list are recreated on each call, so nothing from an
                // earlier search on this instance carries over into this one.
                webHelper = new WebHelper();
                xpathHelper = new XPath();
                airportList = new ArrayList();
                cc = new CookieCollection();
                // The cookies must exist before the post string is built, since
                // CreatePostParameters copies the session cookie into the "ossess" field.
                cc = webHelper.GetSession(uri);
                string 
                postParameter = CreatePostParameters(this.query, cc);
                // Kept so that every itinerary can carry the original search post for redirecting.
                tempPostParameter = postParameter;
                string pageContent = string.Empty;
                // Code page 1252 (Windows Western European) is used to decode the reply bytes.
                Encoding codePageDE = Encoding.GetEncoding(1252);

                // ConvertToXHtml turns the HTML reply into well-formed markup so that
                // XmlDocument.LoadXml in ExtractItems can parse it.
                pageContent = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(baseUrl + "?"), postParameter, cc, baseUrl, codePageDE));
                // The cookie value is passed as the session key argument; if the session cookie is
                // missing, the CookieCollection indexer yields null and the .Value access throws,
                // which the catch below logs.
                ExtractItems(pageContent, cc[constSessionID].Value);
            }
            catch (Exception ex)
            {
                // Logging goes through FormSearchQueryDetails, so the logged text includes the
                // query fields.
                LogError(ex);
            }
        }

        /// <summary>
        /// Parses the first result page, collects detail post strings keyed in a hashtable and
        /// dispatches one pool request per string. The page can have one of two layouts, and each
        /// layout gives the return-airport marker in its own way.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // Null arguments are logged and the method returns without parsing; the
            // currentSessionKey parameter is only checked here, while the body uses the
            // currenSessionKey field.
            if (content == null)
            {
                LogError(
                    new ArgumentNullException(
                        "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + System.Environment.NewLine +
                        MethodInfo.GetCurrentMethod().ToString()
                        )
                    );
                return;
            }
            if (currentSessionKey == null)
            {
                LogError(
                    new ArgumentNullException(
                        "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + System.Environment.NewLine +
                        MethodInfo.GetCurrentMethod().ToString()
                        )
                    );
                return;
            }

            // Key is a detail post string and value is the return-airport marker that
            // ParseFlightRouteRows uses to split outbound from return legs. Hashtable.Add throws
            // on a duplicate key, which ends the whole extraction in the catch below. Enumeration
            // order of a Hashtable is not insertion order.
            Hashtable linkHashTable = new Hashtable();
            XmlDocument xmlDoc;
            XmlElement documentElement;
            XmlNodeList nodeSearchResultType;
            XmlElement elementSearchResultType;
            string typeSearchResult;
            XmlNodeList nodeMatrixAllDescriptionTitles;
            string returnAirport;
            int i;
            XmlElement elementA;
            string detailPostParameter;
            string anchorText;
            string airportLegend;
            string toAirportTemp;
            XmlNodeList nodeInputTableItinerariesHeader;
            int j;
            XmlNodeList nodeInputTableItinerariesHeaderOut;
            int k;
            XmlElement elementAOut;
            XmlElement elementAIn;
            string outboundValue, inboundValue;

            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(content);
                // The parsed page is handed to the base class under the caller's session key
                // before any field is read.
                base.SaveData(xmlDoc, currenSessionKey);

                documentElement = xmlDoc.DocumentElement;

                // The first nested hidden input carries the layout name; the XmlNodeList indexer
                // returns null when nothing matched, and the method then returns without results.
                nodeSearchResultType = documentElement.SelectNodes("/html/body/div[3]/form/input/input");
                elementSearchResultType = (XmlElement)nodeSearchResultType[0];

                typeSearchResult = string.Empty;
                if (elementSearchResultType != null)
                {
                    typeSearchResult = elementSearchResultType.GetAttribute("value");
                }
                else
                    return;

                // The matrix and tabular checks are separate ifs, but since the layout value can
                // equal only one constant, at most one branch runs.
                if (typeSearchResult == SearchResultMatrix)
                {
                    /*matrix*/
                    nodeMatrixAllDescriptionTitles = documentElement.SelectNodes("/html/body/div[3]/form/input/input/div/div/div/table[2]/tr/td/input");
                    // The route line is expected to hold "X, Y = Z". For that text fromAirport
                    // becomes "X", toAirport becomes "Y = Z" and the marker becomes "Y". A line
                    // without a comma makes index 1 throw.
                    returnAirport = "/html/body/div/form/input/input/div/div/p[2]/br/text()";
                    returnAirport = xpathHelper.RunXPathExpressionText(xmlDoc, returnAirport, false);
                    fromAirport = returnAirport.Split(",".ToCharArray())[0].Trim();
                    toAirport = returnAirport.Split(",".ToCharArray())[1].Trim();
                    returnAirport = returnAirport.Split(",".ToCharArray())[1].Trim();
                    returnAirport = returnAirport.Split("=".ToCharArray())[0].Trim();

                    // Each radio input in the second matrix table is one selectable flight; its
                    // value is placed in selFlight first and then read by the builder.
                    for (i = 0; i < nodeMatrixAllDescriptionTitles.Count; i++)
                    {
                        elementA = (XmlElement)nodeMatrixAllDescriptionTitles[i];
                        selFlight = elementA.GetAttribute("value");
                        detailPostParameter = CreateDetailPostParameters();
                        /*the first maxItemsToCollect items*/
                        if (linkHashTable.Count < maxItemsToCollect)
                            linkHashTable.Add(detailPostParameter, returnAirport);
                        else
                            break;
                    }
                }
                if (typeSearchResult == SearchResultTabular)
                {
                    /*tabular*/
                    returnAirport = "/html/body/div/form/input/input/div/div/br/p/text()";
                    returnAirport = xpathHelper.RunXPathExpressionText(xmlDoc, returnAirport, false);
                    // For "a [b] c [XYZ] d", splitting on '[' gives "XYZ] d" at index 2, and
                    // cutting at ']' leaves "XYZ". Fewer than two '[' characters make the index
                    // throw, which aborts extraction.
                    anchorText = returnAirport.Split('[')[2].Trim().Substring(0, returnAirport.Split('[')[2].Trim().IndexOf(']'));
                    /*replace RIO*/
                    if (anchorText == CodeForRioDeJaneiroOption1)
                    {
                        anchorText = CodeForRiodDeJaneiroOption2;
                    }
                    // The first text node of the outbound legend is kept only if it contains "="
                    // after its first character, that is, if it looks like "code = name".
                    airportLegend = "/html/body/div/form/input/input/div/div/br/br/div[1]/p[2]/text()";
                    airportLegend = xpathHelper.RunXPathExpressionText(xmlDoc, airportLegend, false);
                    if (airportLegend.IndexOf("=") > 0)
                    {
                        airportList.Add(airportLegend.Trim());
                    }
                    // The legend's child markup is read with the flag set to true, and the loop
                    // below cuts it at literal "<br>" markers. Because this is a do-while, a
                    // legend with no "<br>" at all makes Substring(0, -1) throw on the first pass.
                    airportLegend = "/html/body/div/form/input/input/div/div/br/br/div[1]/p[2]/*";
                    airportLegend = xpathHelper.RunXPathExpressionText(xmlDoc, airportLegend, true);
                    do
                    {
                        toAirportTemp = airportLegend.Substring(0, airportLegend.IndexOf("<br>"));
                        if (toAirportTemp.IndexOf("=") > 0)
                        {
                            airportList.Add(toAirportTemp);
                            // A legend line that mentions the current anchor replaces it with that
                            // line's code, the part before "=". From then on, ParseFlightRouteRows
                            // compares departures against that code.
                            if (toAirportTemp.Contains(anchorText))
                            {
                                anchorText = toAirportTemp.Split("=".ToCharArray())[0].Trim();
                            }
                        }
                        // This skips past the "<br>" marker (4 characters) plus one more
                        // character, which is why the offset is 5. For example, "A = X<br>\nB =
                        // Y<br>" leaves "B = Y<br>", and a marker at the very end leaves "". The
                        // loop stops once no "<br>" remains, so any text after the last marker is
                        // never read.
                        airportLegend = airportLegend.Substring(Math.Min(airportLegend.IndexOf("<br>") + 5, airportLegend.Length));
                    } while (airportLegend.Contains("<br>"));
                    // Round trips also read the return legend from the second div. Unlike the
                    // outbound loop, this one skips lines already in airportList.
                    if (query.TripType == AirplaneTripType.RoundTrip)
                    {
                        airportLegend = "/html/body/div/form/input/input/div/div/br/br/div[2]/p[2]/text()";
                        airportLegend = xpathHelper.RunXPathExpressionText(xmlDoc, airportLegend, false);
                        if (airportLegend.IndexOf("=") > 0)
                        {
                            if (!airportList.Contains(airportLegend))
                            {
                                airportList.Add(airportLegend.Trim());
                            }
                        }
                        airportLegend = "/html/body/div/form/input/input/div/div/br/br/div[2]/p[2]/*";
                        airportLegend = xpathHelper.RunXPathExpressionText(xmlDoc, airportLegend, true);
                        do
                        {
                            toAirportTemp = airportLegend.Substring(0, airportLegend.IndexOf("<br>"));
                            if (toAirportTemp.IndexOf("=") > 0)
                            {
                                if (!airportList.Contains(toAirportTemp))
                                {
                                    airportList.Add(toAirportTemp);
                                }

                                if (toAirportTemp.Contains(anchorText))
                                {
                                    anchorText = toAirportTemp.Split("=".ToCharArray())[0].Trim();
                                }
                            }
                            airportLegend = airportLegend.Substring(Math.Min(airportLegend.IndexOf("<br>") + 5, airportLegend.Length));
                        } while (airportLegend.Contains("<br>"));
                    }
                        
                    // Rows of class sep_row in the first table are the outbound options, and each
                    // row's radio input value selects one of them.
                    nodeInputTableItinerariesHeader = documentElement.SelectNodes("/html/body/div/form/input/input/div/div/br/br/div[1]/table/tr[@class='sep_row']");
                    if (nodeInputTableItinerariesHeader.Count > 0)
                    {
                        nodeInputTableItinerariesHeaderOut = documentElement.SelectNodes("/html/body/div/form/input/input/div/div/br/br/div[1]/table/tr[@class='sep_row']/td/input");
                        // Round trips pair every outbound input with every inbound input. The
                        // break leaves only the inner loop, but once the cap is reached each later
                        // j breaks at once. For example, 4 outbound and 10 inbound with a cap of
                        // 30 give the 30 pairs for j from 0 to 2.
                        for (j = 0; j < nodeInputTableItinerariesHeaderOut.Count; j++)
                        {
                            if (query.TripType == AirplaneTripType.RoundTrip)
                            {
                                // The inbound rows are queried again for each outbound option;
                                // when the second table has no sep_row rows, that outbound option
                                // adds nothing.
                                XmlNodeList nodeInputTableItinerariesHeaderInTotal = documentElement.SelectNodes("/html/body/div/form/input/input/div/div/br/br/div[2]/table/tr[@class='sep_row']");
                                if (nodeInputTableItinerariesHeaderInTotal.Count > 0)
                                {
                                    XmlNodeList nodeInputTableItinerariesHeaderIn = documentElement.SelectNodes("/html/body/div/form/input/input/div/div/br/br/div[2]/table/tr[@class='sep_row']/td/input");

                                    for (k = 0; k < nodeInputTableItinerariesHeaderIn.Count; k++)
                                    {
                                        elementAOut = (XmlElement)nodeInputTableItinerariesHeaderOut[j];
                                        elementAIn = (XmlElement)nodeInputTableItinerariesHeaderIn[k];
                                        outboundValue = elementAOut.GetAttribute("value");
                                        inboundValue = elementAIn.GetAttribute("value");
                                        detailPostParameter = CreateDetailTablePostParameters(outboundValue, inboundValue);
                                        /*the first maxItemsToCollect items*/
                                        if (linkHashTable.Count < maxItemsToCollect)
                                            linkHashTable.Add(detailPostParameter, anchorText);
                                        else
                                            break;
                                    }
                                }
                            }
                            // One-way searches post only the outbound choice; the empty inbound
                            // value is not sent, because CreateDetailTablePostParameters adds sel1
                            // only for round trips.
                            if (query.TripType == AirplaneTripType.OneWay)
                            {
                                elementAOut = (XmlElement)nodeInputTableItinerariesHeaderOut[j];
                                outboundValue = elementAOut.GetAttribute("value");
                                inboundValue = string.Empty;
                                detailPostParameter = CreateDetailTablePostParameters(outboundValue, inboundValue);
                                /*the first maxItemsToCollect items*/
                                if (linkHashTable.Count < maxItemsToCollect)
                                    linkHashTable.Add(detailPostParameter, anchorText);
                                else
                                    break;
                            }
                        }
                    }
                }

                // When no selectable flight was found, no search is registered and no pool work is
                // queued.
                if (linkHashTable.Count > 0)
                {
                    // The search is registered with the number of detail requests about to be
                    // posted, before any of them is queued.
                    RegisterForStartSearch(query, currenSessionKey, locName, linkHashTable.Count);
                    DeletegateDetailDoc dg = new DeletegateDetailDoc(ParseFlightRouteRows);
                    // The pool is initialised before the first PostRequest.
                    ThreadPoolManagementRequestDetail.ThreadPoolInit();
                    foreach (DictionaryEntry e in linkHashTable)
                    {
                        // The argument order matches ParseFlightRouteRows: the post string first,
                        // then the return-airport marker.
                        object[] objs = new object[] { e.Key.ToString(), e.Value.ToString() };
                        ThreadPoolManagementRequestDetail.PostRequest(dg, objs);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

        }

        /// <summary>
        /// Pool-thread worker: fetches one detail page, turns each sep_row row into a Flight,
        /// assigns legs to outbound or return, reads the fares and saves one itinerary to the
        /// cache. Both arguments come from one hashtable entry built by ExtractItems.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ParseFlightRouteRows(string postParameterDetail, string returnAirport)
        {
            // Locking on this instance means pool threads never run this body at the same time on
            // the same loader, so they take turns with the shared cookies, web helper and fields.
            lock (this)
            {
                // Rows start as outbound; the first row whose departure contains the return marker
                // switches both flags off for good, so that row and all later rows go to
                // FareDestinationBack.
                bool isFareOutbound = true;
                bool isItineraryOutbound = true;
                string content = string.Empty;

                try
                {
                    Encoding codePageDE = Encoding.GetEncoding(1252);
                    // The detail post reuses the same cookies, so the server sees it inside the
                    // session opened in GetItems.
                    content = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(baseUrl + "?"), postParameterDetail, cc, baseUrl, codePageDE));
                    
                    XmlDocument xmlDoc = new XmlDocument();

                    xmlDoc.LoadXml(content);
                    base.SaveData(xmlDoc, currenSessionKey);

                    XmlElement documentElement = xmlDoc.DocumentElement;

                    // Each sep_row row of the detail table is one flight leg.
                    XmlNodeList availableItineraryHeaderTable = documentElement.SelectNodes("/html/body/div/form/input/div/div/table/tr[@class='sep_row']");

                    // A separate XPath helper per call, so this method does not use the
                    // xpathHelper field.
                    XPath xpathAssistant = new XPath();

                    if (availableItineraryHeaderTable != null)
                    {
                        if (availableItineraryHeaderTable.Count > 0)
                        {
                            // The cache key combines the caller's session and the query id,
                            // matching what the base class uses for this search.
                            string cacheKey = CacheUtil.CreateCacheKey(this.currenSessionKey, this.query.Id.ToString(), string.Empty);

                            // Placeholder results of this merchant that have no results are
                            // removed before real ones arrive. The loop walks backwards so that
                            // Remove does not shift entries that are still to be visited.
                            SearchItemCache itemCache = base.GetAvailableItemToMemCached(cacheKey);
                            if (itemCache != null && itemCache.Result != null && itemCache.Result.Count > 0)
                                for (int s = itemCache.Result.Count - 1; s >= 0; s--)
                                {
                                    ItineraryResultBase t = itemCache.Result[s];
                                    if (!t.HasResults && t.MerchantID == this.MerchantId)
                                        itemCache.Result.Remove(t);
                                }
                            base.SaveAvailableItemSharedCache(cacheKey, itemCache);


                            
                            // All legs and the fares of one detail page go into this single
                            // itinerary.
                            ItineraryResultBase itineraryResult = new ItineraryResultBase();
                            itineraryResult.HasResults = true;
                            itineraryResult.FareDestinationBack = new List<ObjectModel.Basic.Flight.Flight>();
                            itineraryResult.FareDestinationTo = new List<ObjectModel.Basic.Flight.Flight>();
                            itineraryResult.AffiliatePath = TemplateAffliliatePath;

                            itineraryResult.RedirectData.Path = baseUrl + "?";
                            itineraryResult.RedirectData.DataToPost = this.tempPostParameter;
                            itineraryResult.RedirectData.CookieCollection = this.cc;
                            itineraryResult.UserSessionId = this.currenSessionKey;
                            itineraryResult.MerchantID = MerchantId;
                            itineraryResult.TemplateID = TemplateId;

                            string detailsPathTableItineraries;
                            string faresInputTableItinerariesTotal;
                            FeeDetails adultFeeDetailsTotal;
                            FeeDetails childrenFeeDetailsTotal;
                            FeeDetails infantsFeeDetailsTotal;
                            TypeAirportTax[] airportTaxAdJ;
                            FeeDiscount feeDiscountAdJ;
                            FeeService[] feeServiceAdJ;
                            string farePartBefore, farePartAfter;
                            string[] values;
                            // XPath positions start at 1, so i runs from 1 to Count inclusive and
                            // indexes the i-th sep_row row.
                            for (int i = 1; i <= availableItineraryHeaderTable.Count; i++)
                            {
                                detailsPathTableItineraries = string.Format("/html/body/div/form/input/div/div/table/tr[@class='sep_row'][{0}]", i);
                                // The cookie value overwrites the caller's key as UserSessionId,
                                // and the completeness check further down requires it to be
                                // non-empty.
                                itineraryResult.UserSessionId = cc[constSessionID].Value;
                                // Cell 3 holds the departure airport before its line break and the
                                // arrival airport after it.
                                string departureAirport = detailsPathTableItineraries + "/td[3]/text()";
                                departureAirport = xpathAssistant.RunXPathExpressionText(xmlDoc, departureAirport, false);
                                // Every legend entry containing the cell text replaces it with
                                // that entry's code, and the loop does not stop at a match, so the
                                // last match wins. An empty cell is contained in every entry and
                                // takes the last entry's code.
                                if (airportList.Count > 0)
                                {
                                    for (int u = 0; u < airportList.Count; u++)
                                    {
                                        if (airportList[u].ToString().Contains(departureAirport))
                                        {
                                            departureAirport = airportList[u].ToString().Split("=".ToCharArray())[0].Trim();
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a legend, the text is cut one character before the
                                    // first '-', dropping the space too: "Name - Terminal" becomes
                                    // "Name".
                                    if (departureAirport.IndexOf('-') > 0)
                                    {
                                        departureAirport = departureAirport.Substring(0, departureAirport.IndexOf('-') - 1);
                                    }
                                    // Text with a '/' keeps its first three space-separated words
                                    // joined without spaces, so "X / Y" becomes "X/Y"; fewer than
                                    // three words make the index throw.
                                    if (departureAirport.IndexOf('/') > 0)
                                    {
                                        departureAirport = departureAirport.Split(' ')[0].Trim() + departureAirport.Split(' ')[1].Trim() + departureAirport.Split(' ')[2].Trim();
                                    }
                                    // For other names, toAirport is checked first and fromAirport
                                    // second, on the possibly already replaced value, so a name
                                    // found in both ends up with the code from fromAirport.
                                    if ((departureAirport != GermanVienna) && (departureAirport != EnglishVienna))
                                    {
                                        if (toAirport.Contains(departureAirport))
                                        {
                                            departureAirport = toAirport.Split("=".ToCharArray())[0].Trim();
                                        }
                                        if (fromAirport.Contains(departureAirport))
                                        {
                                            departureAirport = fromAirport.Split("=".ToCharArray())[0].Trim();
                                        }
                                    }
                                    else
                                    {
                                        departureAirport =  CodeForVienna;
                                    }
                                }

                                // Rows without a departure are skipped and add no Flight.
                                if (string.IsNullOrEmpty(departureAirport))
                                    continue;

                                // Cell 1 holds the flight date after its line break, and both date
                                // parsers below start from it.
                                string flightDate = detailsPathTableItineraries + "/td[1]/br/text()";
                                flightDate = xpathAssistant.RunXPathExpressionText(xmlDoc, flightDate, false);
                                string arrivalAirport = detailsPathTableItineraries + "/td[3]/br/text()";

                                arrivalAirport = xpathAssistant.RunXPathExpressionText(xmlDoc, arrivalAirport, false);
                                if (airportList.Count > 0)
                                {
                                    for (int o = 0; o < airportList.Count; o++)
                                    {
                                        if (airportList[o].ToString().Contains(arrivalAirport))
                                        {
                                            arrivalAirport = airportList[o].ToString().Split("=".ToCharArray())[0].Trim();
                                        }
                                    }
                                }
                                else
                                {
                                    if (arrivalAirport.IndexOf('-') > 0)
                                    {
                                        arrivalAirport = arrivalAirport.Substring(0, arrivalAirport.IndexOf('-') - 1);
                                    }
                                    if (arrivalAirport.IndexOf('/') > 0)
                                    {
                                        arrivalAirport = arrivalAirport.Split(' ')[0].Trim() + arrivalAirport.Split(' ')[1].Trim() + arrivalAirport.Split(' ')[2].Trim();
                                    }
                                    // The arrival lookup checks fromAirport before toAirport, the
                                    // reverse of the departure lookup, so here toAirport wins when
                                    // both match.
                                    if ((arrivalAirport != GermanVienna) && (arrivalAirport != EnglishVienna))
                                    {
                                        if (fromAirport.Contains(arrivalAirport))
                                        {
                                            arrivalAirport = fromAirport.Split("=".ToCharArray())[0].Trim();
                                        }
                                        if (toAirport.Contains(arrivalAirport))
                                        {
                                            arrivalAirport = toAirport.Split("=".ToCharArray())[0].Trim();
                                        }
                                    }
                                    else
                                    {
                                        arrivalAirport = CodeForVienna;
                                    }
                                }
                                // The carrier name is cut before "(" without trimming, so "Name
                                // (XX)" becomes "Name " with its trailing space.
                                string airline = detailsPathTableItineraries + "/td[4]/img/br/text()";
                                airline = xpathAssistant.RunXPathExpressionText(xmlDoc, airline, false);
                                if (airline.IndexOf("(") > 0)
                                {
                                    airline = airline.Substring(0, airline.IndexOf("("));
                                }

                                string flightNumber = detailsPathTableItineraries + "/td[4]/text()";
                                flightNumber = xpathAssistant.RunXPathExpressionText(xmlDoc, flightNumber, false);

                                ObjectModel.Basic.Flight.Flight f = new ObjectModel.Basic.Flight.Flight();
                                f.FlightInformation = new FlightInformation();

                                f.NumberMerchant = PresentationName;
                                f.Airline = airline;
                                f.NumberNum = flightNumber;

                                f.FlightInformation.ArrivalAt = arrivalAirport;
                                f.FlightInformation.DepartureFrom = departureAirport;
                                // Each row is a single leg, so the stop count is always 0.
                                f.FlightInformation.AddNoOfStops = 0;

                                ObjectModel.Basic.DateTime.DateTime departureDateTime = new ObjectModel.Basic.DateTime.DateTime();
                                string departureDateTimeText = detailsPathTableItineraries + "/td[2]/text()";
                                departureDateTimeText = xpathAssistant.RunXPathExpressionText(xmlDoc, departureDateTimeText, false);

                                // The departure cell is read as "HH:MM": "07:45" gives hour 7 and
                                // minute 45. Text that is not numeric throws, and the outer catch
                                // then drops the whole page.
                                departureDateTime.Time = new Time(int.Parse(departureDateTimeText.Split(':')[0].Trim()), int.Parse(departureDateTimeText.Split(':')[1].Trim()));

                                try
                                {
                                    // DateTime.Parse uses the thread culture set in GetItems. If
                                    // it fails, the fallback reads "day. month year": the first
                                    // token loses its last character ("5." gives 5), the month
                                    // name is mapped by MapGermanMonth and the third token is the
                                    // year.
                                    departureDateTime.Date = new Date(System.DateTime.Parse(flightDate));
                                }
                                catch
                                {
                                    try
                                    {
                                        departureDateTime.Date = new Date(int.Parse(flightDate.Split(' ')[0].Trim().Remove(flightDate.Split(' ')[0].Trim().Length - 1)), HelperDateTime.MapGermanMonth(flightDate.Split(' ')[1].Trim()), int.Parse(flightDate.Split(' ')[2].Trim()));
                                    }
                                    catch (Exception ex)
                                    {
                                        // If both parsers fail, the error is logged and the Date
                                        // keeps whatever it had after construction.
                                        LogError(ex);
                                    }
                                }
                                f.FlightInformation.DepartureDateTime = departureDateTime;

                                ObjectModel.Basic.DateTime.DateTime arrivalDateTime = new ObjectModel.Basic.DateTime.DateTime();
                                string arrivalDateTimeText = detailsPathTableItineraries + "/td[2]/br/text()";
                                arrivalDateTimeText = xpathAssistant.RunXPathExpressionText(xmlDoc, arrivalDateTimeText, false);
                                int dayAfter = 0;

                                // A '+' in the arrival time marks arrival on the next day. The
                                // minutes are read before the '+', and both date parsers below
                                // add that day to the arrival date.
                                if (arrivalDateTimeText.IndexOf('+') > 0)
                                {
                                    // For example "00:15+1" gives hour 0 and minute 15, with
                                    // dayAfter set to 1.
                                    arrivalDateTime.Time = new Time(int.Parse(arrivalDateTimeText.Split(':')[0].Trim()), int.Parse(arrivalDateTimeText.Split(':')[1].Trim().Split('+')[0].Trim()));
                                    dayAfter = 1;
                                }
                                else
                                {
                                    arrivalDateTime.Time = new Time(int.Parse(arrivalDateTimeText.Split(':')[0].Trim()), int.Parse(arrivalDateTimeText.Split(':')[1].Trim()));
                                }

                                try
                                {
                                    // AddDays works on System.DateTime, so a next-day arrival on a
                                    // month's last day rolls into the next month.
                                    arrivalDateTime.Date = new Date(System.DateTime.Parse(flightDate).AddDays(dayAfter));
                                }
                                catch
                                {
                                    try
                                    {
                                        if (dayAfter != 0)
                                        {
                                            // The fallback builds a System.DateTime in year,
                                            // month, day order so that AddDays(1) can handle month
                                            // and year rollover.
                                            arrivalDateTime.Date = new Date(new System.DateTime(int.Parse(flightDate.Split(' ')[2].Trim()), HelperDateTime.MapGermanMonth(flightDate.Split(' ')[1].Trim()), int.Parse(flightDate.Split(' ')[0].Trim().Remove(flightDate.Split(' ')[0].Trim().Length - 1))).AddDays(1));
                                        }
                                        else
                                        {
                                            arrivalDateTime.Date = new Date(int.Parse(flightDate.Split(' ')[0].Trim().Remove(flightDate.Split(' ')[0].Trim().Length - 1)), HelperDateTime.MapGermanMonth(flightDate.Split(' ')[1].Trim()), int.Parse(flightDate.Split(' ')[2].Trim()));
                                        }
                                    }
                                    catch (Exception exx)
                                    {
                                        LogError(exx);
                                    }
                                }
                                f.FlightInformation.ArrivalDateTime = arrivalDateTime;

                                System.DateTime departureDateTimeAJ = new System.DateTime(departureDateTime.Date.Year, departureDateTime.Date.Month, departureDateTime.Date.Day,
                                          departureDateTime.Time.Hour, departureDateTime.Time.Minute, departureDateTime.Time.Second);
                                System.DateTime arrivalDateTimeAJ = new System.DateTime(arrivalDateTime.Date.Year, arrivalDateTime.Date.Month, arrivalDateTime.Date.Day,
                                          arrivalDateTime.Time.Hour, arrivalDateTime.Time.Minute, arrivalDateTime.Time.Second);
                                TimeSpan timeSpanAJ = new TimeSpan();

                                // Flight time is taken from clock times alone, ignoring the dates
                                // parsed above, so a leg of 24 hours or more cannot be shown
                                // correctly.
                                TimeSpan  myDepertureTime = new TimeSpan(departureDateTime.Time.Hour, departureDateTime.Time.Minute, departureDateTime.Time.Second);
                                TimeSpan myArrivalTime = new TimeSpan(arrivalDateTime.Time.Hour, arrivalDateTime.Time.Minute, arrivalDateTime.Time.Second);
                                // Equal clock times go to the else branch and give 24 hours;
                                // TimeSpan.Hours of exactly one day is 0, so the stored fly time
                                // becomes 0:00:00.
                                if (myArrivalTime > myDepertureTime)
                                {
                                    timeSpanAJ = myArrivalTime - myDepertureTime;
                                }
                                else
                                {
                                    // This handles a flight that crosses midnight, where the
                                    // arrival clock time is not after departure. For example,
                                    // departure 22:00 and arrival 01:30 give (24:00 - 22:00) +
                                    // 01:30 = 3:30.
                                    timeSpanAJ = (new TimeSpan(24, 0, 0) - myDepertureTime) + myArrivalTime;
                                }
                                ObjectModel.Basic.DateTime.DateTime addFlyTimeASJ = new ObjectModel.Basic.DateTime.DateTime();
                                // Only the Hours, Minutes and Seconds components are copied, not
                                // the total hours.
                                addFlyTimeASJ.Time = new Time(timeSpanAJ.Hours, timeSpanAJ.Minutes, timeSpanAJ.Seconds);
                                f.FlightInformation.AddFlyTime = addFlyTimeASJ.Time;

                                // The switch is checked only while the flag is still set, so later
                                // rows can never move back to outbound.
                                if (isFareOutbound)
                                {
                                    if (departureAirport.Contains(returnAirport))
                                    {
                                        isItineraryOutbound = false;
                                        isFareOutbound = false;
                                    }
                                }
                                if (isItineraryOutbound)
                                {
                                    itineraryResult.FareDestinationTo.Add(f);
                                }
                                else
                                {
                                    itineraryResult.FareDestinationBack.Add(f);
                                }
                            }
                            // A round trip is kept only with legs in both directions and a one-way
                            // search only with outbound legs, both needing a non-empty session id;
                            // otherwise nothing from this page is saved.
                            if (((query.TripType == AirplaneTripType.RoundTrip) && (itineraryResult != null) &&
                                 (itineraryResult.UserSessionId.Length > 0) &&
                                 (itineraryResult.FareDestinationBack.Count > 0) &&
                                 (itineraryResult.FareDestinationTo.Count > 0)) ||
                                ((query.TripType == AirplaneTripType.OneWay) &&
                                 (itineraryResult != null) && (itineraryResult.UserSessionId.Length > 0) &&
                                 (itineraryResult.FareDestinationTo.Count > 0)))
                            {
                                FareComponent fc = new FareComponent();
                                detailsPathTableItineraries = "/html/body/div/form/input/div/div/table";

                                /*total price*/
                                /*price adult*/
                                faresInputTableItinerariesTotal = detailsPathTableItineraries + "/tr[@class='sep_price']/td[@id='total_adt_0']/text()";
                                // The price cells are identified by id: adults total_adt_0,
                                // children total_chd_0, infants total_inf_0, and the overall total
                                // total_all.
                                faresInputTableItinerariesTotal = xpathAssistant.RunXPathExpressionText(xmlDoc, faresInputTableItinerariesTotal, false);

                                /*price childern*/
                                string faresInputTableItinerariesTotalChildren;
                                faresInputTableItinerariesTotalChildren = detailsPathTableItineraries + "/tr[@class='sep_price']/td[@id='total_chd_0']/text()";
                                faresInputTableItinerariesTotalChildren = xpathAssistant.RunXPathExpressionText(xmlDoc, faresInputTableItinerariesTotalChildren, false);
 
                                /*price infants*/
                                string faresInputTableItinerariesTotalInfants;
                                faresInputTableItinerariesTotalInfants = detailsPathTableItineraries + "/tr[@class='sep_price']/td[@id='total_inf_0']/text()";
                                faresInputTableItinerariesTotalInfants = xpathAssistant.RunXPathExpressionText(xmlDoc, faresInputTableItinerariesTotalInfants, false);
 
                                /*price all */
                                string faresInputTableItinerariesTotalAll;
                                faresInputTableItinerariesTotalAll = detailsPathTableItineraries + "/tr/td[@id='total_all']/text()";
                                faresInputTableItinerariesTotalAll = xpathAssistant.RunXPathExpressionText(xmlDoc, faresInputTableItinerariesTotalAll, false);


                                // An empty adult cell leaves fc.Adults unset; the child and infant
                                // blocks below follow the same rule.
                                if (faresInputTableItinerariesTotal.Length > 0)
                                {
                                    // Price cells are read as "amount&nbsp;currency". Skipping 6
                                    // characters removes "&nbsp;". For example, "99,00&nbsp;EUR"
                                    // gives "99,00" and "EUR". A cell without "&nbsp" throws.
                                    farePartBefore = faresInputTableItinerariesTotal.Substring(0, faresInputTableItinerariesTotal.IndexOf("&nbsp"));
                                    farePartAfter = faresInputTableItinerariesTotal.Substring(faresInputTableItinerariesTotal.IndexOf("&nbsp") + 6, faresInputTableItinerariesTotal.Length - (faresInputTableItinerariesTotal.IndexOf("&nbsp") + 6));
                                    ObjectModel.Basic.Currency.Currency fareTotal = new ObjectModel.Basic.Currency.Currency(farePartBefore, string.Empty, farePartAfter);

                                    #region AJ
                                    // The same Currency object built from the cell is used for the
                                    // tax, the service fee and the discount of this passenger
                                    // type.
                                    airportTaxAdJ = new TypeAirportTax[1];
                                    airportTaxAdJ[0] = new TypeAirportTax(fareTotal);
                                    feeServiceAdJ = new FeeService[1];
                                    feeServiceAdJ[0] = new FeeService(fareTotal);
                                    feeDiscountAdJ = new FeeDiscount(fareTotal);
                                    adultFeeDetailsTotal = new FeeDetails(airportTaxAdJ, feeServiceAdJ, feeDiscountAdJ);
                                    fc.Adults = adultFeeDetailsTotal;
                                    #endregion
                                }
                                if (faresInputTableItinerariesTotalChildren.Length > 0)
                                {
                                    farePartBefore = faresInputTableItinerariesTotalChildren.Substring(0, faresInputTableItinerariesTotalChildren.IndexOf("&nbsp"));
                                    farePartAfter = faresInputTableItinerariesTotalChildren.Substring(faresInputTableItinerariesTotalChildren.IndexOf("&nbsp") + 6, faresInputTableItinerariesTotalChildren.Length - (faresInputTableItinerariesTotalChildren.IndexOf("&nbsp") + 6));
                                    ObjectModel.Basic.Currency.Currency fareTotal = new ObjectModel.Basic.Currency.Currency(farePartBefore, string.Empty, farePartAfter);

                                    #region AJ
                                    airportTaxAdJ = new TypeAirportTax[1];
                                    airportTaxAdJ[0] = new TypeAirportTax(fareTotal);
                                    feeServiceAdJ = new FeeService[1];
                                    feeServiceAdJ[0] = new FeeService(fareTotal);
                                    feeDiscountAdJ = new FeeDiscount(fareTotal);
                                    childrenFeeDetailsTotal = new FeeDetails(airportTaxAdJ, feeServiceAdJ, feeDiscountAdJ);
                                    fc.Children = childrenFeeDetailsTotal;
                                    #endregion
                                }
                                if (faresInputTableItinerariesTotalInfants.Length > 0)
                                {
                                    farePartBefore = faresInputTableItinerariesTotalInfants.Substring(0, faresInputTableItinerariesTotalInfants.IndexOf("&nbsp"));
                                    farePartAfter = faresInputTableItinerariesTotalInfants.Substring(faresInputTableItinerariesTotalInfants.IndexOf("&nbsp") + 6, faresInputTableItinerariesTotalInfants.Length - (faresInputTableItinerariesTotalInfants.IndexOf("&nbsp") + 6));
                                    ObjectModel.Basic.Currency.Currency fareTotal = new ObjectModel.Basic.Currency.Currency(farePartBefore, string.Empty, farePartAfter);

                                    #region AJ
                                    airportTaxAdJ = new TypeAirportTax[1];
                                    airportTaxAdJ[0] = new TypeAirportTax(fareTotal);
                                    feeServiceAdJ = new FeeService[1];
                                    feeServiceAdJ[0] = new FeeService(fareTotal);
                                    feeDiscountAdJ = new FeeDiscount(fareTotal);
                                    infantsFeeDetailsTotal = new FeeDetails(airportTaxAdJ, feeServiceAdJ, feeDiscountAdJ);
                                    fc.Infants = infantsFeeDetailsTotal;
                                    #endregion
                                }
                                
                                // The four raw cells, still including "&nbsp;", are joined as
                                // "a+|+b+|+c+|+d+=+"; an empty cell leaves an empty slot between
                                // separators.
                                fc.FareAmountDetails = faresInputTableItinerariesTotal + "+|+" + faresInputTableItinerariesTotalChildren + "+|+" + faresInputTableItinerariesTotalInfants + "+|+" + faresInputTableItinerariesTotalAll + "+=+";
                                itineraryResult.FareComponent = fc;
                                // The itinerary is saved only when the overall total exists, so a
                                // page without total_all produces no result even when legs were
                                // found.
                                if (faresInputTableItinerariesTotalAll.Length > 0)
                                {
                                    farePartBefore = faresInputTableItinerariesTotalAll.Substring(0, faresInputTableItinerariesTotalAll.IndexOf("&nbsp"));
                                    farePartAfter = faresInputTableItinerariesTotalAll.Substring(faresInputTableItinerariesTotalAll.IndexOf("&nbsp") + 6, faresInputTableItinerariesTotalAll.Length - (faresInputTableItinerariesTotalAll.IndexOf("&nbsp") + 6));
                                    
                                    // Amount and currency are joined without a space before
                                    // ParseCurrency. Its result is split on a space, with index 0
                                    // taken as the amount and index 1 as the currency.
                                    string txtCurrency = Common.Helper.Currency.ParseCurrency(farePartBefore + farePartAfter);
                                    values = txtCurrency.Split(' ');
                                    itineraryResult.FareComponent.FareAmountTotal = new ObjectModel.Basic.Currency.Currency(values[0], values[1]);
                                    base.SaveIternaryItemsToCache(itineraryResult, query, currenSessionKey);
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure on this page is logged, and the lock is released when the lock
                    // block ends.
                    LogError(ex);
                }
            }
            return;
        }

        /// <summary>
        /// Builds the search form body as "name=value&amp;" pairs ending with "&amp;". Values are
        /// appended without URL encoding. The null check looks at the field this.query, while the
        /// body reads the parameter; GetItems passes the same object as both.
        /// </summary>
        private string CreatePostParameters(AirplaneQuery query, CookieCollection cc)
		{
            if (this.query == null)
            {
                LogError(
                    new ArgumentNullException(
                        "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + System.Environment.NewLine +
                        MethodInfo.GetCurrentMethod().ToString()
                        )
                    );
                
                new ArgumentNullException(
                        "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + System.Environment.NewLine +
                        MethodInfo.GetCurrentMethod().ToString()
                        );
            }

			StringBuilder sb = new StringBuilder();

			string comp = string.Empty;
			// The session field is sent only when the session cookie exists.
			if ((cc != null) && (cc[constSessionID] != null))
			{
				sb.AppendFormat("ossess={0}", cc[constSessionID].Value);
				sb.Append("&");
			}

			// The search always asks for the tabular action, yet ExtractItems still handles a
			// matrix reply.
			sb.AppendFormat("action={0}", SearchResultTabular);
			sb.Append("&");

            // Round trips send journey 2 and every other trip type sends 1.
            sb.AppendFormat("journey={0}", query.TripType == AirplaneTripType.RoundTrip ? "2" : "1");
			sb.Append("&");
			
			sb.AppendFormat("mode={0}", "date");
			sb.Append("&");

            sb.AppendFormat("carrier={0}", "OS");
			sb.Append("&");

            // Cabin codes: Economy sends "BR", Business "ER" and First "BF"; any other class sends
            // an empty comp value.
            if (query.CabinClass == Common.Enumeration.FlightAirplaneCabinClass.Economy)
            {
                comp = "BR";
            }
            if (query.CabinClass == Common.Enumeration.FlightAirplaneCabinClass.Business)
            {
                comp = "ER";
            }
            if (query.CabinClass == Common.Enumeration.FlightAirplaneCabinClass.First)
            {
                comp = "BF";
            }

			sb.AppendFormat("comp={0}", comp);
			sb.Append("&");

			sb.AppendFormat("origin={0}", query.From);
			sb.Append("&");

			sb.AppendFormat("destin={0}", query.To);
			sb.Append("&");

			// Only day and month are sent for each date, and the return date is sent even for
			// one-way trips, so query.Return must be set.
			sb.AppendFormat("day0={0}", query.Departure.Date.GetTwoLetterDay());
			sb.Append("&");

			sb.AppendFormat("month0={0}", query.Departure.Date.GetTwoLetterMonth());
			sb.Append("&");

			sb.AppendFormat("day1={0}", query.Return.Date.GetTwoLetterDay());
			sb.Append("&");

			sb.AppendFormat("month1={0}", query.Return.Date.GetTwoLetterMonth());
			sb.Append("&");

			// Adults, children and infants are sent; youth passengers are not part of the form.
			sb.AppendFormat("numadt={0}", query.PassengerAmountAdults);
			sb.Append("&");

			sb.AppendFormat("numchd={0}", query.PassengerAmountChildern);
			sb.Append("&");

			sb.AppendFormat("numinf={0}", query.PassengerAmountInfants);
			sb.Append("&");

			return sb.ToString();
		}

		/// <summary>
		/// Builds a matrix detail request from the cc and selFlight fields, giving
		/// "ossess=...&amp;action=selflight&amp;from=flightmatrix&amp;sel=...&amp;" when the cookie
		/// exists.
		/// </summary>
		private string CreateDetailPostParameters()
		{
			StringBuilder sb = new StringBuilder();

			if ((cc != null) && (cc[constSessionID] != null))
			{
				sb.AppendFormat("ossess={0}", cc[constSessionID].Value);
				sb.Append("&");
			}

			sb.AppendFormat("action={0}", "selflight");
			sb.Append("&");

			sb.AppendFormat("from={0}", SearchResultMatrix);
			sb.Append("&");

			sb.AppendFormat("sel={0}", selFlight);
			sb.Append("&");

			return sb.ToString();
		}

		/// <summary>
		/// Builds a tabular detail request. comp is always "ER" whatever cabin was searched, sel1
		/// is added only for round trips, and the "Weiter &gt;" value is appended unencoded.
		/// </summary>
		private string CreateDetailTablePostParameters(string outboundValue, string inboundValue)
		{
			StringBuilder sb = new StringBuilder();

			if ((cc != null) && (cc[constSessionID] != null))
			{
				sb.AppendFormat("ossess={0}", cc[constSessionID].Value);
				sb.Append("&");
			}

			sb.AppendFormat("action={0}", "selflight");
			sb.Append("&");

			sb.AppendFormat("from={0}", SearchResultTabular);
			sb.Append("&");

            sb.AppendFormat("comp={0}", "ER");
            sb.Append("&");

			sb.AppendFormat("sel0={0}", outboundValue);
			sb.Append("&");

            if (query.TripType == AirplaneTripType.RoundTrip)
            {
                sb.AppendFormat("sel1={0}", inboundValue);
                sb.Append("&");
            }

			sb.AppendFormat("prefs={0}", "Weiter >");
			sb.Append("&");

			return sb.ToString();
		}

        /// <summary>
        /// Every error in this loader is stored through SaveError, with the qualified name as
        /// source and the query summary as context; it reads this.query through
        /// FormSearchQueryDetails.
        /// </summary>
        private void LogError(Exception ex)
        {
            base.SaveError(qulifiedName, ex, FormSearchQueryDetails());
        }

        /// <summary>
        /// Formats the query as "Key=Value" pairs separated by ";" with no trailing separator. It
        /// includes fields the search post never sends, such as flexibility, nonstop and youth
        /// count, and it dereferences query, Departure and Return without checks.
        /// </summary>
        public string FormSearchQueryDetails()
        {
            StringBuilder text = new StringBuilder();
            text.AppendFormat("CabinClass={0}", this.query.CabinClass);
            text.Append(";");
            text.AppendFormat("Departure={0}", this.query.Departure.Date);
            text.Append(";");
            text.AppendFormat("FelxibilityReturn={0}", this.query.FelxibilityReturn);
            text.Append(";");
            text.AppendFormat("From={0}", this.query.From);
            text.Append(";");
            text.AppendFormat("NonstopFlight={0}", this.query.NonstopFlight);
            text.Append(";");
            text.AppendFormat("PassengerAmountAdults={0}", this.query.PassengerAmountAdults);
            text.Append(";");
            text.AppendFormat("PassengerAmountChildern={0}", this.query.PassengerAmountChildern);
            text.Append(";");
            text.AppendFormat("PassengerAmountInfants={0}", this.query.PassengerAmountInfants);
            text.Append(";");
            text.AppendFormat("PassengerAmountYouth={0}", this.query.PassengerAmountYouth);
            text.Append(";");
            text.AppendFormat("Return={0}", this.query.Return.Date);
            text.Append(";");
            text.AppendFormat("To={0}", this.query.To);
            text.Append(";");
            text.AppendFormat("TripType={0}", this.query.TripType);                     
            return text.ToString();
        }

	}

}
