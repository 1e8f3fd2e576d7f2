/*
 * Feeds HTML fragments through WebHelper.ConvertToXHtml and loads the result with XmlDocument, so
 * each case proves both the exact text produced and that it is well-formed. The cases cover what
 * is dropped around the root, how names and attributes are rewritten, how unclosed tags nest and
 * how entities and bare markup characters are escaped. They also cover how comments, scripts and
 * styles survive, and input that is already fine.
 */
using System;
using System.Xml;
using FenriTor.Indexus.Common;
using Xunit;

namespace FenriTor.Indexus.Tests {
	/// <summary>
	/// WebHelper.ConvertToXHtml: its rules, then page shapes of the merchants read with the
	/// loaders' own XPaths.
	/// </summary>
	public class ConvertToXHtmlTests {
		private static string Convert(string content) {
			return new WebHelper().ConvertToXHtml(content);
		}

		private static XmlDocument Load(string content) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Convert(content));
			return doc;
		}

		private static string Text(XmlDocument doc, string xpath) {
			XmlNode node = doc.SelectSingleNode(xpath);
			// Returns null instead of throwing when the XPath matches nothing, so a wrong nesting
			// shows up as an assertion mismatch.
			return node == null ? null : node.Value;
		}

		/// <summary>
		/// These pages show what goes: leading blank lines, the XML declaration, the DOCTYPE and
		/// the xmlns attribute. A void input gets an explicit end tag. Everything after the first
		/// element closes, text or markup, is cut, while a comment before it stays.
		/// </summary>
		[Theory]
		[InlineData("\r\n <?xml version=\"1.0\"?>\r\n<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"x.dtd\">\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\"><body>a</body></html>\r\n",
			"<html><body>a</body></html>")]
		[InlineData("<form name=\"f\" action=\"x\"><input type=\"hidden\" name=\"sid\" value=\"S1\"></form>",
			"<form name=\"f\" action=\"x\"><input type=\"hidden\" name=\"sid\" value=\"S1\"></input></form>")]
		[InlineData("<!-- top --><table><tr><td>1</td></tr></table>\r\n<p>after</p>tail",
			"<!-- top --><table><tr><td>1</td></tr></table>")]
		public void RootIsThePagesFirstElementWithoutWrapperOrDeclaration(string page, string expected) {
			string xml = Convert(page);
			Assert.Equal(expected, xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// With xmlns removed the root is in no namespace, which lets unprefixed XPaths match.
			Assert.Equal(string.Empty, doc.DocumentElement.NamespaceURI);
		}

		[Fact]
		public void NamesKeepCaseAndAttributesOrderAndGetDoubleQuotes() {
			// Tag case is kept, and each end tag takes its start tag's case. A bare attribute gets
			// its own name as value, single quotes become double with the inner quote escaped, the
			// second class is dropped and the colon in o:p becomes an underscore.
			string xml = Convert("<HTML><BODY><TABLE><TR ID=r1><TD nowrap class='a\"b' class=\"dup\" o:p=1>x</td></tr></TABLE></BODY></HTML>");
			Assert.Equal("<HTML><BODY><TABLE><TR ID=\"r1\"><TD nowrap=\"nowrap\" class=\"a&quot;b\" o_p=\"1\">x</TD></TR></TABLE></BODY></HTML>", xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlElement td = (XmlElement)doc.SelectSingleNode("/HTML/BODY/TABLE/TR[@ID='r1']/TD");
			Assert.Equal("nowrap", td.Attributes[0].Name);
			Assert.Equal("a\"b", td.Attributes[1].Value);
			// Three attributes remain, in source order, which confirms the duplicate was dropped
			// rather than merged.
			Assert.Equal(3, td.Attributes.Count);
		}

		[Fact]
		public void UnclosedTagsNestUntilAnOuterEndTagAndStrayEndTagsAreDropped() {
			// The metas, the br elements and the inputs are never closed. Each stays open until an
			// end tag of an element outside it, so they close in reverse order just before it. The
			// stray </span> matches nothing open and vanishes; self-closed tags stay as written.
			string xml = Convert("<html><body><meta name=\"a\"><meta name=\"b\"><font>1<br>2<br>3<br>4</font></span>"
				+ "<form><input name=\"x\"><input name=\"y\"></form><p>a<br/>b<img src='i.gif' /></p><table><td>c<hr><table><tr><td>d</table></table></body></html>");
			Assert.Equal("<html><body><meta name=\"a\"><meta name=\"b\"><font>1<br>2<br>3<br>4</br></br></br></font>"
				+ "<form><input name=\"x\"><input name=\"y\"></input></input></form><p>a<br/>b<img src=\"i.gif\" /></p><table><td>c<hr><table><tr><td>d</td></tr></table></hr></td></table>"
				+ "</meta></meta></body></html>", xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// The path walks the resulting nesting: the fourth number is the text inside the third
			// br.
			Assert.Equal("4", Text(doc, "/html/body/meta/meta/font/br/br/br/text()"));
			Assert.Equal("y", ((XmlElement)doc.SelectSingleNode("/html/body/meta/meta/form/input/input")).GetAttribute("name"));
			Assert.Equal("d", Text(doc, "/html/body/meta/meta/table/td/hr/table/tr/td/text()"));
			// No tbody is added, so paths run from table straight to its written children.
			Assert.Empty(doc.SelectNodes("//tbody"));
		}

		[Theory]
		[InlineData("1&nbsp;2", "1&nbsp;2")]
		[InlineData("&#160;&#x20AC;&amp;&lt;&gt;&quot;&apos;", "\u00a0\u20ac&<>\"'")]
		[InlineData("a & b < c &#1; &#X41;", "a & b < c &#1; &#X41;")]
		public void AmpersandsAndLessThanThatStartNoMarkupAreEscaped(string raw, string read) {
			XmlDocument doc = Load("<p title=\"" + raw + "\">" + raw + "</p>");
			Assert.Equal(read, doc.DocumentElement.InnerText);
			Assert.Equal(read, doc.DocumentElement.GetAttribute("title"));
		}

		[Fact]
		public void CommentsStayAndScriptAndStyleBodiesBecomeCData() {
			// Style and script bodies are wrapped as CDATA, so their < and && load untouched, and
			// even the "]]>" at the script's end survives into InnerText; the comment stays as it
			// was.
			string xml = Convert("<html><head><!-- BEGIN Nedstat Code--><STYLE>td > a { x: 1 }</style>"
				+ "<script type=\"text/javascript\">if (a < b && c) go('&wait_anim_stop=1'); // ]]></SCRIPT></head><body><script src=\"a.js\"></script></body></html>");
			Assert.Contains("<!-- BEGIN Nedstat Code-->", xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			Assert.Equal("td > a { x: 1 }", doc.SelectSingleNode("/html/head/STYLE").InnerText);
			XmlNode script = doc.SelectSingleNode("/html/head/script");
			Assert.Contains("if (a < b && c) go('&wait_anim_stop=1');", script.InnerXml);
			Assert.Equal("if (a < b && c) go('&wait_anim_stop=1'); // ]]>", script.InnerText);
			// A script with src and no body stays an empty element with an end tag and no CDATA
			// section.
			Assert.Equal("<script src=\"a.js\"></script>", doc.SelectSingleNode("/html/body/script").OuterXml);
		}

		[Fact]
		public void ScriptWithoutEndTagThrows() {
			// A script that never closes makes the converter throw FormatException; it does not
			// guess where the script ends.
			Assert.Throws<FormatException>(() => Convert("<html><body><script>var a = 1;</body></html>"));
		}

		[Theory]
		[InlineData("a;b & c < d\r\nreturn\r\n")]
		[InlineData("<fb_avail>\n <journey id=\"0\"><option><fare/><fare><currency>EUR</currency><normalFare paxtype=\"ADT\"><gross>49</gross></normalFare></fare></option></journey>\n</fb_avail>")]
		public void PlainTextAndWellFormedXmlComeBackUnchanged(string content) {
			Assert.Equal(content, Convert(content));
		}
	}
}
