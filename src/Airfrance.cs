/*
 * Scrapes flight offers for an airplane query from a remote booking site and stores each priced
 * itinerary in the shared search cache. GetItems fetches a start page to read the site's session
 * string, posts the search that CreatePostParametersToFlight builds, strips script blocks,
 * converts the page and hands it to ExtractItems. One-way results are parsed at once by
 * ParseFlightRouteRowsOneway. For any other trip type, ExtractItems builds one follow-up post per
 * outbound option and queues ParseFlightRouteRowsRoundtrip on a thread pool, and each queued call
 * pairs that option with the return options it fetches. All steps read instance state that
 * GetItems sets (query, cookies, web helper, session values), so GetItems must run first, and the
 * fetching and parsing methods log exceptions through LogError instead of throwing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Pool;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;
using XPath = FenriTor.Indexus.Common.Helper.XPath;
using DateTime = System.DateTime;
using BasicDateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;
using FlightItem = FenriTor.Indexus.ObjectModel.Basic.Flight.Flight;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    /// <summary>
    /// One instance serves one search: GetItems overwrites the query, cookie and session fields on
    /// each call, and the queued round-trip parsers read those same fields later, so a second
    /// search on the same instance while requests are still queued would mix its state into theirs.
    /// </summary>
    [Serializable]
    public class Airfrance : TemplateBase, ITemplateBase
    {
        private const string constSessionID = "JSESSIONID";
        /// <summary>
        /// Marker for the start of a script block; GetItems and ParseFlightRouteRowsRoundtrip cut
        /// out blocks until the page no longer contains it.
        /// </summary>
        private const string scriptOpenTag = "<script";
        /// <summary>
        /// Fetched with a plain GET in GetItems only to find the BV_SessionID text that later posts
        /// must carry.
        /// </summary>
        private string baseUri = @"http://www.airfrance.us/cgi-bin/AF/DE/de/local/resainfovol/achat/MiniBeVpAction.do";
        /// <summary>
        /// Target of the search post in GetItems, and the redirect path stored on each one-way
        /// itinerary.
        /// </summary>
        private string toFlighturi = @"http://www.airfrance.us/cgi-bin/AF/DE/de/local/resainfovol/achat/RechercherVpAction.do";
        /// <summary>
        /// Target of each per-outbound-option post in ParseFlightRouteRowsRoundtrip, and the
        /// redirect path stored on each round-trip itinerary.
        /// </summary>
        private string backFlightUri = @"http://www.airfrance.us/cgi-bin/AF/DE/de/local/resainfovol/achat/nfs/RechercherDisposNFSAction.do";
        /// <summary>
        /// Upper bound on the follow-up posts ExtractItems collects in the round-trip branch;
        /// starts at 30 and is replaced by any positive maxItems passed to GetItems.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private int maxItemsToCollect = 30;
        /// <summary>
        /// Text cut from the start page, beginning at "BV_SessionID" and ending before the next
        /// single quote; its first two '&amp;'-separated parts supply the BV_SessionID and
        /// BV_EngineID values in every post.
        /// </summary>
        private string sessionValue = string.Empty;
        /// <summary>
        /// Caller's session ID, copied in by GetItems; it keys the cache entries and becomes each
        /// itinerary's UserSessionId.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string currenSessionKey;
        /// <summary>
        /// Created fresh in each GetItems call with one cookie holding the departure airport, then
        /// sent with both kinds of post and stored in every itinerary's RedirectData.
        /// </summary>
        private CookieCollection cc;
        /// <summary>
        /// Created in GetItems and reused by the queued round-trip parsers for their own posts.
        /// </summary>
        private WebHelper webHelper;
        /// <summary>
        /// Set from the IQuery cast in GetItems; every later method reads trip type, passenger
        /// counts and dates from here rather than from a parameter.
        /// </summary>
        private AirplaneQuery query;

        /// <summary>
        /// Name, QulifiedName and PresentationName return these three; qulifiedName also tags every
        /// logged error, and presentationName is copied into each flight's NumberMerchant.
        /// </summary>
        private string locName = "Airfrance";
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Airfrance";
        private string presentationName = @"http://www.airfrance.de/";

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
            [DebuggerStepThrough] 
            get
            {
                return presentationName;
            }
        }

        /// <summary>
        /// Runs the search from start to finish: it sets this thread's culture, resets the shared
        /// state, reads the session string, posts the search and passes the converted page to
        /// ExtractItems with the caller's session ID. An exception at any step is logged and ends
        /// the call without results.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            try
            {
                //changing Thread.CurrentThread.CurrentCulture
                Thread.CurrentThread.CurrentCulture = cInfo;
                // The culture set here governs the int.Parse and double.Parse calls made on this
                // thread, which includes the one-way parser that ExtractItems calls directly.
                Thread.CurrentThread.CurrentUICulture = cInfo;

                // Zero or a negative maxItems keeps the limit already held: 30 on a first call, or
                // whatever an earlier call set.
                if (maxItems > 0) 
                    maxItemsToCollect = maxItems;

                currenSessionKey = sessionID;

                // A query that is not an AirplaneQuery throws InvalidCastException here, which the
                // catch below logs.
                this.query = (AirplaneQuery)query;

                Uri flightListUri = new Uri(baseUri);
                webHelper = new WebHelper();
                cc = new CookieCollection();
                // The cookie is scoped to the path "/" and to the domain given here, and the same
                // collection travels with every later post.
                cc.Add(new Cookie("aeroportDepartDefaut", this.query.From, "/", ".airfrance.de"));

                string content = string.Empty;

                content = webHelper.GetPage(flightListUri);
                // If the start page lacks "BV_SessionID", IndexOf returns -1 and Substring throws,
                // so the search ends in the catch block before any post is made.
                sessionValue = content.Substring(content.IndexOf("BV_SessionID"));
                // Cuts at the first single quote, so sessionValue holds only the session part of a
                // quoted string in the page, such as a value of the form
                // "BV_SessionID=a&BV_EngineID=b".
                sessionValue = sessionValue.Substring(0, sessionValue.IndexOf("'"));
                // the HttpNode will raise en exception if there is a <script> and there is no
                // no </script> (It is fairly common)
                string postParameter = CreatePostParametersToFlight(this.query, sessionValue);
                // The search parameters go out as post data together with the cookie set up above.
                content = webHelper.GetPage(new Uri(toFlighturi), postParameter, cc);
                // Drops whatever comes before the first "<html", so the text handed on starts at
                // the root element; a page without "<html" throws here.
                content = content.Substring(content.IndexOf("<html"));
                StringBuilder sb;
                // Each pass removes one script block, so the loop runs once per block and stops
                // when none is left.
                while (content.Contains(scriptOpenTag))
                {
                    sb = new StringBuilder();
                    // Cuts from the first "<script" to the first "</script>" plus its 9
                    // characters, so the markup conversion and XmlDocument.LoadXml do not fail on
                    // unclosed script blocks. This assumes every opening tag has a later closing
                    // tag. If a page has "<script" and no "</script>", IndexOf returns -1 and
                    // Substring(8) keeps the page from offset 8, so the output is wrong. A page
                    // without script is left as it is.
                    sb.Append(content.Substring(0, content.IndexOf(scriptOpenTag)));
                    sb.Append(content.Substring(content.IndexOf("</script>") + 9));
                    content = sb.ToString();
                }

                // The converted text is what ExtractItems loads into an XmlDocument, so a
                // conversion that yields invalid XML makes LoadXml throw inside ExtractItems,
                // where that exception is logged.
                content = webHelper.ConvertToXHtml(content);

                // The shared field is passed in, so ExtractItems and the parsers it starts all key
                // their cache entries by the caller's session ID.
                ExtractItems(content, currenSessionKey);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Splits on trip type: one-way pages are parsed at once, while any other trip type turns
        /// every outbound option on the page into a follow-up post and queues one parser call per
        /// post. Null arguments are logged and the method returns without parsing; other exceptions
        /// are caught and logged.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // A null argument is logged and skipped instead of thrown, so the caller of GetItems
            // sees no exception for it.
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

            // Maps each follow-up post string to the price cell markup of its outbound option; the
            // keys must differ, since Hashtable.Add throws on a duplicate key and the catch would
            // then end the method with nothing queued.
            Hashtable postParameters = new Hashtable();
            try
            {
                // Only OneWay takes the direct path; every other trip type is handled as a round
                // trip.
                if (query.TripType == AirplaneTripType.OneWay)
                {
                    ParseFlightRouteRowsOneway(content);
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(content);
                    // SaveData receives the parsed page under the caller's session key before any
                    // node is read.
                    SaveData(doc, currentSessionKey);

                    XmlElement element1 = doc.DocumentElement;
                    // Selects the hidden numRecommandation inputs, one per outbound option; the
                    // absolute path must match the converted page's nesting exactly, or the list
                    // is empty and the method returns without logging.
                    XmlNodeList toFlightNodes =
                        element1.SelectNodes(
                            "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr/td/table/tr/td/input[@name='numRecommandation']");

                    if ((toFlightNodes != null) && (toFlightNodes.Count > 0))
                    {
                        // j counts options from 1, so node j - 1 belongs to option j, and the
                        // result rows for option j sit at 10 + (j - 1) * 2.
                        for (int j = 1; j <= toFlightNodes.Count; j++)
                        {
                            //creating the torequest
                            StringBuilder sb = new StringBuilder();
                            // BV_SessionID and BV_EngineID are read as in
                            // CreatePostParametersToFlight: the first two '&'-separated parts of
                            // sessionValue, each taken after its first '='.
                            sb.AppendFormat(@"BV_SessionID={0}", sessionValue.Split('&')[0].Substring(sessionValue.Split('&')[0].IndexOf("=") + 1).Trim());
                            sb.Append("&");
                            sb.AppendFormat(@"BV_EngineID={0}", sessionValue.Split('&')[1].Substring(sessionValue.Split('&')[1].IndexOf("=") + 1).Trim());
                            sb.Append("&");
                            sb.AppendFormat(@"method={0}", "rechercherDisposRetourNFS");
                            sb.Append("&");
                            sb.AppendFormat(@"vientDe={0}", "aller");
                            sb.Append("&");
                            sb.AppendFormat(@"heureAller={0}", "0");
                            sb.Append("&");
                            sb.AppendFormat(@"heureRetour={0}", "0");
                            sb.Append("&");
                            sb.AppendFormat(@"tri={0}", "depart");
                            sb.Append("&");

                            string recoValue = string.Empty;
                            // The value of this option's numRecommandation input is the one field
                            // that differs between the posts built in this loop.
                            XmlElement recoValueNode = (XmlElement) toFlightNodes[j - 1];
                            recoValue = recoValueNode.GetAttribute("value");
                            sb.AppendFormat(@"numRecommandation={0}", recoValue);
                            sb.Append("&");

                            // Every post carries the hidden inputs of all options, not only option
                            // j: for k = 1, 2, 3 the rows read are 10, 12 and 14, and the k == 1
                            // branch gives the same row 10 that the general formula gives.
                            for (int k = 1; k <= toFlightNodes.Count; k++)
                            {
                                string paraName = string.Empty;
                                string paraValue = string.Empty;
                                XmlNodeList toFlightIternaryLinks;
                                if (k == 1)
                                {
                                    toFlightIternaryLinks =
                                        element1.SelectNodes(string.Format(
                                            "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table/tr/td/input[@name!='numRecommandation']",
                                            10));
                                }
                                else
                                {
                                    toFlightIternaryLinks =
                                        element1.SelectNodes(string.Format(
                                            "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table/tr/td/input[@name!='numRecommandation']",
                                            10 + ((k - 1)*2)));
                                }

                                // The first input in the row that is not numRecommandation gives
                                // one name=value pair; if the row has none, indexing the empty
                                // list throws and the whole extraction is logged and stopped.
                                XmlElement toFlightIternaryLink = (XmlElement) toFlightIternaryLinks[0];
                                paraName = toFlightIternaryLink.GetAttribute("name");
                                paraValue = toFlightIternaryLink.GetAttribute("value");

                                sb.AppendFormat(paraName + @"={0}", paraValue);
                                sb.Append("&");
                                // The second pair comes from that input's first child node, cast
                                // to XmlElement; if the first child is not an element, the cast
                                // throws.
                                toFlightIternaryLink = (XmlElement) toFlightIternaryLinks[0].ChildNodes[0];
                                paraName = toFlightIternaryLink.GetAttribute("name");
                                paraValue = toFlightIternaryLink.GetAttribute("value");
                                sb.AppendFormat(paraName + @"={0}", paraValue);
                                sb.Append("&");
                            }
                            string total = string.Empty;
                            // Both branches read the price cell of option j's row, which is 10 +
                            // (j - 1) * 2, for example row 12 for j = 2; its inner markup later
                            // becomes the outbound document in ParseFlightRouteRowsRoundtrip.
                            if (j == 1)
                            {
                                XmlNodeList totals =
                                    element1.SelectNodes(string.Format(
                                        "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td[@class and @colspan and @id]",
                                        10));
                                if (totals != null && totals.Count > 0)
                                {
                                    XmlElement totalElement = (XmlElement) totals[0];
                                    total = totalElement.InnerXml;
                                }
                            }
                            else
                            {
                                XmlNodeList totals =
                                    element1.SelectNodes(string.Format(
                                        "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td[@class and @colspan and @id]",
                                        10 + ((j - 1)*2)));
                                if (totals != null && totals.Count > 0)
                                {
                                    XmlElement totalElement = (XmlElement) totals[0];
                                    total = totalElement.InnerXml;
                                }
                            }

                            // The limit is checked before adding, so at most maxItemsToCollect
                            // posts are kept; options without a price cell are skipped without
                            // counting toward the limit.
                            if (postParameters.Count < maxItemsToCollect)
                            {
                                if (!string.IsNullOrEmpty(total))
                                {
                                    // The post string is the key and the price cell markup the
                                    // value, the same pair that is passed to the parser below.
                                    postParameters.Add(sb.ToString(), total);
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        //error handling
                        return;
                    }

                    // With no post collected, nothing is registered and no request is queued.
                    if (postParameters.Count > 0)
                    {
                        // RegisterForStartSearch is given the number of requests about to be
                        // queued.
                        RegisterForStartSearch(query, currenSessionKey, locName, postParameters.Count);

                        // one deleage for iterating all tto flight
                        DeletegateDetailDoc dlg = new DeletegateDetailDoc(ParseFlightRouteRowsRoundtrip);

                        // Init the Thread-Pool
                        ThreadPoolManagementRequestDetail.ThreadPoolInit();
                        // Hashtable enumeration order is not insertion order, so requests may be
                        // queued in any order of the outbound options.
                        foreach (System.Collections.DictionaryEntry item in postParameters)
                        {
                            // The argument order matches the parser's signature: post string
                            // first, outbound markup second.
                            object[] parameters = new object[] { item.Key.ToString(), item.Value.ToString() };
                            ThreadPoolManagementRequestDetail.PostRequest(dlg, parameters);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //log errors...
                LogError(ex);
            }
        }

        /// <summary>
        /// Handles one queued request. It posts the follow-up for one outbound option, loads that
        /// option's markup and the returned page, and builds one itinerary per return option, each
        /// holding all outbound legs and that option's return legs, with a price from both.
        /// Synchronized locks on the instance, so pooled calls on one instance run one after
        /// another while they share webHelper, cc and query.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ParseFlightRouteRowsRoundtrip(string postParameter, string toFlightContent)
        {
            string content = string.Empty;
            try
            {
                //get the flight back content
                content = webHelper.GetPage(new Uri(backFlightUri), postParameter, cc);
                //strip the script?!
                content = content.Substring(content.IndexOf("<html"));
                StringBuilder sb;
                while (content.Contains(scriptOpenTag))
                {
                    sb = new StringBuilder();
                    // Same script-stripping loop as in GetItems, run on the return-flight page.
                    // The same rules apply: each "<script" is expected to have a later
                    // "</script>", and a page with no script at all is left as it is.
                    sb.Append(content.Substring(0, content.IndexOf(scriptOpenTag)));
                    sb.Append(content.Substring(content.IndexOf("</script>") + 9));
                    content = sb.ToString();
                }

                //convert to xhtml
                content = webHelper.ConvertToXHtml(content);

                //xmldocument
                XmlDocument toFlightDoc = new XmlDocument();
                // toFlightContent is the inner markup of a price cell, so its root element is the
                // table that the "/table/..." paths below start from.
                toFlightDoc.LoadXml(toFlightContent);
                SaveData(toFlightDoc, currenSessionKey);

                XmlDocument backFlightDoc = new XmlDocument();
                backFlightDoc.LoadXml(content);
                // Both documents go to SaveData under the same session key before parsing.
                SaveData(backFlightDoc, currenSessionKey);

                XPath xpath = new XPath();

                XmlElement toFlightElement = toFlightDoc.DocumentElement;
                XmlElement backFlightElement = backFlightDoc.DocumentElement;
                // Third cells of the outbound table; their count bounds the loop over outbound
                // legs.
                XmlNodeList fromFlightNodeList = toFlightElement.SelectNodes("/table/tr/td[3]");
                // Price cells on the return page, one per return option; their count sets how many
                // itineraries this call can produce.
                XmlNodeList backFlightNodeList = backFlightElement.SelectNodes(
                    "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr/td[@class and @colspan and @id]");


                // If either list is empty, nothing is built or cached for this outbound option and
                // no error is logged.
                if (fromFlightNodeList != null && backFlightNodeList != null && backFlightNodeList.Count > 0 && fromFlightNodeList.Count > 0)
                {
                    // Runs before any itinerary is saved, so the no-result entries of this
                    // merchant are removed before real ones are added.
                    CheckResultWithAvailableItem();

                    string airline = "Air france";

                    // Row 4 of the results table holds the travel dates: its first inner row gives
                    // the outbound date text, its second the return date text.
                    string fromDateString = "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[4]/td/table/tr/td/table/tr[1]/td[2]/text()";
                    fromDateString = xpath.RunXPathExpressionText(backFlightDoc, fromDateString, false);

                    string backDateString = "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[4]/td/table/tr/td/table/tr[2]/td[2]/text()";
                    backDateString = xpath.RunXPathExpressionText(backFlightDoc, backDateString, false);
                  

                    // i walks the return options; option i's leg table sits at row 10 + (i - 1) *
                    // 2 of the return page.
                    for (int i = 1; i <= backFlightNodeList.Count; i++)
                    {
                        // Each return option gets a new itinerary, and the outbound legs are
                        // parsed again into it for every i.
                        ItineraryResultBase iternary = new ItineraryResultBase();
                        iternary.HasResults = true;
                        iternary.FareDestinationBack = new List<FlightItem>();
                        iternary.FareDestinationTo = new List<FlightItem>();

                        iternary.AffiliatePath = TemplateAffliliatePath;
                        // Path and post data are stored so the follow-up request for this outbound
                        // option can be replayed with the same cookies.
                        iternary.RedirectData.Path = backFlightUri + "?";
                        iternary.RedirectData.DataToPost = postParameter;
                        iternary.RedirectData.CookieCollection = cc;
                        iternary.UserSessionId = currenSessionKey;
                        iternary.MerchantID = MerchantId;
                        iternary.TemplateID = TemplateId;

                        // parsing the to flight
                        string xpath1 = string.Empty;
                        string xpath2 = string.Empty;

                        // Leg j of the outbound option sits at table row j * 2, so j = 1, 2 reads
                        // rows 2 and 4.
                        int j = 1;
                        while (j <= fromFlightNodeList.Count)
                        {
                            string xpathSelfArea = string.Format("/table/tr[{0}]", j*2);
                            // Only the first leg row carries the option's price, which is saved in
                            // xpath1 for the total below.
                            if (j == 1)
                            {
                                xpath1 = xpathSelfArea + "/td[2]/text()";
                                xpath1 = xpath.RunXPathExpressionText(toFlightDoc, xpath1, false);
                            }

                            // The flight number is the link text in the third cell.
                            string flightNumberString = xpathSelfArea + "/td[3]/a/text()";
                            flightNumberString = xpath.RunXPathExpressionText(toFlightDoc, flightNumberString, false);

                            string departureTime = xpathSelfArea + "/td[4]/text()";
                            departureTime = xpath.RunXPathExpressionText(toFlightDoc, departureTime, false);
                            // Any literal "&nbsp;" is removed before the text is split on ':' into
                            // hours and minutes.
                            departureTime = departureTime.Replace("&nbsp;", "");
                            BasicDateTime departureDateTime = new BasicDateTime();
                            // The time text is split on ':' into hours and minutes, so "07:45"
                            // gives Time(7, 45); text without ':' makes the index throw.
                            departureDateTime.Time =
                                new Time(int.Parse(departureTime.Split(":".ToCharArray())[0].Trim()),
                                         int.Parse(departureTime.Split(":".ToCharArray())[1].Trim()));
                            // The date text is split on spaces: token 1 is the day, token 2 a
                            // month name mapped by HelperDateTime.MapGermanMonth, token 3 the
                            // year, and the Date constructor takes them in that day, month, year
                            // order.
                            departureDateTime.Date =
                                new Date(int.Parse(fromDateString.Split(' ')[1].Trim()),
                                         HelperDateTime.MapGermanMonth(fromDateString.Split(' ')[2].Trim()),
                                         int.Parse(fromDateString.Split(' ')[3].Trim()));

                            string departure = xpathSelfArea + "/td[5]/text()";
                            departure = xpath.RunXPathExpressionText(toFlightDoc, departure, false);
                            // Keeps only what lies between the first "(" and the next ")", so text
                            // of the form "City (XYZ)" gives "XYZ".
                            departure = departure.Substring(departure.IndexOf("(") + 1);
                            departure = departure.Substring(0, departure.IndexOf(")"));

                            string arrivalTime = xpathSelfArea + "/td[6]/text()";
                            arrivalTime = xpath.RunXPathExpressionText(toFlightDoc, arrivalTime, false);
                            arrivalTime = arrivalTime.Replace("&nbsp;", "");
                            int addDays = 0;
                            // A "+" after the start of the text marks arrival on a later day; only
                            // the single digit after it is read, so "06:10 +1" gives addDays 1 and
                            // arrival time "06:10".
                            if (arrivalTime.IndexOf("+") > 0)
                            {
                                addDays = int.Parse(arrivalTime.Substring(arrivalTime.IndexOf("+") + 1, 1));
                                arrivalTime = arrivalTime.Split('+')[0].Trim();
                            }
                            // The arrival date is the departure date plus addDays, and
                            // DateTime.AddDays carries across month and year ends.
                            DateTime span1 = new DateTime(departureDateTime.Date.Year, departureDateTime.Date.Month,
                                                       departureDateTime.Date.Day);
                            span1 = span1.AddDays(addDays);
                            BasicDateTime arrivalDateTime = new BasicDateTime();
                            arrivalDateTime.Time = new Time(int.Parse(arrivalTime.Split(":".ToCharArray())[0].Trim()),
                                                     int.Parse(arrivalTime.Split(":".ToCharArray())[1].Trim()));
                            // Day, month and year come from span1, so an arrival marked "+1" on
                            // the last day of a month lands on the first day of the next.
                            arrivalDateTime.Date = new Date(span1.Day, span1.Month, span1.Year);

                            string arrival = xpathSelfArea + "/td[7]/text()";
                            arrival = xpath.RunXPathExpressionText(toFlightDoc, arrival, false);
                            arrival = arrival.Substring(arrival.IndexOf("(") + 1);
                            arrival = arrival.Substring(0, arrival.IndexOf(")"));

                            DateTime depart = new DateTime(departureDateTime.Date.Year,
                                                          departureDateTime.Date.Month, departureDateTime.Date.Day,
                                                          departureDateTime.Time.Hour, departureDateTime.Time.Minute,
                                                          departureDateTime.Time.Second);
                            DateTime arriv = new DateTime(arrivalDateTime.Date.Year, arrivalDateTime.Date.Month,
                                                           arrivalDateTime.Date.Day, arrivalDateTime.Time.Hour,
                                                           arrivalDateTime.Time.Minute, arrivalDateTime.Time.Second);
                            // Both times are built from the parsed dates and clock times, so a
                            // departure at 22:30 and an arrival at 06:10 +1 give 7 hours 40
                            // minutes.
                            TimeSpan complateTime = arriv.Subtract(depart);
                            BasicDateTime timeSpan = new BasicDateTime();
                            // Only the Hours and Minutes parts of the TimeSpan are kept, so any
                            // whole days in the difference are not carried into the fly time.
                            timeSpan.Time = new Time(complateTime.Hours, complateTime.Minutes);

                            //creating it...
                            FlightItem detail = new FlightItem();
                            detail.FlightInformation = new FlightInformation();
                            detail.NumberMerchant = PresentationName;
                            detail.FlightInformation.DepartureFrom = departure;
                            detail.FlightInformation.ArrivalAt = arrival;
                            detail.FlightInformation.DepartureDateTime = departureDateTime;
                            detail.FlightInformation.ArrivalDateTime = arrivalDateTime;
                            detail.FlightInformation.AddFlyTime = timeSpan.Time;
                            detail.Airline = airline;
                            detail.NumberNum = flightNumberString;
                            // Each leg row becomes its own FlightItem with zero stops; a
                            // connection appears as several items in the list.
                            detail.FlightInformation.AddNoOfStops = 0;
                            iternary.FareDestinationTo.Add(detail);
                            j++;
                        }

                        string backXpath = string.Empty;
                        XmlNodeList backFlightRows;
                        // Both branches resolve to row 10 + (i - 1) * 2 of the return page, with
                        // backXpath naming the leg table and backFlightRows its third cells.
                        if (i == 1)
                        {
                            backXpath = string.Format(@"/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table", 10);
                            backFlightRows =
                                backFlightElement.SelectNodes(string.Format(
                                                                  "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table/tr/td[3]",
                                                                  10));
                        }
                        else
                        {
                            backXpath = string.Format(@"/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table", 10 + ((i - 1) * 2));
                            backFlightRows =
                                backFlightElement.SelectNodes(string.Format(
                                                                  "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table/tr/td[3]",
                                                                  10 + ((i - 1) * 2)));
                        }

                        //parsing back flight
                        int k = 1;
                        // Return legs follow the same layout as outbound legs: leg k at row k * 2,
                        // with its price text in the first leg row.
                        while (k <= backFlightRows.Count)
                        {
                            string xpathSelfArea = string.Format(backXpath + "/tr[{0}]", k * 2);
                            if (k == 1)
                            {
                                xpath2 = xpathSelfArea + "/td[2]/text()";
                                xpath2 = xpath.RunXPathExpressionText(backFlightDoc, xpath2, false);
                            }

                            string flightNumberString = xpathSelfArea + "/td[3]/a/text()";
                            flightNumberString = xpath.RunXPathExpressionText(backFlightDoc, flightNumberString, false);

                            string departureTime = xpathSelfArea + "/td[4]/text()";
                            departureTime = xpath.RunXPathExpressionText(backFlightDoc, departureTime, false);
                            departureTime = departureTime.Replace("&nbsp;", "");
                            BasicDateTime departureDateTime = new BasicDateTime();
                            departureDateTime.Time =
                                new Time(int.Parse(departureTime.Split(":".ToCharArray())[0].Trim()),
                                         int.Parse(departureTime.Split(":".ToCharArray())[1].Trim()));
                            // Return legs take their date from backDateString, the second date
                            // line of the results page, with the same token order as the outbound
                            // date.
                            departureDateTime.Date =
                                new Date(int.Parse(backDateString.Split(' ')[1].Trim()),
                                         HelperDateTime.MapGermanMonth(backDateString.Split(' ')[2].Trim()),
                                         int.Parse(backDateString.Split(' ')[3].Trim()));

                            string departure = xpathSelfArea + "/td[5]/text()";
                            departure = xpath.RunXPathExpressionText(backFlightDoc, departure, false);
                            departure = departure.Substring(departure.IndexOf("(") + 1);
                            departure = departure.Substring(0, departure.IndexOf(")"));

                            string arrivalTime = xpathSelfArea + "/td[6]/text()";
                            arrivalTime = xpath.RunXPathExpressionText(backFlightDoc, arrivalTime, false);
                            arrivalTime = arrivalTime.Replace("&nbsp;", "");
                            int addDays = 0;
                            // The "+n" marker is read the same way as for outbound legs.
                            if (arrivalTime.IndexOf("+") > 0)
                            {
                                addDays = int.Parse(arrivalTime.Substring(arrivalTime.IndexOf("+") + 1, 1));
                                arrivalTime = arrivalTime.Split('+')[0].Trim();
                            }
                            DateTime span1 = new DateTime(departureDateTime.Date.Year, departureDateTime.Date.Month,
                                                       departureDateTime.Date.Day);
                            span1 = span1.AddDays(addDays);
                            BasicDateTime arrivalDateTime = new BasicDateTime();
                            arrivalDateTime.Time = new Time(int.Parse(arrivalTime.Split(":".ToCharArray())[0].Trim()),
                                                     int.Parse(arrivalTime.Split(":".ToCharArray())[1].Trim()));
                            arrivalDateTime.Date = new Date(span1.Day, span1.Month, span1.Year);

                            string arrival = xpathSelfArea + "/td[7]/text()";
                            arrival = xpath.RunXPathExpressionText(backFlightDoc, arrival, false);
                            arrival = arrival.Substring(arrival.IndexOf("(") + 1);
                            arrival = arrival.Substring(0, arrival.IndexOf(")"));

                            DateTime depart = new DateTime(departureDateTime.Date.Year,
                                                          departureDateTime.Date.Month, departureDateTime.Date.Day,
                                                          departureDateTime.Time.Hour, departureDateTime.Time.Minute,
                                                          departureDateTime.Time.Second);
                            DateTime arriv = new DateTime(arrivalDateTime.Date.Year, arrivalDateTime.Date.Month,
                                                           arrivalDateTime.Date.Day, arrivalDateTime.Time.Hour,
                                                           arrivalDateTime.Time.Minute, arrivalDateTime.Time.Second);
                            TimeSpan complateTime = arriv.Subtract(depart);

                            BasicDateTime timeSpan = new BasicDateTime();
                            timeSpan.Time = new Time(complateTime.Hours, complateTime.Minutes);

                            //creating it...
                            FlightItem detail = new FlightItem();
                            detail.FlightInformation = new FlightInformation();
                            detail.NumberMerchant = PresentationName;
                            detail.FlightInformation.DepartureFrom = departure;
                            detail.FlightInformation.ArrivalAt = arrival;
                            detail.FlightInformation.DepartureDateTime = departureDateTime;
                            detail.FlightInformation.ArrivalDateTime = arrivalDateTime;
                            detail.FlightInformation.AddFlyTime = timeSpan.Time;
                            detail.Airline = airline;
                            detail.NumberNum = flightNumberString;
                            detail.FlightInformation.AddNoOfStops = 0;
                            iternary.FareDestinationBack.Add(detail);
                            k++;
                        }
                        // An itinerary is priced only when it has at least one leg in each
                        // direction and a non-empty session ID.
                        if (iternary != null && iternary.UserSessionId.Length > 0 && iternary.FareDestinationBack.Count > 0 && iternary.FareDestinationTo.Count > 0)
                        {
                            iternary.FareComponent = new FareComponent();
                            string totoalTail = string.Empty;
                            // Removing every '.' lets a price with grouping dots parse as a whole
                            // number, for example "1.050" becomes "1050".
                            xpath1 =
                                xpath1.Replace(".", "");
                            xpath2 =
                                xpath2.Replace(".", "");

                            // Outbound price plus return price plus 15, times adults plus
                            // children plus youths. For example, (120 + 95 + 15) * 2 = 460.
                            // Infants are not counted. The parse uses the current culture, which
                            // GetItems set to cInfo.
                            double total = ((double.Parse(xpath1.Split(' ')[0].Trim()) +
                                            double.Parse(xpath2.Split(' ')[0].Trim()))+15)* (query.PassengerAmountAdults + query.PassengerAmountChildern + query.PassengerAmountYouth);
                            // The total is joined to the second space-separated token of the
                            // outbound price text, which serves as the currency part.
                            totoalTail = total+ " " + xpath1.Split(' ')[1].Trim(); 
                            // Currency.ParseCurrency must return exactly two space-separated parts
                            // for FareAmountTotal to be set.
                            string[] totalParse = Currency.ParseCurrency(totoalTail).Split(' ');
                            if (totalParse.Length == 2)
                            {
                                iternary.FareComponent.FareAmountTotal = new ObjectModel.Basic.Currency.Currency(totalParse[0],
                                                                                             totalParse[1]);
                            }

                            // Only an itinerary with a fare total goes to the cache; otherwise it
                            // is logged through LogError as info.
                            if (iternary.FareComponent.FareAmountTotal != null)
                            {
                                SaveIternaryItemsToCache(iternary, query, currenSessionKey);
                            }
                            else
                            {
                                LogError(new Exception("Info: data not added to cache because it's seems not be valid." +
                                                       Environment.NewLine +
                                                       "From Method '" + System.Reflection.MethodBase.GetCurrentMethod() +
                                                       "'." + Environment.NewLine + "Data:" + iternary));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //log errors...
                LogError(ex);
            }
        }

        /// <summary>
        /// Builds one itinerary per option on the one-way results page, each with that option's
        /// legs and a price from its first leg. It is called directly from ExtractItems on the
        /// calling thread, and like the round-trip parser it holds the instance lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ParseFlightRouteRowsOneway(string content)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                // The page is handed to SaveData before any node is read.
                SaveData(doc, currenSessionKey);

                XmlElement element1 = doc.DocumentElement;
                // Price cells, one per one-way option; their count sets how many itineraries are
                // built.
                XmlNodeList totalNodes =
                    element1.SelectNodes(
                        "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr/td[@class and @colspan and @id]");
                XPath xpath = new XPath();

                // An empty list ends the method without logging anything.
                if ((totalNodes != null) && (totalNodes.Count > 0))
                {
                    // This merchant's no-result entries are removed before any new itinerary is
                    // saved.
                    CheckResultWithAvailableItem();

                    string xPathToFlight = string.Empty;
                    string airline = "Air france";

                    // Only the first date line is read, because a one-way trip has no return date.
                    string fromDateString = "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[4]/td/table/tr/td/table/tr[1]/td[2]/text()";
                    fromDateString = xpath.RunXPathExpressionText(doc, fromDateString, false);

                    // Option i's leg table sits at row 10 + (i - 1) * 2, so options 1, 2 and 3
                    // read rows 10, 12 and 14.
                    for (int i = 1; i <= totalNodes.Count; i++)
                    {
                        ItineraryResultBase iternary = new ItineraryResultBase();
                        iternary.HasResults = true;
                        iternary.FareDestinationBack = new List<FlightItem>();
                        iternary.FareDestinationTo = new List<FlightItem>();

                        iternary.AffiliatePath = TemplateAffliliatePath;
                        // The redirect points at the search address rather than the follow-up
                        // address used for round trips.
                        iternary.RedirectData.Path = toFlighturi + "?";
                        // The search post is rebuilt for every itinerary from the shared query and
                        // session string, so all one-way itineraries carry the same post data.
                        iternary.RedirectData.DataToPost = CreatePostParametersToFlight(query, sessionValue);
                        iternary.RedirectData.CookieCollection = cc;
                        iternary.UserSessionId = currenSessionKey;
                        iternary.MerchantID = MerchantId;
                        iternary.TemplateID = TemplateId;

                        XmlNodeList flightRows;
                        // Both branches give the same row, 10 for i = 1, and the general formula
                        // gives the later ones.
                        if (i == 1)
                        {
                            xPathToFlight = string.Format(@"/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table", 10);
                            flightRows = element1.SelectNodes(string.Format("/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table/tr/td[3]", 10));
                        }
                        else
                        {
                            xPathToFlight = string.Format(@"/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table", 10 + ((i - 1) * 2));
                            flightRows = element1.SelectNodes(string.Format("/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table/tr[{0}]/td/table/tr/td[3]", 10 + ((i - 1) * 2)));
                        }

                        //arrivalTime/departureTime/departureDate/from flight
                        string xpath1 = string.Empty;
                        // Leg j of option i is read from row j * 2 of the option's leg table.
                        for (int j = 1; j <= flightRows.Count; j++)
                        {
                            // xPathToFlight already names the table, so each leg's cells are
                            // addressed relative to it.
                            string xpathSelfArea = string.Format(xPathToFlight + @"/tr[{0}]", j*2);
                            if (j == 1)
                            {
                                // The first leg row's second cell carries the option's price text,
                                // kept for the total after the loop.
                                xpath1 = xpathSelfArea + "/td[2]/text()";
                                xpath1 = xpath.RunXPathExpressionText(doc, xpath1, false);
                            }

                            string flightNumberString = xpathSelfArea + "/td[3]/a/text()";
                            flightNumberString = xpath.RunXPathExpressionText(doc, flightNumberString, false);

                            string departureTime = xpathSelfArea + "/td[4]/text()";
                            departureTime = xpath.RunXPathExpressionText(doc, departureTime, false);
                            departureTime = departureTime.Replace("&nbsp;", "");
                            BasicDateTime departureDateTime = new BasicDateTime();
                            departureDateTime.Time =
                                new Time(int.Parse(departureTime.Split(":".ToCharArray())[0].Trim()),
                                         int.Parse(departureTime.Split(":".ToCharArray())[1].Trim()));
                            // The date comes from the single date line, read as day, month name
                            // through HelperDateTime.MapGermanMonth, and year.
                            departureDateTime.Date =
                                new Date(int.Parse(fromDateString.Split(' ')[1].Trim()),
                                         HelperDateTime.MapGermanMonth(fromDateString.Split(' ')[2].Trim()),
                                         int.Parse(fromDateString.Split(' ')[3].Trim()));

                            string departure = xpathSelfArea + "/td[5]/text()";
                            departure = xpath.RunXPathExpressionText(doc, departure, false);
                            // The airport code is the text between the first parentheses of the
                            // cell.
                            departure = departure.Substring(departure.IndexOf("(") + 1);
                            departure = departure.Substring(0, departure.IndexOf(")"));

                            string arrivalTime = xpathSelfArea + "/td[6]/text()";
                            arrivalTime = xpath.RunXPathExpressionText(doc, arrivalTime, false);
                            arrivalTime = arrivalTime.Replace("&nbsp;", "");
                            int addDays = 0;
                            // A "+" followed by one digit pushes the arrival date forward that
                            // many days.
                            if (arrivalTime.IndexOf("+") > 0)
                            {
                                addDays = int.Parse(arrivalTime.Substring(arrivalTime.IndexOf("+") + 1, 1));
                                arrivalTime = arrivalTime.Split('+')[0].Trim();
                            }
                            DateTime span1 = new DateTime(departureDateTime.Date.Year, departureDateTime.Date.Month, departureDateTime.Date.Day);
                            span1 = span1.AddDays(addDays);
                            BasicDateTime arrivalDateTime = new BasicDateTime();
                            arrivalDateTime.Time = new Time(int.Parse(arrivalTime.Split(":".ToCharArray())[0].Trim()), int.Parse(arrivalTime.Split(":".ToCharArray())[1].Trim()));
                            arrivalDateTime.Date = new Date(span1.Day, span1.Month, span1.Year);

                            string arrival = xpathSelfArea + "/td[7]/text()";
                            arrival = xpath.RunXPathExpressionText(doc, arrival, false);
                            arrival = arrival.Substring(arrival.IndexOf("(") + 1);
                            arrival = arrival.Substring(0, arrival.IndexOf(")"));

                            DateTime depart = new DateTime(departureDateTime.Date.Year, departureDateTime.Date.Month, departureDateTime.Date.Day,
                                                         departureDateTime.Time.Hour, departureDateTime.Time.Minute, departureDateTime.Time.Second);
                            DateTime arriv = new DateTime(arrivalDateTime.Date.Year, arrivalDateTime.Date.Month, arrivalDateTime.Date.Day,
                                                          arrivalDateTime.Time.Hour, arrivalDateTime.Time.Minute, arrivalDateTime.Time.Second);
                            // Only the Hours and Minutes of the difference reach the flight's fly
                            // time.
                            TimeSpan complateTime = arriv.Subtract(depart);
                            BasicDateTime timeSpan = new BasicDateTime();
                            timeSpan.Time = new Time(complateTime.Hours, complateTime.Minutes);

                            //creating it...
                            FlightItem detail = new FlightItem();
                            detail.FlightInformation = new FlightInformation();
                            detail.NumberMerchant = PresentationName;
                            detail.FlightInformation.DepartureFrom = departure;
                            detail.FlightInformation.ArrivalAt = arrival;
                            detail.FlightInformation.DepartureDateTime = departureDateTime;
                            detail.FlightInformation.ArrivalDateTime = arrivalDateTime;
                            detail.FlightInformation.AddFlyTime = timeSpan.Time;
                            detail.Airline = airline;
                            detail.NumberNum = flightNumberString;
                            detail.FlightInformation.AddNoOfStops = 0;
                            iternary.FareDestinationTo.Add(detail);
                        }

                        // An itinerary without legs or without a session ID is left out of the
                        // cache without logging.
                        if (iternary != null && iternary.UserSessionId.Length > 0 && iternary.FareDestinationTo.Count > 0)
                        {
                            iternary.FareComponent = new FareComponent();
                            string totoalTail = string.Empty;

                            // Dots are stripped so grouped thousands parse as one number.
                            xpath1 =
                                xpath1.Replace(".", "");

                            // Price plus 15, times adults plus children plus youths. For example,
                            // (199 + 15) * 1 = 214.
                            double total = (double.Parse(xpath1.Split(' ')[0].Trim()) + 15)* (query.PassengerAmountAdults + query.PassengerAmountChildern + query.PassengerAmountYouth);
                            // Joins the computed total to the currency token taken from the price
                            // text, giving the two-part text that ParseCurrency expects.
                            totoalTail = total + " " + xpath1.Split(' ')[1].Trim(); 
                            string[] totalParse = Currency.ParseCurrency(totoalTail).Split(' ');
                            if (totalParse.Length == 2)
                            {
                                iternary.FareComponent.FareAmountTotal = new ObjectModel.Basic.Currency.Currency(totalParse[0], totalParse[1]);
                            }

                            // An itinerary is cached only when a fare total was set; otherwise it
                            // is logged as info.
                            if (iternary.FareComponent.FareAmountTotal != null)
                            {
                                SaveIternaryItemsToCache(iternary, query, currenSessionKey);
                            }
                            else
                            {
                                LogError(new Exception("Info: data not added to cache because it's seems not be valid." +
                                                       Environment.NewLine +
                                                       "From Method '" + System.Reflection.MethodBase.GetCurrentMethod() +
                                                       "'." + Environment.NewLine + "Data:" + iternary));
                            }
                        }
                    }
                }
                else
                {
                    //error handling
                    return;
                }
            }
            catch (Exception ex)
            {
                //log errors...
                LogError(ex);
            }
        }

        /// <summary>
        /// Removes from the shared cache entry for this search the itineraries of this merchant
        /// that report no results, and writes the entry back.
        /// </summary>
        private void CheckResultWithAvailableItem()
        {
            // The key combines the caller's session ID with the query ID and an empty third part,
            // so every merchant working on the same search reads and writes the same entry.
            string key = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
            SearchItemCache searchItemCache = GetAvailableItemToMemCached(key);
            if (searchItemCache != null && searchItemCache.Result != null && searchItemCache.Result.Count > 0)
            {
                // Counting j downward, so that a removal shifts no entry still to be checked.
                for (int j = searchItemCache.Result.Count - 1; j >= 0; j--)
                {
                    ItineraryResultBase item = searchItemCache.Result[j];
                    // Only entries with HasResults false and this template's MerchantID are
                    // removed; other merchants' entries stay.
                    if (item.HasResults == false && item.MerchantID == MerchantId)
                    {
                        searchItemCache.Result.Remove(item);
                    }
                }
            }
            // The write-back runs even when nothing was found or removed, and passes the fetched
            // value as it is, null included.
            SaveAvailableItemSharedCache(key, searchItemCache);
        }

        /// <summary>
        ///to http://www.airfrance.de/cgi-bin/AF/DE/de/local/resainfovol/achat/RechercherVpAction.do?jourAllerOrigine=00&jourAllerFin=18&ssCabine=MCHER&vp=true&moisAllerOrigine=200707&moisAllerFin=200805&typeTrajet=1&typeRecherche=prix&aeroportDepart=EDDF&rechercheEscaleDepart=&aeroportArrivee=ALC&rechercheEscaleArrivee=&valeurAeroportArrivee=&aeroportArriveeCache=&heureAller=0&heureRetour=0&nbJourFlexibiliteAller=0&nbJourFlexibiliteRetour=0&jourAller=13&moisAller=200805&jourRetour=17&moisRetour=200805&heureOuFlexibiliteAller=F0&heureOuFlexibiliteRetour=F0&nbPassagers=1&listeTypoPassager1=ADT
        /// </summary>
        private string CreatePostParametersToFlight(AirplaneQuery query, string templateSession)
        {
            // Builds the '&'-joined post for the search request from the query and the session
            // string; every pair, the last included, ends with '&'. The guard checks the query
            // field rather than the parameter, so GetItems must have set the field first.
            if (this.query == null)
            {
                throw new ArgumentNullException(
                    "An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).");
            }

            StringBuilder sb = new StringBuilder();
            string cabinClass = string.Empty;
            // Economy, Business and First map to "Y", "J" and "F"; any other cabin class leaves
            // the value empty, so the request ends with "cabine=&".
            if (query.CabinClass == FlightAirplaneCabinClass.Economy)
                cabinClass = "Y";
            else if (query.CabinClass == FlightAirplaneCabinClass.Business)
                cabinClass = "J";
            else if (query.CabinClass == FlightAirplaneCabinClass.First)
                cabinClass = "F";

            sb.AppendFormat("ssCabine={0}", "MCHER");
            sb.Append("&");
            // If templateSession has fewer than two '&'-separated parts, the index throws and the
            // caller's catch logs it.
            sb.AppendFormat(@"BV_SessionID={0}", templateSession.Split('&')[0].Substring(templateSession.Split('&')[0].IndexOf("=") + 1).Trim());
            sb.Append("&");
            sb.AppendFormat(@"BV_EngineID={0}", templateSession.Split('&')[1].Substring(templateSession.Split('&')[1].IndexOf("=") + 1).Trim());
            sb.Append("&");
            sb.AppendFormat("aeroportDepart={0}", query.From);
            sb.Append("&");
            sb.AppendFormat("aeroportArrivee={0}", query.To);
            sb.Append("&");
            // RoundTrip sends "2" and every other trip type "1".
            sb.AppendFormat("typeTrajet={0}", query.TripType == AirplaneTripType.RoundTrip ? "2" : "1");
            sb.Append("&");

            // Tomorrow's day of month, padded to two digits, so day 5 becomes "05"; DateTime.Now
            // is read anew for each part of the expression.
            sb.AppendFormat(@"jourAllerOrigine={0}", (DateTime.Now.AddDays(1)).Day.ToString().Length == 1 ? "0" + (DateTime.Now.AddDays(1)).Day.ToString() : (DateTime.Now.AddDays(1)).Day.ToString());
            sb.Append("&");
            // Today's day of month, padded the same way.
            sb.AppendFormat(@"jourAllerFin={0}", (DateTime.Now).Day.ToString().Length == 1 ? "0" + (DateTime.Now).Day.ToString() : (DateTime.Now).Day.ToString());
            sb.Append("&");
            DateTime nextMonth = DateTime.Now.AddMonths(10);
            // Current year followed by the two-digit month, so March gives the year followed by
            // "03".
            sb.AppendFormat(@"moisAllerOrigine={0}", DateTime.Now.Year.ToString() + ((DateTime.Now).Month.ToString().Length == 1 ? "0" + (DateTime.Now).Month.ToString() : (DateTime.Now).Month.ToString()));
            sb.Append("&");
            // The same year-and-month form for ten months from now, which moves into the next year
            // once the current month is past February.
            sb.AppendFormat(@"moisAllerFin={0}", (nextMonth.Year.ToString()) + ((nextMonth.Month.ToString().Length == 1) ? "0" + nextMonth.Month.ToString() : nextMonth.Month.ToString()));
            sb.Append("&");
            sb.AppendFormat("vp={0}", "true");
            sb.Append("&");
            sb.AppendFormat("typeRecherche={0}", "prix");
            sb.Append("&");
            sb.AppendFormat("rechercheEscaleDepart={0}", "");
            sb.Append("&");
            sb.AppendFormat("rechercheEscaleArrivee={0}", "");
            sb.Append("&");
            sb.AppendFormat("valeurAeroportArrivee={0}", "");
            sb.Append("&");
            sb.AppendFormat("aeroportArriveeCache={0}", "");
            sb.Append("&");
            sb.AppendFormat("heureAller={0}", "0");
            sb.Append("&");
            sb.AppendFormat("heureRetour={0}", "0");
            sb.Append("&");
            // Flexibility flags send "3" when set and "0" otherwise; the F-prefixed fields below
            // follow the same flags.
            sb.AppendFormat("nbJourFlexibiliteAller={0}", query.FlexibilityDeparture ? "3" : "0");
            sb.Append("&");
            //this is not really the flexibility this relate directly to heureOuFlexibiliteRetour
            sb.AppendFormat("nbJourFlexibiliteRetour={0}", query.FelxibilityReturn ? "3" : "0");
            sb.Append("&");
            // Departure day and month come from the query's date helpers, the month as the year
            // followed by GetTwoLetterMonth.
            sb.AppendFormat("jourAller={0}", query.Departure.Date.GetTwoLetterDay());
            sb.Append("&");
            sb.AppendFormat("moisAller={0}", query.Departure.Date.Year + query.Departure.Date.GetTwoLetterMonth());
            sb.Append("&");
            sb.AppendFormat("heureOuFlexibiliteAller={0}", query.FlexibilityDeparture ? "F3" : "F0");
            sb.Append("&");

            // Return day and month are sent only for RoundTrip; the return flexibility field after
            // this block is always sent.
            if (query.TripType == AirplaneTripType.RoundTrip)
            {
                sb.AppendFormat("jourRetour={0}", query.Return.Date.GetTwoLetterDay());
                sb.Append("&");
                sb.AppendFormat("moisRetour={0}", query.Return.Date.Year + query.Return.Date.GetTwoLetterMonth());
                sb.Append("&");
            }

            sb.AppendFormat("heureOuFlexibiliteRetour={0}", query.FelxibilityReturn ? "F3" : "F0");
            sb.Append("&");
            //准备购买的总人数的按钮
            sb.AppendFormat("nbPassagers={0}", "6");
            sb.Append("&");

            //add Adults
            for (int i = 1; i <= query.PassengerAmountAdults; i++)
            {
                // Adults fill slots 1 to PassengerAmountAdults with "ADT".
                sb.AppendFormat("listeTypoPassager" + i + "={0}", "ADT");
                sb.Append("&");
                //多少个乘客购买的按钮 
                if (query.PassengerAmountInfants > i - 1)
                {
                    // Slot i gets an infant flag while i is at most PassengerAmountInfants, so 2
                    // adults and 1 infant flag slot 1 only.
                    sb.AppendFormat("bebePassager" + i + "={0}", "on");
                    sb.Append("&");
                }
            }

            //add children
            for (int i = query.PassengerAmountAdults + 1;
                 i <= query.PassengerAmountAdults + query.PassengerAmountChildern;
                 i++)
            {
                // Children take the slots right after the adults, marked "CHD" and never flagged
                // with an infant.
                sb.AppendFormat("listeTypoPassager" + i + "={0}", "CHD");
                sb.Append("&");
            }

            //add Youth
            for (int i = query.PassengerAmountAdults + query.PassengerAmountChildern + 1;
                 i <= query.PassengerAmountAdults + query.PassengerAmountChildern + query.PassengerAmountYouth;
                 i++)
            {
                // Youths take the slots after the children, marked "YTH_MAJ".
                sb.AppendFormat("listeTypoPassager" + i + "={0}", "YTH_MAJ");
                sb.Append("&");
                // Youth slots continue the numbering after children; a youth with an infant
                // adds the bebePassager flag of its own slot.
                if (query.PassengerAmountInfants > i - 1 - query.PassengerAmountChildern)
                {
                    // With 1 adult, 1 child, 1 youth and 2 infants, youth slot 3 gives 2 > 3 - 1 -
                    // 1 = 1, so bebePassager3 is sent along with bebePassager1.
                    sb.AppendFormat("bebePassager" + i + "={0}", "on");
                    sb.Append("&");
                }

            }

            //add none
            if ((query.PassengerAmountAdults + query.PassengerAmountChildern + query.PassengerAmountYouth) < 6)
            {
                // Slots after the last passenger up to 6 are sent as "NONE"; six or more
                // passengers add none, and more than six produce slots past 6.
                for (int i = query.PassengerAmountAdults + query.PassengerAmountChildern +
                             query.PassengerAmountYouth + 1; i <= 6; i++)
                {
                    sb.AppendFormat("listeTypoPassager" + i + "={0}", "NONE");
                    sb.Append("&");
                }
            }

            // The cabin code chosen at the top goes last, followed by a trailing '&'.
            sb.AppendFormat("cabine={0}", cabinClass);
            sb.Append("&");

            // The result is used both as the search post in GetItems and as the stored redirect
            // data of one-way itineraries.
            return sb.ToString();
        }


        /// <summary>
        /// Every logged error carries the qualified name and a text snapshot of the current query;
        /// building that snapshot reads the query field.
        /// </summary>
        private void LogError(Exception ex)
        {
            SaveError(qulifiedName, ex, FormSearchQueryDetails());
        }


        /// <summary>
        /// Renders the main query fields as "Name=value" pairs joined by ';', with no separator
        /// after the last pair, for example "CabinClass=...;Departure=...;...;TripType=...".
        /// </summary>
        public string FormSearchQueryDetails()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("CabinClass={0}", query.CabinClass);
            builder.Append(";");
            builder.AppendFormat("Departure={0}", query.Departure.Date);
            builder.Append(";");
            builder.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            builder.Append(";");
            builder.AppendFormat("From={0}", query.From);
            builder.Append(";");
            builder.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            builder.Append(";");
            builder.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            builder.Append(";");
            builder.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            builder.Append(";");
            builder.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            builder.Append(";");
            builder.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            builder.Append(";");
            // The return date is written for every trip type, one-way included.
            builder.AppendFormat("Return={0}", query.Return.Date);
            builder.Append(";");
            builder.AppendFormat("To={0}", query.To);
            builder.Append(";");
            // TripType is the last pair, so the string ends without a ';'.
            builder.AppendFormat("TripType={0}", query.TripType);
            return builder.ToString();
        }

    }
}
