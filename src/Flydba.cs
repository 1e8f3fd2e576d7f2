/*
 * Queries the Flydba availability service for one flight search and turns the returned page into
 * itinerary results kept in cache. GetItems sets the thread culture from the caller and opens a
 * session to get cookies. It then builds a GET query string and a separate POST parameter string
 * from the same AirplaneQuery, fetches the page as XHTML and hands it to ExtractItems.
 * ExtractItems stores the raw document and clears this merchant's empty entries from the shared
 * search cache. It then builds one ItineraryResultBase per outbound option, or per outbound and
 * return pair on round trips, and saves each priced result. The fields query, uri,
 * redirectPostParameters, cc and currenSessionKey are written by GetItems and read by
 * ExtractItems, so GetItems must run first on the same instance.
 */
namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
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
    using FenriTor.Indexus.Common.StaticData;
    using FenriTor.Indexus.ObjectModel.Basic.DateTime;
    using FenriTor.Indexus.ObjectModel.Basic.Flight;
    using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
    using FenriTor.Indexus.ObjectModel.Branches.Query;
    using FenriTor.Indexus.ObjectModel.SearchBase;
    using DateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;

    /// <summary>
    /// Loads the requested Flydba availability page, extracts the itineraries
    /// and saves them in cache for other classes to be able to get them.
    /// </summary>
    [Serializable]
    public class Flydba : TemplateBase, ITemplateBase
    {
        /// <summary>
        /// Cookie name of the site session; when the session cookies contain it, its value is sent
        /// as the disess parameter in both the query string and the POST data.
        /// </summary>
        private const string constSessionID = "disess";
        /// <summary>
        /// Root address of the availability endpoint; GetItems appends the query string to it to
        /// form uri.
        /// </summary>
        private string baseUri = "https://www.flydba.com/app/fb.fly";
        private string uri = string.Empty;
        private string redirectPostParameters = string.Empty;
        /// <summary>
        /// Session key set by GetItems; ExtractItems uses it for SaveData, the cache key and each
        /// result's UserSessionId.
        /// </summary>
        private string currenSessionKey;
        private string locName = "Flydba";
        /// <summary>
        /// Full type name of this class, passed to SaveError as the source of every logged error.
        /// </summary>
        private string qulifiedName = typeof(Flydba).ToString();
        /// <summary>
        /// Returned by PresentationName and stored as NumberMerchant on every flight built in
        /// ExtractItems.
        /// </summary>
        private string presentationName = "http://www.flydba.com/";

        /// <summary>
        /// Cookies returned by the session request; reused for the availability request and
        /// attached to each result's redirect data.
        /// </summary>
        private CookieCollection cc;
        private WebHelper webHelper;
        /// <summary>
        /// Search being processed, cast from the IQuery in GetItems; ExtractItems, both builders
        /// and FormSearchQueryDetails read it from here.
        /// </summary>
        private AirplaneQuery query; 

        /// <summary>
        /// Gets the local name.
        /// </summary>
        /// <value>The name of the loc.</value>
        public override string Name
        {
            get { return this.locName; }
        }

        /// <summary>
        /// Gets the qulified name.
        /// </summary>
        /// <value>The name of the qulified.</value>
        public override string QulifiedName
        {
            get { return this.qulifiedName; }
        }

        /// <summary>
        /// Gets the name of the presentation.
        /// </summary>
        /// <value>The name of the presentation.</value>
        public override string PresentationName
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get { return this.presentationName; }
        }
        
        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="maxItems">The max items.</param>
        /// <param name="sessionID">The session ID.</param>
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops"),
        SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            // The cast, the network calls and extraction share one try, so any failure is logged
            // through LogError instead of reaching the caller; results are delivered only through
            // the cache.
            try
            {
                // Setting both cultures here makes double.Parse and Convert.ToString in
                // ExtractItems follow cInfo, so decimal separators in prices are read and written
                // in that culture.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;

                currenSessionKey = sessionID;
                this.query = (AirplaneQuery) query;

                Uri gURI = new Uri(baseUri);
                webHelper = new WebHelper();
                // The session request runs before the two builders because both read the disess
                // cookie from cc.
                cc = webHelper.GetSession(gURI);
                
                string queryString = CreateQueryString(this.query);
                // The POST string repeats the search with the year added to the month fields; it
                // is not sent here but stored as DataToPost in each result's redirect data.
                redirectPostParameters = CreatePostParameters(this.query, cc);

                // The uri field is set to the base address plus the query string, so it holds the
                // full search address after this line. ExtractItems later cuts it back at the
                // first "?" to build the redirect path, so this order matters.
                uri = baseUri + queryString;

                string resultPage = string.Empty;
                // The page is requested with an empty body and the session cookies, then converted
                // to XHTML so ExtractItems can load it with XmlDocument and query it by XPath.
                resultPage = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(uri), string.Empty, cc));
           
                ExtractItems(resultPage, currenSessionKey);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Extracts the items.
        /// </summary>
        /// <param name="content">The page content.</param>
        /// <param name="currentSessionKey">The current session key.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
        SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // A null content or session key is logged and the method returns without throwing and
            // without touching the cache.
            if (content == null)
            {
                LogError(new ArgumentNullException(string.Concat("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).", Environment.NewLine, MethodBase.GetCurrentMethod().ToString())));
                return;
            }
            if (currentSessionKey == null)
            {
                LogError(new ArgumentNullException(string.Concat("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).", Environment.NewLine, MethodBase.GetCurrentMethod().ToString())));
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed markup; the outer catch logs it and no results are
                // saved.
                doc.LoadXml(content);

                // The parsed document is stored under the session key before any extraction, so it
                // is kept even if reading the options fails later.
                base.SaveData(doc, currenSessionKey);

                XmlElement root = doc.DocumentElement;                
                XmlNodeList journeyNodes = root.SelectNodes("/fb_avail/journey");

                XPath xpath = new XPath();

                // When the response has no journey element nothing else happens, not even the
                // cache cleanup below.
                if ((journeyNodes != null) && (journeyNodes.Count > 0))
                {
                    // The key combines the session key and the query id, so each search within a
                    // session has its own result list.
                    string cacheKey = CacheUtil.CreateCacheKey(currenSessionKey, this.query.Id.ToString(), string.Empty);
                    // The lookup may yield nothing or an empty list; the cleanup is then skipped,
                    // but the value is still written back below.
                    var searchItemCache = GetAvailableItemToMemCached(cacheKey);

                    if ((searchItemCache != null) && (searchItemCache.Result != null) && (searchItemCache.Result.Count > 0))
                    {
                        // Removes this merchant's entries that are marked as having no results;
                        // the i-- after Remove keeps the index on the element that moved into the
                        // freed slot. With [A empty, B empty, C full], A is removed at i=0, i
                        // returns to 0 so B is checked and removed, then C stays.
                        for (int i = 0; i < searchItemCache.Result.Count; i++)
                        {
                            ItineraryResultBase searchData = searchItemCache.Result[i];
                            if (!searchData.HasResults && searchData.MerchantID == this.MerchantId)
                            {
                                searchItemCache.Result.Remove(searchData);
                                i--;
                            }
                        }
                    }

                    // The cleaned list is written back before any new results are added for this
                    // search.
                    SaveAvailableItemSharedCache(cacheKey, searchItemCache);

                    // Journey 0 holds the outbound options and journey 1 the return options; XPath
                    // positions are 1-based, which is why i and ii start at 1.
                    XmlNodeList itineraryNodes0 = root.SelectNodes("/fb_avail/journey[@id=0]/option");
                    XmlNodeList itineraryNodes1 = root.SelectNodes("/fb_avail/journey[@id=1]/option");

                    if ((itineraryNodes0 != null) && (itineraryNodes0.Count > 0))
                    {
                        // Calculate total price
                        for (int i = 1; i <= itineraryNodes0.Count; i++)
                        {
                            // ii is the 1-based return option index and total counts the return
                            // options still to pair with outbound option i; both reset for each
                            // new i.
                            int ii = 1;
                            int total = 0;

                            // The body always runs at least once; for one-way searches the while
                            // condition is false, so it runs exactly once.
                            do
                            {
                                double fromTotalPrice = 0;
                                double backTotalPrice = 0;

                                // A fresh result is built on every pass, so each outbound and
                                // return pair becomes its own cached itinerary.
                                ItineraryResultBase itineraryResult = new ItineraryResultBase();
                                itineraryResult.HasResults = true;
                                itineraryResult.FareDestinationBack = new List<Flight>();
                                itineraryResult.FareDestinationTo = new List<Flight>();
                                itineraryResult.AffiliatePath = this.TemplateAffliliatePath;
                                // Keeps the base address up to and including the question mark, so
                                // the redirect carries the search only in DataToPost.
                                itineraryResult.RedirectData.Path = this.uri.Substring(0, this.uri.IndexOf("?") + 1);
                                itineraryResult.RedirectData.DataToPost = this.redirectPostParameters;
                                itineraryResult.RedirectData.CookieCollection = this.cc;
                                itineraryResult.UserSessionId = currenSessionKey;
                                itineraryResult.MerchantID = this.MerchantId;
                                itineraryResult.TemplateID = this.TemplateId;

                                // All outbound leg fields are read as text from this option's
                                // itinerary flight through the XPath helper.
                                string xpathItineraryFrom = string.Format("/fb_avail/journey[@id=0]/option[{0}]/itinerary/flight", i);
                                string pathToFlightFrom = xpathItineraryFrom + "/fltNumber/text()";
                                pathToFlightFrom = xpath.RunXPathExpressionText(doc, pathToFlightFrom, false);

                                string carrCodePathFrom = xpathItineraryFrom + "/carrier/carrCode/text()";
                                carrCodePathFrom = xpath.RunXPathExpressionText(doc, carrCodePathFrom, false);

                                // The flight number is prefixed with the carrier code and a space,
                                // so carrier code XY and number 123 give XY 123.
                                pathToFlightFrom = carrCodePathFrom + " " + pathToFlightFrom;

                                var aireName = StaticData.GetAirline(carrCodePathFrom);

                                string origCodePathFrom = xpathItineraryFrom + "/origin/origCode/text()";
                                origCodePathFrom = xpath.RunXPathExpressionText(doc, origCodePathFrom, false);

                                string pathToDepDateFrom = xpathItineraryFrom + "/origin/depDate/text()";
                                pathToDepDateFrom = xpath.RunXPathExpressionText(doc, pathToDepDateFrom, false);
                                string pathToDepTimeFrom = xpathItineraryFrom + "/origin/depTime/text()";
                                pathToDepTimeFrom = xpath.RunXPathExpressionText(doc, pathToDepTimeFrom, false);

                                DateTime departureDateTimeFrom = new DateTime();
                                // Times are split at the colon into hour and minute, so 07:45
                                // gives 7 and 45; text without a colon throws and ends extraction
                                // of the whole page through the outer catch.
                                departureDateTimeFrom.Time = new Time(int.Parse(pathToDepTimeFrom.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToDepTimeFrom.Split(":".ToCharArray())[1].Trim()));
                                // The date text is split at hyphens with part 0 as year, part 1 as
                                // month and part 2 as day, as the System.DateTime construction
                                // below shows; Date receives them in day, month, year order.
                                departureDateTimeFrom.Date = new Date(int.Parse(pathToDepDateFrom.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToDepDateFrom.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToDepDateFrom.Split("-".ToCharArray())[0].Trim()));

                                string destCodePathFrom = xpathItineraryFrom + "/destination/destCode/text()";
                                destCodePathFrom = xpath.RunXPathExpressionText(doc, destCodePathFrom, false);

                                string pathToArrDateFrom = xpathItineraryFrom + "/destination/arrDate/text()";
                                pathToArrDateFrom = xpath.RunXPathExpressionText(doc, pathToArrDateFrom, false);
                                string pathToArrTimeFrom = xpathItineraryFrom + "/destination/arrTime/text()";
                                pathToArrTimeFrom = xpath.RunXPathExpressionText(doc, pathToArrTimeFrom, false);

                                DateTime arrivalDateTimeFrom = new DateTime();
                                arrivalDateTimeFrom.Time = new Time(int.Parse(pathToArrTimeFrom.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToArrTimeFrom.Split(":".ToCharArray())[1].Trim()));
                                arrivalDateTimeFrom.Date = new Date(int.Parse(pathToArrDateFrom.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToArrDateFrom.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToArrDateFrom.Split("-".ToCharArray())[0].Trim()));

                                // The same parts are combined into System.DateTime values only to
                                // compute the flight duration.
                                var fromDepartureDate = new System.DateTime(int.Parse(pathToDepDateFrom.Split("-".ToCharArray())[0].Trim()), int.Parse(pathToDepDateFrom.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToDepDateFrom.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToDepTimeFrom.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToDepTimeFrom.Split(":".ToCharArray())[1].Trim()), 0);
                                var fromArrivalDate = new System.DateTime(int.Parse(pathToArrDateFrom.Split("-".ToCharArray())[0].Trim()), int.Parse(pathToArrDateFrom.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToArrDateFrom.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToArrTimeFrom.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToArrTimeFrom.Split(":".ToCharArray())[1].Trim()), 0);

                                // The duration is arrival minus departure in the local fields
                                // given, so a departure at 22:10 and an arrival at 01:05 on the
                                // next day give 2 hours 55 minutes.
                                var fromDiff = fromArrivalDate.Subtract(fromDepartureDate);

                                DateTime fromJourneyTime = new DateTime();
                                // Only the Hours and Minutes components are kept, so whole days of
                                // a long duration are dropped.
                                fromJourneyTime.Time = new Time(fromDiff.Hours, fromDiff.Minutes);

                                // Prices come from the second fare element of the option, as the
                                // gross amount per passenger type.
                                string adult = string.Format("/fb_avail/journey[@id=0]/option[{0}]/fare[2]/normalFare[@paxtype='ADT']/gross/text()", i);
                                adult = xpath.RunXPathExpressionText(doc, adult, false);

                                string children = string.Format("/fb_avail/journey[@id=0]/option[{0}]/fare[2]/normalFare[@paxtype='CHD']/gross/text()", i);
                                children = xpath.RunXPathExpressionText(doc, children, false);

                                var joadult = Currency.ParseCurrency(adult);
                                var jochildren = Currency.ParseCurrency(children);

                                // The leg price is adult gross times adults plus child gross times
                                // children; 89.99 and 59.99 for two adults and one child give
                                // 239.97. Infant counts are not part of this sum.
                                fromTotalPrice = (double.Parse(joadult) * this.query.PassengerAmountAdults) +(double.Parse(jochildren) * this.query.PassengerAmountChildern);

                                LogHandler.LogParseCurrencyMethod(string.Format("FlyDba To Journey Price - adult: {0}, children: {1}", adult, children));

                                Flight fromFlight = new Flight();
                                fromFlight.FlightInformation = new FlightInformation();
                                fromFlight.NumberMerchant = PresentationName;
                                fromFlight.FlightInformation.DepartureFrom = origCodePathFrom;
                                fromFlight.FlightInformation.ArrivalAt = destCodePathFrom;
                                fromFlight.FlightInformation.DepartureDateTime = departureDateTimeFrom;
                                fromFlight.FlightInformation.ArrivalDateTime = arrivalDateTimeFrom;
                                fromFlight.FlightInformation.AddFlyTime = fromJourneyTime.Time;
                                fromFlight.Airline = aireName;
                                fromFlight.NumberNum = pathToFlightFrom;
                                // Every outbound flight built here is recorded with zero stops.
                                fromFlight.FlightInformation.AddNoOfStops = 0;
                                itineraryResult.FareDestinationTo.Add(fromFlight);

                                // Return legs are added only on round trips, taking the data for
                                // this pass from option ii of journey 1.
                                if (this.query.TripType == AirplaneTripType.RoundTrip)
                                {
                                    if (ii == 1)
                                    {
                                        // total is loaded with the number of return options on the
                                        // first pass for this outbound option and drops by one per
                                        // pass; with two outbound and three return options this
                                        // yields six results.
                                        total = itineraryNodes1.Count;
                                    }

                                    string xpathItineraryBack = string.Format("/fb_avail/journey[@id=1]/option[{0}]/itinerary/flight", ii);
                                    string pathToFlightBack = xpathItineraryBack + "/fltNumber/text()";
                                    pathToFlightBack = xpath.RunXPathExpressionText(doc, pathToFlightBack, false);

                                    string carrCodePathBack = xpathItineraryBack + "/carrier/carrCode/text()";
                                    carrCodePathBack = xpath.RunXPathExpressionText(doc, carrCodePathBack, false);

                                    pathToFlightBack = carrCodePathBack + " " + pathToFlightBack;

                                    // aireName is reused from the outbound leg and overwritten
                                    // here, so the return flight carries the return carrier's
                                    // airline.
                                    aireName = StaticData.GetAirline(carrCodePathBack);

                                    string origCodePathBack = xpathItineraryBack + "/origin/origCode/text()";
                                    origCodePathBack = xpath.RunXPathExpressionText(doc, origCodePathBack, false);

                                    string pathToDepDateBack = xpathItineraryBack + "/origin/depDate/text()";
                                    pathToDepDateBack = xpath.RunXPathExpressionText(doc, pathToDepDateBack, false);
                                    string pathToDepTimeBack = xpathItineraryBack + "/origin/depTime/text()";
                                    pathToDepTimeBack = xpath.RunXPathExpressionText(doc, pathToDepTimeBack, false);

                                    DateTime departureDateTimeBack = new DateTime();
                                    departureDateTimeBack.Time = new Time(int.Parse(pathToDepTimeBack.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToDepTimeBack.Split(":".ToCharArray())[1].Trim()));
                                    departureDateTimeBack.Date = new Date(int.Parse(pathToDepDateBack.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToDepDateBack.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToDepDateBack.Split("-".ToCharArray())[0].Trim()));

                                    string destCodePathBack = xpathItineraryBack + "/destination/destCode/text()";
                                    destCodePathBack = xpath.RunXPathExpressionText(doc, destCodePathBack, false);

                                    string pathToArrDateBack = xpathItineraryBack + "/destination/arrDate/text()";
                                    pathToArrDateBack = xpath.RunXPathExpressionText(doc, pathToArrDateBack, false);
                                    string pathToArrTimeBack = xpathItineraryBack + "/destination/arrTime/text()";
                                    pathToArrTimeBack = xpath.RunXPathExpressionText(doc, pathToArrTimeBack, false);

                                    DateTime arrivalDateTimeBack = new DateTime();
                                    arrivalDateTimeBack.Time = new Time(int.Parse(pathToArrTimeBack.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToArrTimeBack.Split(":".ToCharArray())[1].Trim()));
                                    arrivalDateTimeBack.Date = new Date(int.Parse(pathToArrDateBack.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToArrDateBack.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToArrDateBack.Split("-".ToCharArray())[0].Trim()));

                                    var backDepartureDate = new System.DateTime(int.Parse(pathToDepDateBack.Split("-".ToCharArray())[0].Trim()), int.Parse(pathToDepDateBack.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToDepDateBack.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToDepTimeBack.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToDepTimeBack.Split(":".ToCharArray())[1].Trim()), 0);
                                    var backArrivalDate = new System.DateTime(int.Parse(pathToArrDateBack.Split("-".ToCharArray())[0].Trim()), int.Parse(pathToArrDateBack.Split("-".ToCharArray())[1].Trim()), int.Parse(pathToArrDateBack.Split("-".ToCharArray())[2].Trim()), int.Parse(pathToArrTimeBack.Split(":".ToCharArray())[0].Trim()), int.Parse(pathToArrTimeBack.Split(":".ToCharArray())[1].Trim()), 0);

                                    var backDiff = backArrivalDate.Subtract(backDepartureDate);

                                    DateTime backJourneyTime = new DateTime();
                                    backJourneyTime.Time = new Time(backDiff.Hours, backDiff.Minutes);

                                    // adult and children are reused for the return option's gross
                                    // amounts, which are read the same way as on the outbound leg.
                                    adult = string.Format("/fb_avail/journey[@id=1]/option[{0}]/fare[2]/normalFare[@paxtype='ADT']/gross/text()", ii);
                                    adult = xpath.RunXPathExpressionText(doc, adult, false);

                                    children = string.Format("/fb_avail/journey[@id=1]/option[{0}]/fare[2]/normalFare[@paxtype='CHD']/gross/text()", ii);
                                    children = xpath.RunXPathExpressionText(doc, children, false);

                                    var roadult = Currency.ParseCurrency(adult);
                                    var rochildren = Currency.ParseCurrency(children);

                                    // backTotalPrice stays 0 on one-way trips, so the final fare
                                    // is then the outbound sum alone.
                                    backTotalPrice = (double.Parse(roadult) * this.query.PassengerAmountAdults) + (double.Parse(rochildren) * this.query.PassengerAmountChildern);

                                    LogHandler.LogParseCurrencyMethod(string.Format("FlyDba Return Journey Price - adult: {0}, children: {1}", adult, children));

                                    Flight backFlight = new Flight();
                                    backFlight.FlightInformation = new FlightInformation();
                                    backFlight.NumberMerchant = PresentationName;
                                    backFlight.FlightInformation.DepartureFrom = origCodePathBack;
                                    backFlight.FlightInformation.ArrivalAt = destCodePathBack;
                                    backFlight.FlightInformation.DepartureDateTime = departureDateTimeBack;
                                    backFlight.FlightInformation.ArrivalDateTime = arrivalDateTimeBack;
                                    backFlight.FlightInformation.AddFlyTime = backJourneyTime.Time;
                                    backFlight.Airline = aireName;
                                    backFlight.NumberNum = pathToFlightBack;
                                    backFlight.FlightInformation.AddNoOfStops = 0;
                                    itineraryResult.FareDestinationBack.Add(backFlight);

                                    // Advancing ii and lowering total together keeps them in step:
                                    // after the last return option total reaches 0 and the while
                                    // condition ends the do loop.
                                    ii = ii + 1;
                                    total = total - 1;
                                }

                                // A result is kept only when it has a non-empty session key and
                                // flights in both directions on round trips, or an outbound flight
                                // on one-way trips; other trip types never pass.
                                if ((this.query.TripType == AirplaneTripType.RoundTrip && 
                                        itineraryResult != null &&
                                        itineraryResult.UserSessionId.Length > 0 && 
                                        itineraryResult.FareDestinationBack.Count > 0 && 
                                        itineraryResult.FareDestinationTo.Count > 0) || 
                                    (this.query.TripType == AirplaneTripType.OneWay && 
                                        itineraryResult != null && 
                                        itineraryResult.UserSessionId.Length > 0 && 
                                        itineraryResult.FareDestinationTo.Count > 0))
                                {
                                    FareComponent fareComp = new FareComponent();
                                    itineraryResult.FareComponent = fareComp;
                                    // The currency is read from the outbound option only and
                                    // applied to the combined outbound and return total.
                                    var curency = string.Format("/fb_avail/journey[@id=0]/option[{0}]/fare[2]/currency/text()", i);

                                    curency = xpath.RunXPathExpressionText(doc, curency, false);

                                    // The combined amount is formatted with the culture set in
                                    // GetItems and joined to the currency by a space, for example
                                    // 239.97 EUR.
                                    string fare = Convert.ToString(fromTotalPrice + backTotalPrice) + " " + curency;

                                    fare = Currency.ParseCurrency(fare);

                                    // The parsed fare must split into exactly an amount and a
                                    // currency; any other shape skips the assignment, and the null
                                    // check below then decides whether the result is saved.
                                    var currencyArray = fare.Split(' ');

                                    if (currencyArray.Length == 2)
                                    {
                                        itineraryResult.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(currencyArray[0], currencyArray[1]);
                                    }
                                    
                                    if (itineraryResult.FareComponent.FareAmountTotal != null)
                                    {
                                        // Each accepted result is saved on its own, keyed through
                                        // the query and the session key.
                                        SaveIternaryItemsToCache(itineraryResult, query, currenSessionKey);
                                    }
                                    else
                                    {
                                        // A rejected result is logged through LogError with its
                                        // text form and is not cached.
                                        LogError(new Exception("Info: data not added to cache because it's seems not be valid." + Environment.NewLine +
                                            "From Method '" + MethodBase.GetCurrentMethod().ToString() + "'." + Environment.NewLine + "Data:" + itineraryResult.ToString()));
                                    }
                                }
                            }

                            while (this.query.TripType == AirplaneTripType.RoundTrip && (total != 0));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, including a parse error in one option, stops extraction of the
                // remaining options; results saved before it stay in cache.
                this.LogError(exc);
            }
        }

        /// <summary>
        /// Builds the form body stored as redirect data: name=value pairs joined by ampersands,
        /// with a trailing ampersand.
        /// </summary>
        private string CreatePostParameters(AirplaneQuery query, CookieCollection cc)
        {
            if (query == null)
            {
                this.LogError(new ArgumentNullException(string.Concat("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).", Environment.NewLine, MethodBase.GetCurrentMethod().ToString())));
                new ArgumentNullException(string.Concat("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).", Environment.NewLine, MethodBase.GetCurrentMethod().ToString()));
            }
            StringBuilder queryBuilder = new StringBuilder();

            // disess comes first when the session cookie exists and is left out otherwise.
            if ((cc != null) && (cc[constSessionID] != null))
            {
                queryBuilder.AppendFormat("disess={0}", this.cc[constSessionID].Value);
                queryBuilder.Append("&");
            }

            queryBuilder.AppendFormat("action={0}", "avail");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("sref={0}", "");
            queryBuilder.Append("&");
            // legs is 2 for round trips and 1 for every other trip type.
            queryBuilder.AppendFormat("legs={0}", query.TripType == AirplaneTripType.RoundTrip ? "2" : "1");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("origin={0}", query.From);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("destin={0}", query.To);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("day0={0}", query.Departure.Date.GetTwoLetterDay());
            queryBuilder.Append("&");
            // The month field carries the two-letter month, a hyphen and the year, while the query
            // string sends the month alone.
            queryBuilder.AppendFormat("month0={0}", query.Departure.Date.GetTwoLetterMonth()+"-"+query.Departure.Date.Year);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("mode0={0}", "date");
            queryBuilder.Append("&");
            // Return day and month are taken from query.Return here even for one-way searches, so
            // Return must be set.
            queryBuilder.AppendFormat("day1={0}", query.Return.Date.GetTwoLetterDay());
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("month1={0}", query.Return.Date.GetTwoLetterMonth()+"-"+query.Return.Date.Year);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("mode1={0}", "date");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("numadt={0}", query.PassengerAmountAdults);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("numinf={0}", query.PassengerAmountInfants);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("ecoupon={0}", "");
            queryBuilder.Append("&");

            return queryBuilder.ToString();
        }
        
        /// <summary>
        /// Creates the query string.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        private string CreateQueryString(AirplaneQuery query)
        {
            if (this.query == null)
            {
                this.LogError(new ArgumentNullException(string.Concat("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).", Environment.NewLine, MethodBase.GetCurrentMethod().ToString())));
                new ArgumentNullException(string.Concat("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).", Environment.NewLine, MethodBase.GetCurrentMethod().ToString()));
            }

            // Builds the GET query string that GetItems appends to the base address, ending with a
            // trailing ampersand.
            StringBuilder queryBuilder = new StringBuilder();
            string cabinclas = string.Empty;

            // The leading question mark is what ExtractItems searches for when it cuts the
            // redirect path from uri.
            queryBuilder.Append("?");
            queryBuilder.AppendFormat("p={0}", "YOUR_PARTNER_ID");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("k={0}", "YOUR_API_KEY");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("action={0}", "avail");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("l={0}", "de");
            queryBuilder.Append("&");

            // Reads the cc field, so the session request in GetItems must have run before this.
            if ((cc != null) && (cc[constSessionID] != null))
            {
                queryBuilder.AppendFormat("disess={0}", cc[constSessionID].Value);
                queryBuilder.Append("&");
            }

            queryBuilder.AppendFormat("legs={0}", query.TripType == AirplaneTripType.RoundTrip ? "2" : "1");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("origin={0}", query.From);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("destin={0}", query.To);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("day0={0}", query.Departure.Date.GetTwoLetterDay());
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("month0={0}", query.Departure.Date.GetTwoLetterMonth());
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("time0={0}", "");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("mode0={0}", "date");
            queryBuilder.Append("&");
            // On one-way searches day1 and month1 are sent empty.
            queryBuilder.AppendFormat("day1={0}", query.TripType == AirplaneTripType.RoundTrip ? query.Return.Date.GetTwoLetterDay() : "");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("month1={0}", query.TripType == AirplaneTripType.RoundTrip ? query.Return.Date.GetTwoLetterMonth() : "");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("time1={0}", "");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("mode1={0}", "date");
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("numadt={0}", query.PassengerAmountAdults);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("numinf={0}", query.PassengerAmountInfants);
            queryBuilder.Append("&");
            queryBuilder.AppendFormat("ecoupon={0}", "");
            queryBuilder.Append("&");
            // Cabin class maps to one letter: Economy to B, PremiumEconomy to E, Business to F;
            // any other value sends class empty. The checks are independent, so at most one of
            // them matches.
            if (query.CabinClass == FlightAirplaneCabinClass.Economy)
            {
                cabinclas = "B";
            }

            if (query.CabinClass == FlightAirplaneCabinClass.PremiumEconomy)
            {
                cabinclas = "E";
            }
            
            if (query.CabinClass == FlightAirplaneCabinClass.Business)
            {
                cabinclas = "F";
            }

            queryBuilder.AppendFormat("class={0}", cabinclas);
            queryBuilder.Append("&");

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Every error in this class passes through here, together with the class name and the
        /// query summary.
        /// </summary>
        private void LogError(Exception ex)
        {
            base.SaveError(qulifiedName, ex, FormSearchQueryDetails());
        }


        /// <summary>
        /// Builds a semicolon-separated list of name=value pairs describing the query for error
        /// logs; it reads the query field directly, so GetItems must have set it.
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
            // Return is included even for one-way trips.
            sb.AppendFormat("Return={0}", query.Return.Date);
            sb.Append(";");
            sb.AppendFormat("To={0}", query.To);
            sb.Append(";");
            sb.AppendFormat("TripType={0}", query.TripType);

            return sb.ToString();
        }
    }
}
