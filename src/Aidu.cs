/*
 * Scrapes flight offers from a merchant's web search front end and stores the parsed itineraries
 * through the cache helpers of TemplateBase. GetItems builds a deeplink query and fetches a first
 * page, then reads a session value from that page's form. It requests the itinerary list with that
 * value and two cookies, and hands the list to ExtractItems. ExtractItems collects up to
 * maxItemsToCollect detail URLs and posts each to ThreadPoolManagementRequestDetail with
 * ParseFlightRouteRows as the callback. That callback parses the legs, dates, times and total fare
 * of one detail page and caches the itinerary. The query, session key, web helper and cookies that
 * GetItems sets are read by every later step, including the error logging.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.ErrorLog;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.ExtensionMethods;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Pool;
using FenriTor.Indexus.ObjectModel.Basic.Location;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    #region Aidu
    /// <summary>
    /// Aidu
    /// </summary>    
    [Serializable]
    public class Aidu : TemplateBase, ITemplateBase
    {
        #region Declaration
        private const string scriptOpenTag = "<script ";
        /// <summary>
        /// Session ID passed to GetItems. It keys every SaveData call and the shared cache entry
        /// for each detail page, whatever session value the page itself returns.
        /// </summary>
        private string currenSessionKey;
        /// <summary>
        /// Cookies created in GetItems. They are sent with the itinerary request and with every
        /// detail request, and are stored on each itinerary's redirect data.
        /// </summary>
        private System.Net.CookieCollection cc;
        /// <summary>
        /// Created anew in each GetItems call and reused by the pool callbacks to fetch detail
        /// pages.
        /// </summary>
        private WebHelper webHelper;
        /// <summary>
        /// Set by casting the IQuery passed to GetItems. The query-string builders, the trip-type
        /// checks before caching and FormSearchQueryDetails all read it.
        /// </summary>
        private AirplaneQuery query;
        /// <summary>
        /// Overwritten for each request: first the deeplink URL, then the itinerary URL.
        /// </summary>
        private string baseUrl = String.Empty;
        /// <summary>
        /// Ends in '?', so the strings from CreateQueryString and CreateQueryStringItinerary are
        /// appended to it directly.
        /// </summary>
        private string uri = "http://fluege-007.aidu.de/frontend/index.php?";
        /// <summary>
        /// Upper bound on distinct detail URLs gathered by ExtractItems. It stays at 30 unless
        /// GetItems receives a positive maxItems.
        /// </summary>
        private int maxItemsToCollect = 30;

        private string locName = "Aidu";
        /// <summary>
        /// Passed to SaveError as the source of every logged error.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Aidu";
        /// <summary>
        /// Returned by PresentationName and copied into each parsed flight's NumberMerchant.
        /// </summary>
        private string presentationName = "http://www.aidu.de/";        
        #endregion

        #region ITemplateBase Members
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

        /// <summary>
        /// Read for each flight leg built in ParseFlightRouteRows.
        /// </summary>
        public override string PresentationName
        {
            [DebuggerStepThrough]
            get
            {
                return presentationName;

            }
        }

        /// <summary>
        /// Runs the two-request handshake with the merchant site and passes the itinerary list to
        /// ExtractItems. First it requests the deeplink URL without cookies and cuts the first form
        /// out of the response. The value of that form's first input becomes the sid of the second
        /// request, which is sent with two fixed cookies. Any exception, including a failed cast, a
        /// missing form or an XML load error, is caught and logged, and no items are extracted.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            
            try
            {
                    

                // Both cultures apply only to the current thread, so the string building and
                // parsing done on it follow cInfo.
                System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;
                // Zero or a negative maxItems leaves the previous limit in place, which is 30 on a
                // new instance.
                if (maxItems > 0)
                    maxItemsToCollect = maxItems;

                currenSessionKey = sessionID;
                // A query that is not an AirplaneQuery throws InvalidCastException here, which the
                // catch below logs.
                this.query = (AirplaneQuery)query;

                // A new helper and cookie collection replace any from an earlier call on this
                // instance. Detail requests posted later read these fields.
                webHelper = new WebHelper();
                cc = new System.Net.CookieCollection();

                baseUrl = uri + CreateQueryString(this.query);

                string content1 = String.Empty;                

                // The first request carries no cookies; only the itinerary request and the detail
                // requests send cc.
                content1 = webHelper.GetPage(new Uri(baseUrl), "");

                // Keeps the text from the first "<form " onward. If the page has no form, IndexOf
                // returns -1, Substring throws, and the error is logged.
                content1 = content1.Substring(content1.IndexOf("<form "));                
                // The opening tag was matched with a trailing space, so the first "form>" found is
                // the end of the closing tag. Adding 5 keeps those five characters.
                content1 = content1.Substring(0, (content1.IndexOf("form>") + 5));
                // The cut fragment is converted to XHTML so that XmlDocument can load it, with the
                // form as its root element.
                content1 = webHelper.ConvertToXHtml(content1);

                XmlDocument doc1 = new XmlDocument();
                doc1.LoadXml(content1);

                XmlElement xmlRoot1 = doc1.DocumentElement;
                // Only the first input child of the root form is read. If there is none, value
                // stays empty. If the input has no value attribute, the Attributes lookup is null
                // and the exception is logged.
                XmlNodeList XmlNodes1 = xmlRoot1.SelectNodes(@"/form/input[1]");
                string value = String.Empty;
                if (XmlNodes1.Count > 0)
                {
                    XmlElement xmlElem1 = (XmlElement)XmlNodes1.Item(0);
                    value = xmlElem1.Attributes["value"].Value;
                }
               
                // Both cookies are scoped to the merchant domain and path "/", so the helper sends
                // them with the itinerary and detail requests.
                cc.Add(new System.Net.Cookie("iframecom_scroll_top", "TRUE", "/", ".aidu.de"));
                cc.Add(new System.Net.Cookie("iframecom_urchin_schritt", "1_urchin_rc_schritt", "/", ".aidu.de"));

                // The session value read from the form goes into the sid parameter of the
                // itinerary query.
                baseUrl = uri + CreateQueryStringItinerary(this.query, value);

                content1 = webHelper.GetPage(new Uri(baseUrl), "", cc);
                content1 = webHelper.ConvertToXHtml(content1);

                // The form value is passed as the second argument. ExtractItems only checks it for
                // null and keeps using currenSessionKey for saving and caching.
                ExtractItems(content1, value);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Finds detail-page links in the itinerary list and queues one pool request per distinct
        /// link. Each result table is located by a path whose run of br elements grows by one per
        /// loop pass, because the converted XHTML nests successive results one br deeper. The
        /// number of itineraryTable matches bounds the number of passes. When at least one link is
        /// found, the expected count is registered before any request is posted.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // Null input is logged and the method returns without throwing; the same holds for a
            // null second argument below.
            if (content == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()));
                return;
            }

            if (currentSessionKey == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()));
                return;
            }
                        

            // Maps each detail URL to an empty string. Hashtable enumeration order is unspecified,
            // so requests are posted in hash order, not page order.
            Hashtable urlHt = new Hashtable();
            try
            { 
                       
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content); 
                
                // Stores the whole list page under the session key from GetItems.
                SaveData(doc, currenSessionKey);

                XmlElement xmlRoot = doc.DocumentElement;
                // This node list is used only for its Count, which caps the loop below.
                XmlNodeList XmlNodes = xmlRoot.SelectNodes(@"//table/tr/td[2]/table[@class='itineraryTable']");
                                
                StringBuilder sb = new StringBuilder();
                // Path prefix for the first result: four nested br elements under the font.
                sb.Append(@"/html/body/link/table/tr/td/table/tr/td/font/br/br/br/br");
                for (int i = 0; i < XmlNodes.Count; i++)
                {
                    // Looks for the font with an onclick attribute in the first cell of the first
                    // row of the result table at the current depth.
                    string xPathSelect = sb.ToString() + @"/table/tr/td[2]/table[@class='itineraryTable']/tr[1]/td[1]/font[@onclick]";

                    XmlNodeList XmlNodes1 = xmlRoot.SelectNodes(xPathSelect);
                    if (XmlNodes1.Count > 0)
                    {
                        XmlElement xmlElem1 = (XmlElement)XmlNodes1.Item(0);
                        xPathSelect = xmlElem1.Attributes["onclick"].Value;
                        // Takes the text after the 20-character marker "self.location.href='" and
                        // removes semicolons and quotes. For example, "self.location.href='X';"
                        // becomes "X". If the marker is missing, IndexOf returns -1 and the
                        // substring starts at index 19.
                        xPathSelect = xPathSelect.Substring(xPathSelect.IndexOf("self.location.href='") + 20).Replace(";", "").Replace("'", "");

                        // Hashtable keys are unique, so a repeated detail URL is kept, and later
                        // requested, once.
                        if (urlHt.Count < maxItemsToCollect)
                        {
                            // Indexer assignment adds a new key or overwrites an existing one, so
                            // duplicates do not throw.
                            urlHt[xPathSelect] = "";
                        }
                        else
                        {
                            // The count is checked before inserting. With the limit at 30, the
                            // next link found after 30 stored URLs ends the scan, even if that
                            // link is a duplicate.
                            break;
                        }

                        // The prefix grows by one br whether or not a link was found, so the depth
                        // tracks the loop pass, not the number of links.
                        sb.Append(@"/br");
                    }
                    else
                    {
                        // A result without a clickable font still advances the depth, so the next
                        // pass looks one level deeper.
                        sb.Append(@"/br");
                    }

                }

                // When no link is found, nothing is registered or posted.
                if (urlHt.Count > 0)
                {
                    // Registers the search for this merchant under the session key, with the
                    // number of detail requests about to be posted.
                    RegisterForStartSearch(query, currenSessionKey, locName, urlHt.Count);
                    DeletegateDetailDoc newMyDelegate = new DeletegateDetailDoc(ParseFlightRouteRows);
                    // The pool is initialised before any request is posted to it.
                    ThreadPoolManagementRequestDetail.ThreadPoolInit();

                    foreach (DictionaryEntry de in urlHt)
                    {
                        // Each request gets the URL as the first argument and the stored empty
                        // string as the second, matching ParseFlightRouteRows' two string
                        // parameters.
                        object[] parms = new object[2] { de.Key.ToString(), de.Value.ToString() };

                        ThreadPoolManagementRequestDetail.PostRequest(newMyDelegate, parms);
                    }
                }
            
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Fetches one detail page and turns it into one itinerary: outbound legs, optional return
        /// legs and a total fare. The lock on the instance makes pool callbacks run one at a time.
        /// As a result, the shared web helper and cookies are used by one request at a time, and
        /// the cache read, purge and write steps of different pages do not interleave. Any parse
        /// error outside the inner date and duration handlers is caught by the outer catch, and
        /// nothing is cached for that page.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ParseFlightRouteRows(string detailUrl, string returnAirport)
        {
            lock (this)
            {
                string content = String.Empty;
                try
                {
                    // The detail request sends the cookies gathered for this search, and the
                    // response is converted to XHTML before loading.
                    content = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(detailUrl), "", cc));

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(content);

                    // Every fetched detail page is stored under the session key before parsing
                    // starts.
                    SaveData(doc, currenSessionKey);
                    
                    XmlElement xmlRoot = doc.DocumentElement;
                    // Rows of the outbound table. The return table sits one br deeper inside the
                    // same cell, so its rows come from the second path.
                    XmlNodeList XmlNodesTo = xmlRoot.SelectNodes(@"/html/body/link/table/tr/td/table/tr/td/font/br/table/tr/td/table/tr");
                    XmlNodeList XmlNodesBack = xmlRoot.SelectNodes(@"/html/body/link/table/tr/td/table/tr/td/font/br/table/tr/td/br/table/tr");

                    // A page without outbound rows leaves the cache untouched and adds no
                    // itinerary.
                    if (XmlNodesTo != null && XmlNodesTo.Count > 0)
                    {

                        // The same key, built from session, query ID and an empty third part, is
                        // used for every detail page of this search.
                        string keyCachce = CacheUtil.CreateCacheKey(currenSessionKey, this.query.Id.ToString(), String.Empty);
                        SearchItemCache cItem = GetAvailableItemToMemCached(keyCachce);

                        // Walks backwards so that Remove does not shift entries that have not been
                        // visited yet. Only this merchant's entries flagged as having no results
                        // are dropped.
                        if (cItem != null && cItem.Result != null && cItem.Result.Count > 0)
                        {
                            for (int i = cItem.Result.Count - 1; i >= 0; i--)
                            {
                                ItineraryResultBase ierb = cItem.Result[i];
                                if (!ierb.HasResults && ierb.MerchantID == MerchantId)
                                {
                                    cItem.Result.Remove(ierb);
                                }
                            }
                        }

                        // The purged entry is written back under the same key before the new
                        // itinerary is saved.
                        SaveAvailableItemSharedCache(keyCachce, cItem);

                        ItineraryResultBase objItinnerary = new ItineraryResultBase();
                        objItinnerary.HasResults = true;
                        objItinnerary.FareDestinationBack = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                        objItinnerary.FareDestinationTo = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                        objItinnerary.AffiliatePath = TemplateAffliliatePath;
                        // The detail URL and the cookie collection are kept as redirect data for
                        // this itinerary.
                        objItinnerary.RedirectData.Path = detailUrl;
                        objItinnerary.RedirectData.CookieCollection = cc;
                        objItinnerary.UserSessionId = currenSessionKey;
                        objItinnerary.MerchantID = MerchantId;
                        objItinnerary.TemplateID = TemplateId;

                        #region 1 - parse all information and itinary
                        XPath xpathLib = new XPath();

                        // Text of the first row of the outbound table, which carries the leg date.
                        string date = @"/html/body/link/table/tr/td/table/tr/td/font/br/table/tr/td/table/tr[1]/td/text()";

                        date = xpathLib.RunXPathExpressionText(doc, date, false);     
                        // Joins the third and fourth space-separated tokens with no separator,
                        // then adds "." and the fifth token. Tokens "a b 12. M 09" give "12.M.09".
                        // Fewer than five tokens throws, and the outer catch drops the page.
                        date = date.Split(' ')[2].Trim() + date.Split(' ')[3].Trim() + "." + date.Split(' ')[4].Trim();

                        FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime parsedDate = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                        try
                        {
                            // First attempt: DateTime.Parse under the thread's current culture.
                            parsedDate.Date = new Date(System.DateTime.Parse(date));
                        }
                        catch
                        {
                            try
                            {
                                // Fallback splits on '.'. The first part is the day, the second
                                // goes through MapGermanMonth, and the third is a two-digit year
                                // offset from 2000. For "12.M.09" the result is day 12, the mapped
                                // month, year 2009.
                                parsedDate.Date = new Date(int.Parse(date.Split(".".ToCharArray())[0].Trim()), HelperDateTime.MapGermanMonth(date.Split('.')[1].Trim()), 2000 + int.Parse(date.Split(".".ToCharArray())[2].Trim()));
                            }
                            catch (Exception ex)
                            {
                                // If both attempts fail, only the error is logged. The legs are
                                // still built with the date left at its default.
                                LogError(ex);
                                
                            }
                        }

                        // Row template: the first row is the date header, so legs start at
                        // position 2.
                        string xPathDepature = @"/html/body/link/table/tr/td/table/tr/td/font/br/table/tr/td/table/tr[{0}]";
                        // Each leg spans three rows, the leg row plus the row after it that holds
                        // the flight duration, so the loop moves by 3. For example, with 8 rows,
                        // legs are read at rows 2 and 5, and the loop stops at 8.
                        for (int i = 2; i < XmlNodesTo.Count; i++)
                        {
                            string xPathTemp = String.Format(xPathDepature, i);
                            // The first cell holds the departure place in its second font and the
                            // terminal in its third font, with the arrival pair after two br
                            // elements.
                            string departureFromTo = xPathTemp + @"/td[1]/font[2]/text()";

                            departureFromTo = xpathLib.RunXPathExpressionText(doc, departureFromTo, false);

                            string departureTermTo = xPathTemp + @"/td[1]/font[3]/text()";

                            departureTermTo = xpathLib.RunXPathExpressionText(doc, departureTermTo, false);
                            // Terminals come wrapped in parentheses, which are stripped.
                            departureTermTo = departureTermTo.Replace("(", "").Replace(")", "").Trim();

                            string arrivalAtTo = xPathTemp + @"/td[1]/br/br/font[2]/text()";

                            arrivalAtTo = xpathLib.RunXPathExpressionText(doc, arrivalAtTo, false);


                            string arrivalTermTo = xPathTemp + @"/td[1]/br/br/font[3]/text()";

                            arrivalTermTo = xpathLib.RunXPathExpressionText(doc, arrivalTermTo, false);
                            arrivalTermTo = arrivalTermTo.Replace("(", "").Replace(")", "").Trim();

                            // Airline text follows the logo's br in the second cell. A literal
                            // "&nbsp;" and an opening parenthesis are removed.
                            string airlineTo = xPathTemp + @"/td[2]/img/br/text()";

                            airlineTo = xpathLib.RunXPathExpressionText(doc, airlineTo, false);
                            airlineTo = airlineTo.Replace("&nbsp;", "").Replace("(", "").Trim();

                            string numberTo = xPathTemp + @"/td[2]/img/br/font[2]/text()";

                            numberTo = xpathLib.RunXPathExpressionText(doc, numberTo, false);
                            numberTo = numberTo.Replace("(", "").Replace(")", "").Trim();

                            // Keeps only the second word when a space follows the first character.
                            // For example, "(XX 123)" becomes "XX 123" and then "123". A space at
                            // index 0 was already removed by Trim.
                            if (numberTo.IndexOf(' ') > 0)
                            {
                                numberTo = numberTo.Split(' ')[1].Trim();
                            }

                            string departureTimeTo = xPathTemp + @"/td[3]/text()";

                            departureTimeTo = xpathLib.RunXPathExpressionText(doc, departureTimeTo, false);
                            departureTimeTo = departureTimeTo.Replace("&nbsp;", "").Trim();

                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime departureDateTo = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            departureDateTo.Date = parsedDate.Date;
                            // The time must be "hh:mm". Without a colon, the index [1] throws, and
                            // the outer catch drops the whole page.
                            departureDateTo.Time = new Time(int.Parse(departureTimeTo.Split(':')[0].Trim()), int.Parse(departureTimeTo.Split(':')[1].Trim()));

                            string arrivalTimeTo = xPathTemp + @"/td[3]/br/br/text()";

                            arrivalTimeTo = xpathLib.RunXPathExpressionText(doc, arrivalTimeTo, false);
                            // Only "&nbsp;" is removed here; the split parts are trimmed when
                            // parsed.
                            arrivalTimeTo = arrivalTimeTo.Replace("&nbsp;", "");


                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime destiationDateTo = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            // The arrival takes the leg's header date, or the next day where its
                            // clock time is not later than the departure's (after midnight).
                            destiationDateTo.Date = parsedDate.Date;
                            destiationDateTo.Time = new Time(int.Parse(arrivalTimeTo.Split(':')[0].Trim()), int.Parse(arrivalTimeTo.Split(':')[1].Trim()));
                            if (new TimeSpan(destiationDateTo.Time.Hour, destiationDateTo.Time.Minute, 0) <= new TimeSpan(departureDateTo.Time.Hour, departureDateTo.Time.Minute, 0))
                                destiationDateTo.Date = new Date(new System.DateTime(parsedDate.Date.Year, parsedDate.Date.Month, parsedDate.Date.Day).AddDays(1));

                            // The duration is read from the first cell of the row after the leg.
                            // It is the text between "Flugdauer" (9 characters skipped) and
                            // "Stunden". For example, "Flugdauer 02:15 Stunden" gives "02:15".
                            string flyTimeTo = String.Format(xPathDepature, i + 1) + @"/td";
                            XmlNodeList xmlFlyTimeNodesTo = doc.SelectNodes(flyTimeTo);
                            if (xmlFlyTimeNodesTo.Count > 0)
                            {
                                XmlElement xmlFlyTimeElem = (XmlElement)xmlFlyTimeNodesTo.Item(0);
                                flyTimeTo = xmlFlyTimeElem.InnerText;
                                flyTimeTo = flyTimeTo.Substring(flyTimeTo.IndexOf("Flugdauer")+9);
                                // If the cell exists but lacks "Stunden", Substring throws and the
                                // outer catch drops the page.
                                flyTimeTo = flyTimeTo.Substring(0, flyTimeTo.IndexOf("Stunden"));
                            }

                            // If the duration row is missing, the string still holds the XPath
                            // text. That text has no colon, so the parse below fails and is only
                            // logged.
                            flyTimeTo = flyTimeTo.Replace("&nbsp;", "").Trim();

                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime flyTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();

                            try
                            {
                                // A failed parse leaves flyTime.Time at its default and is logged
                                // as info; the leg is still added.
                                flyTime.Time = new Time(int.Parse(flyTimeTo.Split(':')[0].Trim()), int.Parse(flyTimeTo.Split(':')[1].Trim()));
                            }
                            catch (Exception ex)
                            {
                                LogError(new Exception("Info: The flytime details seems not be valid or it's empty." + Environment.NewLine + "From Method '" + MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Error Message:" + ex.Message));
                            }

                            FenriTor.Indexus.ObjectModel.Basic.Flight.Flight flight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                            flight.FlightInformation = new FlightInformation();
                            flight.NumberMerchant = PresentationName;
                            flight.FlightInformation.DepartureFrom = departureFromTo;                            
                            flight.FlightInformation.FlightInfoDepartureTerminal = departureTermTo;
                            flight.FlightInformation.DepartureDateTime = departureDateTo;
                            flight.FlightInformation.ArrivalAt = arrivalAtTo;
                            flight.FlightInformation.ArrivalTerminal = arrivalTermTo;

                            flight.FlightInformation.ArrivalDateTime = destiationDateTo;
                            // Each row is treated as a single nonstop leg; connections show up as
                            // separate legs in the list.
                            flight.FlightInformation.AddNoOfStops = 0;
                            flight.FlightInformation.AddFlyTime = flyTime.Time;
                            flight.Airline = airlineTo;
                            flight.NumberNum = numberTo;

                            objItinnerary.FareDestinationTo.Add(flight);


                            // The two extra increments plus the loop's own step skip the duration
                            // row and the row after it.
                            i++;
                            i++;
                        }

                        // Return legs are parsed only when the nested return table has rows. A
                        // one-way page leaves FareDestinationBack empty.
                        if (XmlNodesBack != null && XmlNodesBack.Count > 0)
                        {
                            date = @"/html/body/link/table/tr/td/table/tr/td/font/br/table/tr/td/br/table/tr[1]/td/text()";
                            date = xpathLib.RunXPathExpressionText(doc, date, false);
                            // Same token join as for the outbound date, taken from the return
                            // table's header row.
                            date = date.Split(' ')[2].Trim() + date.Split(' ')[3].Trim() + "." + date.Split(' ')[4].Trim();

                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime destiationDateBack = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            try
                            {
                                destiationDateBack.Date = new Date(System.DateTime.Parse(date));
                            }
                            catch
                            {
                                try
                                {
                                    // Same day / month / 2000+year fallback as for the outbound
                                    // date.
                                    destiationDateBack.Date = new Date(int.Parse(date.Split(".".ToCharArray())[0].Trim()), HelperDateTime.MapGermanMonth(date.Split('.')[1].Trim()), 2000 + int.Parse(date.Split(".".ToCharArray())[2].Trim()));
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);

                                }
                            }

                            // Return rows use the same layout as the outbound ones, one br deeper
                            // in the path.
                            string xPathArrival = @"/html/body/link/table/tr/td/table/tr/td/font/br/table/tr/td/br/table/tr[{0}]";
                            for (int i = 2; i < XmlNodesBack.Count; i++)
                            {
                                string xPathTemp = String.Format(xPathArrival, i);
                                string departureFrom = xPathTemp + @"/td[1]/font[2]/text()";

                                departureFrom = xpathLib.RunXPathExpressionText(doc, departureFrom, false);

                                string departureTerm = xPathTemp + @"/td[1]/font[3]/text()";

                                departureTerm = xpathLib.RunXPathExpressionText(doc, departureTerm, false);
                                departureTerm = departureTerm.Replace("(", "").Replace(")", "").Trim();

                                string arrivalAt = xPathTemp + @"/td[1]/br/br/font[2]/text()";

                                arrivalAt = xpathLib.RunXPathExpressionText(doc, arrivalAt, false);


                                string arrivalTerm = xPathTemp + @"/td[1]/br/br/font[3]/text()";

                                arrivalTerm = xpathLib.RunXPathExpressionText(doc, arrivalTerm, false);
                                arrivalTerm = arrivalTerm.Replace("(", "").Replace(")", "").Trim();

                                string airline = xPathTemp + @"/td[2]/img/br/text()";

                                airline = xpathLib.RunXPathExpressionText(doc, airline, false);
                                airline = airline.Replace("&nbsp;", "").Replace("(", "").Trim();

                                string number = xPathTemp + @"/td[2]/img/br/font[2]/text()";

                                number = xpathLib.RunXPathExpressionText(doc, number, false);
                                number = number.Replace("(", "").Replace(")", "").Trim();

                                if (number.IndexOf(' ') > 0)
                                {
                                    number = number.Split(' ')[1].Trim();
                                }

                                string departureTime = xPathTemp + @"/td[3]/text()";

                                departureTime = xpathLib.RunXPathExpressionText(doc, departureTime, false);
                                departureTime = departureTime.Replace("&nbsp;", "").Trim();

                                FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime departureDateBack = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                                // Return departures take the return header date. Arrivals move to
                                // the next day by the rule below.
                                departureDateBack.Date = destiationDateBack.Date;
                                departureDateBack.Time = new Time(int.Parse(departureTime.Split(':')[0].Trim()), int.Parse(departureTime.Split(':')[1].Trim()));

                                string arrivalTime = xPathTemp + @"/td[3]/br/br/text()";

                                arrivalTime = xpathLib.RunXPathExpressionText(doc, arrivalTime, false);
                                arrivalTime = arrivalTime.Replace("&nbsp;", "");

                                FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime arrivalDateBack = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                                arrivalDateBack.Date = destiationDateBack.Date;
                                arrivalDateBack.Time = new Time(int.Parse(arrivalTime.Split(':')[0].Trim()), int.Parse(arrivalTime.Split(':')[1].Trim()));
                                // After midnight (clock time not later than the departure's) the arrival is the next day.
                                if (new TimeSpan(arrivalDateBack.Time.Hour, arrivalDateBack.Time.Minute, 0) <= new TimeSpan(departureDateBack.Time.Hour, departureDateBack.Time.Minute, 0))
                                    arrivalDateBack.Date = new Date(new System.DateTime(destiationDateBack.Date.Year, destiationDateBack.Date.Month, destiationDateBack.Date.Day).AddDays(1));


                                // The return duration is read from the row after each return leg,
                                // the same way as for outbound legs.
                                string flyTime = String.Format(xPathArrival, i+1) + @"/td";
                                XmlNodeList xmlFlyTimeNodesBack = doc.SelectNodes(flyTime);
                                if (xmlFlyTimeNodesBack.Count > 0)
                                {
                                    XmlElement xmlFlyTimeElem = (XmlElement)xmlFlyTimeNodesBack.Item(0);
                                    flyTime = xmlFlyTimeElem.InnerText;
                                    flyTime = flyTime.Substring(flyTime.IndexOf("Flugdauer") + 9);
                                    flyTime = flyTime.Substring(0, flyTime.IndexOf("Stunden"));
                                }

                                // A missing row leaves the XPath text here, which fails the colon
                                // parse below and is only logged.
                                flyTime = flyTime.Replace("&nbsp;", "").Trim();

                                FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime flyTimeArr = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();

                                try
                                {
                                    flyTimeArr.Time = new Time(int.Parse(flyTime.Split(':')[0].Trim()), int.Parse(flyTime.Split(':')[1].Trim()));
                                }
                                catch (Exception ex)
                                {
                                    LogError(new Exception("Info: The flytime details seems not be valid or it's empty." + Environment.NewLine + "From Method '" + MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Error Message:" + ex.Message));
                                }

                                FenriTor.Indexus.ObjectModel.Basic.Flight.Flight flight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                                flight.FlightInformation = new FlightInformation();
                                flight.NumberMerchant = PresentationName;
                                flight.FlightInformation.DepartureFrom = departureFrom;                                
                                flight.FlightInformation.FlightInfoDepartureTerminal = departureTerm;
                                flight.FlightInformation.DepartureDateTime = departureDateBack;
                                flight.FlightInformation.ArrivalAt = arrivalAt;
                                flight.FlightInformation.ArrivalTerminal = arrivalTerm;

                                flight.FlightInformation.ArrivalDateTime = arrivalDateBack;
                                flight.FlightInformation.AddNoOfStops = 0;
                                flight.FlightInformation.AddFlyTime = flyTimeArr.Time;
                                flight.Airline = airline;
                                flight.NumberNum = number;

                                // The position in the loop steps by 3 here as well, for the same
                                // three-row layout.
                                objItinnerary.FareDestinationBack.Add(flight);
                                i++;
                                i++;
                            }
                        }
                        #endregion 1

                        #region 2 - Total Fare 

                        objItinnerary.FareComponent = new FareComponent();

                        // Price text from the fare box inside the form. When it is empty, no total
                        // is set and the itinerary is later logged instead of cached.
                        string amount = @"/html/body/link/table/tr/td/table/tr/td/font/br/br/form/input/input/table/tr/td/table/tr/td/nobr/font/text()";
                        amount = xpathLib.RunXPathExpressionText(doc, amount, false);
                        if (amount.Length > 0)
                        {
                            // The first two space-separated tokens are joined without a space
                            // before parsing. A price with only one token throws at index [1], and
                            // the outer catch drops the page.
                            string cur1 = amount.Split(' ')[0].Trim();
                            string cur2 = amount.Split(' ')[1].Trim();

                            // ParseCurrency must return at least two space-separated parts. They
                            // become the two constructor arguments of the total fare.
                            string[] parsedAmountSplit = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(cur1 + cur2).Split(' ');


                            objItinnerary.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(parsedAmountSplit[0], parsedAmountSplit[1]);
                        }
                        #endregion 2

                        // A round trip is cached only with both outbound and return legs. A
                        // one-way trip needs only outbound legs. Other trip types are never
                        // cached.
                        if (this.query.TripType == AirplaneTripType.RoundTrip && objItinnerary != null &&
                            objItinnerary.UserSessionId.Length > 0 && objItinnerary.FareDestinationBack.Count > 0
                            && objItinnerary.FareDestinationTo.Count > 0)
                        {
                            // A missing total fare stops caching; the itinerary text is logged
                            // instead.
                            if (objItinnerary.FareComponent.FareAmountTotal != null)
                            {
                                SaveIternaryItemsToCache(objItinnerary, query, currenSessionKey);
                            }
                            else
                            {
                                LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + objItinnerary.ToString()));
                            }
                        }
                        else if (this.query.TripType == AirplaneTripType.OneWay && objItinnerary != null &&
                            objItinnerary.UserSessionId.Length > 0 && objItinnerary.FareDestinationTo.Count > 0)
                        {
                            if (objItinnerary.FareComponent.FareAmountTotal != null)
                            {
                                SaveIternaryItemsToCache(objItinnerary, query, currenSessionKey);
                            }
                            else
                            {
                                LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + objItinnerary.ToString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }
        #endregion   

        #region Methods

        /// <summary>
        /// Builds the first query string: portal, deeplink and agent parameters, each followed by
        /// '&amp;'. The deeplink value packs its own pairs, writing '=' as %3D and '&amp;' as %26,
        /// so they travel as one outer parameter. Parameter names use %5B and %5D, the encoded
        /// square brackets.
        /// </summary>
        public virtual string CreateQueryString(AirplaneQuery query)
        {
            if (query == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder sbState = new StringBuilder();

            sb.AppendFormat("portal={0}", "aidu.de_iframe");
            sb.Append("&");

            #region Build State
            sbState.AppendFormat("action%3D{0}", "encodes_load%26");
            // Any trip type other than round trip is sent as OW.
            sbState.AppendFormat("param%5Btype%5D%3D{0}", query.TripType == AirplaneTripType.RoundTrip ? "RT%26" : "OW%26");
            sbState.AppendFormat("param%5BclickAndMix%5D%3D{0}", "Flight%26");
            sbState.AppendFormat("param%5Bacc_dep%5D%3D{0}", "%26");
            sbState.AppendFormat("param%5Bacc_arr%5D%3D{0}", "%26");
            // Origin and destination are inserted as given, followed by the encoded separator.
            sbState.AppendFormat("param%5Bcity_dep%5D%3D{0}", query.From + "%26");
            sbState.AppendFormat("param%5Bcity_arr%5D%3D{0}", query.To + "%26");
            // Day and month from GetTwoLetterDay and GetTwoLetterMonth, then the full year, joined
            // by dots.
            sbState.AppendFormat("param%5Boutbound_date_str%5D%3D{0}", query.Departure.Date.GetTwoLetterDay() + "." + query.Departure.Date.GetTwoLetterMonth() + "." + query.Departure.Date.Year.ToString() + "%26");
            sbState.AppendFormat("param%5Boutbound_dep_datetime%5D%3D{0}", "%26");
            // The return date is sent for one-way searches too.
            sbState.AppendFormat("param%5Binbound_date_str%5D%3D{0}", query.Return.Date.GetTwoLetterDay() + "." + query.Return.Date.GetTwoLetterMonth() + "." + query.Return.Date.Year.ToString() + "%26");
            sbState.AppendFormat("param%5Binbound_dep_datetime%5D%3D{0}", "%26");
            sbState.AppendFormat("param%5Bnonstop%5D%3D{0}", "FALSE%26");
            string aptClassState = string.Empty;
            #region CabinClass (Agent)
            // Business maps to C, Economy to Y and First to F. Any other cabin class sends an
            // empty value.
            if (query.CabinClass == FlightAirplaneCabinClass.Business)
            {
                aptClassState = "C";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.Economy)
            {
                aptClassState = "Y";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.First)
            {
                aptClassState = "F";
            }
            #endregion
            sbState.AppendFormat("param%5Bcabinclass%5D%3D{0}", aptClassState + "%26");
            sbState.AppendFormat("param%5Bdep_arl%5D%3D{0}", "%26");
            sbState.AppendFormat("param%5Bpax_adt%5D%3D{0}", query.PassengerAmountAdults + "%26");
            // Zero children or zero infants send an empty value with only the encoded separator.
            sbState.AppendFormat("param%5Bpax_chd%5D%3D{0}", query.PassengerAmountChildern == 0 ? "%26" : query.PassengerAmountChildern.ToString() + "%26");
            sbState.AppendFormat("param%5Bpax_inf%5D%3D{0}", query.PassengerAmountInfants == 0 ? "%26" : query.PassengerAmountInfants.ToString() + "%26");
            sbState.AppendFormat("param%5BformUrl%5D%3D{0}", "http%25253A%2F%2Fwww.aidu.de%2Fflug.htm%26");
            #endregion

            // The deeplink value already ends with an encoded separator from the form URL pair.
            sb.AppendFormat("deeplink={0}", sbState.ToString());
            sb.Append("&");
            sb.AppendFormat("agent={0}", "aidu.de");
            sb.Append("&");
            
            // The result keeps a trailing '&' and is appended directly after uri.
            return sb.ToString();
            
        }

        /// <summary>
        /// Builds the itinerary-list query. Plain '=' and '&amp;' separate the pairs here, and the
        /// form value from GetItems is sent as sid. From and To fill both the acc and city
        /// parameters. Dates, passengers and cabin class follow the same rules as in
        /// CreateQueryString. Both day-flex values are fixed at 0, and the string ends with a
        /// trailing '&amp;'.
        /// </summary>
        public virtual string CreateQueryStringItinerary(AirplaneQuery query, string sessionId)
        {
            if (query == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("sid={0}", sessionId );
            sb.Append("&");
            sb.AppendFormat("action={0}", "itineraries_load");
            sb.Append("&");
            sb.AppendFormat("param%5Btype%5D={0}", query.TripType == AirplaneTripType.RoundTrip ? "RT" : "OW");
            sb.Append("&");
            sb.AppendFormat("param%5Bacc_dep%5D={0}", query.From);
            sb.Append("&");
            sb.AppendFormat("param%5Bacc_arr%5D={0}", query.To);
            sb.Append("&");
            sb.AppendFormat("param%5Bcity_dep%5D={0}", query.From);
            sb.Append("&");
            sb.AppendFormat("param%5Bcity_arr%5D={0}", query.To);
            sb.Append("&");
            sb.AppendFormat("param%5Boutbound_date_str%5D={0}", query.Departure.Date.GetTwoLetterDay() + "." + query.Departure.Date.GetTwoLetterMonth() + "." + query.Departure.Date.Year.ToString());
            sb.Append("&");
            sb.AppendFormat("param%5Binbound_date_str%5D={0}", query.Return.Date.GetTwoLetterDay() + "." + query.Return.Date.GetTwoLetterMonth() + "." + query.Return.Date.Year.ToString());
            sb.Append("&");
            sb.AppendFormat("param%5Bpax_adt%5D={0}", query.PassengerAmountAdults);
            sb.Append("&");
            // Zero children or zero infants send an empty value.
            sb.AppendFormat("param%5Bpax_chd%5D={0}", query.PassengerAmountChildern == 0 ? "" : query.PassengerAmountChildern.ToString());
            sb.Append("&");
            sb.AppendFormat("param%5Bpax_inf%5D={0}", query.PassengerAmountInfants == 0 ? "" : query.PassengerAmountInfants.ToString());
            sb.Append("&");
            sb.AppendFormat("param%5Bnonstop%5D={0}", "FALSE");
            sb.Append("&");
            string aptClassState = string.Empty;
            #region CabinClass (Agent)
            if (query.CabinClass == FlightAirplaneCabinClass.Business)
            {
                aptClassState = "C";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.Economy)
            {
                aptClassState = "Y";
            }
            if (query.CabinClass == FlightAirplaneCabinClass.First)
            {
                aptClassState = "F";
            }
            #endregion
            // Same cabin class letters as in the deeplink; other classes send an empty value.
            sb.AppendFormat("param%5Bcabinclass%5D={0}", aptClassState);
            sb.Append("&");
            sb.AppendFormat("param%5Bdep_arl%5D={0}", "");
            sb.Append("&");
            sb.AppendFormat("param%5Boutbound_dep_datetime%5D={0}", "");
            sb.Append("&");
            sb.AppendFormat("param%5Binbound_dep_datetime%5D={0}", "");
            sb.Append("&");
            sb.AppendFormat("param%5BoutDayFlex%5D={0}", "0");
            sb.Append("&");
            sb.AppendFormat("param%5BinDayFlex%5D={0}", "0");
            sb.Append("&");
            sb.AppendFormat("param%5BclickAndMix%5D={0}", "Flight");
            sb.Append("&");
            sb.AppendFormat("param%5BformUrl%5D={0}", "http%253A%2F%2Fwww.aidu.de%2Fflug.htm");
            sb.Append("&");
            
            return sb.ToString();

        }

        /// <summary>
        /// Every error from this class goes through here. It is saved with the qualified name and a
        /// summary of the current query.
        /// </summary>
        public virtual void LogError(Exception ex)
        {
            SaveError(qulifiedName, ex, FormSearchQueryDetails());
        }

        /// <summary>
        /// Joins the query's fields as key=value pairs separated by ';', with no trailing
        /// separator. Dates are written through the Date value's own formatting.
        /// </summary>
        public string FormSearchQueryDetails()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("CabinClass={0}", query.CabinClass);
            sb.Append(";");
            sb.AppendFormat("Departure={0}", query.Departure.Date);
            sb.Append(";");
            sb.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            sb.Append(";");
            sb.AppendFormat("From={0}", query.From);
            sb.Append(";");
            sb.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            sb.Append(";");
            sb.AppendFormat("Return={0}", query.Return.Date);
            sb.Append(";");
            sb.AppendFormat("To={0}", query.To);
            sb.Append(";");
            sb.AppendFormat("TripType={0}", query.TripType);
            return sb.ToString();
        }
        #endregion
    }
    #endregion
}
