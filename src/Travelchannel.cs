/*
 * Runs a flight search on one merchant site. GetItems takes the caller's culture and opens a
 * session on the landing page. It then posts a form built by CreatePostParameters to the search
 * servlet together with the session cookies, converts the HTML reply to XHTML and hands it to
 * ExtractItems with the session key. CreatePostParameters turns the AirplaneQuery into a form
 * string and adds the JSESSIONID cookie's value when the session set one. Any exception in this
 * chain, including one caused by a null query, is caught in GetItems and saved through SaveError
 * with the qualified name.
 */
using System;
using System.Text;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.Common;
using System.Net;

namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    #region Travelchannel
    [Serializable()]
    public class Travelchannel : FenriTor.Indexus.ObjectModel.SearchBase.TemplateBase, ITemplateBase
    {
        private string uri = "http://www.travelchannel.de/tc.all/servlet/com.freiheit.travelchannel.FlugServlet?lt=hp_head_nav5";
        /// <summary>
        /// Target of the search POST; uri is only the landing page that yields the session cookies.
        /// </summary>
        private string baseUrl = "http://www.travelchannel.de/tc.all/servlet/com.freiheit.travelchannel.FlugServlet";
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private int maxItemsToCollect = 30;
        /// <summary>
        /// Replaced in GetItems by the cookies from the landing page; CreatePostParameters and
        /// GetPage both read that set.
        /// </summary>
        private CookieCollection cc = new CookieCollection();
        private string locName = "Travelchannel";
        private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Travelchannel";
        /// <summary>
        /// The constant holds the session string, the Java Server passes out to remember the session for the client
        /// </summary>
        private const string constSessionID = "JSESSIONID";
        private WebHelper webHelper;
        private string presentationName = "http://www.opodo.de/";
        /// <summary>
        /// Holds the query cast in the last GetItems call.
        /// </summary>
        private FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery query;
        private string currenSessionKey;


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


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void GetItems(IQuery query, int maxItems, System.Globalization.CultureInfo cInfo, string sessionID)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = cInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cInfo;
                currenSessionKey = sessionID;
                // The cast throws InvalidCastException for another query type. A null query casts
                // to null and makes CreatePostParameters throw. Both cases end in the catch.
                this.query = (FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery)query;

                webHelper = new WebHelper();
                // The landing page hands out the JSESSIONID; the search is posted with it, in the
                // body and as a cookie.
                cc = webHelper.GetSession(new Uri(uri));
                string postParameter = CreatePostParameters(this.query, cc);
                string content = webHelper.GetPage(new Uri(baseUrl), postParameter, cc);
                content = webHelper.ConvertToXHtml(content);
                // No parser for the result page exists: the default ExtractItems saves it.
                ExtractItems(content, currenSessionKey);
            }
            catch (Exception ex)
            {
                // Only the qualified name and the exception are saved; no query details are
                // attached.
                SaveError(qulifiedName, ex);
            }
        }

        /// <summary>
        /// Builds the form body as key=value pairs, each followed by '&amp;', the last one
        /// included. Values are written as they stand, without URL encoding. Only the airports,
        /// dates and adult count come from the query; all other fields are fixed values. For a
        /// departure on 5 March 2008, tag is 5, since Day is not padded, and monatjahr is
        /// GetTwoLetterMonth's result, a dot and 2008.
        /// </summary>
        private string CreatePostParameters(FenriTor.Indexus.ObjectModel.Branches.Query.AirplaneQuery query, CookieCollection cc)
        {
            if (query == null)
            {
                throw (new System.ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)."));
            }
            StringBuilder postdata = new StringBuilder();

            // The session id goes into the body only when the cookie exists; otherwise the body
            // starts with cmd.
            if (cc != null && cc[constSessionID] != null)
            {
                postdata.AppendFormat("JSESSIONID={0}", cc[constSessionID].Value);
                postdata.Append("&");
            }
            postdata.AppendFormat("cmd={0}", "request_search");
            postdata.Append("&");
            postdata.AppendFormat("flighttype={0}", "2");
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/abflug/airportcode={0}", query.From);
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/ankunft/airportcode={0}", query.To);
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/abflug/datum/tag={0}", query.Departure.Date.Day);
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/abflug/datum/monatjahr={0}", query.Departure.Date.GetTwoLetterMonth() + "." + query.Departure.Date.Year);
            postdata.Append("&");
            // An hour of -1 with minute 00 is sent for both the outbound and the return time.
            postdata.AppendFormat("fluege/flug/abflug/zeit/stunde={0}", "-1");
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/abflug/zeit/minute={0}", "00");
            postdata.Append("&");
            // The return date is always sent; TripType is not read here.
            postdata.AppendFormat("fluege/flug/ankunft/datum/tag={0}", query.Return.Date.Day);
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/ankunft/datum/monatjahr={0}", query.Return.Date.GetTwoLetterMonth() + "." + query.Return.Date.Year);
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/ankunft/zeit/stunde={0}", "-1");
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/ankunft/zeit/minute={0}", "00");
            postdata.Append("&");
            postdata.AppendFormat("passagiere/erwachsene={0}", query.PassengerAmountAdults);
            postdata.Append("&");
            postdata.AppendFormat("passagiere/kinder={0}", "");
            postdata.Append("&");
            postdata.AppendFormat("passagiere/infantBirthday1={0}", "TT.MM.JJ");
            postdata.Append("&");
            postdata.AppendFormat("passagiere/infantBirthday2={0}", "TT.MM.JJ");
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/optionen/klasse={0}", "Economy");
            postdata.Append("&");
            postdata.AppendFormat("fluege/flug/optionen/tarif={0}", "ADT");
            postdata.Append("&");
            postdata.AppendFormat("flugliniencode={0}", "");
            postdata.Append("&");
            postdata.AppendFormat("cmd={0}", "reuqest_search");
            postdata.Append("&");

            return postdata.ToString();
        }
        #endregion
    }
    #endregion
}
