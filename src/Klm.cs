/*
 * Fetches airline ticket search results for one airplane query from the merchant's booking site
 * and passes the converted page on to the base template's ExtractItems. GetItems fills the entry
 * URL from the query, reads a navigation token out of the first response, then sends a fixed chain
 * of requests through one WebHelper and one shared cookie collection. The last response is
 * converted to XHTML and handed on. The query is kept in a field so that LogError can attach its
 * details, built by FormSearchQueryDetails, to every error it saves. Failures are logged, never
 * thrown to the caller.
 */
#region using

using System;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Security.Permissions;
using System.Diagnostics;
using System.Net;

using System.Diagnostics.CodeAnalysis;

using FenriTor.Indexus.Common;
using FenriTor.Indexus.BusinessObject.Loader;
using FenriTor.Indexus.ObjectModel.SearchBase;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.ObjectModel.Branches.Query;
#endregion
namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
	/// <summary>
	/// This Class is used to Loading the Airlines Tickets Results  from "http://www.Klm.com/"
	/// </summary>	
	[Serializable()]
    public class Klm : TemplateBase, ITemplateBase
	{
		/// <summary>
		/// Placeholders are filled in order: {0} origin, {1} destination (used twice), {2} and {3}
		/// departure day and year followed by two-letter month, {4} and {5} the same for the
		/// return, and {6} to {8} adult, child and infant counts.
		/// </summary>
		private string uri = "http://klm.com/passage/ebt/shopbook/Main/Selector?POS=DE&LANG=en&st=null&EBT_FORM_ID=shopBookForm&commandToExecute=Selector&origin={0}&destination_free={1}&destination={1}&departureDay={2}&departureMonthYear={3}&departureRange=shopBook.onDate&returnDay={4}&returnMonthYear={5}&returnRange=shopBook.onDate&nrAdults={6}&nrChildren={7}&nrInfants={8}&productClassType=ER1&EBT_ENTRY_FACADE=true&fromOutside=true&minimumDeparture=20050401";
		
		private string locName = "Klm";        
		private string qulifiedName = "FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight.Klm";
		private string presentationName = "http://www.klm.com/";

		/// <summary>
		/// Set by GetItems and read only within that same call, when it is passed to ExtractItems.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		private string currenSessionKey;
		/// <summary>
		/// Cookies shared by every request after the first one in GetItems; a new collection is
		/// made on each call.
		/// </summary>
		private System.Net.CookieCollection cc;
		private WebHelper webHelper;
		/// <summary>
		/// Last query cast in GetItems; it stays null until the first successful cast, and
		/// FormSearchQueryDetails depends on that.
		/// </summary>
		private AirplaneQuery query;
       
		#region Method overloaded

		/// <summary>
		/// Name, QulifiedName and PresentationName return fixed field values; QulifiedName is also
		/// the source name given to SaveError.
		/// </summary>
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
			[ DebuggerStepThrough ] get
			{
				return presentationName;
			}
		}

		[SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public override void GetItems(IQuery query,int maxItems,System.Globalization.CultureInfo cInfo,string sessionID)
		{
			try
			{
				// The culture stays set on the calling thread after return, and it governs the
				// number and date text in the URL and in the error details.
				Thread.CurrentThread.CurrentCulture = cInfo;
				Thread.CurrentThread.CurrentUICulture = cInfo;             
				currenSessionKey = sessionID;
				// If the cast fails, the exception is logged with the query details of the
				// previous call, or with none.
				this.query = (AirplaneQuery)query;

				// The search's own route, dates and passengers fill the entry facade's URL.
				System.Uri targetUri = new Uri(string.Format(uri, this.query.From, this.query.To, this.query.Departure.Date.GetTwoLetterDay(), this.query.Departure.Date.Year + this.query.Departure.Date.GetTwoLetterMonth(), this.query.Return.Date.GetTwoLetterDay(), this.query.Return.Date.Year + this.query.Return.Date.GetTwoLetterMonth(), this.query.PassengerAmountAdults, this.query.PassengerAmountChildern, this.query.PassengerAmountInfants));
				webHelper = new WebHelper();
				string content = string.Empty;
				cc = new CookieCollection();
				content = webHelper.GetPage(targetUri);
				// Cuts the token out of the first page. Given markup such as EBT_NAVIGATION_TOKEN"
				// value="abc">, the first "=" plus 2 skips =" and the ">" minus 1 drops the
				// closing quote, which leaves abc. If a marker is missing, IndexOf gives -1 and
				// Substring throws, and the catch below logs it.
				content = content.Substring(content.IndexOf("EBT_NAVIGATION_TOKEN"));
				content = content.Substring(content.IndexOf("=") + 2);
				content = content.Substring(0, content.IndexOf(">") - 1);
				// Name=value form of the token, passed as the second argument to both ShowFlights
				// requests; the bare token is appended to the URLs instead.
				string navToken = "EBT_NAVIGATION_TOKEN=" + content + "&noFrameSet=no&";
				string token = content;
				// Added before the chain starts, so every later request carries it.
				cc.Add(new Cookie("IV_JCT", "/passage/ebt", "/", "klm.com"));
				// Each response overwrites the one before it unread, so only the page from the
				// final ShowFlights request is parsed. The calls are sent in this order with the
				// same cookie collection.
				content = webHelper.GetPage(new System.Uri("http://www.klm.com/flight/redirect.jsp?pgurl=de/en/ebt_wait?EBT_NAVIGATION_TOKEN=" + token + "&null"), "", cc);
				content = webHelper.GetPage(new System.Uri("http://www.klm.com/travel/applicationOpen.jsp?applicationUrl=http%3A%2F%2Fwww.klm.com%2Fpassage%2Febt%2Febt%2Fsb%2Fwait1.jsp%3Ffromurl%3DHTTP%3A%2F%2Fwww.klm.com%2Ftravel%2Fde_de%2F%26BV_SessionID%3D%26BV_EngineID%3D%26EBT_NAVIGATION_TOKEN%3D" + token), "", cc, "http://www.klm.com/travel/de_en/apps/ebt/ebt_wait.htm?EBT_NAVIGATION_TOKEN=" + token);
				content = webHelper.GetPage(new System.Uri("http://www.klm.com/travel/de_en/navigation.html"), "", cc);
				content = webHelper.GetPage(new System.Uri("http://www.klm.com/passage/ebt/ebt/sb/wait1.jsp?fromurl=HTTP://www.klm.com/travel/de_en/&BV_SessionID=&BV_EngineID=&EBT_NAVIGATION_TOKEN=" + token), "", cc, "http://www.klm.com/travel/de_en/apps/ebt/ebt_wait.htm?EBT_NAVIGATION_TOKEN=" + token);
				content = webHelper.GetPage(new System.Uri("http://www.klm.com/passage/ebt/ebt/sb/wait1.jsp?fromurl=HTTP://www.klm.com/travel/de_en/&BV_SessionID=&BV_EngineID=&EBT_NAVIGATION_TOKEN=" + token), "", cc, "http://www.klm.com/travel/de_en/apps/ebt/ebt_wait.htm?EBT_NAVIGATION_TOKEN=" + token);
				content = webHelper.GetPage(new System.Uri("http://www.klm.com/passage/ebt/shopbook/Main/ShowFlights"), navToken, cc, "http://www.klm.com/passage/ebt/ebt/sb/wait1.jsp?fromurl=HTTP://www.klm.com/travel/de_en/&BV_SessionID=&BV_EngineID=&EBT_NAVIGATION_TOKEN=" + token);
				
                // Sends the same ShowFlights request again, with a fixed Selector URL as the
                // fourth argument in place of the wait page.
                content = webHelper.GetPage(new System.Uri("http://www.klm.com/passage/ebt/shopbook/Main/ShowFlights"), navToken, cc, "http://www.klm.com/passage/ebt/shopbook/Main/Selector?EBT_FORM_ID=shopBookForm&lang=ge&POS=DE&commandToExecute=Selector&origin=FRA&destination_free=NYC&destination=NYC&departureDay=04&departureMonthYear=200610&departureRange=shopBook.onDate&returnDay=11&returnMonthYear=200610&nrAdults=1&nrInfants=0&productType=E&EBT_ENTRY_FACADE=true&fromOutside=true&noFrameSet=yes&BV_SessionID=&BV_EngineID=&fromurl=HTTP://www.klm.com/travel/de_de/&nrChildren=0");

				//Extracting the Search Results's from the Souce Contents .
				content = webHelper.ConvertToXHtml(content);
				// Uses the stored session key, which is the sessionID given to this call.
				ExtractItems(content,currenSessionKey);
			}
			catch(Exception e)
			{
				// Every failure in the chain ends here, so GetItems returns normally and nothing
				// reaches ExtractItems.
				LogError(e);
			}
		}
		
		///<param name="content"> Entire Content of the Business Object.</param>
		///<param name="currentSessionKey"> Session Key of the Current Thread </param>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		public override void ExtractItems(string content,string currentSessionKey)
		{
            // A null content or session key is logged as an ArgumentNullException instead of
            // thrown, and nothing is passed to the base.
            if(content == null)
            {
                LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." +Environment.NewLine +System.Reflection.MethodBase.GetCurrentMethod().ToString()));
            }
            else
            {
                if(currentSessionKey ==null)
                {
                    LogError(new ArgumentNullException("An externally visible method dereferences one of its reference arguments without verifying whether that argument is null (Nothing in Visual Basic)." +Environment.NewLine +System.Reflection.MethodBase.GetCurrentMethod().ToString()));
                }
                else
                {
                    try
                    {
                        // The code holds no parser for KLM's results: the converted page is saved as it is.
                        base.ExtractItems(content, currentSessionKey);
                    }
                    catch(Exception ex)
                    {
                        LogError(ex);
                    }
                }
            }
        }			
	
		/// <summary>
		/// Saves the exception under the qualified name, along with the current query's details so
		/// the failing search can be traced.
		/// </summary>
		private void LogError(Exception ex)
		{
			base.SaveError(this.qulifiedName,ex,FormSearchQueryDetails());
		}

		/// <summary>
		/// Produces semicolon-separated Name=Value pairs from the current query, for example
		/// CabinClass=...;Departure=...;...;TripType=..., with dates formatted by the thread
		/// culture; empty while no query is set.
		/// </summary>
		public string FormSearchQueryDetails()
		{
			// An empty string means the error is saved without query details.
			if (query == null)
			{
				return string.Empty;
			}
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("CabinClass={0}", query.CabinClass);
			sb.Append(";");
			// Dates are written through the current culture, which is the one GetItems set last on
			// this thread.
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
			// There is no trailing separator after the last pair.
			sb.AppendFormat("TripType={0}", query.TripType);
			return sb.ToString();
		}
		#endregion
	}
}
