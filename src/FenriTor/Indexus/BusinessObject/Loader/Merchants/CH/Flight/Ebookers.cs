/*
 * Scrapes flight offers for the Swiss Ebookers site. It reuses the German loader it derives from
 * and overrides the URL building, list parsing and detail parsing. CreateQueryString builds the
 * search address from baseUrl. ExtractItems parses the result list and gathers up to
 * maxItemsToCollect detail links, each paired with a return airport code, then posts every link to
 * a thread pool. On a pool thread, ParseFlightRouteRows fetches the detail page, following refresh
 * pages through WaitingPage, and turns its rows into outbound and return flights.
 * ParseFlightFeeRows and the total price complete the itinerary, and it is written to the shared
 * cache under lock(this), the same monitor used when placeholder entries are removed.
 */
namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.CH.Flight
{
	#region Using directives
	using System;
	using System.Net;
	using System.Xml;
	using System.Xml.XPath;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
	using System.Threading;
	using System.Text;
	using System.IO;

	using FenriTor.Indexus.Common;
    using FenriTor.Indexus.Common.Helper;
    using FenriTor.Indexus.Common.Handler;
    using FenriTor.Indexus.Common.Pool;
	using FenriTor.Indexus.Common.Common;
    using FenriTor.Indexus.Common.Exceptions;
	using FenriTor.Indexus.Common.Enumeration;
	using FenriTor.Indexus.Common.IndexusInterface;
	using FenriTor.Indexus.Common.MerchantAdapters;

	using FenriTor.Indexus.ObjectModel.Branches.Query;
	using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
   using FenriTor.Indexus.ObjectModel.SearchBase;
	using FenriTor.Indexus.ObjectModel.Branches.Locator;
	using FenriTor.Indexus.ObjectModel.Basic;
	using FenriTor.Indexus.ObjectModel.Basic.DateTime;
	using FenriTor.Indexus.ObjectModel.Basic.Flight;
   using FenriTor.Indexus.ObjectModel.Basic.Currency;

	using FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight;
    using FenriTor.Indexus.Common.Common.Xml;

    using DateTime = FenriTor.Indexus.ObjectModel.Basic.DateTime.DateTime;
    #endregion


	/// <summary>
	/// Swiss variant of the Ebookers loader. Only the site addresses, the query parameters and the
	/// page layouts parsed here differ from its base class.
	/// </summary>
	[Serializable]
    public class Ebookers : FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Ebookers
    {
        //1913, CH
        #region Declaration variable.

        private const string constSessionID = "SessionID";
        /// <summary>
        /// Parameters are appended directly after this string by CreateQueryString, so it must end
        /// with '?' or an '&amp;'.
        /// </summary>
        private string baseUrl = "http://www.ebookers.com/afo/flights/step2.html?";
        /// <summary>
        /// Site address, read and written through Path.
        /// </summary>
        private string uri = "http://www.ebookers.ch";
        /// <summary>
        /// Cap on detail links that ExtractItems collects from one result page. It is compared on
        /// every row, so a change through MaxItemsToCollect takes effect on the next parse.
        /// </summary>
        private int maxItemsToCollect = 30;
        private string locName = "Ebookers";
        /// <summary>
        /// Fully qualified type name kept as a literal, so it does not follow the namespace if the
        /// class is moved.
        /// </summary>
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.CH.Flight.Ebookers";
        /// <summary>
        /// Also written into each parsed Flight as NumberMerchant by ParseFlightRouteRows.
        /// </summary>
        private string presentationName = "http://www.ebookers.ch/";
        #endregion

        #region Properties.

        /// <summary>
        /// Setting BasePath changes the prefix that every later CreateQueryString call starts from.
        /// </summary>
        public override string BasePath
        {
            get { return baseUrl; }
            set { baseUrl = value; }
        }
        public override string Path
        {
            get { return uri; }
            set { uri = value; }
        }
        /// <summary>
        /// Backs the cap read by ExtractItems, not the maxItems argument of GetItems.
        /// </summary>
        public override int MaxItemsToCollect
        {
            get { return maxItemsToCollect; }
            set { maxItemsToCollect = value; }
        }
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
            [DebuggerStepThrough]
            get { return presentationName; }
        }

        #endregion

        #region Methods.
        /// <summary>
        /// Adds no behaviour and forwards every argument unchanged to the base implementation.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID)
        {
            // maxItems goes only to the base, and ExtractItems below caps links by the
            // maxItemsToCollect field instead.
            base.GetItems(query, maxItems, cInfo, sessionID);
        }

        /// <summary>
        /// Parses the result list page and hands each detail link to a pool thread. It returns as
        /// soon as the links are posted and does not wait for any detail parsing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            // A null content or key is logged rather than thrown, so the method returns without
            // parsing anything.
            if (content == null)
                LogError("11:", new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));

            else if (currentSessionKey == null)
                LogError("12:", new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));

            else
            {
                // Keys are StringBuilder instances holding absolute URLs, and values are return
                // airport codes. StringBuilder does not override Equals(object) or GetHashCode, so
                // keys compare by reference and equal URLs never collide. Hashtable enumeration
                // order is unspecified, so links are posted in no fixed page order.
                Hashtable detailLinks = new Hashtable();
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // Malformed content makes LoadXml throw, and the catch below logs it under
                    // "12:" with nothing registered.
                    doc.LoadXml(content);
                    base.SaveData(doc, currenSessionKey);

                    XmlElement root = doc.DocumentElement;
                    // The path is absolute, so it is matched against the whole document even
                    // though it is called on root.
                    XmlNodeList partenzedetail = root.SelectNodes("/html/body/table/tr/td/LINK/table/tr");

                    //gestione possibilita di non avere risultati a disposizione.
                    if (partenzedetail != null && partenzedetail.Count > 0)
                    {
                        // Starts at list index 9 and steps by 2, reading only rows 10, 12, 14 and
                        // so on in one-based terms. With 14 rows, for example, i takes 9, 11 and
                        // 13.
                        for (int i = 9; i < partenzedetail.Count; i += 2)
                        {
                            XmlElement nodeDatiPartenze = (XmlElement)partenzedetail[i];

                            // XPath positions are one-based, so the tr position in this absolute
                            // path is the zero-based list index i plus one. The path is evaluated
                            // from the document root, not from nodeDatiPartenze, so it must stay
                            // aligned with the list above.
                            string linkXpath = string.Format("/html/body/table/tr/td/LINK/table/tr[{0}]/td/table/tr/td/table/tr/td[3]/a", i + 1);
                            // An absolute path run from an element still resolves from the
                            // document root, so nodeDatiPartenze only supplies the document.
                            XmlElement xpathNode = (XmlElement)nodeDatiPartenze.SelectSingleNode(linkXpath);

                            if (xpathNode != null)
                            {
                                StringBuilder lstr = new StringBuilder();
                                // The href text is concatenated as-is after the host, with no
                                // separator added.
                                lstr.Append("http://www.ebookers.com");
                                lstr.Append(xpathNode.GetAttribute("href"));

                                // Same row position i + 1 as the link above, so the airport code
                                // comes from the row that supplied the link.
                                string sStopo = string.Format("/html/body/table/tr/td/LINK/table/tr[{0}]/td/table[1]/tr[5]/td[3]/text()", i + 1);
                                sStopo = xpathHelper.RunXPathExpressionText(doc, sStopo, false);
                                // Takes the text between the first '[' and the first ']' of the
                                // stop cell. If there is no '[', the start is 0 and the length
                                // runs to one before ']'. If there is no ']', the cell names no
                                // airport and the link is kept with an empty one.
                                sStopo = sStopo.IndexOf(']') < 0 ? string.Empty : sStopo.Substring(sStopo.IndexOf('[') + 1, (sStopo.IndexOf(']') - sStopo.IndexOf('[') - 1));

                                // Once the cap is reached the loop breaks, so later rows are never
                                // inspected. With a cap of 30, the 31st link found ends the scan.
                                if (detailLinks.Count < maxItemsToCollect)
                                    detailLinks.Add(lstr, sStopo);
                                else
                                    break;
                            }
                        }
                    }

                    //registrazione delle richieste
                    if (detailLinks.Count > 0)
                    {
                        // The count registered equals the number of requests posted below, one per
                        // collected link.
                        base.RegisterForStartSearch(query, currenSessionKey, locName, detailLinks.Count);

                        //PER OGNI RECORD AVUTO, ANDAR A RICERCARE I DETTAGLI
                        DeletegateDetailDoc del = new DeletegateDetailDoc(ParseFlightRouteRows);
                        // The pool is initialised before the first PostRequest.
                        ThreadPoolManagementRequestDetail.ThreadPoolInit();
                        foreach (DictionaryEntry de in detailLinks)
                        {
                            object[] param = new object[2];
                            // Parameter order must match ParseFlightRouteRows(detailUrl,
                            // returnAirport), which the delegate invokes with this array.
                            param[0] = de.Key.ToString();
                            param[1] = de.Value.ToString();

                            // Posting is fire-and-forget, and each detail page is parsed on its
                            // own pool thread.
                            ThreadPoolManagementRequestDetail.PostRequest(del, param);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Shares the "12:" code with the null-key case above, so the log alone does
                    // not tell the two apart.
                    LogError("12:", ex);
                }
            }
        }

        /// <summary>
        /// Fetches one detail page and builds one itinerary from its flight rows. It runs on a pool
        /// thread, one per link from ExtractItems, so its cache reads and writes go through
        /// lock(this). returnAirport decides where outbound flights end and return flights begin.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ParseFlightRouteRows(string detailUrl, string returnAirport)
        {
            //gestion ripeti di angoli di ritorno.
            bool isOneDest = true;
            // The do-while runs at least once, and this flag decides whether it polls again.
            bool inWaitingPage = true;
            // Rows go to the outbound list while this is true. It turns false at the first row
            // departing from returnAirport and never turns back, because isOneDest then stops the
            // check.
            bool isAndata = true;
            string html = string.Empty;

            // Each pass fetches the page and converts it to XHTML so it can be loaded as XML. A
            // page with the tracking comment block counts as the result page. Otherwise
            // WaitingPage is asked for the refresh target.
            do
            {
                //1913, CH
                html = webHelper.ConvertToXHtml(webHelper.GetPage(new Uri(detailUrl), string.Empty, cc));
                
                // Text between these two markers is cut out before loading, and finding the first
                // marker is also what ends the polling.
                string startDelComment = "<!-- BEGIN Nedstat Code-->";
                string endDelComment = "<!-- END Nedstat monitor-->";
                if (html.Contains(startDelComment))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(html.Substring(0, html.IndexOf(startDelComment)));
                    // The extra + 1 also drops the single character that follows the end marker.
                    sb.Append(html.Substring(html.IndexOf(endDelComment) + endDelComment.Length + 1));
                    html = sb.ToString();
                    // Only the presence of the start marker marks the result page.
                    inWaitingPage = false;
                }

                //gestion pagina de espera y redirect a la pagina de resultados.
                //1119
                if (inWaitingPage)
                {
                    // WaitingPage overwrites the XPath argument with its own, so the value passed
                    // here is not used.
                    string nextPath = WaitingPage(html, "/html/head/meta");
                    // An empty path means the page had no usable refresh meta tag. The loop then
                    // ends and the last fetched html is parsed as the result; detailUrl keeps
                    // its address.
                    inWaitingPage = nextPath.Length == 0 ? false : true;
                    if (inWaitingPage)
                        detailUrl = nextPath;
                }

                if (inWaitingPage)
                {
                    // Waits 500 ms before fetching the refresh target.
                    Thread.Sleep(500);
                }
            } while (inWaitingPage);

            XmlDocument doc = new XmlDocument();
            // html is the XHTML from the last loop pass, so it can be loaded as XML.
            doc.LoadXml(html);
            base.SaveData(doc, currenSessionKey);

            XmlElement root = doc.DocumentElement; // root node
            // Matches tr elements that sit directly inside another tr and carry a valign
            // attribute. Only the count is used: it bounds the row loop, which reads each row by
            // an absolute path.
            XmlNodeList elements = root.SelectNodes("//tr/tr[@valign]");

            if (elements != null && elements.Count > 0)
            {
                //riposizionamento dati delle andate alla destinazione
                string key = CacheUtil.CreateCacheKey(currenSessionKey, query.Id.ToString(), string.Empty);
                // As in the base class, the lock keeps another detail thread from adding its
                // itinerary between this read and write-back.
                lock (this)
                {
                    // The read, the placeholder removal and the write-back all happen under one
                    // lock.
                    SearchItemCache objCachedRisult = base.GetAvailableItemToMemCached(key);
                    // Placeholder entries of this merchant that hold no results are removed before the
                    // real itinerary is added. Indexing backwards, a removal shifts only entries
                    // already visited.
                    if (objCachedRisult != null && objCachedRisult.Result != null && objCachedRisult.Result.Count > 0)
                    {
                        //riposizionamento dati delle andate alla destinazione
                        for (int g = objCachedRisult.Result.Count - 1; g >= 0; g--)
                        {
                            ItineraryResultBase fareb = objCachedRisult.Result[g];
                            if (!fareb.HasResults && fareb.MerchantID == this.MerchantId)
                            {
                                objCachedRisult.Result.Remove(fareb);
                            }
                        }
                    }

                    //itinerario da rendere disponibile anche se non ci sono i risultati da aggiungere
                    base.SaveAvailableItemSharedCache(key, objCachedRisult);
                }

                //Here we go...
                ItineraryResultBase fare = new ItineraryResultBase();
                // Marked as holding results so the placeholder sweep above, run by other detail
                // threads of this merchant, keeps this entry.
                fare.HasResults = true;
                fare.FareDestinationBack = new List<Flight>();
                fare.FareDestinationTo = new List<Flight>();
                fare.AffiliatePath = TemplateAffliliatePath;
                // After the loop detailUrl is the last refresh target, not necessarily the link
                // passed in.
                fare.RedirectData.Path = detailUrl;
                fare.RedirectData.CookieCollection = cc;
                // This session key is replaced two lines down by the cookie value, and that cookie
                // value's length is what the validity check tests.
                fare.UserSessionId = currenSessionKey;
                fare.MerchantID = MerchantId;
                fare.TemplateID = TemplateId;
                fare.UserSessionId = cc[constSessionID].Value;

                XPath myXPath = new XPath();
                try
                {
                    string expressionParentXPath = string.Empty;
                    // i only counts passes and never appears in a path. Each pass reaches one row
                    // deeper by appending "/tr/tr/tr/tr". For example, pass 1 reads
                    // .../table/tr/tr/tr[@valign] and pass 2 reads a path with seven tr steps
                    // after table.
                    for (int i = 1; i <= elements.Count; i++)
                    {
                        string xpathTr = string.Empty;
                        // First row path, with no nesting added.
                        if (i == 1) xpathTr = "/html/body/table/tr/td/LINK/table/tr/td/table/tr/tr/tr[@valign]";
                        else xpathTr = "/html/body/table/tr/td/LINK/table/tr/td/table/tr/tr/tr" + expressionParentXPath + "[@valign]";

                        #region Parsing nodes of these cyle.
                        // Column 2 holds the departure airport, date and terminal.
                        string DepartureAtText = myXPath.RunXPathExpressionText(doc, xpathTr + "/td[2]/text()", false);
                        // A row with no departure text is skipped with continue. The path is
                        // extended first, so the next pass reads the row nested below it.
                        if (string.IsNullOrEmpty(DepartureAtText))
                        {
                            expressionParentXPath += "/tr/tr/tr/tr";
                            continue;
                        }
                        // Keeps the text between the first '[' and the first ']' as the departure
                        // airport code.
                        DepartureAtText = DepartureAtText.Substring(DepartureAtText.IndexOf('[') + 1, (DepartureAtText.IndexOf(']') - DepartureAtText.IndexOf('[') - 1));

                        string DepartureDate = xpathTr + "/td[2]/br/span[2]/text()";
                        DepartureDate = myXPath.RunXPathExpressionText(doc, DepartureDate, false);
                        // Removing "&nbsp" leaves the ';' of the entity behind, and that ';'
                        // splits time from day. Example: "14:35&nbsp;Mo 12 Mär 07" becomes time
                        // "14:35" and day "Mo 12 Mär 07".
                        DepartureDate = DepartureDate.Replace("&nbsp", "");

                        // The time is the part before the ';' and the day is the part after it.
                        string DepartureTime = DepartureDate.Substring(0, DepartureDate.IndexOf(";"));
                        string DepartureDay = DepartureDate.Substring(DepartureDate.IndexOf(";") + 1);

                        DateTime DepartureDateTime = new DateTime();
                        // The hour and minute come from splitting on ':'. For example, "14:35"
                        // gives Time(14, 35).
                        DepartureDateTime.Time = new Time(int.Parse(DepartureTime.Split(":".ToCharArray())[0].Trim()), int.Parse(DepartureTime.Split(":".ToCharArray())[1].Trim()));
                        try
                        {
                            // Convert.ToDateTime parses with the current thread culture, and any
                            // failure falls through to the manual parse below.
                            DepartureDateTime.Date = new Date(
                                Convert.ToDateTime(DepartureDay)
                                );
                                
                        }
                        catch
                        {
                            try
                            {
                                // Space-separated fallback: [1] is the day, [2] a month name
                                // mapped by MapGermanMonth, and [3] a two-digit year plus 2000.
                                // For example, "Mo 12 Mär 07" gives day 12, the mapped month and
                                // year 2007. If this fails too, the error is logged under "14:"
                                // and the date stays at its default while parsing continues.
                                DepartureDateTime.Date = new Date(
                                    int.Parse(DepartureDay.Split(' ')[1].Trim()),
                                    HelperDateTime.MapGermanMonth(DepartureDay.Split(' ')[2].Trim()),
                                    2000 + int.Parse(DepartureDay.Split(' ')[3].Trim())
                                );
                            }
                            catch (Exception ex)
                            {
                                LogError("14:", ex);
                            }
                        }

                        string DepartureTerminal = xpathTr + "/td[2]/br/br/span/text()";
                        DepartureTerminal = myXPath.RunXPathExpressionText(doc, DepartureTerminal, false);

                        string ArrivalAtText = xpathTr + "/td[4]/text()";
                        ArrivalAtText = myXPath.RunXPathExpressionText(doc, ArrivalAtText, false);
                        // Column 4 is the arrival cell, and its airport code is bracketed like the
                        // departure one.
                        ArrivalAtText = ArrivalAtText.Substring(ArrivalAtText.IndexOf('[') + 1, (ArrivalAtText.IndexOf(']') - ArrivalAtText.IndexOf('[') - 1));

                        string ArrivalDate = xpathTr + "/td[4]/br/span[2]/text()";
                        ArrivalDate = myXPath.RunXPathExpressionText(doc, ArrivalDate, false);
                        ArrivalDate = ArrivalDate.Replace("&nbsp", "");

                        string ArrivalTime = ArrivalDate.Substring(0, ArrivalDate.IndexOf(";"));
                        string ArrivalDay = ArrivalDate.Substring(ArrivalDate.IndexOf(";") + 1);

                        DateTime ArrivalDateTime = new DateTime();
                        ArrivalDateTime.Time = new Time(int.Parse(ArrivalTime.Split(":".ToCharArray())[0].Trim()), int.Parse(ArrivalTime.Split(":".ToCharArray())[1].Trim()));
                        try
                        {
                            ArrivalDateTime.Date = new Date(
                                Convert.ToDateTime(ArrivalDay)
                            );
                        }
                        catch
                        {
                            try
                            {
                                ArrivalDateTime.Date = new Date(
                                    int.Parse(ArrivalDay.Split(' ')[1].Trim()),
                                    HelperDateTime.MapGermanMonth(ArrivalDay.Split(' ')[2].Trim()),
                                    2000 + int.Parse(ArrivalDay.Split(' ')[3].Trim())
                                );
                            }
                            catch (Exception ex)
                            {
                                LogError("15:", ex);
                            }
                        }
                        string ArrivalTerminal = xpathTr + "/td[4]/br/br/span/text()";
                        ArrivalTerminal = myXPath.RunXPathExpressionText(doc, ArrivalTerminal, false);

                        string Airline = xpathTr + "/td[6]/span/text()";
                        Airline = myXPath.RunXPathExpressionText(doc, Airline, false);
                        // Skips the ':' and the one character after it, so "Label: Swiss" yields
                        // "Swiss". The same cut is applied to the flight number and the plane.
                        Airline = Airline.Substring(Airline.IndexOf(":") + 2);

                        string FlightNumber = xpathTr + "/td[6]/span/br/text()";
                        FlightNumber = myXPath.RunXPathExpressionText(doc, FlightNumber, false);
                        FlightNumber = FlightNumber.Substring(FlightNumber.IndexOf(":") + 2);

                        string Plane = xpathTr + "/td[6]/span/br/br/text()";
                        Plane = myXPath.RunXPathExpressionText(doc, Plane, false);
                        Plane = Plane.Substring(Plane.IndexOf(":") + 2);

                        string Duration = xpathTr + "/td[8]/text()";
                        Duration = myXPath.RunXPathExpressionText(doc, Duration, false);

                        // Hours are the text before '.', and minutes are cut from the text after
                        // it. The cut length is IndexOf(' ') on the whole string minus 2. Example:
                        // "2.15 Std" has its space at 4, so 2 characters of "15 Std" are taken,
                        // giving Time(2, 15, 0).
                        Time vDuration = new Time(
                            int.Parse(Duration.Split('.')[0].Trim()),
                            int.Parse(Duration.Split('.')[1].Trim().Substring(0, Duration.IndexOf(' ') - 2)),
                            0
                        );
                        #endregion

                        Flight outFlight = new Flight();
                        outFlight.FlightInformation = new FlightInformation();
                        // PresentationName, the site address, is stored as NumberMerchant.
                        outFlight.NumberMerchant = this.PresentationName;
                        outFlight.FlightInformation.DepartureFrom = DepartureAtText;
                        outFlight.FlightInformation.ArrivalAt = ArrivalAtText;
                        outFlight.FlightInformation.ArrivalTerminal = ArrivalTerminal;
                        outFlight.FlightInformation.FlightInfoDepartureTerminal = DepartureTerminal;
                        outFlight.Airline = Airline;
                        outFlight.NumberNum = FlightNumber;
                        outFlight.FlightInformation.AddAirplaneType = Plane;
                        outFlight.FlightInformation.AddFlyTime = vDuration;
                        outFlight.FlightInformation.DepartureDateTime = DepartureDateTime;
                        outFlight.FlightInformation.ArrivalDateTime = ArrivalDateTime;

                        //gestión destinos varios
                        if (isOneDest)
                        {
                            // Equals is an ordinal, case-sensitive comparison, so codes must match
                            // exactly. An empty returnAirport matches only a departure code that
                            // is itself empty.
                            if (DepartureAtText.Equals(returnAirport))
                            {
                                isAndata = false;
                                isOneDest = false;
                            }
                        }

                        //atan percorso in definizione
                        if (isAndata)
                            fare.FareDestinationTo.Add(outFlight);
                        else
                            fare.FareDestinationBack.Add(outFlight);

                        // Deepens the path for the next row, just as the skip branch does.
                        expressionParentXPath += "/tr/tr/tr/tr";
                    }

                    //si es un viaje idaYvuelta y no existe contenido para al menos un tramo el itinerario no puede se validado.
                    //1913, CH
                    if (
                        (query.TripType == AirplaneTripType.RoundTrip && fare != null && fare.UserSessionId.Length > 0 && fare.FareDestinationBack.Count > 0 && fare.FareDestinationTo.Count > 0)
                        ||
                        (query.TripType == AirplaneTripType.OneWay && fare != null && fare.UserSessionId.Length > 0 && fare.FareDestinationTo.Count > 0)
                        )
                    {
                        // Must run before the total is set, because ParseFlightFeeRows replaces
                        // fare.FareComponent when it finds fee tables. Reversing the order would
                        // drop the total.
                        ParseFlightFeeRows(doc, fare);

                        // A missing total node makes .Value throw, and the catch below logs it
                        // under "17:" without caching the itinerary.
                        string Amount = doc.SelectSingleNode("/html/body/table/tr/td/LINK/table/tr/td/table/tr/td/table/tr/td/span/b/text()").Value;
                        // The total is set only when the parsed text splits into exactly two
                        // space-separated parts.
                        string[] currSplit = FenriTor.Indexus.Common.Helper.Currency.ParseCurrency(Amount).Split(' ');
                        if (currSplit != null && currSplit.Length == 2)
                        {
                            fare.FareComponent.FareAmountTotal = new FenriTor.Indexus.ObjectModel.Basic.Currency.Currency(currSplit[0], currSplit[1]);

                        }
                        // Same monitor as the placeholder sweep, so cache writes from pool threads
                        // are serialized.
                        lock (this)
                        {
                            base.SaveIternaryItemsToCache(fare, query, currenSessionKey);
                        }
                    }
                    else
                        LogError("16:",
                                                new System.Exception(
                                                                      "Info: data not added to cache because it's seems not be valid." +
                                                                      Environment.NewLine +
                                                                      "From Method '" + System.Reflection.MethodBase.GetCurrentMethod().ToString() + "'." +
                                                                      Environment.NewLine +
                                                                      "Data:" + fare.ToString()
                                                                    )
                        );
                }
                catch (Exception ex)
                {
                    // Any throw while parsing a row, such as a missing ';' or ':', aborts the
                    // whole itinerary rather than only that row.
                    LogError("17:", ex);
                }
            }
        }

        /// <summary>
        /// Builds a new FareComponent from the fee tables in row 10 of the page and assigns it to
        /// fare, replacing the old one. If no tables match, fare is left untouched.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private void ParseFlightFeeRows(XmlDocument doc, ItineraryResultBase fare)
        {
            XmlElement root = doc.DocumentElement;

            XmlNodeList elements = root.SelectNodes("/html/body/table/tr/td/LINK/table/tr[10]/td/table");

            XPath myXPath = new XPath();

            if (elements != null && elements.Count > 0)
            {
                FareComponent fareComponent = new FareComponent();
                // Runs i from 2 to Count - 1, so the first and last tables are skipped. With 5
                // tables, for example, tables 2, 3 and 4 are read.
                for (int i = 2; i < elements.Count; i++)
                {
                    // Each table supplies the first four cells of class txt11px.
                    string Amount_1 = string.Format("/html/body/table/tr/td/LINK/table/tr[10]/td/table[{0}]/tr/td[@class='txt11px'][1]/text()", i);
                    string Amount_1_1 = string.Format("/html/body/table/tr/td/LINK/table/tr[10]/td/table[{0}]/tr/td[@class='txt11px'][2]/text()", i);
                    string Amount_2 = string.Format("/html/body/table/tr/td/LINK/table/tr[10]/td/table[{0}]/tr/td[@class='txt11px'][3]/text()", i);
                    string Amount_3 = string.Format("/html/body/table/tr/td/LINK/table/tr[10]/td/table[{0}]/tr/td[@class='txt11px'][4]/text()", i);

                    Amount_1 = myXPath.RunXPathExpressionText(doc, Amount_1, false);
                    Amount_1_1 = myXPath.RunXPathExpressionText(doc, Amount_1_1, false);
                    Amount_2 = myXPath.RunXPathExpressionText(doc, Amount_2, false);
                    Amount_3 = myXPath.RunXPathExpressionText(doc, Amount_3, false);

                    // A table adds an entry only when all four cells have text.
                    if (!string.IsNullOrEmpty(Amount_1) && !string.IsNullOrEmpty(Amount_1_1) && !string.IsNullOrEmpty(Amount_2) && !string.IsNullOrEmpty(Amount_3))
                    {
                        // Cells are joined by "+|+", and each entry ends with "+=+". Two tables
                        // give "a+|+b+|+c+|+d+=+e+|+f+|+g+|+h+=+".
                        fareComponent.FareAmountDetails += Amount_1 + "+|+" + Amount_1_1 + "+|+" + Amount_2 + "+|+" + Amount_3 + "+=+";
                    }
                }
                fare.FareComponent = fareComponent;
            }
        }

        /// <summary>
        /// Reads the refresh target from a waiting page and returns it as an absolute URL. It
        /// returns an empty string when there is none or the page cannot be parsed, and
        /// ParseFlightRouteRows then stops polling.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override string WaitingPage(string content, string exprXPath)
        {
            //1913, CH
            exprXPath = "/html/head/meta";


            string detailPath = string.Empty;
            if (content == null && exprXPath == null)
                throw new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic).");

            XmlDocument doc = new XmlDocument();
            try
            {
                // A parse failure is logged under "18:", and the still-empty detailPath is
                // returned.
                doc.LoadXml(content);

                //NodoRadice
                XmlElement root = doc.DocumentElement;
                if (root != null)
                {
                    // Only the first meta element under head is examined.
                    XmlElement xpathNode = (XmlElement)root.SelectSingleNode(exprXPath);

                    // The test only checks that http-equiv is present. The URL is then read from
                    // the second attribute by position. For example, content
                    // "0;URL=step3.html?x=1" becomes "step3.html?x=1" after the first '=', loses
                    // any double quotes, and gets this prefix.
                    if (xpathNode != null && xpathNode.HasAttribute("http-equiv"))
                    {
                        string refreshPath = xpathNode.Attributes[1].Value;
                        refreshPath = refreshPath.Substring(refreshPath.IndexOf("=") + 1);
                        refreshPath = refreshPath.Replace("\"", string.Empty);

                        // The refresh target is treated as relative to the flights folder on the
                        // .com host.
                        detailPath = "http://www.ebookers.com/afo/flights/" + refreshPath;
                    }
                    else
                        return string.Empty;
                }
            }
            catch (Exception ex)
            {
                base.LogError("18:", ex);
            }
            return detailPath;
        }

        public override string CreateQueryString(AirplaneQuery query, CookieCollection cc)
        {
            // A null query is logged under "19:" and then thrown.
            if (query == null)
            {
                LogError("19:", new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                if (query == null)
                    throw new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sb = new StringBuilder();

            //base url
            sb.Append(baseUrl);

            //usersessionid
            if (this.cc != null && this.cc[constSessionID] != null)
            {
                // The session parameter comes first and is sent only when cc holds the session
                // cookie.
                sb.AppendFormat("SID={0}", this.cc[constSessionID].Value);
                sb.Append("&");
            }

            // Formatting a bool gives "True", so the URL carries checkAFO=True, and likewise AFO
            // and forecenewtrip.
            sb.AppendFormat("checkAFO={0}", true);//MISSING VALUE
            sb.Append("&");
            sb.AppendFormat("AFO={0}", true);//MISSING VALUE
            sb.Append("&");
            sb.AppendFormat("forecenewtrip={0}", true);//MISSING VALUE
            sb.Append("&");
            // Fixed site parameters for this variant: version CH, German language and Swiss
            // francs.
            sb.AppendFormat("VERSION={0}", "CH");
            sb.Append("&");
            sb.AppendFormat("LANG={0}", "DE");
            sb.Append("&");
            sb.AppendFormat("CURRENCY={0}", "CHF");
            sb.Append("&");
            sb.AppendFormat("chkrdate={0}", "false");//MISSING VALUE
            sb.Append("&");

            // Any trip type other than RoundTrip is sent as "O".
            sb.AppendFormat("TYPE={0}", query.TripType == AirplaneTripType.RoundTrip ? "R" : "O");
            sb.Append("&");
            sb.AppendFormat("DEP={0}", query.From);
            sb.Append("&");
            sb.AppendFormat("LOJDEP={0}", "");//MISSING VALUE
            sb.Append("&");
            sb.AppendFormat("LARR={0}", query.To);
            sb.Append("&");
            sb.AppendFormat("DAY_DATE={0}", query.Departure.Date.Day);
            sb.Append("&");
            // The year is followed directly by GetTwoLetterMonth's text, with no separator.
            sb.AppendFormat("MONTH_DATE={0}", query.Departure.Date.Year.ToString() + query.Departure.Date.GetTwoLetterMonth());
            sb.Append("&");
            // Return date fields are sent for one-way trips as well, so query.Return is read in
            // every case.
            sb.AppendFormat("DAY_RDATE={0}", query.Return.Date.Day);
            sb.Append("&");
            sb.AppendFormat("MONTH_RDATE={0}", query.Return.Date.Year.ToString() + query.Return.Date.GetTwoLetterMonth());
            sb.Append("&");
            sb.AppendFormat("PAX0={0}", query.PassengerAmountAdults);
            sb.Append("&");
            sb.AppendFormat("PAX1={0}", query.PassengerAmountChildern);
            sb.Append("&");
            sb.AppendFormat("PAX2={0}", query.PassengerAmountInfants);
            sb.Append("&");

            // Every parameter is followed by '&', so the returned URL ends with one.
            return sb.ToString();
        }
        #endregion
    }
}
