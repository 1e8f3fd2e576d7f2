/*
 * Runs a flight search against one merchant site and hands the result page on for storage.
 * GetItems sets the thread culture from the caller, opens a session to collect cookies, posts the
 * query's criteria through two form-submit URLs, and reads the final POST response into a string.
 * ExtractItems loads that string as XML and passes it to the base SaveData. Any failure is caught
 * and sent through LogError, which attaches a semicolon-separated description of the stored query
 * built by FormSearchQueryDetails. The query, session key, cookies and WebHelper live in fields
 * that each GetItems call overwrites, so the logged description is that of the most recent query.
 */
using System;
using System.Text;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common;
using System.Net;
using System.IO;
using System.Xml;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    #region Avigo
    [Serializable()]
    public class Avigo : FenriTor.Indexus.ObjectModel.SearchBase.TemplateBase, ITemplateBase
    {
        private string uri = "http://www.avigo.de/avigo/app/content/resourceId/flight";
        private string locName = "Avigo";
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Avigo";
        private string presentationName = "http://www.avigo.de";
        /// <summary>
        /// Session key given to GetItems, forwarded unchanged to ExtractItems and from there to
        /// SaveData.
        /// </summary>
        private string currenSessionKey;
        /// <summary>
        /// Cookies from the landing page. The first cookie's name and value are written into the
        /// first post's URL path, and the whole set, plus one added cookie, goes out with the final
        /// POST.
        /// </summary>
        private CookieCollection cc;
        private WebHelper webHelper;
        /// <summary>
        /// Set near the start of GetItems. FormSearchQueryDetails reads it for error logs and
        /// returns an empty string while it is null.
        /// </summary>
        private FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery query;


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
            get
            {
                return this.presentationName;
            }
        }

        #region ITemplateBase Members

        /// <summary>
        /// Gets the item
        /// </summary>
        /// <param name="query">Query</param>
        /// <param name="maxItems">Max items</param>
        /// <param name="sessionID">sessionID</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        public override void GetItems(IQuery query, int maxItems, System.Globalization.CultureInfo cInfo, string sessionID)
        {
            try
            {
                // Both cultures stay set on this thread after the call returns. Later string
                // building here, including the date formatting in FormSearchQueryDetails, uses
                // this culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;
                currenSessionKey = sessionID;
                // A query of another type makes this cast throw InvalidCastException, which the
                // catch logs; this.query then keeps whatever value it held before.
                this.query = (FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery)query;
                this.uri = "http://www.avigo.de/avigo/app/content/resourceId/xsearch/workflow/flight/wicket:pageMapName/wicket-1/small/true";
                // The local Uri hides the field; the field now holds the search-page address, and
                // the local parses it for GetSession.
                Uri uri = new Uri(this.uri);
                webHelper = new FenriTor.Indexus.Common.WebHelper();
                string s;
                StringBuilder sb = new StringBuilder();
                // These cookies feed both posts. If the collection comes back empty, cc[0] below
                // throws, and the exception is caught and logged.
                cc = webHelper.GetSession(uri);
                // Both form posts send the query's trip type, airports, dates (dd.MM.yyyy) and
                // passenger counts.
                string criteria = "criteria:oneWay='" + (this.query.TripType == FenriTor.Indexus.Common.Enumeration.AirplaneTripType.OneWay ? "true" : "false") + "'&criteria:outbound.departure='" + this.query.From + "'&criteria:outbound.arrival='" + this.query.To + "'&criteria:flightClass='0'&criteria:outbound.date='" + this.query.Departure.Date.GetTwoLetterDay() + "." + this.query.Departure.Date.GetTwoLetterMonth() + "." + this.query.Departure.Date.Year + "'&criteria:travelInbound:inbound.date='" + this.query.Return.Date.GetTwoLetterDay() + "." + this.query.Return.Date.GetTwoLetterMonth() + "." + this.query.Return.Date.Year + "'&criteria:numberOfAdults='" + this.query.PassengerAmountAdults + "'&criteria:numberOfChildren='" + this.query.PassengerAmountChildern + "'&criteria:numberOfInfants='" + this.query.PassengerAmountInfants + "'&search.x='34'&search.y='6'";
                // The first session cookie is placed in the path after a semicolon as name=value,
                // and the criteria are passed with a leading '&'.
                string html = webHelper.GetPage(new Uri("http://www.avigo.de/avigo/app;"+cc[0].Name+"="+cc[0].Value+"?wicket:interface=wicket-1:0:main:body:form::IFormSubmitListener"), "&" + criteria);
                // html now holds this response instead; only the response of the final POST below
                // reaches ExtractItems.
                html = webHelper.GetPage(new Uri("https://as1.falkag.de/sel?cmd=ban&opt=16&rdm=1.7535424035907548E7&dat=null"));
                // This cookie, scoped to the merchant host, joins the session cookies sent with
                // the final POST.
                Cookie c1 = new Cookie("pm-wicket-1/avigowicket", "1");
                c1.Domain = "www.avigo.de";
                cc.Add(c1);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(new Uri("http://www.avigo.de/avigo/app?wicket:interface='wicket-1:1:main:body:form::IFormSubmitListener'"));
                webRequest.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
                webRequest.AllowAutoRedirect = true;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // A new HttpWebRequest has no cookie container by default, so one is created
                // before the session cookies are added.
                if (webRequest.CookieContainer == null) webRequest.CookieContainer = new CookieContainer();
                webRequest.CookieContainer.Add(cc);
                webRequest.AllowAutoRedirect = true;
                webRequest.KeepAlive = true;
                webRequest.Referer = "http://www.avigo.de/avigo/app/content/resourceId/xsearch/workflow/flight/wicket:pageMapName/wicket-1/small/true";
                webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50215; .NET CLR 2.0.50727; InfoPath.1)";
                ASCIIEncoding encoding = new ASCIIEncoding();
                // The body is the hidden form field with an empty quoted value, followed by the
                // same criteria as the first post. ASCIIEncoding turns characters outside ASCII
                // into '?', so such text in the query reaches the server changed.
                byte[] sendData = encoding.GetBytes("main:body:form:hf:0=''&" + criteria);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // ContentLength has to be set before GetRequestStream opens the request body.
                webRequest.ContentLength = sendData.Length;
                Stream writeStream = webRequest.GetRequestStream();
                writeStream.Write(sendData, 0, sendData.Length);
                writeStream.Close();
                // GetResponse throws WebException for HTTP error statuses; the catch below logs it
                // together with the query description.
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                Stream responseStream = webResponse.GetResponseStream();
                StreamReader newStreamReader = new StreamReader(responseStream, Encoding.UTF8);
                // Each line is appended with CRLF, so the server's own line endings are normalised
                // to CRLF in the text passed on.
                while ((s = newStreamReader.ReadLine()) != null)
                {

                    sb.Append(s + "\r\n");
                }
                // Closing the reader closes the response stream; the response frees its connection.
                newStreamReader.Close();
                webResponse.Close();
                html = sb.ToString();
                html += " ";
                ExtractItems(html,currenSessionKey);
               
            }
            catch (Exception ex)
            {
                this.LogError(ex);
            }
        }

        /// <summary>
        /// Parses the page text as XML and hands the document and the session key to the base
        /// SaveData. Null content or a null key is logged through LogError and the method returns
        /// without saving; no exception leaves the method.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void ExtractItems(string content, string currentSessionKey)
        {
            if (content == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                return;
            }
            if (currentSessionKey == null)
            {
                this.LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                return;
            }
            try
            {
                XmlDocument document;

                document = new System.Xml.XmlDocument();
                // LoadXml throws XmlException on text that is not well-formed XML. The catch below
                // logs it, and SaveData is not reached.
                document.LoadXml(content);
                base.SaveData(document, currentSessionKey);
            }
            catch (Exception ex)
            {

                this.LogError(ex);
            }
        }

        /// <summary>
        /// Routes every failure in this class to the base SaveError with the qualified name and the
        /// current query description, so the stored error shows which search failed.
        /// </summary>
        private void LogError(Exception ex)
        {
			base.SaveError(qulifiedName, ex, FormSearchQueryDetails());
           
        }
        /// <summary>
        /// Builds key=value pairs for the stored query, joined by ';' with no trailing separator,
        /// for example CabinClass=...;Departure=...;...;TripType=OneWay. AppendFormat uses the
        /// thread's current culture, so dates follow the culture set in GetItems. Returns an empty
        /// string while no query is stored.
        /// </summary>
        public string FormSearchQueryDetails()
        {
            if (this.query == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("CabinClass={0}", this.query.CabinClass);
            sb.Append(";");
            sb.AppendFormat("Departure={0}", this.query.Departure.Date);
            sb.Append(";");
            sb.AppendFormat("FelxibilityReturn={0}", this.query.FelxibilityReturn);
            sb.Append(";");
            sb.AppendFormat("From={0}", this.query.From);
            sb.Append(";");
            sb.AppendFormat("NonstopFlight={0}", this.query.NonstopFlight);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountAdults={0}", this.query.PassengerAmountAdults);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountChildern={0}", this.query.PassengerAmountChildern);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountInfants={0}", this.query.PassengerAmountInfants);
            sb.Append(";");
            sb.AppendFormat("PassengerAmountYouth={0}", this.query.PassengerAmountYouth);
            sb.Append(";");
            sb.AppendFormat("Return={0}", this.query.Return.Date);
            sb.Append(";");
            sb.AppendFormat("To={0}", this.query.To);
            sb.Append(";");
            sb.AppendFormat("TripType={0}", this.query.TripType);
         return sb.ToString();
        }
        #endregion
    }
    #endregion
}
