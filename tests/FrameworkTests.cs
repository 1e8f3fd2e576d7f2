/*
 * Unit tests for shared framework helpers, run without the start fixture. They cover price parsing
 * under a chosen culture, German month names, the shared search cache, HTTP fetching against a
 * one-shot local listener and single XPath lookups. The cache tests drive a bare TemplateBase
 * subclass through the calls a loader makes when its first result arrives. The HTTP tests echo the
 * request back as the page, so assertions can see what WebHelper sent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using FenriTor.Indexus.Common;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Helper;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;
using Xunit;

namespace FenriTor.Indexus.Tests {
	public class ParseCurrencyTests {
		[Theory]
		[InlineData("398,00 EUR", "398,00 EUR")]
		[InlineData("330,5EUR", "330,50 EUR")]
		[InlineData("EUR1234", "1234,00 EUR")]
		[InlineData("1.234,56 €", "1234,56 EUR")]
		[InlineData("$ 1,234.5", "1234,50 USD")]
		[InlineData("1.234 EUR", "1234,00 EUR")]
		[InlineData("49.99", "49,99")]
		[InlineData("", "")]
		public void PriceTextsBecomeAmountAndCode(string price, string expected) {
			// Under de-DE the amount gets two decimals after a comma, then the code. "€" reads as
			// EUR and "$" as USD. Here a separator followed by three digits acts as grouping, and
			// one followed by one or two digits as the decimal point. A price without a currency
			// gets no code, and empty stays empty.
			Assert.Equal(expected, InCulture("de-DE", () => Currency.ParseCurrency(price)));
		}

		[Fact]
		public void AmountIsWrittenInTheCallersCulture() {
			// The same text under en-US gives a dot, so the amount is written in the current
			// culture, not a fixed one.
			Assert.Equal("330.50 EUR", InCulture("en-US", () => Currency.ParseCurrency("330,5EUR")));
			// Flydba parses the bare amount again with double.Parse under the caller's culture.
			Assert.Equal(49.99, InCulture("de-DE", () => double.Parse(Currency.ParseCurrency("49.99"))));
		}

		private static T InCulture<T>(string name, Func<T> work) {
			CultureInfo before = CultureInfo.CurrentCulture;
			// Sets the thread's culture for the call and restores it in finally, so an exception
			// from the work cannot leave later code on this thread under another culture.
			CultureInfo.CurrentCulture = new CultureInfo(name);
			try {
				return work();
			} finally {
				CultureInfo.CurrentCulture = before;
			}
		}
	}

	public class MapGermanMonthTests {
		[Theory]
		[InlineData("Januar", 1)]
		[InlineData("März", 3)]
		[InlineData("Mär", 3)]
		[InlineData("Mrz", 3)]
		[InlineData("mai", 5)]
		[InlineData("Okt", 10)]
		[InlineData("Dez", 12)]
		[InlineData("06", 6)]
		public void NamesAbbreviationsAndNumbersGiveTheMonth(string month, int expected) {
			// Full names, three-letter forms including both "Mär" and "Mrz", lower case and a
			// two-digit number all map to the month number.
			Assert.Equal(expected, HelperDateTime.MapGermanMonth(month));
		}

		[Fact]
		public void UnknownMonthThrows() {
			// An unknown name throws FormatException rather than yielding a default month.
			Assert.Throws<FormatException>(() => HelperDateTime.MapGermanMonth("Foo"));
		}
	}

	public class CacheTests {
		/// <summary>
		/// A loader with an empty search: only its merchant id and the cache methods inherited from
		/// TemplateBase are exercised.
		/// </summary>
		private sealed class Loader : TemplateBase {
			public override string Name { get { return "Test"; } }
			public override string QulifiedName { get { return "Test"; } }
			public override string PresentationName { get { return "http://test/"; } }
			public override void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID) {
			}
		}

		private static Loader Merchant(int id) {
			Loader loader = new Loader();
			loader.MerchantId = id;
			return loader;
		}

		private static string Key(string session, AirplaneQuery query) {
			// Session plus query id, with an empty third part: the one key both loaders reach for
			// the same search.
			return CacheUtil.CreateCacheKey(session, query.Id.ToString(), string.Empty);
		}

		[Fact]
		public void PlaceholderIsRemovedByItsMerchantsResult() {
			AirplaneQuery query = new AirplaneQuery();
			Loader first = Merchant(1), second = Merchant(2);
			// Both merchants register for the same query and session, which leaves a result-less
			// placeholder per merchant in the shared entry.
			first.RegisterForStartSearch(query, "s1", first.Name, 2);
			second.RegisterForStartSearch(query, "s1", second.Name, 1);
			// What the loaders do when their first result arrives.
			SearchItemCache cache = first.GetAvailableItemToMemCached(Key("s1", query));
			// The first merchant drops only its own placeholder and writes the list back before
			// adding its result; merchant 2's placeholder must stay.
			cache.Result.RemoveAll(item => !item.HasResults && item.MerchantID == first.MerchantId);
			first.SaveAvailableItemSharedCache(Key("s1", query), cache);
			ItineraryResultBase result = new ItineraryResultBase();
			result.HasResults = true;
			result.MerchantID = 1;
			first.SaveIternaryItemsToCache(result, query, "s1");

			cache = second.GetAvailableItemToMemCached(Key("s1", query));
			// Two items, merchant 2's placeholder and merchant 1's result, show the second loader
			// sees the first one's changes.
			Assert.Equal(2, cache.Result.Count);
			Assert.Contains(cache.Result, item => !item.HasResults && item.MerchantID == 2);
			Assert.Contains(result, cache.Result);
		}

		[Fact]
		public void SearchesAreKeptApartAndNullRemovesAnEntry() {
			AirplaneQuery one = new AirplaneQuery(), other = new AirplaneQuery();
			Loader loader = Merchant(3);
			// Same session but two queries: each save appends to its own query's list, giving one
			// item for the first and two for the other.
			loader.SaveIternaryItemsToCache(new ItineraryResultBase(), one, "s2");
			loader.SaveIternaryItemsToCache(new ItineraryResultBase(), other, "s2");
			loader.SaveIternaryItemsToCache(new ItineraryResultBase(), other, "s2");
			Assert.Single(loader.GetAvailableItemToMemCached(Key("s2", one)).Result);
			Assert.Equal(2, loader.GetAvailableItemToMemCached(Key("s2", other)).Result.Count);

			// Saving null deletes only that key's entry; the other query's list is untouched.
			loader.SaveAvailableItemSharedCache(Key("s2", one), null);
			Assert.Null(loader.GetAvailableItemToMemCached(Key("s2", one)));
			Assert.NotNull(loader.GetAvailableItemToMemCached(Key("s2", other)));
		}
	}

	public class GetPageTests {
		/// <summary>
		/// Answers one request on 127.0.0.1 with what it received: method, cookies and body.
		/// </summary>
		private static string Serve(Func<WebHelper, Uri, string> request, Action<HttpListenerResponse> answer) {
			// Binding to port 0 lets the system pick a free port, which is read and released for
			// the HttpListener to take.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using (HttpListener listener = new HttpListener()) {
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				// The server task takes exactly one request and echoes method, Cookie, Referer and
				// body separated by "|".
				Task server = Task.Run(() => {
					HttpListenerContext context = listener.GetContext();
					string body = new StreamReader(context.Request.InputStream).ReadToEnd();
					string echo = context.Request.HttpMethod + "|" + context.Request.Headers["Cookie"] + "|" + context.Request.Headers["Referer"] + "|" + body;
					byte[] bytes = Encoding.UTF8.GetBytes(echo);
					// The callback runs before the echo is written, so headers set there go out,
					// and any bytes it writes come ahead of the echo.
					answer?.Invoke(context.Response);
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				});
				// The request runs on the test thread; waiting on the server afterwards also
				// surfaces a failure inside it.
				string page = request(new WebHelper(), new Uri("http://127.0.0.1:" + port + "/page?x=1"));
				server.Wait();
				return page;
			}
		}

		[Fact]
		public void EmptyBodyIsAGetAndAnyOtherAFormPost() {
			// An empty body sends a GET with no Cookie or Referer header; a non-empty one sends a
			// POST with the body as given.
			Assert.Equal("GET|||", Serve((web, uri) => web.GetPage(uri, ""), null));
			Assert.Equal("POST|||a=1&b=2", Serve((web, uri) => web.GetPage(uri, "a=1&b=2"), null));
		}

		[Fact]
		public void CookiesAreSentAndTheResponsesMergedBack() {
			CookieCollection cookies = new CookieCollection();
			cookies.Add(new Cookie("SID", "old", "/", "127.0.0.1"));
			// The collection goes out as the Cookie header, and the fourth argument as the
			// Referer.
			string page = Serve((web, uri) => web.GetPage(uri, "", cookies, "http://127.0.0.1/before"), response => {
				response.Headers.Add("Set-Cookie", "SID=new; Path=/");
				response.Headers.Add("Set-Cookie", "LANG=de; Path=/");
			});
			Assert.Equal("GET|SID=old|http://127.0.0.1/before|", page);
			// Set-Cookie replaces SID's value and adds LANG; a count of 2 shows SID was updated,
			// not duplicated.
			Assert.Equal("new", cookies["SID"].Value);
			Assert.Equal("de", cookies["LANG"].Value);
			Assert.Equal(2, cookies.Count);
		}

		[Fact]
		public void EncodingOverloadDecodesCodePage1252() {
			string page = Serve((web, uri) => web.GetPage(uri, "", Encoding.GetEncoding(1252)), response => {
				response.ContentType = "text/html; charset=utf-8";
				response.OutputStream.Write(new byte[] { 0x80, 0x20, 0xE4, 0x7C }, 0, 4);
			});
			// Read as code page 1252, the bytes give "€", space, "ä" and "|", though the header
			// claims utf-8: the given encoding wins over the charset.
			Assert.StartsWith("€ ä|GET", page);
		}
	}

	public class XPathTests {
		[Fact]
		public void FirstMatchsTextOrMarkupAndEmptyWhenNothingMatches() {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<html><body><p>one<br>x</br></p><p>two</p></body></html>");
			XPath xpath = new XPath();
			// The first match's text comes back; position 2 picks the second match instead.
			Assert.Equal("one", xpath.RunXPathExpressionText(doc, "/html/body/p/text()", false));
			Assert.Equal("two", xpath.RunXPathExpressionText(doc, "/html/body/p/text()", false, 2));
			// With true, the matched element's markup is returned instead of text.
			Assert.Equal("<br>x</br>", xpath.RunXPathExpressionText(doc, "/html/body/p[1]/*", true));
			// No match gives an empty string, not null.
			Assert.Equal("", xpath.RunXPathExpressionText(doc, "/html/body/table/tr/td/text()", false));
		}
	}
}
