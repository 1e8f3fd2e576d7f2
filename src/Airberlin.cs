/*
 * Fetches a merchant's flight vacancy list for an airplane query, turns its semicolon-separated
 * text into XML tables and saves one priced itinerary per matching row to the search cache.
 * GetItems sets the thread cultures and stores the session id and query in fields. It then builds
 * the request URL, downloads and converts the page, and passes the content to
 * ParseFlightRouteRows. That method splits the content into an outbound and a return block and
 * loads each as a table. It removes this merchant's cached entries that have no results, then
 * builds Flight legs and a fare total per row before saving. The query and currenSessionKey fields
 * are set in GetItems and read by every helper, LogError included, so GetItems must run first.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;


using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.ObjectModel.Basic.Flight;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    using Flight = FenriTor.Indexus.ObjectModel.Basic.Flight.Flight;

    #region class Airberlin
    /// <summary>
    /// Loader for one merchant on top of TemplateBase. It provides the names the base type asks for
    /// and fills the cache with ItineraryResultBase entries for a search session.
    /// </summary>
    [global::System.Serializable]
    public class Airberlin : TemplateBase, ITemplateBase
    {
        

        /// <summary>
        /// Request address for the vacancy list. GetItems appends the query string to this field
        /// itself, so the field holds the full request URL after a call.
        /// </summary>
        private string baseUrl = "http://www.airberlin.com/vacancy_csv.php?";
        /// <summary>
        /// Prefix of each result's redirect path. CreateRedirectQueryString output is appended to
        /// it for every row.
        /// </summary>
        private string redirectUri = "http://ad.zanox.com/ppc/?AFFILIATE_ID&ULP=[[page=abvakanz_c.php&LANG=deu&";
        /// <summary>
        /// Search session id taken from GetItems. It is used as a cache key part, as the SaveData
        /// key and as each result's UserSessionId.
        /// </summary>
        private string currenSessionKey = null;
        /// <summary>
        /// Created anew on each GetItems call and used only there to fetch and convert the page.
        /// </summary>
        private WebHelper webHelper;
        /// <summary>
        /// Returned by the Name property.
        /// </summary>
        private string locName = "Airberlin";

        /// <summary>
        /// Passed to SaveError as the source name of every logged exception.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Airberlin";
        /// <summary>
        /// Returned by PresentationName and copied into every Flight's NumberMerchant.
        /// </summary>
        private string presentationName = "http://www.airberlin.com/";
        /// <summary>
        /// The IQuery from GetItems cast to AirplaneQuery. It stays null until GetItems assigns it,
        /// and every reader of query depends on that.
        /// </summary>
        private AirplaneQuery query = null;

        /// <summary>
        /// Get name of saving file item
        /// </summary>
        public override string Name
        {
            // Returns the fixed short name held in locName.
            get { return this.locName; }
        }

        /// <summary>
        /// Get Qulified name of saving file item
        /// </summary>
        public override string QulifiedName
        {
            get
            {
                // Returns the full type path held in qulifiedName.
                return this.qulifiedName;
            }
        }

        /// <summary>
        /// Shown name of the merchant, also stamped on every Flight built here.
        /// </summary>
        public override string PresentationName
        {
            // DebuggerStepThrough makes the debugger step over this getter instead of into it.
            [System.Diagnostics.DebuggerStepThrough]
            get { return presentationName; }
        }

        /// <summary>
        /// Make new instance of Airberlin
        /// </summary>
        public Airberlin()
        {
        }

        /// <summary>
        /// Get items
        /// </summary>
        /// <param name="query">
        /// Search query
        /// </param>
        /// <param name="maxItems">
        /// The maximum number of items.
        /// </param>
        /// <param name="cInfo">
        /// The c info.
        /// </param>
        /// <param name="sessionID">
        /// The session ID.
        /// </param>
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            
            // Any failure in the cast, the download or the parse reaches the catch below, is
            // logged through LogError and is not rethrown. The caller gets no signal except the
            // missing cache entries.
            try
            {
                // Both thread cultures are set to the caller's culture. Later Convert.ToString
                // calls format amounts using the UI culture, and the per-leg sums are read back
                // with it.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;
                // Stored before parsing because ParseFlightRouteRows, CheckResultWithAvailableItem
                // and the save calls read the session from this field, not from a parameter.
                this.currenSessionKey = sessionID;
                // The cast throws InvalidCastException for any IQuery that is not an
                // AirplaneQuery. The catch below logs it.
                this.query = (AirplaneQuery)query;
                this.webHelper = new WebHelper();
                string content = string.Empty;
                // The query string is appended to the field, not to a local copy, so the request
                // URL is baseUrl plus CreateQueryString output.
                this.baseUrl += this.CreateQueryString(this.query);
                // The page is fetched with an empty second argument to GetPage. The response
                // passes through ConvertToXHtml before parsing, so ParseFlightRouteRows receives
                // the converted text.
                content = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(this.baseUrl), string.Empty));
                // Parses the content and saves results to the cache. This method returns nothing
                // itself.
                ParseFlightRouteRows(content);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

       
        
        /// <summary>
        /// Parse web req for results.
        /// </summary>
        /// <param name="content">
        /// Web response content to parse.
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ParseFlightRouteRows(string content)
        {
            // A null content is reported through LogError, with the current method's signature
            // added to the message.
            if (content == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without " + "verifying whether that argument is null (Nothing in Visual Basic)." + 
                    Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                    new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying " + 
                        "whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + 
                        System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            XmlDocument xmlDocDepature = new XmlDocument();
            XmlDocument xmlDocReturn = new XmlDocument();
            // With XmlResolver set to null, LoadXml does not fetch external DTDs or entities named
            // in the built text.
            xmlDocDepature.XmlResolver = null;
            xmlDocReturn.XmlResolver = null;
            
            
            
            // Every step below runs inside this try. A failed parse in any row ends the whole
            // method at the catch, and rows saved before that point stay in the cache.
            try
            {
            // The outbound block is everything before the first "return". If the marker is absent,
            // IndexOf gives -1 and Substring throws, which the catch below logs.
            String depatureTD = content.Substring(0, content.IndexOf("return"));
            // Skips the six letters of the marker plus two more characters, such as a following
            // line break. "return\r\nX" leaves "X".
            String returnTD = content.Substring(content.IndexOf("return") + 8);
            // An empty block is not loaded, so its XmlDocument stays empty and its DocumentElement
            // stays null.
            if (!string.IsNullOrEmpty(depatureTD))
            {
            // Each line break closes a row and opens the next. The text "a;b\r\nc;d\r\n" becomes
            // "<table><tr><td>a;b</td></tr><tr><td>c;d</td></tr><tr><td>".
            depatureTD = "<table><tr><td>" + depatureTD.Replace("\r\n", "</td></tr><tr><td>");
            // Each semicolon becomes a cell boundary, so "a;b" turns into "a</td><td>b". Column
            // positions in the XPath reads below follow the order of the semicolon-separated
            // fields.
            depatureTD = depatureTD.Replace(";", "</td><td>");
            // Removes the last eight characters, which are the "<tr><td>" opened after the final
            // line break. The block must therefore end with a line break for the table to be well
            // formed.
            depatureTD = depatureTD.Substring(0, depatureTD.Length - 8);
            depatureTD = depatureTD + "</table>";
            // LoadXml throws XmlException if cell text contains markup characters such as "<" or
            // "&", or if the trim above left unbalanced tags. The outer catch logs it.
            xmlDocDepature.LoadXml(depatureTD);
            // The loaded outbound table is handed to SaveData under the session key before any row
            // is read.
            SaveData(xmlDocDepature, this.currenSessionKey);
            }
            if (!string.IsNullOrEmpty(returnTD))
            {
            returnTD = "<table><tr><td>" + returnTD.Replace("\r\n", "</td></tr><tr><td>");
            returnTD = returnTD.Replace(";", "</td><td>");
            returnTD = returnTD.Substring(0, returnTD.Length - 8);
            returnTD = returnTD + "</table>";
            xmlDocReturn.LoadXml(returnTD);
            // The return table goes to SaveData under the same session key as the outbound table.
            SaveData(xmlDocReturn, this.currenSessionKey);
            }
            XmlElement xmlElDepature = xmlDocDepature.DocumentElement;
            // An empty document gives a null node list. The branch choice below depends on that.
            XmlNodeList xmlNodeListDepature = xmlElDepature!=null ? xmlElDepature.SelectNodes("/table/tr") : null;
           

            XmlElement xmlElReturn = xmlDocReturn.DocumentElement;
            // Same as for the outbound list: no return block means a null list.
            XmlNodeList xmlNodeListReturn = xmlElReturn != null ? xmlElReturn.SelectNodes("/table/tr") : null;
            // One XPath helper is shared by every cell read below. Each read passes the document
            // and a row- and column-specific expression.
            XPath xpath = new XPath();
            // Runs before any new result is saved, so the cache pruning affects only entries
            // already present for this session and query.
            this.CheckResultWithAvailableItem();

            // When both tables have rows, outbound row i is paired with return row i. Otherwise
            // the else branch prices outbound rows alone.
            if (xmlNodeListDepature != null && xmlNodeListDepature.Count > 0 && xmlNodeListReturn != null && xmlNodeListReturn.Count > 0)
            {
                // XPath row positions start at 1, so i runs from 1 to Count inclusive. The step is
                // at the end of the loop body, after a row is handled or skipped.
                for (int i = 1; i <= xmlNodeListDepature.Count; )
                {

                    // A fresh result object for each row. It is saved at most once, at the end of
                    // the row.
                    ItineraryResultBase itineraryResultBase = new ItineraryResultBase();
                    itineraryResultBase.FareDestinationBack = new List<Flight>();
                    itineraryResultBase.FareDestinationTo = new List<Flight>();
                    itineraryResultBase.FareComponent = new FareComponent();
                    itineraryResultBase.AffiliatePath = this.TemplateAffliliatePath;
                    // The redirect path is rebuilt for each row from the same query, so every
                    // result of one call gets the same path.
                    itineraryResultBase.RedirectData.Path = this.redirectUri + this.CreateRedirectQueryString(this.query);
                    itineraryResultBase.RedirectData.CookieCollection = null;
                    itineraryResultBase.UserSessionId = this.currenSessionKey;
                    itineraryResultBase.MerchantID = this.MerchantId;
                    itineraryResultBase.TemplateID = this.TemplateId;
                    // Marked as having results. CheckResultWithAvailableItem only removes cached
                    // entries of this merchant whose HasResults is false.
                    itineraryResultBase.HasResults = true;


                    // Cells td[4], td[5], td[3] and td[1] are read into DepartureFrom, ArrivalAt,
                    // the flight number and the date text.
                    string depatureFrom = string.Format("/table/tr[{0}]/td[4]/text()", i);
                    depatureFrom = xpath.RunXPathExpressionText(xmlDocDepature, depatureFrom, false);
                    string arravialfrom = string.Format("/table/tr[{0}]/td[5]/text()", i);
                    arravialfrom = xpath.RunXPathExpressionText(xmlDocDepature, arravialfrom, false);
                    string flightNumber = string.Format("/table/tr[{0}]/td[3]/text()", i);
                    flightNumber = xpath.RunXPathExpressionText(xmlDocDepature, flightNumber, false);
                    // The airline label is derived from the flight number text, not from a
                    // separate column.
                    string AirlineName = this.AirlineName(flightNumber);
                    string departureDateDepature = string.Format("/table/tr[{0}]/td[1]/text()", i);
                    departureDateDepature = xpath.RunXPathExpressionText(xmlDocDepature, departureDateDepature, false);
                    Indexus.ObjectModel.Basic.DateTime.DateTime departureTimeDepature = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                    string departureTimeD = string.Format("/table/tr[{0}]/td[7]/text()", i);
                    departureTimeD = xpath.RunXPathExpressionText(xmlDocDepature, departureTimeD, false);
                    bool isDepartureDay = false;
                    // Only the day of month is compared. A date cell "12.05.14" gives 12, which
                    // matches any query departing on the 12th of any month.
                    try
                    {
                        isDepartureDay = query.Departure.Date.Day ==
                            Int32.Parse(departureDateDepature.Split(".".ToCharArray())[0]);
                    }
                    catch (Exception ex)
                    {
                        // A date cell that does not parse is logged, and isDepartureDay stays
                        // false, so the row is skipped, not the whole table.
                        LogHandler.Error("#1 Airberlin - could not compare departure date", ex);
                    }
                    // Rows whose day differs from the requested departure day produce no result in
                    // this branch.
                    if (isDepartureDay)
                    {

                        // The time cell is split at ":", and the hour and minute parts are parsed.
                        // "07:45" gives 7 and 45. A cell without a colon throws, and the outer
                        // catch stops the loop.
                        departureTimeDepature.Time = new Indexus.ObjectModel.Basic.DateTime.Time(Int32.Parse(departureTimeD.Split(":".ToCharArray())[0].Trim()), Int32.Parse(departureTimeD.Split(":".ToCharArray())[1].Trim()));
                        // The three dot-separated parts of the date are passed in order, with 2000
                        // added to the last. "12.05.14" gives 12, 5 and 2014.
                        departureTimeDepature.Date = new Indexus.ObjectModel.Basic.DateTime.Date(Int32.Parse(departureDateDepature.Split(".".ToCharArray())[0].Trim()), Int32.Parse(departureDateDepature.Split(".".ToCharArray())[1].Trim()), 2000 + Int32.Parse(departureDateDepature.Split(".".ToCharArray())[2].Trim()));
                        Indexus.ObjectModel.Basic.DateTime.DateTime arrivalTimeDepature = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                        string arravialTimeD = string.Format("/table/tr[{0}]/td[8]/text()", i);
                        arravialTimeD = xpath.RunXPathExpressionText(xmlDocDepature, arravialTimeD, false);
                        // The arrival time comes from td[8], parsed the same way as the departure
                        // time.
                        arrivalTimeDepature.Time = new Indexus.ObjectModel.Basic.DateTime.Time(Int32.Parse(arravialTimeD.Split(":".ToCharArray())[0].Trim()), Int32.Parse(arravialTimeD.Split(":".ToCharArray())[1].Trim()));
                        // Arrival gets the departure date; a flight that crosses midnight gets the
                        // next day below. Only the time of day comes from the row.
                        arrivalTimeDepature.Date = departureTimeDepature.Date;
                        TimeSpan addTimeD = new TimeSpan();
                        // TimeSpan values of the two times of day are used only to compare them
                        // and to compute the flight duration.
                        TimeSpan departureTimeSpanD = new TimeSpan(departureTimeDepature.Time.Hour, departureTimeDepature.Time.Minute, departureTimeDepature.Time.Second);
                        TimeSpan arrivalTimeSpanD = new TimeSpan(arrivalTimeDepature.Time.Hour, arrivalTimeDepature.Time.Minute, arrivalTimeDepature.Time.Second);
                        // If arrival is not later than departure, the flight is taken to cross
                        // midnight and lands on the next day (into the next month or year where
                        // needed). For example, departing 22:30 and arriving 01:15 gives 24:00
                        // − 22:30 + 01:15 = 2:45. Equal times give a whole day, kept as 24:00.
                        if (arrivalTimeSpanD > departureTimeSpanD)
                            addTimeD = arrivalTimeSpanD - departureTimeSpanD;
                        else
                        {
                            addTimeD = new TimeSpan(24, 0, 0) - departureTimeSpanD + arrivalTimeSpanD;
                            // System.DateTime.AddDays moves across month and year ends. A
                            // departure on 31.12.14 gives an arrival date of 1.1.2015.
                            arrivalTimeDepature.Date = new Indexus.ObjectModel.Basic.DateTime.Date(new System.DateTime(departureTimeDepature.Date.Year, departureTimeDepature.Date.Month, departureTimeDepature.Date.Day).AddDays(1));
                        }
                        Indexus.ObjectModel.Basic.DateTime.DateTime FlyTimeD = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                        // The whole hours and the minutes are kept; seconds are dropped.
                        FlyTimeD.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)addTimeD.TotalHours, addTimeD.Minutes);

                        // A non-empty td[12] gives one stop and an empty one gives none. AddStops
                        // never returns more than 1.
                        int AddNoOfStopsD = 0;
                        string addNoOfStopsD = string.Format("/table/tr[{0}]/td[12]/text()", i);
                        addNoOfStopsD = xpath.RunXPathExpressionText(xmlDocDepature, addNoOfStopsD, false);
                        AddNoOfStopsD = this.AddStops(addNoOfStopsD);
                        string pEL = string.Format("/table/tr[{0}]/td[12]/text()", i);
                        pEL = xpath.RunXPathExpressionText(xmlDocDepature, pEL, false);
                        // Comma decimals are turned into dots so that the invariant-culture parse
                        // below reads them. "89,99" becomes "89.99".
                        pEL = pEL.Replace(",", ".");
                        string pECH = string.Format("/table/tr[{0}]/td[13]/text()", i);
                        pECH = xpath.RunXPathExpressionText(xmlDocDepature, pECH, false);
                        pECH = pECH.Replace(",", ".");
                        string pEBH = string.Format("/table/tr[{0}]/td[14]/text()", i);
                        pEBH = xpath.RunXPathExpressionText(xmlDocDepature, pEBH, false);
                        pEBH = pEBH.Replace(",", ".");
                        string pETAXAp = string.Format("/table/tr[{0}]/td[15]/text()", i);
                        pETAXAp = xpath.RunXPathExpressionText(xmlDocDepature, pETAXAp, false);
                        pETAXAp = pETAXAp.Replace(",", ".");
                        string pETAXCh = string.Format("/table/tr[{0}]/td[16]/text()", i);
                        pETAXCh = xpath.RunXPathExpressionText(xmlDocDepature, pETAXCh, false);
                        pETAXCh = pETAXCh.Replace(",", ".");
                        // The adult leg price is td[12] plus the taxes from td[15] and td[16]. For
                        // example, 89.99 + 10 + 5 = 104.99, which a German culture writes as
                        // "104,99".
                        string tadDep = Convert.ToString(double.Parse(pEL, CultureInfo.InvariantCulture) + double.Parse(pETAXAp, CultureInfo.InvariantCulture) + double.Parse(pETAXCh, CultureInfo.InvariantCulture), Thread.CurrentThread.CurrentUICulture);
                        // The child leg price is td[13] plus the same two tax cells as the adult
                        // price.
                        string tcdDep = Convert.ToString(double.Parse(pECH, CultureInfo.InvariantCulture) + double.Parse(pETAXAp, CultureInfo.InvariantCulture) + double.Parse(pETAXCh, CultureInfo.InvariantCulture), Thread.CurrentThread.CurrentUICulture);
                        // Only the outbound leg is created here. It is added to FareDestinationTo
                        // whether or not a return leg follows.
                        Flight flightdep = new Flight();
                        flightdep.FlightInformation = new FlightInformation();
                        flightdep.NumberMerchant = this.PresentationName;
                        flightdep.NumberNum = flightNumber;
                        flightdep.FlightInformation.ArrivalAt = arravialfrom;
                        flightdep.FlightInformation.DepartureFrom = depatureFrom;
                        flightdep.FlightInformation.AddNoOfStops = AddNoOfStopsD;
                        flightdep.FlightInformation.AddFlyTime = FlyTimeD.Time;
                        flightdep.FlightInformation.DepartureDateTime = departureTimeDepature;
                        flightdep.FlightInformation.ArrivalDateTime = arrivalTimeDepature;
                        flightdep.Airline = AirlineName;
                        itineraryResultBase.FareDestinationTo.Add(flightdep);
                        // The return values come from the same row index i in the return table.
                        // That pairs outbound and return rows by position only.
                        string depatureFromR = string.Format("/table/tr[{0}]/td[4]/text()", i);
                        depatureFromR = xpath.RunXPathExpressionText(xmlDocReturn, depatureFromR, false);
                        string arravialfromR = string.Format("/table/tr[{0}]/td[5]/text()", i);
                        arravialfromR = xpath.RunXPathExpressionText(xmlDocReturn, arravialfromR, false);
                        string flightNumberR = string.Format("/table/tr[{0}]/td[3]/text()", i);
                        flightNumberR = xpath.RunXPathExpressionText(xmlDocReturn, flightNumberR, false);
                        string AirlineNameR = this.AirlineName(flightNumberR);
                        string departureDateR = string.Format("/table/tr[{0}]/td[1]/text()", i);
                        departureDateR = xpath.RunXPathExpressionText(xmlDocReturn, departureDateR, false);
                        bool isReturnDay = false;
                        try
                        {
                            // The return day is compared against query.Return, again only by day
                            // of month, just like the outbound check.
                            isReturnDay = query.Return.Date.Day ==
                                        Int32.Parse(departureDateR.Split(".".ToCharArray())[0]);
                        }
                        catch (Exception ex)
                        {
                            // A return date that does not parse is logged, and isReturnDay stays
                            // false. The result for this row is then never priced or saved.
                            LogHandler.Error("#2 Airberlin - could not compare date", ex);
                        }
                        // Only when both the outbound day and the return day match does the row go
                        // on to pricing and saving.
                        if (isReturnDay)
                        {
                            
                            Indexus.ObjectModel.Basic.DateTime.DateTime departureTimeRet = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            string departureTimeR = string.Format("/table/tr[{0}]/td[7]/text()", i);
                            departureTimeR = xpath.RunXPathExpressionText(xmlDocReturn, departureTimeR, false);
                            departureTimeRet.Time = new Indexus.ObjectModel.Basic.DateTime.Time(Int32.Parse(departureTimeR.Split(":".ToCharArray())[0].Trim()), Int32.Parse(departureTimeR.Split(":".ToCharArray())[1].Trim()));
                            departureTimeRet.Date = new Indexus.ObjectModel.Basic.DateTime.Date(Int32.Parse(departureDateR.Split(".".ToCharArray())[0].Trim()), Int32.Parse(departureDateR.Split(".".ToCharArray())[1].Trim()), 2000 + Int32.Parse(departureDateR.Split(".".ToCharArray())[2].Trim()));
                            Indexus.ObjectModel.Basic.DateTime.DateTime arrivalTimeRet = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            string arravialTimeR = string.Format("/table/tr[{0}]/td[8]/text()", i);
                            arravialTimeR = xpath.RunXPathExpressionText(xmlDocReturn, arravialTimeR, false);

                            arrivalTimeRet.Time = new Indexus.ObjectModel.Basic.DateTime.Time(Int32.Parse(arravialTimeR.Split(":".ToCharArray())[0].Trim()), Int32.Parse(arravialTimeR.Split(":".ToCharArray())[1].Trim()));
                            // Like the outbound leg, the return arrival starts on its departure
                            // date and moves to the next day below when the times wrap past
                            // midnight.
                            arrivalTimeRet.Date = departureTimeRet.Date;
                            TimeSpan addTimeR = new TimeSpan();
                            TimeSpan departureTimeSpanDR = new TimeSpan(departureTimeRet.Time.Hour, departureTimeRet.Time.Minute, departureTimeRet.Time.Second);
                            TimeSpan arrivalTimeSpanDR = new TimeSpan(arrivalTimeRet.Time.Hour, arrivalTimeRet.Time.Minute, arrivalTimeRet.Time.Second);
                            // The same midnight rule as the outbound leg applies: arriving at or
                            // before the departure time adds a day.
                            if (arrivalTimeSpanDR > departureTimeSpanDR)
                                addTimeR = arrivalTimeSpanDR - departureTimeSpanDR;
                            else
                            {
                                addTimeR = new TimeSpan(24, 0, 0) - departureTimeSpanDR + arrivalTimeSpanDR;
                                arrivalTimeRet.Date = new Indexus.ObjectModel.Basic.DateTime.Date(new System.DateTime(departureTimeRet.Date.Year, departureTimeRet.Date.Month, departureTimeRet.Date.Day).AddDays(1));
                            }

                            Indexus.ObjectModel.Basic.DateTime.DateTime FlyTimeR = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                            // The return duration keeps whole hours and minutes. A TimeSpan of
                            // 1:30 gives Time(1, 30).
                            FlyTimeR.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)addTimeR.TotalHours, addTimeR.Minutes);

                            int AddNoOfStopsR = 0;
                            string addNoOfStopsR = string.Format("/table/tr[{0}]/td[12]/text()", i);
                            addNoOfStopsR = xpath.RunXPathExpressionText(xmlDocReturn, addNoOfStopsR, false);
                            // Stops for the return leg come from the return table's td[12] through
                            // AddStops, so they are 0 or 1.
                            AddNoOfStopsR = this.AddStops(addNoOfStopsR);
                            string pAL = string.Format("/table/tr[{0}]/td[12]/text()", i);
                            
                            pAL = xpath.RunXPathExpressionText(xmlDocReturn, pAL, false);
                            pAL = pAL.Replace(",", ".");
                            string pACH = string.Format("/table/tr[{0}]/td[13]/text()", i);
                            pACH = xpath.RunXPathExpressionText(xmlDocReturn, pACH, false);
                            pACH = pACH.Replace(",", ".");
                            string pABH = string.Format("/table/tr[{0}]/td[14]/text()", i);
                            pABH = xpath.RunXPathExpressionText(xmlDocReturn, pABH, false);
                            pABH = pABH.Replace(",", ".");
                            string pETAXAdR = string.Format("/table/tr[{0}]/td[15]/text()", i);
                            pETAXAdR = xpath.RunXPathExpressionText(xmlDocReturn, pETAXAdR, false);
                            pETAXAdR = pETAXAdR.Replace(",", ".");
                            string pETAXChR = string.Format("/table/tr[{0}]/td[16]/text()", i);
                            pETAXChR = xpath.RunXPathExpressionText(xmlDocReturn, pETAXChR, false);
                            pETAXChR = pETAXChR.Replace(",", ".");
                            // The return adult price is computed like the outbound one, from the
                            // return table's td[12], td[15] and td[16].
                            string tadRet = Convert.ToString(double.Parse(pAL, CultureInfo.InvariantCulture) + double.Parse(pETAXAdR, CultureInfo.InvariantCulture) + double.Parse(pETAXChR, CultureInfo.InvariantCulture), Thread.CurrentThread.CurrentUICulture);
                            // The return child price is td[13] plus td[15] and td[16] of the
                            // return row.
                            string tcdRet = Convert.ToString(double.Parse(pACH, CultureInfo.InvariantCulture) + double.Parse(pETAXAdR, CultureInfo.InvariantCulture) + double.Parse(pETAXChR, CultureInfo.InvariantCulture), Thread.CurrentThread.CurrentUICulture);
                            Flight flightRet = new Flight();
                            flightRet.FlightInformation = new FlightInformation();
                            flightRet.NumberMerchant = this.PresentationName;
                            flightRet.NumberNum = flightNumberR;
                            flightRet.FlightInformation.ArrivalAt = arravialfromR;
                            flightRet.FlightInformation.DepartureFrom = depatureFromR;
                            flightRet.FlightInformation.AddNoOfStops = AddNoOfStopsR;
                            flightRet.FlightInformation.AddFlyTime = FlyTimeR.Time;
                            flightRet.FlightInformation.DepartureDateTime = departureTimeRet;
                            flightRet.FlightInformation.ArrivalDateTime = arrivalTimeRet;
                            flightRet.Airline = AirlineNameR;
                            itineraryResultBase.FareDestinationBack.Add(flightRet);
                            double UTadCh = 0;
                            // The strings were written with CurrentUICulture, so they are parsed
                            // back with it. Parsing with any other culture could misread the
                            // decimal separator.
                            UTadCh = double.Parse(tadDep, Thread.CurrentThread.CurrentUICulture) + double.Parse(tadRet, Thread.CurrentThread.CurrentUICulture);
                            double UTcdCh = 0;
                            UTcdCh = double.Parse(tcdDep, Thread.CurrentThread.CurrentUICulture) + double.Parse(tcdRet, Thread.CurrentThread.CurrentUICulture);
                            double UTinf = 0;
                            // Infant prices are td[14] of both legs, parsed from the dotted raw
                            // text without any tax cells added.
                            UTinf = double.Parse(pEBH, CultureInfo.InvariantCulture) + double.Parse(pABH, CultureInfo.InvariantCulture);
                            string Total = string.Empty;
                            // Total is the per-person round-trip price times each passenger count.
                            // With adult 180, child 150, two adults, one child and no infants:
                            // 2×180 + 150 = 510. With no provider, Convert.ToString uses
                            // CurrentCulture, which GetItems set to cInfo.
                            Total = Convert.ToString(UTadCh * query.PassengerAmountAdults + UTcdCh * query.PassengerAmountChildern + UTinf * query.PassengerAmountInfants);
                            // "EUR" is appended and the parsed currency text is split on spaces.
                            // Amount[0] and Amount[1] then go to the Currency constructor, so the
                            // parse result must contain a space.
                            string[] Amount = Currency.ParseCurrency(Total + "EUR").Split(' ');
                            itineraryResultBase.FareComponent.FareAmountTotal = new Indexus.ObjectModel.Basic.Currency.Currency(Amount[0], Amount[1]);
                            // The round-trip branch needs both leg lists filled. Trip types other
                            // than RoundTrip and OneWay save nothing here.
                            if (query.TripType == AirplaneTripType.RoundTrip)
                            {

                                // Saved only with a non-empty session id and at least one leg in
                                // each list. Both lists are filled on this path by the time it is
                                // reached.
                                if (itineraryResultBase != null && itineraryResultBase.UserSessionId.Length > 0 && itineraryResultBase.FareDestinationBack.Count > 0 && itineraryResultBase.FareDestinationTo.Count > 0)
                                {
                                    this.SaveIternaryItemsToCache(itineraryResultBase, query, this.currenSessionKey);
                                }
                            }
                            else if (query.TripType == AirplaneTripType.OneWay)
                            {
                                // In the paired path, a one-way query still needs the return day
                                // to match before reaching this save. The save checks only the
                                // outbound list.
                                if (itineraryResultBase != null && itineraryResultBase.UserSessionId.Length > 0 && itineraryResultBase.FareDestinationTo.Count > 0)
                                {
                                    this.SaveIternaryItemsToCache(itineraryResultBase, query, this.currenSessionKey);
                                }
                            }




                        }

                    }
                    // The single increment of i comes after both the matching and the skipped
                    // paths.
                    i++;
                }
            }
            else if(xmlNodeListDepature != null)
            {
              
                // One-way pricing uses outbound rows only.
                for (int i = 1; i <= xmlNodeListDepature.Count; )
                {
                    ItineraryResultBase itineraryResultBase = new ItineraryResultBase();
                    itineraryResultBase.FareDestinationBack = new List<Flight>();
                    itineraryResultBase.FareDestinationTo = new List<Flight>();
                    itineraryResultBase.FareComponent = new FareComponent();
                    itineraryResultBase.AffiliatePath = this.TemplateAffliliatePath;
                    itineraryResultBase.RedirectData.Path = this.redirectUri + this.CreateRedirectQueryString(this.query);
                    itineraryResultBase.RedirectData.CookieCollection = null;
                    itineraryResultBase.UserSessionId = this.currenSessionKey;
                    itineraryResultBase.MerchantID = this.MerchantId;
                    itineraryResultBase.TemplateID = this.TemplateId;
                    itineraryResultBase.HasResults = true;


                    string depatureFrom = string.Format("/table/tr[{0}]/td[4]/text()", i);
                    depatureFrom = xpath.RunXPathExpressionText(xmlDocDepature, depatureFrom, false);
                    string arravialfrom = string.Format("/table/tr[{0}]/td[5]/text()", i);
                    arravialfrom = xpath.RunXPathExpressionText(xmlDocDepature, arravialfrom, false);
                    string flightNumber = string.Format("/table/tr[{0}]/td[3]/text()", i);
                    flightNumber = xpath.RunXPathExpressionText(xmlDocDepature, flightNumber, false);
                    string AirlineName = this.AirlineName(flightNumber);
                    string departureDateDepature = string.Format("/table/tr[{0}]/td[1]/text()", i);
                    departureDateDepature = xpath.RunXPathExpressionText(xmlDocDepature, departureDateDepature, false);
                    Indexus.ObjectModel.Basic.DateTime.DateTime departureTimeDepature = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                    string departureTimeD = string.Format("/table/tr[{0}]/td[7]/text()", i);
                    departureTimeD = xpath.RunXPathExpressionText(xmlDocDepature, departureTimeD, false);
                    // The time and date parsing follow the paired branch: "HH:mm" times, and
                    // day.month.year with 2000 added to the year.
                    departureTimeDepature.Time = new Indexus.ObjectModel.Basic.DateTime.Time(Int32.Parse(departureTimeD.Split(":".ToCharArray())[0].Trim()), Int32.Parse(departureTimeD.Split(":".ToCharArray())[1].Trim()));
                    departureTimeDepature.Date = new Indexus.ObjectModel.Basic.DateTime.Date(Int32.Parse(departureDateDepature.Split(".".ToCharArray())[0].Trim()), Int32.Parse(departureDateDepature.Split(".".ToCharArray())[1].Trim()), 2000 + Int32.Parse(departureDateDepature.Split(".".ToCharArray())[2].Trim()));
                    Indexus.ObjectModel.Basic.DateTime.DateTime arrivalTimeDepature = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                    string arravialTimeD = string.Format("/table/tr[{0}]/td[8]/text()", i);
                    arravialTimeD = xpath.RunXPathExpressionText(xmlDocDepature, arravialTimeD, false);
                    arrivalTimeDepature.Time = new Indexus.ObjectModel.Basic.DateTime.Time(Int32.Parse(arravialTimeD.Split(":".ToCharArray())[0].Trim()), Int32.Parse(arravialTimeD.Split(":".ToCharArray())[1].Trim()));
                    arrivalTimeDepature.Date = departureTimeDepature.Date;
                    TimeSpan addTimeD = new TimeSpan();
                    TimeSpan departureTimeSpanD = new TimeSpan(departureTimeDepature.Time.Hour, departureTimeDepature.Time.Minute, departureTimeDepature.Time.Second);
                    TimeSpan arrivalTimeSpanD = new TimeSpan(arrivalTimeDepature.Time.Hour, arrivalTimeDepature.Time.Minute, arrivalTimeDepature.Time.Second);
                    // The same midnight wrap applies: arriving at or before the departure time
                    // gives the next day and a duration of 24 hours minus departure plus arrival.
                    if (arrivalTimeSpanD > departureTimeSpanD)
                        addTimeD = arrivalTimeSpanD - departureTimeSpanD;
                    else
                    {
                        addTimeD = new TimeSpan(24, 0, 0) - departureTimeSpanD + arrivalTimeSpanD;
                        arrivalTimeDepature.Date = new Indexus.ObjectModel.Basic.DateTime.Date(new System.DateTime(departureTimeDepature.Date.Year, departureTimeDepature.Date.Month, departureTimeDepature.Date.Day).AddDays(1));
                    }
                    Indexus.ObjectModel.Basic.DateTime.DateTime FlyTimeD = new Indexus.ObjectModel.Basic.DateTime.DateTime();
                    FlyTimeD.Time = new Indexus.ObjectModel.Basic.DateTime.Time((int)addTimeD.TotalHours, addTimeD.Minutes);

                    int AddNoOfStopsD = 0;
                    string addNoOfStopsD = string.Format("/table/tr[{0}]/td[12]/text()", i);
                    addNoOfStopsD = xpath.RunXPathExpressionText(xmlDocDepature, addNoOfStopsD, false);
                    // Stops again come from td[12] through AddStops and are 0 or 1.
                    AddNoOfStopsD = this.AddStops(addNoOfStopsD);
                    string pEL = string.Format("/table/tr[{0}]/td[12]/text()", i);
                    pEL = xpath.RunXPathExpressionText(xmlDocDepature, pEL, false);
                    pEL = pEL.Replace(",", ".");
                    string pECH = string.Format("/table/tr[{0}]/td[13]/text()", i);
                    pECH = xpath.RunXPathExpressionText(xmlDocDepature, pECH, false);
                    pECH = pECH.Replace(",", ".");
                    string pEBH = string.Format("/table/tr[{0}]/td[14]/text()", i);
                    pEBH = xpath.RunXPathExpressionText(xmlDocDepature, pEBH, false);
                    pEBH = pEBH.Replace(",", ".");
                    string pETAXAp = string.Format("/table/tr[{0}]/td[15]/text()", i);
                    pETAXAp = xpath.RunXPathExpressionText(xmlDocDepature, pETAXAp, false);
                    pETAXAp = pETAXAp.Replace(",", ".");
                    string pETAXCh = string.Format("/table/tr[{0}]/td[16]/text()", i);
                    pETAXCh = xpath.RunXPathExpressionText(xmlDocDepature, pETAXCh, false);
                    pETAXCh = pETAXCh.Replace(",", ".");
                    string tadDep = Convert.ToString(double.Parse(pEL, CultureInfo.InvariantCulture) + double.Parse(pETAXAp, CultureInfo.InvariantCulture) + double.Parse(pETAXCh, CultureInfo.InvariantCulture), Thread.CurrentThread.CurrentUICulture);
                    string tcdDep = Convert.ToString(double.Parse(pECH, CultureInfo.InvariantCulture) + double.Parse(pETAXAp, CultureInfo.InvariantCulture) + double.Parse(pETAXCh, CultureInfo.InvariantCulture), Thread.CurrentThread.CurrentUICulture);
                    Flight flightdep = new Flight();
                    flightdep.FlightInformation = new FlightInformation();
                    flightdep.NumberMerchant = this.PresentationName;
                    flightdep.NumberNum = flightNumber;
                    flightdep.FlightInformation.ArrivalAt = arravialfrom;
                    flightdep.FlightInformation.DepartureFrom = depatureFrom;
                    flightdep.FlightInformation.AddNoOfStops = AddNoOfStopsD;
                    flightdep.FlightInformation.AddFlyTime = FlyTimeD.Time;
                    flightdep.FlightInformation.DepartureDateTime = departureTimeDepature;
                    flightdep.FlightInformation.ArrivalDateTime = arrivalTimeDepature;
                    flightdep.Airline = AirlineName;
                    itineraryResultBase.FareDestinationTo.Add(flightdep);
                   
                    string Total = string.Empty;
                    // Total is the one-way adult price times adults, plus the child price times
                    // children, plus td[14] times infants. For example, 104.99×1 + 94.99×1 + 20×0
                    // = 199.98. It is written with CurrentUICulture.
                    Total = Convert.ToString(double.Parse(tadDep, Thread.CurrentThread.CurrentUICulture) * query.PassengerAmountAdults + double.Parse(tcdDep, Thread.CurrentThread.CurrentUICulture) * query.PassengerAmountChildern + double.Parse(pEBH, CultureInfo.InvariantCulture) * query.PassengerAmountInfants, Thread.CurrentThread.CurrentUICulture);
                    // As in the paired branch, "EUR" is appended and the parse result is split on
                    // a space into amount and currency parts.
                    string[] Amount = Currency.ParseCurrency(Total + "EUR").Split(' ');
                    itineraryResultBase.FareComponent.FareAmountTotal = new Indexus.ObjectModel.Basic.Currency.Currency(Amount[0], Amount[1]);
                    // Saved once per row whenever the session id is non-empty and the outbound leg
                    // exists, whatever the trip type.
                    if (itineraryResultBase != null && itineraryResultBase.UserSessionId.Length > 0 && itineraryResultBase.FareDestinationTo.Count > 0)
                    {
                        this.SaveIternaryItemsToCache(itineraryResultBase, query, this.currenSessionKey);
                    }
                    


                    // The single step of i in this loop, placed at the end of the body.
                    i++;
                }

            }
            
             }
             catch (Exception ex)
             {
                 // Logs the first exception thrown while parsing. Rows processed before it keep
                 // their cache entries.
                 LogError(ex);
             }
        }

        /// <summary>
        /// Form Query String
        /// </summary>
        /// <param name="query">
        /// The query.
        /// </param>
        /// <returns>
        /// The Form Query String
        /// </returns>
        private string CreateQueryString(AirplaneQuery query)
        {
            
            // A null query is reported through LogError.
            if (query == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without "+ 
                    "verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + 
                    System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                    new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying " + 
                        "whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + 
                        System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            
            StringBuilder builder = new StringBuilder();
            // The departure date is the two-letter year, month and day joined without separators,
            // in that order.
            builder.AppendFormat("departureDateO={0}", query.Departure.Date.GetTwoLetterYear() + query.Departure.Date.GetTwoLetterMonth() + query.Departure.Date.GetTwoLetterDay());
            builder.Append("&");

            // From and To go into the URL as they are, without URL encoding.
            builder.AppendFormat("originO={0}", query.From);
            builder.Append("&");

            builder.AppendFormat("destinationO={0}", query.To);
            builder.Append("&");



            // The return date is filled only for RoundTrip. Other trip types send the parameter
            // with an empty value.
            builder.AppendFormat("departureDateR={0}", query.TripType == AirplaneTripType.RoundTrip ? query.Return.Date.GetTwoLetterYear() + query.Return.Date.GetTwoLetterMonth() + query.Return.Date.GetTwoLetterDay() : "");
            builder.Append("&");
            builder.AppendFormat("curr={0}", "EUR");
            builder.Append("&");
            // Every pair, the last one included, is followed by "&". The result ends with
            // "details=&".
            builder.AppendFormat("details={0}", "");
            builder.Append("&");
            
            // The result is appended to baseUrl by GetItems.
            return builder.ToString();
            
        }

        /// <summary>
        /// This method takes Flight number as input, prefix and based on it gives airline name
        /// </summary>
        /// <param name="airlineNumber">
        /// The flight number.
        /// </param>
        /// <returns>
        /// The Airline Name
        /// </returns>
        private string AirlineName(string airlineNumber)
        {
            // Called once per leg with the flight number text from td[3].
            string Name;
           // A null flight number is reported through LogError.
           if (airlineNumber == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying " +
                    "whether that argument is null (Nothing in Visual Basic)." + 
                    Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether " +
                    "that argument is null (Nothing in Visual Basic)." + Environment.NewLine +
                    System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            
            Name = string.Empty;
            // Matching is by substring anywhere in the number, not only at the start.
            if (airlineNumber.Contains("AB"))
            {
                Name = "Airberlin";
            }
            // Checked after the first test, so a number containing both codes gets this label. A
            // number with neither code gets an empty string.
            if (airlineNumber.Contains("HG"))
            {
                Name = "Niki";
            }
            return Name;
        }

        /// <summary>
        /// Check whether flight has any no stops.
        /// </summary>
        /// <param name="addNoOfStops">
        /// Pass addNoOfStops
        /// </param>
        /// <returns>
        /// The Add Stops.
        /// </returns>
        private int AddStops(string addNoOfStops)
        {
            
            // A null argument is reported through LogError.
            if (addNoOfStops == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying " +
                    "whether that argument is null (Nothing in Visual Basic)." + 
                    Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether " +
                    "that argument is null (Nothing in Visual Basic)." + Environment.NewLine + 
                    System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            
            // Any non-empty text, even "0", counts as one stop. Only the empty string gives 0.
            if (!string.IsNullOrEmpty(addNoOfStops))
                return 1;
            return 0;


        }

        /// <summary>
        /// If is looking for maximum items (Result count) then remove available result item from current search result items and add current search items in cache item and re-assign it into cache section.
        /// </summary>
        private void CheckResultWithAvailableItem()
        {
            // The key combines the session id and the query id. It requires this.query, so this
            // runs only after GetItems has set it.
            string key = CacheUtil.CreateCacheKey(this.currenSessionKey, query.Id.ToString(), string.Empty);
            SearchItemCache cToken = this.GetAvailableItemToMemCached(key);
            if (cToken != null && cToken.Result != null && cToken.Result.Count > 0)
            {
                // i advances only when nothing is removed, because Remove shifts the next entry
                // into index i. Entries from other merchants and entries with results are kept.
                for (int i = 0; i < cToken.Result.Count; )
                {
                    ItineraryResultBase irb = cToken.Result[i];
                    // Only this merchant's entries whose HasResults is false are removed.
                    if (!irb.HasResults && irb.MerchantID == this.MerchantId)
                    {
                        cToken.Result.Remove(irb);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            // The pruned entry, or the fetched null when nothing was cached, is written back under
            // the same key. The expiry comes from the MaxTimeCacheSearchResult config value.
            CacheUtil.Add(key, cToken, ConfigHandler.GetDoubleValueFromConfigByKey("MaxTimeCacheSearchResult"));
        }


        /// <summary>
        /// Parse Query String to form redirect url
        /// </summary>
        /// <param name="query">
        /// Query passed.
        /// </param>
        /// <returns>
        /// The query string.
        /// </returns>
        private string CreateRedirectQueryString(AirplaneQuery query)
        {
            
            // A null query is reported through LogError.
            if (query == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments " + 
                    "without verifying whether that argument is null (Nothing in Visual Basic)." + 
                    Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying " +
                    "whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + 
                    System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            
            StringBuilder builder = new StringBuilder();
            
            
            // Day, month and year go into separate parameters, each in two-letter form.
            builder.AppendFormat("TAG={0}", query.Departure.Date.GetTwoLetterDay());
            builder.Append("&");
           
            builder.AppendFormat("MONAT={0}", query.Departure.Date.GetTwoLetterMonth());
            builder.Append("&");
            builder.AppendFormat("JAHR={0}", query.Departure.Date.GetTwoLetterYear());
            builder.Append("&");

            // From and To are added as they are, without URL encoding.
            builder.AppendFormat("VON={0}", query.From);
            builder.Append("&");
            
            builder.AppendFormat("NACH={0}", query.To);
            builder.Append("&");
            
            
            // The return date parameters are filled from query.Return for every trip type, unlike
            // CreateQueryString.
            builder.AppendFormat("TAG2={0}", query.Return.Date.GetTwoLetterDay());
            builder.Append("&");
            builder.AppendFormat("MONAT2={0}", query.Return.Date.GetTwoLetterMonth());
            builder.Append("&"); 
            builder.AppendFormat("JAHR2={0}", query.Return.Date.GetTwoLetterYear());
            builder.Append("&");

            

            
            // Each pair, the last one included, ends with "&". The result is appended after
            // redirectUri.
            builder.AppendFormat("CUR_TAG={0}", "EUR");
            builder.Append("&");
                                 
            return builder.ToString();
        }

        /// <summary>
        /// Loging exceptions
        /// </summary>
        /// <param name="ex">
        /// Passing Name of the exceptions
        /// </param>
        private void LogError(Exception ex)
        {
            // Every error goes to SaveError with qulifiedName and a summary of the current query.
            // It relies on FormSearchQueryDetails, which reads this.query.
            this.SaveError(qulifiedName, ex, this.FormSearchQueryDetails());
        }

        /// <summary>
        /// Forms Search Query Details
        /// </summary>
        /// <returns>
        /// Returns Search Query details
        /// </returns>
        public string FormSearchQueryDetails()
        {
            // Builds a "Name=value" list separated by semicolons from the stored query. It
            // dereferences this.query and its Departure and Return, so it needs GetItems to have
            // set the query.
            System.Text.StringBuilder msb = new System.Text.StringBuilder();
            msb.AppendFormat("CabinClass={0}", query.CabinClass);
            msb.Append(";");
            msb.AppendFormat("Departure={0}", query.Departure.Date);
            msb.Append(";");
            msb.AppendFormat("FelxibilityReturn={0}", query.FelxibilityReturn);
            msb.Append(";");
            msb.AppendFormat("From={0}", query.From);
            msb.Append(";");
            msb.AppendFormat("NonstopFlight={0}", query.NonstopFlight);
            msb.Append(";");
            msb.AppendFormat("PassengerAmountAdults={0}", query.PassengerAmountAdults);
            msb.Append(";");
            msb.AppendFormat("PassengerAmountChildern={0}", query.PassengerAmountChildern);
            msb.Append(";");
            msb.AppendFormat("PassengerAmountInfants={0}", query.PassengerAmountInfants);
            msb.Append(";");
            msb.AppendFormat("PassengerAmountYouth={0}", query.PassengerAmountYouth);
            msb.Append(";");
            msb.AppendFormat("Return={0}", query.Return.Date);
            msb.Append(";");
            msb.AppendFormat("To={0}", query.To);
            msb.Append(";");
            // TripType is the last pair and has no trailing separator, unlike the "&"-terminated
            // URL builders.
            msb.AppendFormat("TripType={0}", query.TripType);

            // The string is used as the context text attached to logged errors.
            return msb.ToString();
        }


    }
    #endregion
}
