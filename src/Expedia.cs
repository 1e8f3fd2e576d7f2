/*
 * Fetches flight offers from the merchant site for an airplane query and stores the parsed
 * itineraries in a shared cache. GetItems sets the thread culture, builds a search URL with
 * CreateQueryString, opens a session, downloads the result page as Windows-1252, trims it to the
 * HTML element, renames or drops script blocks, converts it to XHTML and hands it to ExtractItems.
 * ExtractItems loads that markup as XML and walks rows whose ID is FlightN, building one item per
 * row for one-way trips or per row pair for round trips. GetItems fills the instance fields
 * (query, session key, cookies, referer, item limit) that ExtractItems, LogError and
 * FormSearchQueryDetails read, so it has to run first on an instance. Failures are caught and
 * passed to LogError rather than thrown. Defining CODE_ANALYSIS is what lets the SuppressMessage
 * attributes below take effect, since that attribute is conditional on the symbol.
 */
#define CODE_ANALYSIS
using System;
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
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Fee;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;

#pragma warning disable 1591
namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    using Currency = FenriTor.Indexus.ObjectModel.Basic.Currency.Currency;
    using DateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;
    using Flight = FenriTor.Indexus.ObjectModel.Basic.Flight.Flight;

    /// <summary>
    /// Flight loader for Expedia.
    /// </summary>
    [Serializable]
    public class Expedia : TemplateBase, ITemplateBase
    {
        /// <summary>
        /// Search URL built in GetItems from baseUrl and the query string; each saved item also
        /// stores it as its redirect path.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string referer = string.Empty;

        /// <summary>
        /// The opening and closing HTML tags mark where GetItems cuts the downloaded page, matched
        /// without regard to case.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private const string MarkUpHtmlStart = "<HTML>";
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private const string MarkUpHtmlEnd = "</HTML>";

        /// <summary>
        /// The script start and end markers are matched case-sensitively in GetItems, and the end
        /// marker's length of 9 characters is hard-coded there.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private const string MarkUpScriptStart = "<script";
        private const string MarkUpScriptEnd = "</script>";
        /// <summary>
        /// A script block containing either of these two markers is kept (renamed) by GetItems;
        /// every other script block is cut out of the page.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private const string MarkUpScriptValueWSDS = "gWSDS";
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private const string MarkUpScriptValueGrgItins = "g_rgItins[";

        #region Private Fields (7) 

        /// <summary>
        /// Session key given to GetItems; ExtractItems uses this field for the cache key and the
        /// items, not its own parameter.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string currenSessionKey;
        /// <summary>
        /// Cookies from the session request plus the added jscript cookie; they are sent with the
        /// search request and stored on each item.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private System.Net.CookieCollection cc;
        private WebHelper webHelper;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private XPath xpathHelper;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private ItineraryResult result;
        
        /// <summary>
        /// The incoming IQuery cast to AirplaneQuery in GetItems; ExtractItems, CreateQueryString
        /// and FormSearchQueryDetails all read it.
        /// </summary>
        private AirplaneQuery query;
       
        /// <summary>
        /// Format string whose {0} takes the output of CreateQueryString to form the search URL.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string baseUrl = "http://www.expedia.de/pubspec/scripts/eap.asp?{0}";
        /// <summary>
        /// Page requested first to open a session and collect cookies before the search request.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string uri = "http://www.expedia.de/fluege/default.aspx";
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string queryUrl = @"http://www.expedia.de/pub/agent.dll?{0}";
        /// <summary>
        /// Upper bound on items saved by one ExtractItems run; GetItems replaces it only when
        /// maxItems is positive, so 0 or a negative value keeps 30.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private int maxItemsToCollect = 30;
        private string locName = "Expedia";
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Expedia";
        private string presentationName = "http://www.expedia.de/";
        #endregion Private Fields 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the <see cref="Expedia"/> class.
        /// </summary>
        public Expedia()
        {
        }

        #endregion Constructors 

        #region Public Properties (4) 

        /// <summary>
        /// Name, QulifiedName and PresentationName return the fixed strings held in the fields
        /// above; PresentationName is also written into each flight's NumberMerchant.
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

        #endregion Public Properties 

        #region Public Methods (3) 

        /// <summary>
        /// Requests the flight result page for the given query and extracts its items into the cache.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempContent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nEndIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "locURI")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "scriptcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "queryStringParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nStartIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "baseURI")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "content")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            // Every failure in the request and cleanup steps ends in the catch below and is
            // logged, so callers see no exception and no items are stored.
            try
            {
                // The thread culture is set first because the later System.DateTime.Parse of
                // departure dates depends on the current culture.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;

                Uri uri;

                string data;
                // Code page 1252 (Windows-1252) is the encoding used to decode the result page's
                // bytes.
                Encoding inputCharsEncoding = Encoding.GetEncoding(1252);
                int nStartIndex, nEndIndex;
                StringBuilder sb;
                string scriptBlock;
                if (maxItems > 0) this.maxItemsToCollect = maxItems;
                this.currenSessionKey = sessionID;
                this.query = (AirplaneQuery)query;
                this.result = new ItineraryResult();
                this.webHelper = new WebHelper();
                this.xpathHelper = new XPath();
                this.cc = new System.Net.CookieCollection();
                // The query field must be set before this line, as CreateQueryString reads the
                // query for its parameters.
                this.referer = string.Format(this.baseUrl, CreateQueryString(this.query));

                uri = new Uri(this.uri);
                // The session cookies returned here replace the empty collection created a few
                // lines above.
                this.cc = webHelper.GetSession(uri);
                cc.Add(new Cookie("jscript", "1", "/", ".expedia.de"));
                data = string.Empty;
                data = webHelper.GetPage(new Uri(this.referer), string.Empty, this.cc, inputCharsEncoding);
                // Everything before the opening HTML tag is dropped; if the tag is missing,
                // IndexOf gives -1 and Remove throws, which the catch logs.
                nStartIndex = data.IndexOf(MarkUpHtmlStart, System.StringComparison.InvariantCultureIgnoreCase);
                data = data.Remove(0, nStartIndex);
                nEndIndex = data.IndexOf(MarkUpHtmlEnd, System.StringComparison.InvariantCultureIgnoreCase);
                // Adding 7, the length of the closing HTML tag, keeps the tag itself and removes
                // everything after it.
                data = data.Remove(nEndIndex + 7);
                // The converted markup must be well-formed XML, because ExtractItems loads it with
                // XmlDocument.LoadXml.
                data = webHelper.ConvertToXHtml(data);

                // The loop treats the first script start and the first script end as one block, so
                // it expects no nesting. The body runs once before the check, so a page with no
                // script tag makes Substring throw and the catch logs it.
                do
                {
                    //Erstelle ein neues StringBuilder Objekt das den bisher bearbeiteten HTML Code enthält
                    scriptBlock = data.Substring(data.IndexOf(MarkUpScriptStart), data.IndexOf(MarkUpScriptEnd) - data.IndexOf(MarkUpScriptStart) + 9);
                    // Blocks without either marker are cut out completely: the text before the
                    // start tag is joined to the text after the 9-character end tag.
                    if (!scriptBlock.Contains(MarkUpScriptValueWSDS) && !scriptBlock.Contains(MarkUpScriptValueGrgItins))
                    {
                        sb = new StringBuilder();
                        sb.Append(data.Substring(0, data.IndexOf(MarkUpScriptStart)));
                        sb.Append(data.Substring(data.IndexOf(MarkUpScriptEnd) + 9));
                        data = sb.ToString();
                    }
                    else
                    {
                        // Kept blocks are renamed so the loop condition stops matching them. Both
                        // insert positions come from the unchanged data string; the first insert
                        // shifts the end tag one place right in the builder, so inserting at end+3
                        // lands after "</" and gives "</iscript>" to pair with "<iscript".
                        sb = new StringBuilder();
                        sb.Append(data);
                        sb.Insert(data.IndexOf(MarkUpScriptStart) + 1, "i");
                        sb.Insert(data.IndexOf(MarkUpScriptEnd) + 3, "i");
                        data = sb.ToString();
                    }
                } while (data.Contains(MarkUpScriptStart));
                // The session key passed is the field just assigned from sessionID.
                ExtractItems(data, this.currenSessionKey);
            }
            catch (Exception ex)
            {
                // LogError reads the query field to describe the search, so it depends on the cast
                // above having already run.
                LogError(ex);
            }
        }

        /// <summary>
        /// Parses the XHTML result page into itinerary items and saves each one that has a total
        /// price to the cache. A null content or session key is logged and the method returns
        /// without parsing.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        /// <summary>
        /// Parses HTML for relevant product and rate information.
        /// </summary>
        /// <param name="content"></param>
        public override void ExtractItems(string content, string currentSessionKey)
        {
            if (content == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)."
                    + Environment.NewLine + MethodInfo.GetCurrentMethod().ToString()));
            }
            else if (currentSessionKey == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)."
                    + Environment.NewLine + MethodInfo.GetCurrentMethod().ToString()));
            }
            else
            {
                try
                {
                    // LoadXml throws on markup that is not well-formed, and the outer catch logs
                    // it, so no item from this page is stored.
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(content);
                    SaveData(doc, this.currenSessionKey);

                    XmlElement root = doc.DocumentElement;
                    // Only rows that carry an ID attribute are counted; their number bounds the
                    // loop, while each row is then fetched by its ID FlightN.
                    XmlNodeList nodes = root.SelectNodes("/HTML/BODY/TABLE/TR/TD/TABLE/TR[@ID]");
                    XPath helpPath = new XPath();

                    if (nodes != null && nodes.Count > 0)
                    {
                        // The cache key combines the session key with the query's Id, so results
                        // are grouped per session and per search.
                        string cacheKey = CacheUtil.CreateCacheKey(this.currenSessionKey, query.Id.ToString(), string.Empty);
                        var cache = GetAvailableItemToMemCached(cacheKey);

                        if (cache != null && cache.Result != null && cache.Result.Count > 0)
                        {
                            // Entries of this merchant that have no results are removed; i-- after
                            // a removal keeps the index on the element that moved into the freed
                            // slot.
                            for (int i = 0; i < cache.Result.Count; i++)
                            {
                                if (!cache.Result[i].HasResults && cache.Result[i].MerchantID == MerchantId)
                                {
                                    cache.Result.Remove(cache.Result[i]);
                                    i--;
                                }
                            }
                        }
                        SaveAvailableItemSharedCache(cacheKey, cache);


                        // For a round trip, one item uses two consecutive rows: FlightN is the
                        // outbound leg and FlightN+1 is the return leg. The i++ inside the
                        // round-trip branch makes the loop skip the row it just consumed. The loop
                        // ends once maxItemsToCollect items are stored.
                        int collected = 0;
                        for (int i = 0; i < nodes.Count && collected < this.maxItemsToCollect; i++)
                        {
                            // Each item is marked as having results and tagged with the session,
                            // merchant, template and redirect data before any flight data is read
                            // from the page.
                            ItineraryResultBase item = new ItineraryResultBase();
                            item.HasResults = true;
                            item.FareDestinationBack = new List<Flight>();
                            item.FareDestinationTo = new List<Flight>();
                            item.AffiliatePath = TemplateAffliliatePath;
                            item.RedirectData.Path = referer;
                            item.RedirectData.CookieCollection = cc;
                            item.UserSessionId = currenSessionKey;
                            item.MerchantID = MerchantId;
                            item.TemplateID = TemplateId;

                            // Row IDs are built from the loop index, so rows are expected to be
                            // numbered Flight0, Flight1 and so on in page order.
                            string selectExpr = "/HTML/BODY/TABLE/TR/TD/TABLE/TR[@ID='Flight" + i + "']";

                            string abfzeit = selectExpr + "/TD/B/text()";
                            // This holds the departure time as "HH:mm" and is split on ':' below.
                            abfzeit = helpPath.RunXPathExpressionText(doc, abfzeit, false);
                            //Flughafen in ( )
                            string abfairport = selectExpr + "/TD/SPAN/text()";
                            abfairport = helpPath.RunXPathExpressionText(doc, abfairport, false);
                            // The first and last characters are removed to strip the brackets
                            // around the airport, so "(ABC)" becomes "ABC"; a text shorter than 2
                            // characters makes Substring throw.
                            abfairport = abfairport.Substring(1, abfairport.Length - 2);

                            string ankairport = selectExpr + "/TD[1]/BR/SPAN/text()";
                            ankairport = helpPath.RunXPathExpressionText(doc, ankairport, false);
                            ankairport = ankairport.Substring(1, ankairport.Length - 2);

                            //Flugzeit real und date
                            string abftime = selectExpr + "/TD[2]/B/text()";
                            abftime = helpPath.RunXPathExpressionText(doc, abftime, false);

                            DateTime abfdatetime = new DateTime();
                            // The departure time text must have the form H:M; a missing ':' makes
                            // the index [1] throw, and the outer catch then ends processing of the
                            // whole page.
                            abfdatetime.Time = new Time(int.Parse(abfzeit.Split(':')[0].Trim()), int.Parse(abfzeit.Split(':')[1].Trim()));
                            try
                            {
                                // First the date text is parsed with the thread culture set in
                                // GetItems. If that fails, it is split on '.' into a day number
                                // and a German month name mapped by HelperDateTime, with the year
                                // taken from the query's departure date, so "12. X" gives day 12
                                // and the month for "X".
                                abfdatetime.Date = new Date(System.DateTime.Parse(abftime));
                            }
                            catch
                            {
                                try
                                {
                                    abfdatetime.Date = new Date(int.Parse(abftime.Split('.')[0].Trim()), HelperDateTime.MapGermanMonth(abftime.Split('.')[1].Trim()), query.Departure.Date.Year);
                                }
                                catch (Exception ex)
                                {
                                    // If both parses fail, the error is logged and the Date stays
                                    // at its default, and the item is still built.
                                    LogError(ex);
                                }
                            }

                            string ankzeit = selectExpr + "/TD[1]/BR/B/text()";
                            ankzeit = helpPath.RunXPathExpressionText(doc, ankzeit, false);
                            int day = 0;
                            // A day offset is read from the single digit after '+', so
                            // "07:15&nbsp;+1" gives day 1 and time "07:15". The cut at "&nbsp"
                            // assumes that text appears whenever '+' does. Offsets of 10 or more
                            // would be read wrongly, as only one digit is taken.
                            if (ankzeit.Contains("+"))
                            {
                                day = int.Parse(ankzeit.Substring(ankzeit.IndexOf("+") + 1, 1));
                                ankzeit = ankzeit.Substring(0, ankzeit.IndexOf("&nbsp"));
                            }

                            DateTime ankdatetime = new DateTime();
                            ankdatetime.Time = new Time(int.Parse(ankzeit.Split(':')[0].Trim()), int.Parse(ankzeit.Split(':')[1].Trim()));
                            // AddDays is done on a System.DateTime so month and year rollover are
                            // handled, so a departure on 31.1 with day offset 1 arrives on 1.2.
                            System.DateTime newDate = new System.DateTime(abfdatetime.Date.Year, abfdatetime.Date.Month, abfdatetime.Date.Day);
                            newDate = newDate.AddDays(day);
                            ankdatetime.Date = new Date(newDate.Day, newDate.Month, newDate.Year);

                            //Flugdauer
                            string addtimeStr = selectExpr + "/TD[2]/BR/SPAN/text()";
                            addtimeStr = helpPath.RunXPathExpressionText(doc, addtimeStr, false);
                            DateTime addtime = new DateTime();
                            // The duration text is split on spaces; token 0 is ignored, token 1
                            // with "Std." removed gives hours, and token 2 with "Min." removed
                            // gives minutes, so "x 2Std. 15Min." gives 2 hours 15 minutes.
                            addtime.Time =
                                new Time(int.Parse(addtimeStr.Split(' ')[1].Trim().Replace("Std.", "")),
                                         int.Parse(addtimeStr.Split(' ')[2].Trim().Replace("Min.", "")));

                            //Airline-Code
                            string airline = selectExpr + "/TD[3]/TABLE/TR[1]/TD[2]/B/text()";
                            airline = helpPath.RunXPathExpressionText(doc, airline, false);

                            Flight flight = new Flight();
                            flight.FlightInformation = new FlightInformation();

                            flight.NumberMerchant = PresentationName;
                            flight.Airline = airline;
                            flight.FlightInformation.ArrivalAt = ankairport;
                            flight.FlightInformation.DepartureFrom = abfairport;
                            flight.FlightInformation.AddFlyTime = addtime.Time;
                            flight.FlightInformation.DepartureDateTime = abfdatetime;
                            flight.FlightInformation.ArrivalDateTime = ankdatetime;

                            //Hinflug Nummer 
                            string rtNum = string.Empty;

                            // The second child of the first row in the third cell holds the flight
                            // number after a bold part; its InnerXml is cut after the first
                            // "</B>", which also changes the loaded document.
                            XmlNodeList info = root.SelectNodes(selectExpr + "/TD[3]/TABLE/TR[1]/*");
                            XmlElement content1 = (XmlElement)info[1];
                            content1.InnerXml = content1.InnerXml.Substring(content1.InnerXml.IndexOf("</B>") + 4);
                            // A code-share icon path in the remaining markup is the only signal
                            // for the CodeShare flag.
                            if (content1.InnerXml.Contains(@"/eta/icon_codeshare.gif"))
                            {
                                flight.CodeShare = true;
                            }
                            else
                            {
                                flight.CodeShare = false;
                            }

                            // Line breaks, tabs, semicolons and leftover "&nbsp" text are removed
                            // so only the flight number text is left.
                            rtNum = content1.InnerText.Trim();
                            rtNum = rtNum.Replace("\r", "");
                            rtNum = rtNum.Replace("\n", "");
                            rtNum = rtNum.Replace("\t", "");
                            rtNum = rtNum.Replace(";", "");
                            rtNum = rtNum.Replace("&nbsp", "");
                            flight.NumberNum = rtNum;
                            // Stops are counted as the number of '/' separators, so "AB1/CD2"
                            // gives 1 stop and a single number gives 0.
                            flight.FlightInformation.AddNoOfStops = rtNum.Split('/').Length - 1;

                            item.FareDestinationTo.Add(flight);

                            // For a round trip the return leg is read from the next row with the
                            // same steps as the outbound leg, and the increment means the outer
                            // loop goes on with the row after the pair.
                            if (query.TripType == AirplaneTripType.RoundTrip)
                            {
                                i++;
                                selectExpr = "/HTML/BODY/TABLE/TR/TD/TABLE/TR[@ID='Flight" + i + "']";

                                abfzeit = selectExpr + "/TD/B/text()";
                                abfzeit = helpPath.RunXPathExpressionText(doc, abfzeit, false);
                                //Flughafen in ( )
                                abfairport = selectExpr + "/TD/SPAN/text()";
                                abfairport = helpPath.RunXPathExpressionText(doc, abfairport, false);
                                abfairport = abfairport.Substring(1, abfairport.Length - 2);

                                ankairport = selectExpr + "/TD[1]/BR/SPAN/text()";
                                ankairport = helpPath.RunXPathExpressionText(doc, ankairport, false);
                                ankairport = ankairport.Substring(1, ankairport.Length - 2);

                                //Flugzeit real und date
                                abftime = selectExpr + "/TD[2]/B/text()";
                                abftime = helpPath.RunXPathExpressionText(doc, abftime, false);

                                abfdatetime = new DateTime();
                                abfdatetime.Time = new Time(int.Parse(abfzeit.Split(':')[0].Trim()), int.Parse(abfzeit.Split(':')[1].Trim()));
                                try
                                {
                                    abfdatetime.Date = new Date(System.DateTime.Parse(abftime));
                                }
                                catch
                                {
                                    try
                                    {
                                        abfdatetime.Date = new Date(int.Parse(abftime.Split('.')[0].Trim()), HelperDateTime.MapGermanMonth(abftime.Split('.')[1].Trim()), query.Departure.Date.Year);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex);
                                    }
                                }

                                ankzeit = selectExpr + "/TD[1]/BR/B/text()";
                                ankzeit = helpPath.RunXPathExpressionText(doc, ankzeit, false);
                                day = 0;
                                if (ankzeit.Contains("+"))
                                {
                                    day = int.Parse(ankzeit.Substring(ankzeit.IndexOf("+") + 1, 1));
                                    ankzeit = ankzeit.Substring(0, ankzeit.IndexOf("&nbsp"));
                                }

                                ankdatetime = new DateTime();
                                ankdatetime.Time = new Time(int.Parse(ankzeit.Split(':')[0].Trim()), int.Parse(ankzeit.Split(':')[1].Trim()));
                                newDate = new System.DateTime(abfdatetime.Date.Year, abfdatetime.Date.Month, abfdatetime.Date.Day);
                                newDate = newDate.AddDays(day);
                                ankdatetime.Date = new Date(newDate.Day, newDate.Month, newDate.Year);

                                //Flugdauer
                                addtimeStr = selectExpr + "/TD[2]/BR/SPAN/text()";
                                addtimeStr = helpPath.RunXPathExpressionText(doc, addtimeStr, false);
                                addtime = new DateTime();
                                addtime.Time =
                                    new Time(int.Parse(addtimeStr.Split(' ')[1].Trim().Replace("Std.", "")),
                                             int.Parse(addtimeStr.Split(' ')[2].Trim().Replace("Min.", "")));

                                //Airline-Code
                                airline = selectExpr + "/TD[3]/TABLE/TR[1]/TD[2]/B/text()";
                                airline = helpPath.RunXPathExpressionText(doc, airline, false);

                                flight = new Flight();
                                flight.FlightInformation = new FlightInformation();

                                flight.NumberMerchant = PresentationName;
                                flight.Airline = airline;
                                flight.FlightInformation.ArrivalAt = ankairport;
                                flight.FlightInformation.DepartureFrom = abfairport;
                                flight.FlightInformation.AddFlyTime = addtime.Time;
                                flight.FlightInformation.DepartureDateTime = abfdatetime;
                                flight.FlightInformation.ArrivalDateTime = ankdatetime;

                                //Rueckflug Nummer 
                                rtNum = string.Empty;

                                info = root.SelectNodes(selectExpr + "/TD[3]/TABLE/TR[1]/*");
                                content1 = (XmlElement)info[1];
                                content1.InnerXml = content1.InnerXml.Substring(content1.InnerXml.IndexOf("</B>") + 4);
                                if (content1.InnerXml.Contains(@"/eta/icon_codeshare.gif"))
                                {
                                    flight.CodeShare = true;
                                }
                                else
                                {
                                    flight.CodeShare = false;
                                }
                                rtNum = content1.InnerText.Trim();
                                rtNum = rtNum.Replace("\r", "");
                                rtNum = rtNum.Replace("\n", "");
                                rtNum = rtNum.Replace("\t", "");
                                rtNum = rtNum.Replace(";", "");
                                rtNum = rtNum.Replace("&nbsp", "");
                                flight.NumberNum = rtNum;
                                flight.FlightInformation.AddNoOfStops = rtNum.Split('/').Length - 1;

                                item.FareDestinationBack.Add(flight);
                            }
                            // An item is priced only if it has a session key and the legs its trip
                            // type needs: both lists for a round trip, the outbound list for one
                            // way. Any other trip type is never priced or saved.
                            if ((query.TripType == AirplaneTripType.RoundTrip && item != null && ((item.UserSessionId.Length > 0) && (item.FareDestinationBack.Count > 0) && item.FareDestinationTo.Count > 0)) ||
                                (query.TripType == AirplaneTripType.OneWay && item != null && item.UserSessionId.Length > 0 && item.FareDestinationTo.Count > 0))
                            {
                                FareComponent priceContainer = new FareComponent();

                                // The price sits in a separate table row found by position. For
                                // the k-th item, one way has i = k and round trip has i = 2k + 1
                                // after the increment, so both give row 10 + 2k: the first item
                                // reads row 10, the second row 12.
                                int row = 0;
                                if (query.TripType == AirplaneTripType.OneWay)
                                {
                                    row = 10 + (i * 2);
                                }
                                else
                                {
                                    row = 10 + (i - 1);
                                }
                                string brutto = string.Format("/HTML/BODY/TABLE/TR[{0}]/TD/TABLE/TR/TD/TABLE/TR/TD/table/tr/td/FONT/IMG", row); //Preis
                                string brutto1 = brutto + "/NOBR/FONT/a/B/text()";
                                brutto1 = helpPath.RunXPathExpressionText(doc, brutto1, false);

                                // The first character of the short price is taken as the currency
                                // symbol and the rest as the amount; the same Currency value is
                                // used for the airport tax, the service fee and the discount of
                                // the adult fare.
                                if (brutto1.Length > 0)
                                {
                                    string strPricenum1 = brutto1.Substring(1);
                                    string strCurrency = brutto1.Substring(0, 1);

                                    Currency priceDay = new Currency(strPricenum1, string.Empty, strCurrency);

                                    TypeAirportTax[] tax = new TypeAirportTax[1];
                                    tax[0] = new TypeAirportTax(priceDay);

                                    FeeService[] feeServices = new FeeService[1];
                                    feeServices[0] = new FeeService(priceDay);

                                    FeeDiscount fee = new FeeDiscount(priceDay);
                                    FeeDetails detail = new FeeDetails(tax, feeServices, fee);

                                    priceContainer.Adults = detail;
                                }

                                // The fare component is set even when the short price is empty, so
                                // such an item has no adult details.
                                item.FareComponent = priceContainer;

                                string brutto2 = brutto + "/NOBR[2]/text()"; //Preis
                                brutto2 = helpPath.RunXPathExpressionText(doc, brutto2, false);

                                // Only a non-empty total price leads to saving the item, and only
                                // a saved item counts toward maxItemsToCollect.
                                if (brutto2.Length > 0)
                                {
                                    // The first space-separated token loses its first two
                                    // characters, then German number formatting is turned into
                                    // invariant form by removing '.' and changing ',' to '.', so
                                    // "xy1.234,56" becomes "1234.56".
                                    string strPricenum1 = brutto2.Split(' ')[0].Trim().Substring(2);
                                    strPricenum1 = strPricenum1.Replace(".", "");
                                    strPricenum1 = strPricenum1.Replace(",", ".");

                                    string strCurrency = brutto2.Substring(1, 1);

                                    string parsedCurrency =
                                        FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(strPricenum1 + strCurrency);

                                    // ParseCurrency's result is expected to hold the amount and
                                    // the currency as two space-separated parts; fewer than two
                                    // parts makes the index [1] throw, which the outer catch logs.
                                    string[] splittedCurrency = parsedCurrency.Split(' ');

                                    item.FareComponent.FareAmountTotal = new Currency(splittedCurrency[0],
                                                                                           splittedCurrency[1]);

                                    SaveIternaryItemsToCache(item, query, this.currenSessionKey);
                                    collected++;
                                }
                                else
                                {
                                    // An item without a total price is logged as information
                                    // together with its data and is not stored in the cache.
                                    LogError(new Exception("Info: data not added to cache because it's seems not be valid."
                                   + Environment.NewLine + "From Method '" + MethodInfo.GetCurrentMethod().ToString() + "'."
                                                          + Environment.NewLine + "Data:" + item.ToString()));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here ends the loop, so items saved before the failure stay in
                    // the cache and later rows are not read.
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Builds the query string for the search URL from the query's trip type, airports, dates,
        /// cabin class, passenger counts and nonstop flag. GetItems sets this.query before calling
        /// it, which is what the null check tests.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private string CreateQueryString(AirplaneQuery query)
        {
            if (this.query == null)
            {
                throw new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).");
            }
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("GOTO={0}", @"EXPFLTWIZ");

            sb.Append(@"&");
            sb.AppendFormat("lnkloc={0}", @"flt_1");
            sb.Append(@"&");
            sb.AppendFormat("Load={0}", 1);
            sb.Append(@"&");
            sb.AppendFormat("QueryType={0}", @"BT");
            sb.Append(@"&");
            // Any trip type other than RoundTrip is sent as oneway.
            sb.AppendFormat("TripType={0}", query.TripType == AirplaneTripType.RoundTrip ? "roundtrip" : "oneway");
            sb.Append(@"&");
            sb.AppendFormat("Lnkcid={0}", @"100");
            sb.Append(@"&");
            sb.AppendFormat("frairport={0}", query.From);
            sb.Append(@"&");
            sb.AppendFormat("ToAirport={0}", query.To);
            sb.Append(@"&");
            // Dates are written as day.month.year without leading zeros, so 5 March 2024 becomes
            // 5.3.2024.
            sb.AppendFormat("fromdate={0}", query.Departure.Date.Day + "." + query.Departure.Date.Month + "." + query.Departure.Date.Year);
            sb.Append(@"&");
            sb.AppendFormat("fromtime={0}", 362);
            sb.Append(@"&");
            // The return date is always sent, including for one-way searches.
            sb.AppendFormat("todate={0}", query.Return.Date.Day + "." + query.Return.Date.Month + "." + query.Return.Date.Year);
            sb.Append(@"&");
            sb.AppendFormat("totime={0}", 362);
            sb.Append(@"&");
            string cabin = string.Empty;
            // Economy, First and Business map to 3, 2 and 1; any other cabin class sends an empty
            // class value.
            if (query.CabinClass == FlightAirplaneCabinClass.Economy) cabin = "3";
            else if (query.CabinClass == FlightAirplaneCabinClass.First) cabin = "2";
            else if (query.CabinClass == FlightAirplaneCabinClass.Business) cabin = "1";
            sb.AppendFormat("class={0}", cabin);
            sb.Append(@"&");
            sb.AppendFormat("Airline={0}", string.Empty);
            sb.Append(@"&");
            sb.AppendFormat("numadult={0}", query.PassengerAmountAdults);
            sb.Append(@"&");
            // Children and infants are sent together as one child count; youth passengers are not
            // included in the URL.
            int numChildern = query.PassengerAmountChildern + query.PassengerAmountInfants;
            sb.AppendFormat("numchild={0}", numChildern);
            sb.Append(@"&");
            //Altersangabe Kind
            for (int i = 1; i < query.PassengerAmountChildern + 1; i++)
            {
               sb.AppendFormat("Age" + i + "={0}", 5);
               sb.Append(@"&");
            }
            for (int i = query.PassengerAmountChildern + 1; i < query.PassengerAmountInfants + query.PassengerAmountChildern + 1; i++)
            {
                sb.AppendFormat("Age" + i + "={0}", 0);
                sb.Append(@"&");
            }
            // When children and infants add up to 9 or more, no -1 slots are added and the age
            // slots run past 9 if the total is greater.
            if (query.PassengerAmountInfants + query.PassengerAmountChildern < 9)
            {
                for (int i = query.PassengerAmountInfants + query.PassengerAmountChildern + 1; i <= 9; i++)
                {
                    sb.AppendFormat("Age" + i + "={0}", -1);
                    sb.Append(@"&");
                }
            }
            if (query.NonstopFlight)
            {
                sb.Append(@"&");
                sb.AppendFormat("Direct={0}", 1);
            }
            sb.Append(@"&");
            sb.AppendFormat("BCheck={0}", 1);

            // Ticks count 100-nanosecond steps, so subtracting the offset and dividing by 10000
            // gives milliseconds, based on local time because DateTime.Now is used; the value
            // changes with each request.
            long unixTimeformat = (System.DateTime.Now.Ticks - 621355968000000000) / 10000;
            sb.Append(@"&");
            sb.AppendFormat("zz={0}", unixTimeformat.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Every error is saved under the qualified class name along with the current query's
        /// details, so this needs the query field to be set.
        /// </summary>
        private void LogError(Exception ex)
        {
            this.SaveError(qulifiedName, ex, this.FormSearchQueryDetails());
        }

        /// <summary>
        /// Formats the SearchQuery for its sole toString()
        /// </summary>
        /// <returns></returns>
        public string FormSearchQueryDetails()
        {
            // The query's fields are written as name=value pairs joined by ';', with dates shown
            // through their Date part only.
            StringBuilder temp = new StringBuilder();

            temp.AppendFormat("CabinClass={0}", query.CabinClass);
            temp.Append(";");
            temp.AppendFormat("Departure={0}", query.Departure.Date);
            temp.Append(";");
            temp.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            temp.Append(";");
            temp.AppendFormat("From={0}", query.From);
            temp.Append(";");
            temp.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            temp.Append(";");
            temp.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            temp.Append(";");
            temp.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            temp.Append(";");
            temp.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            temp.Append(";");
            temp.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            temp.Append(";");
            temp.AppendFormat("Return={0}", query.Return.Date);
            temp.Append(";");
            temp.AppendFormat("To={0}", query.To);
            temp.Append(";");
            // TripType is last, so the string has no trailing separator.
            temp.AppendFormat("TripType={0}", query.TripType);

            return temp.ToString();
        }

        #endregion Public Methods
    }
}
#pragma warning restore 1591
