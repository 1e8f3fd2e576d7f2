using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;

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
		/// Fetches a page. An empty body is a GET, any other body is posted as a form; an answer
		/// whose status is not a success throws HttpRequestException. The cookies,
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
					response.EnsureSuccessStatusCode();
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
		/// Turns a merchant's page into XML for XmlDocument.LoadXml, in the shape the loaders' XPaths
		/// read. The root is the page's first element, without wrapper, xmlns, doctype or XML
		/// declaration; outside it only comments are kept. Names keep their case and attributes their
		/// order, each written name="value" (a bare one gets its name as value, a repeated one is
		/// dropped, a ':' in a name becomes '_'). There is no knowledge of HTML: a start tag that is
		/// not closed holds what follows it until an end tag around it closes both; an end tag closes
		/// the innermost open element of its name, case ignored, and one that closes nothing is
		/// dropped; nothing is inserted. An &amp; that starts no XML entity or character reference
		/// becomes &amp;amp; (&amp;nbsp; reads back as "&amp;nbsp;"), a &lt; that starts no tag
		/// &amp;lt;. Comments are kept, script and style bodies become CDATA. Content without elements
		/// (a CSV text) comes back unchanged, and so does well-formed XML with name="value"
		/// attributes, less its declaration and the whitespace around the root.
		/// </summary>
		/// <exception cref="FormatException">A script or style element has no end tag.</exception>
		public string ConvertToXHtml(string content) {
			if (string.IsNullOrEmpty(content))
				return content;
			StringBuilder xml = new StringBuilder(content.Length + 256);
			List<string> open = new List<string>();
			bool rootSeen = false;
			int textStart = 0;
			int position = 0;
			while (true) {
				int lt = content.IndexOf('<', position);
				if (lt < 0 || lt + 1 >= content.Length)
					break;
				// Text is written only inside the root. A '<' that starts no markup stays in the
				// text that follows and is escaped with it.
				if (open.Count > 0)
					AppendEscaped(xml, content, textStart, lt, false);
				textStart = lt;
				position = lt + 1;
				int end = -1;
				char next = content[lt + 1];
				if (string.CompareOrdinal(content, lt, "<!--", 0, 4) == 0) {
					int close = content.IndexOf("-->", lt + 4, StringComparison.Ordinal);
					if (close >= 0) {
						xml.Append("<!--").Append(CleanComment(content.Substring(lt + 4, close - lt - 4))).Append("-->");
						end = close + 3;
					}
				} else if (string.CompareOrdinal(content, lt, "<![CDATA[", 0, 9) == 0) {
					int close = content.IndexOf("]]>", lt + 9, StringComparison.Ordinal);
					if (close >= 0) {
						end = close + 3;
						if (open.Count > 0)
							xml.Append(RemoveNonXmlChars(content.Substring(lt, end - lt)));
					}
				} else if (next == '?') {
					// XML declaration and processing instructions are dropped.
					int close = content.IndexOf("?>", lt + 2, StringComparison.Ordinal);
					if (close >= 0)
						end = close + 2;
				} else if (next == '!') {
					// Doctype and other declarations are dropped, an internal subset with them.
					int close = content.IndexOf('>', lt + 2);
					int bracket = content.IndexOf('[', lt + 2);
					if (bracket >= 0 && bracket < close) {
						close = content.IndexOf(']', bracket);
						close = close < 0 ? -1 : content.IndexOf('>', close);
					}
					if (close >= 0)
						end = close + 1;
				} else if (next == '/' && lt + 2 < content.Length && XmlConvert.IsStartNCNameChar(content[lt + 2])) {
					end = ReadEndTag(content, lt, xml, open);
				} else if (XmlConvert.IsStartNCNameChar(next)) {
					end = ReadStartTag(content, lt, xml, open, ref rootSeen);
				}
				if (end > 0) {
					textStart = end;
					position = end;
				}
			}
			if (open.Count > 0)
				AppendEscaped(xml, content, textStart, content.Length, false);
			for (int i = open.Count - 1; i >= 0; i--)
				xml.Append("</").Append(open[i]).Append('>');
			return rootSeen ? xml.ToString() : content;
		}

		/// <summary>
		/// Reads the end tag at lt and closes the innermost open element of its name, case
		/// ignored, with the elements opened inside it. Returns the offset after the tag, or -1
		/// when it has no '&gt;'.
		/// </summary>
		private static int ReadEndTag(string content, int lt, StringBuilder xml, List<string> open) {
			int p = lt + 2;
			while (p < content.Length && IsXmlNameChar(content[p]))
				p++;
			int close = content.IndexOf('>', p);
			if (close < 0)
				return -1;
			string name = content.Substring(lt + 2, p - lt - 2).Replace(':', '_');
			int match = open.Count - 1;
			while (match >= 0 && !string.Equals(open[match], name, StringComparison.OrdinalIgnoreCase))
				match--;
			// An end tag that matches no open element is dropped.
			while (match >= 0 && open.Count > match) {
				xml.Append("</").Append(open[open.Count - 1]).Append('>');
				open.RemoveAt(open.Count - 1);
			}
			return close + 1;
		}

		/// <summary>
		/// Reads the start tag at lt and writes it, with the body of a script or style element.
		/// Nothing is written once the root element is closed. Returns the offset after what was
		/// read, or -1 when the tag has no '&gt;'.
		/// </summary>
		private static int ReadStartTag(string content, int lt, StringBuilder xml, List<string> open, ref bool rootSeen) {
			int p = lt + 1;
			while (p < content.Length && IsXmlNameChar(content[p]))
				p++;
			string rawName = content.Substring(lt + 1, p - lt - 1);
			string name = rawName.Replace(':', '_');
			StringBuilder tag = new StringBuilder("<").Append(name);
			List<string> names = new List<string>();
			int slash = -1;
			while (true) {
				while (p < content.Length && (char.IsWhiteSpace(content[p]) || content[p] == '/')) {
					if (content[p] == '/')
						slash = p;
					p++;
				}
				if (p >= content.Length)
					return -1;
				if (content[p] == '>')
					break;
				slash = -1;
				int start = p;
				while (p < content.Length && content[p] != '=' && content[p] != '>' && content[p] != '/' && !char.IsWhiteSpace(content[p]))
					p++;
				string attribute = content.Substring(start, p - start);
				while (p < content.Length && char.IsWhiteSpace(content[p]))
					p++;
				string value = null;
				if (p < content.Length && content[p] == '=') {
					p++;
					while (p < content.Length && char.IsWhiteSpace(content[p]))
						p++;
					if (p >= content.Length)
						return -1;
					char quote = content[p];
					if (quote == '"' || quote == '\'') {
						// A value whose quote is not closed runs to the next '>'.
						int close = content.IndexOf(quote, p + 1);
						int stop = close >= 0 ? close : content.IndexOf('>', p + 1);
						if (stop < 0)
							return -1;
						value = content.Substring(p + 1, stop - p - 1);
						p = close >= 0 ? close + 1 : stop;
					} else {
						start = p;
						while (p < content.Length && content[p] != '>' && !char.IsWhiteSpace(content[p]))
							p++;
						value = content.Substring(start, p - start);
					}
				}
				if (attribute.Length == 0 || !XmlConvert.IsStartNCNameChar(attribute[0]))
					continue;
				bool valid = true;
				for (int i = 1; i < attribute.Length; i++)
					valid = valid && IsXmlNameChar(attribute[i]);
				attribute = attribute.Replace(':', '_');
				if (!valid || attribute == "xmlns" || names.Contains(attribute))
					continue;
				names.Add(attribute);
				tag.Append(' ').Append(attribute).Append("=\"");
				AppendEscaped(tag, value ?? attribute, 0, (value ?? attribute).Length, true);
				tag.Append('"');
			}
			int end = p + 1;
			bool write = open.Count > 0 || !rootSeen;
			rootSeen = true;
			if (write)
				xml.Append(tag).Append(slash < 0 ? ">" : (char.IsWhiteSpace(content[slash - 1]) ? " />" : "/>"));
			if (slash >= 0)
				return end;
			if (name.Equals("script", StringComparison.OrdinalIgnoreCase) || name.Equals("style", StringComparison.OrdinalIgnoreCase)) {
				int close = content.IndexOf("</" + name, end, StringComparison.OrdinalIgnoreCase);
				int after = close < 0 ? -1 : content.IndexOf('>', close);
				if (after < 0)
					throw new FormatException("The <" + rawName + "> element at offset " + lt + " has no end tag.");
				if (write) {
					string body = RemoveNonXmlChars(content.Substring(end, close - end));
					if (body.Length > 0)
						xml.Append("<![CDATA[").Append(body.Replace("]]>", "]]]]><![CDATA[>")).Append("]]>");
					xml.Append("</").Append(name).Append('>');
				}
				return after + 1;
			}
			if (write)
				open.Add(name);
			return end;
		}

		/// <summary>
		/// Appends text or an attribute value from start to end, escaping an &amp; that starts no
		/// entity or character reference, &lt;, the &gt; of "]]&gt;" and, in a value, the double
		/// quote. Characters XML does not allow are dropped.
		/// </summary>
		private static void AppendEscaped(StringBuilder xml, string text, int start, int end, bool attribute) {
			for (int i = start; i < end; i++) {
				char c = text[i];
				if (c == '&' && !IsReference(text, i))
					xml.Append("&amp;");
				else if (c == '<')
					xml.Append("&lt;");
				else if (c == '>' && xml.Length >= 2 && xml[xml.Length - 1] == ']' && xml[xml.Length - 2] == ']')
					xml.Append("&gt;");
				else if (c == '"' && attribute)
					xml.Append("&quot;");
				else if (IsXmlChar(text, i))
					xml.Append(c);
			}
		}

		/// <summary>
		/// Tells whether the &amp; at index starts &amp;amp;, &amp;lt;, &amp;gt;, &amp;quot;,
		/// &amp;apos; or a character reference (&amp;#160;, &amp;#x20AC;) to a character XML allows.
		/// </summary>
		private static bool IsReference(string text, int index) {
			int semicolon = text.IndexOf(';', index + 1);
			if (semicolon < 0 || semicolon - index > 10)
				return false;
			string name = text.Substring(index + 1, semicolon - index - 1);
			if (name == "amp" || name == "lt" || name == "gt" || name == "quot" || name == "apos")
				return true;
			if (name.Length < 2 || name[0] != '#')
				return false;
			bool hex = name[1] == 'x';
			int code;
			if (!int.TryParse(name.Substring(hex ? 2 : 1), hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out code))
				return false;
			return code == 0x9 || code == 0xA || code == 0xD || (code >= 0x20 && code <= 0xD7FF) || (code >= 0xE000 && code <= 0xFFFD) || (code >= 0x10000 && code <= 0x10FFFF);
		}

		/// <summary>
		/// Makes a comment's text valid in XML: "--" becomes "- -" and a closing '-' gets a space.
		/// </summary>
		private static string CleanComment(string text) {
			text = RemoveNonXmlChars(text);
			while (text.Contains("--"))
				text = text.Replace("--", "- -");
			return text.EndsWith("-", StringComparison.Ordinal) ? text + " " : text;
		}

		/// <summary>
		/// Drops the characters XML does not allow (control characters, lone surrogates).
		/// </summary>
		private static string RemoveNonXmlChars(string text) {
			StringBuilder kept = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++) {
				if (IsXmlChar(text, i))
					kept.Append(text[i]);
			}
			return kept.ToString();
		}

		/// <summary>
		/// Tells whether the character at index may stand in XML; a surrogate only in a pair.
		/// </summary>
		private static bool IsXmlChar(string text, int index) {
			char c = text[index];
			if (char.IsHighSurrogate(c))
				return index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
			if (char.IsLowSurrogate(c))
				return index > 0 && char.IsHighSurrogate(text[index - 1]);
			return c == '\t' || c == '\n' || c == '\r' || (c >= ' ' && c != '\uFFFE' && c != '\uFFFF');
		}

		/// <summary>
		/// Tells whether a character may stand in a tag or attribute name after its first.
		/// </summary>
		private static bool IsXmlNameChar(char c) {
			return c == ':' || XmlConvert.IsNCNameChar(c);
		}
		#endregion
	}
}
