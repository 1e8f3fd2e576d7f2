using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace FenriTor.Indexus.Common {
	/// <summary>
	/// Fetches the merchants' pages and turns them into XML the loaders can read. One instance
	/// serves one search and may be used by several pool threads at once.
	/// </summary>
	public class WebHelper {
		#region Variables
		/// <summary>
		/// Shared client. Cookies are handled per call from the caller's collection; the proxy
		/// is taken from the environment (http_proxy, https_proxy).
		/// </summary>
		private static readonly HttpClient client;
		#endregion

		static WebHelper() {
			// Several merchants answer in code page 1252.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			client = new HttpClient(new SocketsHttpHandler { UseCookies = false });
		}

		#region GetPage
		/// <summary>
		/// Fetches a page with GET.
		/// </summary>
		public string GetPage(Uri uri) {
			return GetPage(uri, string.Empty, null, null, null);
		}

		/// <summary>
		/// Fetches a page: an empty body is a GET, any other body is posted as a form.
		/// </summary>
		public string GetPage(Uri uri, string body) {
			return GetPage(uri, body, null, null, null);
		}

		/// <summary>
		/// Fetches a page and decodes it with the given encoding.
		/// </summary>
		public string GetPage(Uri uri, string body, Encoding encoding) {
			return GetPage(uri, body, null, null, encoding);
		}

		/// <summary>
		/// Fetches a page sending the cookies; the cookies the response sets are merged into them.
		/// </summary>
		public string GetPage(Uri uri, string body, CookieCollection cookies) {
			return GetPage(uri, body, cookies, null, null);
		}

		/// <summary>
		/// Fetches a page sending the cookies and the referring page.
		/// </summary>
		public string GetPage(Uri uri, string body, CookieCollection cookies, string referer) {
			return GetPage(uri, body, cookies, referer, null);
		}

		/// <summary>
		/// Fetches a page sending the cookies and decodes it with the given encoding.
		/// </summary>
		public string GetPage(Uri uri, string body, CookieCollection cookies, Encoding encoding) {
			return GetPage(uri, body, cookies, null, encoding);
		}

		/// <summary>
		/// Fetches a page. An empty body is a GET, any other body is posted as a form. The cookies,
		/// if given, are sent and the ones the response sets are merged into the collection; the
		/// referer, if given, is sent; the encoding, if given, decodes the answer instead of its
		/// own charset.
		/// </summary>
		public string GetPage(Uri uri, string body, CookieCollection cookies, string referer, Encoding encoding) {
			using (HttpRequestMessage request = new HttpRequestMessage(string.IsNullOrEmpty(body) ? HttpMethod.Get : HttpMethod.Post, uri)) {
				if (!string.IsNullOrEmpty(body))
					request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
				if (cookies != null && cookies.Count > 0) {
					StringBuilder header = new StringBuilder();
					foreach (Cookie cookie in cookies)
						header.Append(header.Length > 0 ? "; " : string.Empty).Append(cookie.Name).Append('=').Append(cookie.Value);
					request.Headers.TryAddWithoutValidation("Cookie", header.ToString());
				}
				if (!string.IsNullOrEmpty(referer))
					request.Headers.TryAddWithoutValidation("Referer", referer);
				using (HttpResponseMessage response = client.Send(request)) {
					if (cookies != null)
						MergeCookies(response, cookies);
					if (encoding == null)
						return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(), encoding))
						return reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Fetches a page only for the session cookies it sets. Never null.
		/// </summary>
		public CookieCollection GetSession(Uri uri) {
			CookieCollection cookies = new CookieCollection();
			GetPage(uri, string.Empty, cookies);
			return cookies;
		}

		/// <summary>
		/// Adds the cookies the response sets to the collection, replacing those of the same name,
		/// domain and path.
		/// </summary>
		private static void MergeCookies(HttpResponseMessage response, CookieCollection cookies) {
			if (!response.Headers.TryGetValues("Set-Cookie", out var values))
				return;
			CookieContainer container = new CookieContainer();
			foreach (string value in values) {
				try {
					container.SetCookies(response.RequestMessage.RequestUri, value);
				} catch (CookieException) {
					// A malformed cookie is left out.
				}
			}
			cookies.Add(container.GetAllCookies());
		}
		#endregion

		#region ConvertToXHtml
		/// <summary>
		/// Turns a merchant's page into XML for XmlDocument.LoadXml.
		/// Until the converter of its own issue is written, the page is handed on unchanged,
		/// which serves pages that are already well-formed.
		/// </summary>
		public string ConvertToXHtml(string content) {
			return content;
		}
		#endregion
	}
}
