/*
 * Runs a flight search against one merchant's web pages and turns the result page into itinerary
 * results saved in a shared cache. GetItems sets the thread culture, stores the caller's session
 * key and query, fetches the search page to read the server's session id, builds the result URL
 * with CreateQueryString, downloads that page as code page 1252 and converts it to XHTML for
 * ExtractItems. ExtractItems loads the XHTML, removes this merchant's empty placeholder results
 * from the cache, then uses XPath to build one result per flight row with an outbound flight and,
 * for round trips, a return flight and fare, saving each complete one. The query, the session key
 * and the URL are fields written by GetItems and read by the other methods, so GetItems has to run
 * first. Failures are passed to LogError instead of being thrown out of GetItems or ExtractItems.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Reflection;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.Basic.Flight;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Basic.Currency;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common.Exceptions;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    /// <summary>
    /// Bucherreisen.de Flight Merchant
    /// </summary>
    [Serializable]
    public class Bucherreisen : TemplateBase, ITemplateBase
    {

        #region private fields

        /// <summary>
        /// Prefix of the result-page address; GetItems appends the server session id and the query
        /// string to it.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string baseUrl = "http://www5.bucherreisen.de/bu/nurflugergebnis.jsp;jsessionid=";
        /// <summary>
        /// Starts as the search-page address; GetItems replaces it with the full result URL, and
        /// that URL is then written as the redirect path of every result.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string uri = "http://www5.bucherreisen.de/bu/nurflug.jsp";
        /// <summary>
        /// The caller's session id passed to GetItems, used for cache keys and as each result's
        /// UserSessionId; it is separate from the server session id read from the page.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private string currenSessionKey;
        /// <summary>
        /// Defaults to 30 and is replaced only by a positive maxItems in GetItems.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private int maxItemsToCollect = 30;
        /// <summary>
        /// The caller's query cast to AirplaneQuery by GetItems; ExtractItems, CreateQueryString
        /// and FormSearchQueryDetails all read it.
        /// </summary>
        private AirplaneQuery query;
        /// <summary>
        /// Created anew on every GetItems call and used for both page downloads and the XHTML
        /// conversion.
        /// </summary>
        private WebHelper webHelper;
        /// <summary>
        /// Short merchant name returned by Name.
        /// </summary>
        private string locName = "Bucherreisen";
        /// <summary>
        /// Fully qualified type name, returned by QulifiedName and passed as the source name when
        /// LogError saves an error.
        /// </summary>
        private string qulifiedName = @"FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Bucherreisen";
        /// <summary>
        /// Returned by PresentationName and written as NumberMerchant on every outbound and return
        /// flight.
        /// </summary>
        private string presentationName = @"http://www.bucherreisen.de/";

        #endregion
        #region properties

        /// <summary>
        /// Gets the bare name of the template merchant.
        /// </summary>
        /// <value>The name.</value>
        public override string Name
        {
            get
            {
                return locName;
            }
        }

        /// <summary>
        /// Gets the qulified namef of the template.
        /// </summary>
        /// <value>The name.</value>
        public override string QulifiedName
        {
            get
            {
                return qulifiedName;
            }
        }

        /// <summary>
        /// Gets the presentation name.
        /// </summary>
        /// <value>The name of the presentation.</value>
        public override string PresentationName
        {
            // DebuggerStepThrough makes the debugger step over this getter instead of stopping
            // inside it.
            [DebuggerStepThrough()]
            get { return presentationName; }
        }
        #endregion
        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Bucherreisen"/> class.
        /// </summary>
        public Bucherreisen()
        {
        }
        #endregion
        #region methods

        /// <summary>
        /// Searches the and retrieve the available flight.
        /// </summary>
        /// <param name="query">The query.</param>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "queryStringParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "scriptcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "content")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "baseURI")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempContent")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nStartIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "nEndIndex")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "locURI")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tempcontent")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            // All the work sits in one try, so a failed download, a page without the session
            // marker or a query of the wrong type is logged and the method returns with nothing
            // saved.
            try
            {
                // Both cultures stay set on the current thread after the method returns; later
                // culture-sensitive calls on this thread, such as System.DateTime.Parse of the
                // date text and Convert.ToString of the fare in ExtractItems, use them.
                System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;
            
                // Zero or a negative value leaves the previous limit in place.
                if (maxItems > 0)
                    this.maxItemsToCollect = maxItems;
                // Stored in the field because ExtractItems builds its cache key and each result's
                // UserSessionId from the field, not only from its parameter.
                this.currenSessionKey = sessionID;

                // Direct cast: a query that is not an AirplaneQuery throws InvalidCastException,
                // which the catch below logs.
                this.query = (AirplaneQuery)query;
                // A new helper per call, so nothing from an earlier call's downloads is reused.
                webHelper = new WebHelper();

                #region get session id

                string content = string.Empty;
                // This first request only serves to find the server session id in the links of the
                // search page.
                content = webHelper.GetPage(new Uri(uri), "");

                string sessionIDKey = string.Empty;
                // 31 is the length of the marker searched for, so the substring starts on the
                // first character of the session id that follows it.
                sessionIDKey = content.Substring(content.IndexOf("nurflugergebnis.jsp;jsessionid=") + 31);
                // The id ends one character before the first ">", which drops the closing quote of
                // the attribute: for text ABC123"> the id is ABC123.
                sessionIDKey = sessionIDKey.Substring(0, sessionIDKey.IndexOf(">") - 1);
                
                // The URL is prefix + server session id + query string, and the query string
                // already starts with "?".
                uri = baseUrl + sessionIDKey + CreateQueryString(this.query);
                // The result page is decoded with code page 1252, the Windows Western European
                // encoding.
                Encoding enc = Encoding.GetEncoding(1252);
                content = webHelper.GetPage(new Uri(uri), "", enc);
                // XmlDocument.LoadXml in ExtractItems needs well-formed markup, which the
                // converted XHTML provides.
                content = webHelper.ConvertToXHtml(content);

                #endregion

                // The caller's session key is passed on here, not the server session id read from
                // the page.
                ExtractItems(content, currenSessionKey);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Extracts the data from html content and represent it to the <see cref="ItineraryResultBase"/> object.
        /// </summary>
        /// <param name="content">The content of the page in xHTML format.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "detailcontent")]
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "strPostParameter")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stringbuilder1")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // A null content or session key is logged and the method returns before the cache is
            // touched.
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

            try
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on markup that is not well formed; the outer catch logs it and
                // nothing is extracted.
                doc.LoadXml(content);

                // The parsed document is saved under the session key before any result is
                // extracted, so it is kept even if extraction fails later.
                base.SaveData(doc, currentSessionKey);

                XmlElement docElement = doc.DocumentElement;
                // Each match is one result table at this fixed path. The flight loop starts at
                // index 1, so the first match is never read as a flight block and at least two
                // matches are needed before anything is extracted.
                XmlNodeList rootNodes = docElement.SelectNodes("/html/body/div/link/div/table/tr/td/table/tr/td/div/table[@class='flightResultTable']");
                XPath xPath = new XPath();

                if (rootNodes != null && rootNodes.Count > 1)
                {
                    // The key combines the caller's session key and the query id, and the same key
                    // is used to read and to write the shared cache below.
                    string cacheKey = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
                    SearchItemCache cache = GetAvailableItemToMemCached(cacheKey);

                    // Walking backwards lets Remove take out entries without shifting the ones
                    // still to be visited; only entries of this merchant with HasResults false go,
                    // and other merchants' entries stay.
                    if (cache != null && cache.Result != null && cache.Result.Count > 0)
                    {
                        for (int i = cache.Result.Count - 1; i >= 0; i--)
                        {
                            ItineraryResultBase data = cache.Result[i];
                            if (!data.HasResults && data.MerchantID == MerchantId)
                            {
                                cache.Result.Remove(data);
                            }
                        }
                    }

                    // The cache is written back whether or not anything was removed, and also when
                    // the lookup returned null.
                    base.SaveAvailableItemSharedCache(cacheKey, cache);

                    // These four strings hold the outbound departure and arrival and the return
                    // departure and arrival. They are declared outside the row loop, so a value
                    // read for one row stays as the default for later rows unless overwritten.
                    string iataToCode = string.Empty;
                    string iataFromString = string.Empty;
                    string iataToString = string.Empty;
                    string iataReturnString = string.Empty;

                    // For round trips the route header of the first table gives the default
                    // outbound and return arrivals.
                    if (query.TripType == AirplaneTripType.RoundTrip)
                    {
                        // The header text has the form "A - B"; replacing "- " with ";" gives "A
                        // ;B", and the trimmed part after ";" becomes the outbound arrival "B".
                        iataFromString = "/html/body/div/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr[2]/td[1]/table/tr[2]/td[2]/text()";
                        iataFromString = xPath.RunXPathExpressionText(doc, iataFromString, false);
                        iataFromString = iataFromString.Replace("- ", ";");
                        iataToString = iataFromString.Split(";".ToCharArray())[1].Trim();

                        // The return header sits in the third cell of the same table, and its part
                        // after the dash becomes the return arrival.
                        iataReturnString = "/html/body/div/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr/td[3]/table/tr[2]/td[2]/text()";
                        iataReturnString = xPath.RunXPathExpressionText(doc, iataReturnString, false);
                        iataReturnString = iataReturnString.Replace("- ", ";");
                        iataToCode = iataReturnString.Split(";".ToCharArray())[1].Trim();
                    }

                    // Block i is match i of rootNodes, page table i+1 and form i, because XPath
                    // positions start at 1; for the first flight block, i = 1 reads table[2] and
                    // form[1].
                    for (int i = 1; i < rootNodes.Count; i++)
                    {
                        string airline = string.Empty;

                        // With exactly one logo image the airline is the image file name up to its
                        // first underscore: a src ending in /img/xy_small.gif gives xy_small.gif
                        // and then xy. With none or several images the span text of the block is
                        // used instead.
                        XmlNodeList airLineImgs = docElement.SelectNodes(string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/table[{0}]/tbody/tr/td/img", i + 1));
                        if (airLineImgs.Count == 1)
                        {
                            XmlElement airLineImg = (XmlElement)airLineImgs.Item(0);

                            airline = airLineImg.Attributes["src"].Value;
                            airline = airline.Substring(airline.LastIndexOf("/") + 1);
                            airline = airline.Substring(0, airline.IndexOf("_"));
                        }
                        else
                        {
                            airline = string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/table[{0}]/tbody/tr/td/span/text()", i + 1);
                            airline = xPath.RunXPathExpressionText(doc, airline, false);
                        }

                        // One logo code is replaced by a full airline name; every other code stays
                        // as read from the page.
                        if (airline == "amair")
                        {
                            airline = "American Airlines";
                        }

                        string flightRowsXPath = string.Empty;
                        // For the two airline codes named here, round-trip rows sit in a nested
                        // table in the first cell of row 1 of the form, outbound on the left
                        // (td[1]) and return on the right (td[3]); every other airline has its
                        // rows directly in the form's table body.
                        if ((airline == "ltu" || airline == "airberlin") && query.TripType == AirplaneTripType.RoundTrip)
                            flightRowsXPath = string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[1]/td[1]/table/tr[@class='flightResultIteratorRow']", i);
                        else
                            flightRowsXPath = string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[@class='flightResultIteratorRow']", i);


                        // Each matched row starts one itinerary; j counts from 1 so it can be used
                        // directly as an XPath position.
                        XmlNodeList flightsFrom = docElement.SelectNodes(flightRowsXPath);
                        // For the two split-layout codes on round trips the body increments j once
                        // more, so each itinerary uses two row positions: the route text comes
                        // from row j+1 and the times from row j.
                        for (int j = 1; j <= flightsFrom.Count; j++)
                        {
                            // HasResults is set true here, which keeps these results apart from
                            // the placeholders removed from the cache above.
                            ItineraryResultBase itineraryResult = new ItineraryResultBase();
                            itineraryResult.HasResults = true;
                            itineraryResult.FareDestinationBack = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                            itineraryResult.FareDestinationTo = new List<FenriTor.Indexus.ObjectModel.Basic.Flight.Flight>();
                            itineraryResult.AffiliatePath = TemplateAffliliatePath;
                            // The redirect path is the full result URL that GetItems built,
                            // session id included.
                            itineraryResult.RedirectData.Path = uri;
                            // The redirect carries no cookies.
                            itineraryResult.RedirectData.CookieCollection = null;
                            itineraryResult.UserSessionId = currenSessionKey;
                            itineraryResult.MerchantID = MerchantId;
                            itineraryResult.TemplateID = TemplateId;

                            // For round trips the outbound departure airport is read per row.
                            if (query.TripType == AirplaneTripType.RoundTrip)
                            {
                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    // The pattern is rebuilt because the return part of the
                                    // previous row switched flightRowsXPath to the return table;
                                    // without this the outbound text would be read from the wrong
                                    // table.
                                    flightRowsXPath = string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[1]/td[1]/table/tr[@class='flightResultIteratorRow']", i);
                                    // Replacing the class predicate with {0} turns the row pattern
                                    // into a positional one: tr[@class='flightResultIteratorRow']
                                    // becomes tr[{0}], and j = 1 selects tr[2]. The position
                                    // counts every row of that table, not only rows with the
                                    // class.
                                    iataFromString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j + 1);
                                    iataFromString += "/td[2]/text()";
                                }
                                else
                                {
                                    // Rebuilt with the same pattern as the row selection, since
                                    // this variable is reused and changed further down.
                                    flightRowsXPath = string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[@class='flightResultIteratorRow']", i);
                                    iataFromString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    iataFromString += "/td[1]/table/tr/td[2]/br/text()";
                                }

                                iataFromString = xPath.RunXPathExpressionText(doc, iataFromString, false);
                                // Keeps the text after the first space, so "ab XYZ" gives "XYZ".
                                // Text without a space makes Substring throw, and the outer catch
                                // then stops all remaining rows and blocks.
                                iataFromString = iataFromString.Substring(iataFromString.IndexOf(" ")).Trim();
                            }
                            else
                            {
                                // One-way route cells read "from / to"; each side keeps the text
                                // after its first space, so "ab XXX / cd YYY" gives departure
                                // "XXX" and arrival "YYY".
                                string iataString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                iataString += "/td[1]/table/tr[2]/td[2]/text()";
                                iataString = xPath.RunXPathExpressionText(doc, iataString, false);
                                // The literal entity text "&nbsp;" is removed because the
                                // converted page may keep it as text instead of a space.
                                iataString = iataString.Replace("&nbsp;", "");
                                iataFromString = iataString.Split("/".ToCharArray())[0].Trim();
                                iataFromString = iataFromString.Substring(iataFromString.IndexOf(" ")).Trim();
                                iataToString = iataString.Split("/".ToCharArray())[1].Trim();
                                iataToString = iataToString.Substring(iataToString.IndexOf(" ")).Trim();
                            }

                            // When a row gives no departure or no arrival, the header of the first
                            // table fills only the missing one: its part before the dash is the
                            // departure and its part after the dash the arrival.
                            if (string.IsNullOrEmpty(iataFromString) || string.IsNullOrEmpty(iataToString))
                            {
                                string iataString = string.Empty;
                                iataString = "/html/body/div/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr[2]/td[1]/table/tr[2]/td[2]/text()";
                                iataString = xPath.RunXPathExpressionText(doc, iataString, false);
                                iataString = iataString.Replace("- ", ";");
                                if (string.IsNullOrEmpty(iataFromString))
                                    iataFromString = iataString.Split(";".ToCharArray())[0].Trim();
                                if (string.IsNullOrEmpty(iataToString))
                                    iataToString = iataString.Split(";".ToCharArray())[1].Trim();
                            }

                            // New date-time holders for every row, so no time of one row carries
                            // over into the next.
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime departureTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime arrivalTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime flyTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();

                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime returnDepartureTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime returnArrivalTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();
                            FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime returnFlyTime = new FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime();

                            string dateCellText = string.Empty;
                            string dateText = string.Empty;
                            string departureTimeText = string.Empty;

                            string flightsString = string.Empty;

                            TimeSpan timeSpan = new TimeSpan();

                            FenriTor.Indexus.ObjectModel.Basic.Flight.Flight outBoundFlight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                            outBoundFlight.FlightInformation = new FlightInformation();

                            FenriTor.Indexus.ObjectModel.Basic.Flight.Flight retBoundFlight = new FenriTor.Indexus.ObjectModel.Basic.Flight.Flight();
                            retBoundFlight.FlightInformation = new FlightInformation();

                            // The time cell reads "weekday, date, HH:MM - HH:MM": the second comma
                            // part is the date and the third the time range. For "Mo, 12.05.08,
                            // 07:30 - 09:45" this gives date 12.05.08, departure 07:30 and arrival
                            // 09:45.
                            if ((airline == "ltu" || airline == "airberlin") && query.TripType == AirplaneTripType.RoundTrip)
                            {
                                dateCellText = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                dateCellText += "/td[2]/text()";
                                dateCellText = xPath.RunXPathExpressionText(doc, dateCellText, false);
                                // A row without time text is skipped, and the itinerary started
                                // for it is dropped unsaved.
                                if (string.IsNullOrEmpty(dateCellText))
                                    continue;
                                dateText = dateCellText.Split(",".ToCharArray())[1].Trim();
                                departureTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                string arrivalTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                // int.Parse throws on a time without digits or without a colon,
                                // and the outer catch then ends the whole extraction.
                                departureTime.Time = new Time(int.Parse(departureTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(departureTimeText.Split(":".ToCharArray())[1].Trim()));

                                // The date is first parsed with the thread culture set in
                                // GetItems. If that fails it is read as day.month.year with the
                                // month name passed to HelperDateTime.MapGermanMonth and 2000
                                // added to a two-digit year. If both fail the error is logged and
                                // the row goes on with the Date the new object already holds.
                                try
                                {
                                    departureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(System.DateTime.Parse(dateText));
                                }
                                catch
                                {
                                    try
                                    {
                                        departureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(dateText.Split(".".ToCharArray())[0].Trim()), HelperDateTime.MapGermanMonth(dateText.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(dateText.Split(".".ToCharArray())[2].Trim()));
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex);
                                    }
                                }

                                arrivalTime.Time = new Time(int.Parse(arrivalTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(arrivalTimeText.Split(":".ToCharArray())[1].Trim()));
                                // The arrival date is the departure date; below, an overnight
                                // arrival gets a new date one day later.
                                System.DateTime dTime1 = new System.DateTime(departureTime.Date.Year, departureTime.Date.Month, departureTime.Date.Day);
                                // This Date constructor takes day, month and year in that order.
                                arrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.Day, dTime1.Month, dTime1.Year);

                                // Departure and arrival are compared as times of day only; their
                                // dates are not involved.
                                TimeSpan time1 = new TimeSpan(departureTime.Time.Hour, departureTime.Time.Minute, departureTime.Time.Second);
                                TimeSpan time2 = new TimeSpan(arrivalTime.Time.Hour, arrivalTime.Time.Minute, arrivalTime.Time.Second);

                                // When arrival is not later than departure, midnight is assumed to
                                // be crossed and the arrival is on the next day (a month or year
                                // end included). For example, 22:30 to 01:15 gives 24:00 − 22:30 +
                                // 01:15 = 2:45. Equal times give a whole day.
                                if (time2 > time1)
                                    timeSpan = time2 - time1;
                                else
                                {
                                    timeSpan = new TimeSpan(24, 0, 0) - time1 + time2;
                                    arrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.AddDays(1));
                                }
                                // The hours are counted in whole, so the whole day of equal times
                                // is kept as 24:00.
                                flyTime.Time = new Time((int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);

                                // The flight numbers are in the third child element of the row
                                // (Item(2) counts from zero).
                                flightsString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                flightsString += "/*";
                                XmlNodeList rowCells = doc.SelectNodes(flightsString);
                                XmlElement flightNumberCell = (XmlElement)rowCells.Item(2);
                                flightsString = flightNumberCell.InnerText.Trim();
                            }
                            else
                            {
                                // In the single-table layout the time text sits in the second cell
                                // of the nested table in the row's first cell.
                                dateCellText = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                dateCellText += "/td[1]/table/tr/td[2]/text()";
                                dateCellText = xPath.RunXPathExpressionText(doc, dateCellText, false);
                                if (string.IsNullOrEmpty(dateCellText))
                                    continue;
                                // The same comma and dash layout as in the split branch is
                                // expected here, with the same date fallback and overnight rule
                                // below.
                                dateText = dateCellText.Split(",".ToCharArray())[1].Trim();
                                departureTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                string arrivalTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                departureTime.Time = new Time(int.Parse(departureTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(departureTimeText.Split(":".ToCharArray())[1].Trim()));

                                try
                                {
                                    departureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(System.DateTime.Parse(dateText));
                                }
                                catch
                                {
                                    try
                                    {
                                        departureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(dateText.Split(".".ToCharArray())[0].Trim()), HelperDateTime.MapGermanMonth(dateText.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(dateText.Split(".".ToCharArray())[2].Trim()));
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex);
                                    }
                                }

                                arrivalTime.Time = new Time(int.Parse(arrivalTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(arrivalTimeText.Split(":".ToCharArray())[1].Trim()));
                                System.DateTime dTime1 = new System.DateTime(departureTime.Date.Year, departureTime.Date.Month, departureTime.Date.Day);
                                arrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.Day, dTime1.Month, dTime1.Year);

                                TimeSpan time1 = new TimeSpan(departureTime.Time.Hour, departureTime.Time.Minute, departureTime.Time.Second);
                                TimeSpan time2 = new TimeSpan(arrivalTime.Time.Hour, arrivalTime.Time.Minute, arrivalTime.Time.Second);

                                if (time2 > time1)
                                    timeSpan = time2 - time1;
                                else
                                {
                                    timeSpan = new TimeSpan(24, 0, 0) - time1 + time2;
                                    arrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.AddDays(1));
                                }
                                flyTime.Time = new Time((int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);

                                // In this layout the flight numbers are the third child of the
                                // nested row in the first cell.
                                flightsString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                flightsString += "/td[1]/table/tr/*";
                                XmlNodeList rowCells = doc.SelectNodes(flightsString);
                                XmlElement flightNumberCell = (XmlElement)rowCells.Item(2);
                                flightsString = flightNumberCell.InnerText.Trim();
                            }

                            // The outbound flight collects the airline, the route read above, the
                            // times and the flight number text of this row.
                            outBoundFlight.NumberMerchant = PresentationName;
                            outBoundFlight.Airline = airline;
                            outBoundFlight.FlightInformation.DepartureFrom = iataFromString;
                            outBoundFlight.FlightInformation.ArrivalAt = iataToString;
                            // Stops are counted as commas in the flight number text: "XY 123, XY
                            // 456" splits into two parts and gives 1 stop, a single number gives
                            // 0.
                            outBoundFlight.FlightInformation.AddNoOfStops = flightsString.Split(",".ToCharArray()).Length - 1;
                            outBoundFlight.FlightInformation.AddFlyTime = flyTime.Time;
                            outBoundFlight.FlightInformation.DepartureDateTime = departureTime;
                            outBoundFlight.FlightInformation.ArrivalDateTime = arrivalTime;
                            outBoundFlight.NumberNum = flightsString;
                            // Only the outbound list is filled for one-way trips; the save check
                            // below accepts that.
                            itineraryResult.FareDestinationTo.Add(outBoundFlight);

                            // The return leg and round-trip fare are read only for round trips.
                            if (query.TripType == AirplaneTripType.RoundTrip)
                            {
                                // For the split layout the pattern now points at the return table
                                // in the third cell; the next row switches it back before reading
                                // outbound data.
                                if (airline == "ltu" || airline == "airberlin")
                                    flightRowsXPath = string.Format("/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr[1]/td[3]/table/tr[@class='flightResultIteratorRow']", i);

                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    // As for the outbound leg, the split layout takes the return
                                    // departure from row j+1.
                                    iataReturnString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j + 1);
                                    iataReturnString += "/td[2]/text()";
                                }
                                else
                                {
                                    // The single-table layout reads the return departure from the
                                    // third cell of the same row j.
                                    iataReturnString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    iataReturnString += "/td[3]/table/tr/td[1]/br/text()";
                                }

                                iataReturnString = xPath.RunXPathExpressionText(doc, iataReturnString, false);
                                // If the return departure text or the return arrival read from the
                                // header is empty, the first table's return header fills only the
                                // missing one, left of the dash for departure and right of it for
                                // arrival; otherwise the row text keeps only what follows its
                                // first space.
                                if (string.IsNullOrEmpty(iataReturnString) || string.IsNullOrEmpty(iataToCode))
                                {
                                    string iataString = string.Empty;
                                    iataString = "/html/body/div/link/div/table/tr/td/table/tr/td/div/table[1]/tbody/tr[2]/td[3]/table/tr[2]/td[2]/text()";
                                    iataString = xPath.RunXPathExpressionText(doc, iataString, false);
                                    iataString = iataString.Replace("- ", ";");
                                    if (string.IsNullOrEmpty(iataReturnString))
                                        iataReturnString = iataString.Split(";".ToCharArray())[0].Trim();
                                    if (string.IsNullOrEmpty(iataToCode))
                                        iataToCode = iataString.Split(";".ToCharArray())[1].Trim();
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(iataReturnString))
                                        iataReturnString = iataReturnString.Substring(iataReturnString.IndexOf(" ")).Trim();
                                }

                                if (airline == "ltu" || airline == "airberlin")
                                {
                                    // The return times of the split layout are in row j of the
                                    // return table, the same row position as the outbound times.
                                    dateCellText = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    dateCellText += "/td[2]/text()";
                                    dateCellText = xPath.RunXPathExpressionText(doc, dateCellText, false);
                                    // The extra increment keeps the two-position step of the split
                                    // layout when this row is skipped; the itinerary built so far,
                                    // outbound flight included, is dropped unsaved.
                                    if (string.IsNullOrEmpty(dateCellText))
                                    {
                                        j++;
                                        continue;
                                    }
                                    // The same date, time and overnight handling as for the
                                    // outbound leg is applied to the return flight.
                                    dateText = dateCellText.Split(",".ToCharArray())[1].Trim();
                                    departureTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                    string arrivalTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                    returnDepartureTime.Time = new Time(int.Parse(departureTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(departureTimeText.Split(":".ToCharArray())[1].Trim()));

                                    try
                                    {
                                        returnDepartureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(System.DateTime.Parse(dateText));
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            returnDepartureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(dateText.Split(".".ToCharArray())[0].Trim()), HelperDateTime.MapGermanMonth(dateText.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(dateText.Split(".".ToCharArray())[2].Trim()));
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError(ex);
                                        }
                                    }

                                    returnArrivalTime.Time = new Time(int.Parse(arrivalTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(arrivalTimeText.Split(":".ToCharArray())[1].Trim()));
                                    System.DateTime dTime1 = new System.DateTime(returnDepartureTime.Date.Year, returnDepartureTime.Date.Month, returnDepartureTime.Date.Day);
                                    returnArrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.Day, dTime1.Month, dTime1.Year);

                                    TimeSpan time1 = new TimeSpan(returnDepartureTime.Time.Hour, returnDepartureTime.Time.Minute, returnDepartureTime.Time.Second);
                                    TimeSpan time2 = new TimeSpan(returnArrivalTime.Time.Hour, returnArrivalTime.Time.Minute, returnArrivalTime.Time.Second);

                                    if (time2 > time1)
                                        timeSpan = time2 - time1;
                                    else
                                    {
                                        timeSpan = new TimeSpan(24, 0, 0) - time1 + time2;
                                        returnArrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.AddDays(1));
                                    }
                                    returnFlyTime.Time = new Time((int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);

                                    // As on the outbound side, the third child of the return row
                                    // holds the flight numbers.
                                    flightsString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    flightsString += "/*";
                                    XmlNodeList rowCells = doc.SelectNodes(flightsString);
                                    XmlElement flightNumberCell = (XmlElement)rowCells.Item(2);
                                    flightsString = flightNumberCell.InnerText.Trim();
                                }
                                else
                                {
                                    // In the single-table layout the return times are in the first
                                    // cell of the nested table in the row's third cell.
                                    dateCellText = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    dateCellText += "/td[3]/table/tr/td[1]/text()";
                                    dateCellText = xPath.RunXPathExpressionText(doc, dateCellText, false);
                                    // No extra increment here, because this layout uses one row
                                    // per itinerary.
                                    if (string.IsNullOrEmpty(dateCellText))
                                        continue;
                                    dateText = dateCellText.Split(",".ToCharArray())[1].Trim();
                                    departureTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[0].Trim();
                                    string arrivalTimeText = dateCellText.Split(",".ToCharArray())[2].Trim().Split("-".ToCharArray())[1].Trim();

                                    returnDepartureTime.Time = new Time(int.Parse(departureTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(departureTimeText.Split(":".ToCharArray())[1].Trim()));

                                    try
                                    {
                                        returnDepartureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(System.DateTime.Parse(dateText));
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            returnDepartureTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(int.Parse(dateText.Split(".".ToCharArray())[0].Trim()), HelperDateTime.MapGermanMonth(dateText.Split(".".ToCharArray())[1].Trim()), 2000 + int.Parse(dateText.Split(".".ToCharArray())[2].Trim()));
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError(ex);
                                        }
                                    }

                                    returnArrivalTime.Time = new Time(int.Parse(arrivalTimeText.Split(":".ToCharArray())[0].Trim()), int.Parse(arrivalTimeText.Split(":".ToCharArray())[1].Trim()));
                                    System.DateTime dTime1 = new System.DateTime(returnDepartureTime.Date.Year, returnDepartureTime.Date.Month, returnDepartureTime.Date.Day);
                                    returnArrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.Day, dTime1.Month, dTime1.Year);

                                    TimeSpan time1 = new TimeSpan(returnDepartureTime.Time.Hour, returnDepartureTime.Time.Minute, returnDepartureTime.Time.Second);
                                    TimeSpan time2 = new TimeSpan(returnArrivalTime.Time.Hour, returnArrivalTime.Time.Minute, returnArrivalTime.Time.Second);

                                    if (time2 > time1)
                                        timeSpan = time2 - time1;
                                    else
                                    {
                                        timeSpan = new TimeSpan(24, 0, 0) - time1 + time2;
                                        returnArrivalTime.Date = new FenriTor.Indexus.ObjectModel.Basic.DateTime.Date(dTime1.AddDays(1));
                                    }
                                    returnFlyTime.Time = new Time((int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);

                                    flightsString = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    flightsString += "/td[3]/table/tr/*";
                                    XmlNodeList rowCells = doc.SelectNodes(flightsString);
                                    // In the nested return row the flight numbers are the second
                                    // child element (Item(1)), one place earlier than on the
                                    // outbound side.
                                    XmlElement flightNumberCell = (XmlElement)rowCells.Item(1);
                                    flightsString = flightNumberCell.InnerText.Trim();
                                }

                                retBoundFlight.NumberMerchant = PresentationName;
                                retBoundFlight.Airline = airline;
                                retBoundFlight.FlightInformation.DepartureFrom = iataReturnString;
                                retBoundFlight.FlightInformation.ArrivalAt = iataToCode;
                                // Return stops use the same comma count as outbound stops.
                                retBoundFlight.FlightInformation.AddNoOfStops = flightsString.Split(",".ToCharArray()).Length - 1;
                                retBoundFlight.FlightInformation.AddFlyTime = returnFlyTime.Time;
                                retBoundFlight.FlightInformation.DepartureDateTime = returnDepartureTime;
                                retBoundFlight.FlightInformation.ArrivalDateTime = returnArrivalTime;
                                retBoundFlight.NumberNum = flightsString;
                                itineraryResult.FareDestinationBack.Add(retBoundFlight);

                               // In the split layout each leg has its own price, and both are
                               // added up into one fare.
                               if (airline == "ltu" || airline == "airberlin")
                                {
                                    itineraryResult.FareComponent = new FareComponent();
                  
                                    // The prices are read from block i's own form, row j of its
                                    // outbound and return tables.
                                    string totalPrice = string.Format(@"/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr/td[1]/table/tr[{1}]/td[5]/text()", i, j);
                                    // The price text has the amount before the first "&nbsp;" and
                                    // the currency after it.
                                    totalPrice = xPath.RunXPathExpressionText(doc, totalPrice, false);
                                    // The currency is everything from seven characters past the
                                    // start of the first "&nbsp;" to the end, trimmed.
                                    string retTotalPriceCurr = totalPrice.Substring(totalPrice.IndexOf("&nbsp;") + 7).Trim();
                                    // The amount is turned from German to invariant form: 1.234,50
                                    // becomes 1234,50 without the thousands dot and then 1234.50
                                    // with a decimal point. Text without "&nbsp;" makes IndexOf
                                    // return -1 and Substring throw, which ends the extraction.
                                    totalPrice = totalPrice.Substring(0, totalPrice.IndexOf("&nbsp;"));
                                    totalPrice = totalPrice.Replace(".", "");
                                    totalPrice = totalPrice.Replace(",", ".");

                                    // The return price is read from row j of the return table in
                                    // the third cell; its currency is not read, as the outbound
                                    // currency is used for the total.
                                    string returnTotalPrice = string.Format(@"/html/body/div/link/div/table/tr/td/table/tr/td/div/form[{0}]/table/tbody/tr/td[3]/table/tr[{1}]/td[5]/text()", i, j);
                                    returnTotalPrice = xPath.RunXPathExpressionText(doc, returnTotalPrice, false);
                                    returnTotalPrice = returnTotalPrice.Substring(0, returnTotalPrice.IndexOf("&nbsp;"));
                                    returnTotalPrice = returnTotalPrice.Replace(".", "");
                                    returnTotalPrice = returnTotalPrice.Replace(",", ".");

                                    // The total is (outbound price + return price) × (adults +
                                    // children); infants are not counted. For 100.50 and 80.00
                                    // with two such passengers the fare is 361.5. Convert.ToString
                                    // formats with the thread culture set in GetItems, so a
                                    // culture with decimal commas gives 361,5.
                                    string fare = Convert.ToString((double.Parse(totalPrice, CultureInfo.InvariantCulture) + double.Parse(returnTotalPrice, CultureInfo.InvariantCulture)) * (query.PassengerAmountAdults + query.PassengerAmountChildern));
                                    
                                    // ParseCurrency receives the amount with the currency
                                    // appended; its result is used only when it splits on a space
                                    // into exactly an amount and a currency, and otherwise
                                    // FareAmountTotal stays null.
                                    string[] retFareValue = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(fare + retTotalPriceCurr).Split(' ');
                                    if (retFareValue != null && retFareValue.Length == 2)
                                    {
                                        itineraryResult.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(retFareValue[0], retFareValue[1]);
                                    }

                                    // The second increment of j for the split layout, together
                                    // with the loop's own increment, moves two row positions per
                                    // itinerary.
                                    j++;
                                }
                                else
                                {
                                    itineraryResult.FareComponent = new FareComponent();

                                    // The single-table round-trip fare is in the fourth cell of
                                    // the nested table in the third cell of row j, read as amount,
                                    // space, currency.
                                    string fare = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                    fare += "/td[3]/table/tr/td[4]/text()";
                                    fare = xPath.RunXPathExpressionText(doc, fare, false);
                                    if (fare.Length > 0)
                                    {
                                        // The first token is the amount; the second token is the
                                        // currency, and its first character is dropped before the
                                        // two are passed to ParseCurrency. Text without a space
                                        // makes the [1] index throw, and the outer catch ends the
                                        // extraction.
                                        string fareValue = fare.Split(' ')[0].Trim();
                                        string fareCurrency = fare.Split(' ')[1].Trim();
                                        fareCurrency = "" + fareCurrency.Substring(1);
                                        string[] retFareValue = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(fareValue + fareCurrency).Split(' ');

                                        // ParseCurrency's result is split on a space into the
                                        // amount and the currency code of the total fare.
                                        itineraryResult.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(retFareValue[0], retFareValue[1]);
                                    }
                                }
                            }
                            else
                            {
                                // One-way trips read a single fare per row.
                                itineraryResult.FareComponent = new FareComponent();

                                string fare = string.Format(flightRowsXPath.Replace("@class='flightResultIteratorRow'", "{0}"), j);
                                // One-way fares are in cell td[5] of the first cell's inner table,
                                // with "&nbsp;" separating the amount and the currency.
                                fare += "/td[1]/table/tr/td[5]/text()";
                                fare = xPath.RunXPathExpressionText(doc, fare, false);
                                // The literal "&nbsp;" becomes a space so that the split below
                                // separates amount from currency.
                                fare = fare.Replace("&nbsp;", " ");
                                if (fare.Length > 0)
                                {
                                    string fareValue = fare.Split(' ')[0].Trim();
                                    string fareCurrency = fare.Split(' ')[1].Trim();
                                    // As in the round-trip branch, the first character of the
                                    // currency token is dropped before ParseCurrency.
                                    fareCurrency = "" + fareCurrency.Substring(1);
                                    string[] retFareValue = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(fareValue + fareCurrency).Split(' ');

                                    itineraryResult.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(retFareValue[0], retFareValue[1]);
                                }
                            }

                            // A round trip needs both an outbound and a return flight and a
                            // one-way trip needs an outbound flight, each with a non-empty session
                            // id; rows that fail this are dropped without a log entry.
                            if ((query.TripType == AirplaneTripType.RoundTrip && itineraryResult != null && itineraryResult.UserSessionId.Length > 0 && itineraryResult.FareDestinationBack.Count > 0 && itineraryResult.FareDestinationTo.Count > 0) ||
                                (query.TripType == AirplaneTripType.OneWay && itineraryResult != null && itineraryResult.UserSessionId.Length > 0 &&
                                itineraryResult.FareDestinationTo.Count > 0))
                            {
                                // A null FareAmountTotal means the fare cell was empty or its
                                // parsed text did not split into amount and currency.
                                if (itineraryResult.FareComponent.FareAmountTotal != null)
                                {
                                    // Each accepted itinerary is saved on its own, so results from
                                    // earlier rows stay in the cache if a later row throws.
                                    base.SaveIternaryItemsToCache(itineraryResult, query, currenSessionKey);
                                }
                                else
                                {
                                    // Rows with flights but no fare are logged through the error
                                    // log as an informational entry with the itinerary text, and
                                    // are not saved.
                                    LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine + "From Method '" + MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + itineraryResult.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops all remaining rows and blocks; results saved before it stay
                // in the cache.
                LogError(ex);
            }
        }

        /// <summary>
        /// Gets the child date.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", MessageId = "Member")]
        private static System.DateTime GetChildDate()
        {
            // Every child gets the same birth date: the fifth day of the fifth month in the year
            // fifteen years before the current year; in year Y that is 5 May of Y − 15.
            System.DateTime retDate = System.DateTime.Now;
            retDate = retDate.AddYears(-15);
            return new System.DateTime(retDate.Year, 5, 5);
        }

        /// <summary>
        /// Gets the infant date.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", MessageId = "Member")]
        private static System.DateTime GetInfantDate()
        {
            // Every infant gets the fifth day of the fifth month in the year one before the
            // current year; in year Y that is 5 May of Y − 1.
            System.DateTime retDate = System.DateTime.Now;
			retDate = retDate.AddYears(-1);
			return new System.DateTime(retDate.Year, 5, 5);
        }

        /// <summary>
        /// Creates the query string for searching process using flight.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>The query string of the search process.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private string CreateQueryString(AirplaneQuery query)
        {
            // GetItems sets this field to the same object it passes as the argument, so the check
            // and the argument refer to the same query there; a null field throws
            // ArgumentNullException, which GetItems catches and logs.
            if (this.query == null)
            {
                throw new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).");
            }

            StringBuilder sb = new StringBuilder();
            // The string starts with "?" and every pair is followed by "&", so the finished string
            // ends with a trailing "&".
            sb.Append("?");
            sb.AppendFormat("ibe_pagename={0}", "bucherFlightSearch.do"); sb.Append("&");
            // From and To are appended with their ToString text, without URL encoding.
            sb.AppendFormat("departureAirport={0}", query.From); sb.Append("&");
            sb.AppendFormat("numAdults={0}", query.PassengerAmountAdults); sb.Append("&");
            sb.AppendFormat("destinationAirport={0}", query.To); sb.Append("&");
            // Child i gets three fields named child%5Bi%5D, the URL-encoded form of child[i], with
            // day and month padded to two digits: day 5 becomes "05".
            for (int i = 0; i < query.PassengerAmountChildern; i++)
            {
                sb.AppendFormat("child%5B" + i + "%5D.dobDay={0}", GetChildDate().Day.ToString().Length == 2 ? GetChildDate().Day.ToString() : "0" + GetChildDate().Day.ToString()); sb.Append("&");
                sb.AppendFormat("child%5B" + i + "%5D.dobMonth={0}", GetChildDate().Month.ToString().Length == 2 ? GetChildDate().Month.ToString() : "0" + GetChildDate().Month.ToString()); sb.Append("&");
                sb.AppendFormat("child%5B" + i + "%5D.dobYear={0}", GetChildDate().Year.ToString()); sb.Append("&");
            }

            // Infants continue the same child[] numbering after the children: with one child and
            // one infant, child[0] gets the child date and child[1] the infant date.
            for (int i = query.PassengerAmountChildern; i < (query.PassengerAmountInfants + query.PassengerAmountChildern); i++)
            {
                sb.AppendFormat("child%5B" + i + "%5D.dobDay={0}", GetInfantDate().Day.ToString().Length == 2 ? GetInfantDate().Day.ToString() : "0" + GetInfantDate().Day.ToString()); sb.Append("&");
                sb.AppendFormat("child%5B" + i + "%5D.dobMonth={0}", GetInfantDate().Month.ToString().Length == 2 ? GetInfantDate().Month.ToString() : "0" + GetInfantDate().Month.ToString()); sb.Append("&");
                sb.AppendFormat("child%5B" + i + "%5D.dobYear={0}", GetInfantDate().Year.ToString()); sb.Append("&");
            }

            // When there are fewer than three children and infants together, the remaining slots
            // up to index 2 get fixed placeholder words; with one child, child[1] and child[2] are
            // filled. With three or more the loop does not run.
            for (int i = (query.PassengerAmountInfants + query.PassengerAmountChildern); (query.PassengerAmountInfants + query.PassengerAmountChildern) < 3 && i < 3; i++)
            {
                sb.AppendFormat("child%5B" + i + "%5D.dobDay={0}", "Tag"); sb.Append("&");
                sb.AppendFormat("child%5B" + i + "%5D.dobMonth={0}", "Monat"); sb.Append("&");
                sb.AppendFormat("child%5B" + i + "%5D.dobYear={0}", "Jahr"); sb.Append("&");
            }

            // The oneWay flag is sent only for one-way trips and left out for round trips.
            if (query.TripType == AirplaneTripType.OneWay)
            {
                sb.AppendFormat("oneWay={0}", "on"); sb.Append("&");
            }

            // The start date is written as two-letter day, dot, two-letter month, dot and the full
            // year.
            sb.AppendFormat("startDate={0}", query.Departure.Date.GetTwoLetterDay() + "." + query.Departure.Date.GetTwoLetterMonth() + "." + query.Departure.Date.Year); sb.Append("&");
            if (query.TripType == AirplaneTripType.RoundTrip)
            {
                // The end date is added only for round trips, in the same format as the start
                // date.
                sb.AppendFormat("endDate={0}", query.Return.Date.GetTwoLetterDay() + "." + query.Return.Date.GetTwoLetterMonth() + "." + query.Return.Date.Year); sb.Append("&");
            }

            return sb.ToString();
        }
        /// <summary>
        /// Every error is saved with the qualified type name and the current query summary;
        /// building the summary reads the query field, so it has to be set by GetItems first.
        /// </summary>
        private void LogError(Exception ex)
        {
            base.SaveError(this.qulifiedName, ex, FormSearchQueryDetails());
        }

        /// <summary>
        /// Forms the search query details.
        /// </summary>
        /// <returns></returns>
        public string FormSearchQueryDetails()
        {
            // The summary is a semicolon-separated list of name=value pairs in a fixed order,
            // names spelled as the query's properties; Departure and Return write only their Date
            // part, and Return is written for one-way trips too.
            StringBuilder logMessage = new StringBuilder();
            logMessage.AppendFormat("CabinClass={0}", query.CabinClass); logMessage.Append(";");
            logMessage.AppendFormat("Departure={0}", query.Departure.Date); logMessage.Append(";");
            logMessage.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn); logMessage.Append(";");
            logMessage.AppendFormat("From={0}", query.From); logMessage.Append(";");
            logMessage.AppendFormat("NonstopFlight={0}", query.NonstopFlight); logMessage.Append(";");
            logMessage.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults); logMessage.Append(";");
            logMessage.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern); logMessage.Append(";");
            logMessage.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants); logMessage.Append(";");
            logMessage.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth); logMessage.Append(";");
            logMessage.AppendFormat("Return={0}", query.Return.Date); logMessage.Append(";");
            logMessage.AppendFormat("To={0}", query.To); logMessage.Append(";");
            logMessage.AppendFormat("TripType={0}", query.TripType);
            return logMessage.ToString();
        }

        #endregion
    }
}
