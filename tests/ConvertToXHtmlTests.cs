using System;
using System.Xml;
using FenriTor.Indexus.Common;
using Xunit;

namespace FenriTor.Indexus.Tests {
	/// <summary>
	/// WebHelper.ConvertToXHtml: the rules of issue 3, then the page sketches of the notes read
	/// with the loaders' own XPaths.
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
			return node == null ? null : node.Value;
		}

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
			Assert.Equal(string.Empty, doc.DocumentElement.NamespaceURI);
		}

		[Fact]
		public void NamesKeepCaseAndAttributesOrderAndGetDoubleQuotes() {
			string xml = Convert("<HTML><BODY><TABLE><TR ID=r1><TD nowrap class='a\"b' class=\"dup\" o:p=1>x</td></tr></TABLE></BODY></HTML>");
			Assert.Equal("<HTML><BODY><TABLE><TR ID=\"r1\"><TD nowrap=\"nowrap\" class=\"a&quot;b\" o_p=\"1\">x</TD></TR></TABLE></BODY></HTML>", xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlElement td = (XmlElement)doc.SelectSingleNode("/HTML/BODY/TABLE/TR[@ID='r1']/TD");
			Assert.Equal("nowrap", td.Attributes[0].Name);
			Assert.Equal("a\"b", td.Attributes[1].Value);
			Assert.Equal(3, td.Attributes.Count);
		}

		[Fact]
		public void UnclosedTagsNestUntilAnOuterEndTagAndStrayEndTagsAreDropped() {
			string xml = Convert("<html><body><meta name=\"a\"><meta name=\"b\"><font>1<br>2<br>3<br>4</font></span>"
				+ "<form><input name=\"x\"><input name=\"y\"></form><p>a<br/>b<img src='i.gif' /></p><table><td>c<hr><table><tr><td>d</table></table></body></html>");
			Assert.Equal("<html><body><meta name=\"a\"><meta name=\"b\"><font>1<br>2<br>3<br>4</br></br></br></font>"
				+ "<form><input name=\"x\"><input name=\"y\"></input></input></form><p>a<br/>b<img src=\"i.gif\" /></p><table><td>c<hr><table><tr><td>d</td></tr></table></hr></td></table>"
				+ "</meta></meta></body></html>", xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			Assert.Equal("4", Text(doc, "/html/body/meta/meta/font/br/br/br/text()"));
			Assert.Equal("y", ((XmlElement)doc.SelectSingleNode("/html/body/meta/meta/form/input/input")).GetAttribute("name"));
			Assert.Equal("d", Text(doc, "/html/body/meta/meta/table/td/hr/table/tr/td/text()"));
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
			string xml = Convert("<html><head><!-- BEGIN Nedstat Code--><STYLE>td > a { x: 1 }</style>"
				+ "<script type=\"text/javascript\">if (a < b && c) go('&wait_anim_stop=1'); // ]]></SCRIPT></head><body><script src=\"a.js\"></script></body></html>");
			Assert.Contains("<!-- BEGIN Nedstat Code-->", xml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			Assert.Equal("td > a { x: 1 }", doc.SelectSingleNode("/html/head/STYLE").InnerText);
			XmlNode script = doc.SelectSingleNode("/html/head/script");
			Assert.Contains("if (a < b && c) go('&wait_anim_stop=1');", script.InnerXml);
			Assert.Equal("if (a < b && c) go('&wait_anim_stop=1'); // ]]>", script.InnerText);
			Assert.Equal("<script src=\"a.js\"></script>", doc.SelectSingleNode("/html/body/script").OuterXml);
		}

		[Fact]
		public void ScriptWithoutEndTagThrows() {
			Assert.Throws<FormatException>(() => Convert("<html><body><script>var a = 1;</body></html>"));
		}

		[Theory]
		[InlineData("a;b & c < d\r\nreturn\r\n")]
		[InlineData("<fb_avail>\n <journey id=\"0\"><option><fare/><fare><currency>EUR</currency><normalFare paxtype=\"ADT\"><gross>49</gross></normalFare></fare></option></journey>\n</fb_avail>")]
		public void PlainTextAndWellFormedXmlComeBackUnchanged(string content) {
			Assert.Equal(content, Convert(content));
		}

		[Fact]
		public void CondorPagesGiveTheLoadersValues() {
			string first = Convert("<html><body><form method=\"post\" action=\"http://www12.condor.com/tcf-de/flugergebnis.jsp;jsessionid=ABC123\"></form></body></html>");
			string baseUrl = first.Substring(first.LastIndexOf("http://www12.condor.com/tcf-de/flugergebnis.jsp;jsessionid="));
			Assert.Equal("http://www12.condor.com/tcf-de/flugergebnis.jsp;jsessionid=ABC123", baseUrl.Substring(0, baseUrl.IndexOf(">") - 1));

			XmlDocument result = Load("<html><body><div><div><div><form method=\"post\" action=\"http://www12.condor.com/tcf-de/flugauswahl.jsp\"><div>\n"
				+ " <div class=\"Hin\"><table>\n  <tr class=\"evenRow\"><td><input type=\"radio\" name=\"o\" value=\"H1\"/></td><td>FRA</td><td>14.08.07</td></tr></table></div>\n"
				+ " <div class=\"Rueck\"><table>\n  <tr class=\"evenRow\"><td><input type=\"radio\" name=\"r\" value=\"R1\"/></td><td>PMI</td><td>21.08.07</td></tr>\n"
				+ "  <tr class=\"oddRow\"><td><input type=\"radio\" name=\"r\" value=\"R2\"/></td><td>PMI</td><td>22.08.07</td></tr></table></div>\n"
				+ "</div></form></div></div></div></body></html>");
			Assert.Equal("http://www12.condor.com/tcf-de/flugauswahl.jsp", ((XmlElement)result.SelectNodes("/html/body/div/div/div/form").Item(0)).Attributes["action"].Value);
			string headXPath1 = string.Format("/html/body/div/div/div/form/div/div[@class='Hin']/table[{0}]", 1) + string.Format("/tr[@class='evenRow' or @class='oddRow'][{0}]/td/input", 1);
			string headXPath2 = string.Format("/html/body/div/div/div/form/div/div[@class='Rueck']/table[{0}]", 1) + string.Format("/tr[@class='evenRow' or @class='oddRow'][{0}]/td/input", 2);
			Assert.Equal("H1", ((XmlElement)result.SelectNodes(headXPath1).Item(0)).Attributes["value"].Value);
			Assert.Equal("R2", ((XmlElement)result.SelectNodes(headXPath2).Item(0)).Attributes["value"].Value);
			Assert.Equal("14.08.07", Text(result, headXPath1.Replace("/input", "[3]/text()")));
			Assert.Equal("22.08.07", Text(result, headXPath2.Replace("/input", "[3]/text()")));
			Assert.Equal(2, result.SelectNodes("/html/body/div/div/div/form/div/div[@class='Rueck']/table" + string.Format("[{0}]/tr[@class='evenRow' or @class='oddRow']", 1)).Count);

			XmlDocument detail = Load("<html><body><div><div><div><form action=\"x\"><div>\n <table>\n"
				+ "  <tr class=\"evenRow\"><td>1</td><td class=\"col2\">Frankfurt (FRA) - Palma (PMI)</td><td class=\"col3\">Di 14.08.07</td><td class=\"col4\">06:00 - 08:20</td><td class=\"col5\"></td><td>-</td><td class=\"col7\">DE&nbsp;1514</td><td class=\"col8\">nonstop</td></tr>\n"
				+ "  <tr class=\"oddRow\"><td>2</td><td class=\"col2\">Palma (PMI) - Frankfurt (FRA)</td><td class=\"col3\">Di 21.08.07</td><td class=\"col4\">22:30 - 01:05</td><td class=\"col5\">+1</td><td>-</td><td class=\"col7\">DE;1515</td><td class=\"col8\">nonstop</td></tr>\n"
				+ " </table>\n <div><div class=\"amount insuranceIncludedDiv\">398,00 EUR</div></div>\n</div></form></div></div></div></body></html>");
			string even = "/html/body/div/div/div/form/div/table/tr[@class='evenRow'][1]";
			string odd = "/html/body/div/div/div/form/div/table/tr[@class='oddRow'][1]";
			Assert.Equal("Frankfurt (FRA) - Palma (PMI)", Text(detail, even + "/td[@class='col2']/text()"));
			Assert.Equal("14.08.07", Text(detail, even + "/td[@class='col3']/text()").Split(' ')[1]);
			Assert.Equal("06:00 - 08:20", Text(detail, even + "/td[@class='col4']/text()"));
			Assert.Null(Text(detail, even + "/td[@class='col5']/text()"));
			Assert.Equal("DE&nbsp;1514", Text(detail, even + "/td[@class='col7']/text()"));
			Assert.Equal("nonstop", Text(detail, even + "/td[@class='col8']/text()"));
			Assert.Equal("Di 21.08.07", Text(detail, odd + "/td[@class='col3']/text()"));
			Assert.Equal("+1", Text(detail, odd + "/td[@class='col5']/text()"));
			Assert.Equal("DE;1515", Text(detail, odd + "/td[@class='col7']/text()"));
			Assert.Equal("398,00 EUR", Text(detail, "/html/body/div/div/div/form/div/div/div[@class='amount insuranceIncludedDiv']/text()"));
		}

		[Fact]
		public void AirfranceOfferRowsAreFoundThroughTheNestedInputsAndLinks() {
			const string T = "/html/body/form/input/input/input/input/input/input/LINK/LINK/table/tr/td/br/table";
			XmlDocument doc = Load("<html><head></head><body>\n<form name=\"f\" action=\"x\" method=\"post\"><input type=\"hidden\" name=\"h1\" value=\"1\"><input type=\"hidden\" name=\"h2\" value=\"2\">"
				+ "<input type=\"hidden\" name=\"h3\" value=\"3\"><input type=\"hidden\" name=\"h4\" value=\"4\"><input type=\"hidden\" name=\"h5\" value=\"5\"><input type=\"hidden\" name=\"h6\" value=\"6\">\n"
				+ "<LINK rel=\"stylesheet\" href=\"/a.css\"><LINK rel=\"stylesheet\" href=\"/b.css\">\n<table><tr><td><br>\n<table>\n"
				+ " <tr><td>r1</td></tr><tr><td>r2</td></tr><tr><td>r3</td></tr>\n"
				+ " <tr><td><table><tr><td><table><tr><td>Hin</td><td>Mittwoch 14 Mai 2008</td></tr><tr><td>Rueck</td><td>Mittwoch 21 Mai 2008</td></tr></table></td></tr></table></td></tr>\n"
				+ " <tr><td>r5</td></tr><tr><td>r6</td></tr><tr><td>r7</td></tr><tr><td>r8</td></tr><tr><td>r9</td></tr>\n"
				+ " <tr><td class=\"reco\" colspan=\"7\" id=\"reco1\"><table>\n"
				+ "   <tr><td><input type=\"radio\" name=\"numRecommandation\" value=\"1\"></td><td><input type=\"hidden\" name=\"idAller1\" value=\"A1\"><input type=\"hidden\" name=\"prixAller1\" value=\"120\"></td></tr>\n"
				+ "   <tr><td>o</td><td>120&nbsp;EUR</td><td><a href=\"#\">AF1019</a></td><td>&nbsp;07:10</td><td>Frankfurt (FRA)</td><td>08:25</td><td>Paris (CDG)</td></tr>\n"
				+ " </table></td></tr>\n</table>\n</td></tr></table>\n</form></body></html>");
			XmlElement element1 = doc.DocumentElement;
			XmlNodeList offers = element1.SelectNodes(T + "/tr/td/table/tr/td/input[@name='numRecommandation']");
			Assert.Equal(1, offers.Count);
			Assert.Equal("1", ((XmlElement)offers[0]).GetAttribute("value"));
			XmlNodeList links = element1.SelectNodes(string.Format(T + "/tr[{0}]/td/table/tr/td/input[@name!='numRecommandation']", 10));
			Assert.Equal("idAller1", ((XmlElement)links[0]).GetAttribute("name"));
			Assert.Equal("prixAller1", ((XmlElement)links[0].ChildNodes[0]).GetAttribute("name"));
			Assert.Equal("Mittwoch 14 Mai 2008", Text(doc, T + "/tr[4]/td/table/tr/td/table/tr[1]/td[2]/text()"));
			Assert.Equal("Mittwoch 21 Mai 2008", Text(doc, T + "/tr[4]/td/table/tr/td/table/tr[2]/td[2]/text()"));
			XmlNodeList cells = element1.SelectNodes(T + "/tr/td[@class and @colspan and @id]");
			Assert.Equal(1, cells.Count);
			XmlDocument toFlightDoc = new XmlDocument();
			toFlightDoc.LoadXml(((XmlElement)cells[0]).InnerXml);
			Assert.Equal(1, toFlightDoc.DocumentElement.SelectNodes("/table/tr/td[3]").Count);
			string xpathSelfArea = string.Format("/table/tr[{0}]", 1 * 2);
			Assert.Equal("120&nbsp;EUR", Text(toFlightDoc, xpathSelfArea + "/td[2]/text()"));
			Assert.Equal("AF1019", Text(toFlightDoc, xpathSelfArea + "/td[3]/a/text()"));
			Assert.Equal("07:10", Text(toFlightDoc, xpathSelfArea + "/td[4]/text()").Replace("&nbsp;", string.Empty));
			Assert.Equal("Frankfurt (FRA)", Text(toFlightDoc, xpathSelfArea + "/td[5]/text()"));
			Assert.Equal("Paris (CDG)", Text(toFlightDoc, xpathSelfArea + "/td[7]/text()"));
		}

		[Fact]
		public void AirberlinCsvComesBackWithItsLineBreaksAndBuildsTheLoadersTable() {
			string csv = "12.05.09;Di;AB1234;TXL;PMI;;06:30;09:15;;;;49,00;39,00;10,00;10,00;5,00\r\n"
				+ "12.05.09;Di;AB1236;TXL;PMI;;12:30;15:15;;;;59,00;49,00;10,00;10,00;5,00\r\n"
				+ "return\r\n"
				+ "19.05.09;Di;AB1235;PMI;TXL;;10:00;12:45;;;;49,00;39,00;10,00;10,00;5,00\r\n";
			string content = Convert(csv);
			Assert.Equal(csv, content);
			string returnTD = content.Substring(content.IndexOf("return") + 8);
			returnTD = "<table><tr><td>" + returnTD.Replace("\r\n", "</td></tr><tr><td>");
			returnTD = returnTD.Replace(";", "</td><td>");
			returnTD = returnTD.Substring(0, returnTD.Length - 8) + "</table>";
			XmlDocument xmlDocReturn = new XmlDocument();
			xmlDocReturn.LoadXml(returnTD);
			Assert.Equal(1, xmlDocReturn.DocumentElement.SelectNodes("/table/tr").Count);
			Assert.Equal("AB1235", Text(xmlDocReturn, string.Format("/table/tr[{0}]/td[3]/text()", 1)));
			Assert.Equal("49,00", Text(xmlDocReturn, string.Format("/table/tr[{0}]/td[12]/text()", 1)));
		}
	}
}
