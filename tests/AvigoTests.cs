using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class AvigoTests {
		private readonly StartFixture start;

		public AvigoTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void ResultPageOfTheSearchIsSaved() {
			// Both form posts carry the query's airports, dates and passenger count (the routes
			// require them); the loader has no parser, so its job ends with the answer to its last
			// request saved as a document.
			string output = start.Run("Avigo", "FRA", "NYC", "06.10.2006", "13.10.2006");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.DoesNotContain("no route", output);
			MatchCollection saved = Regex.Matches(output, "saved: (.*)");
			Assert.Single(saved);
			XmlDocument page = new XmlDocument();
			page.Load(saved[0].Groups[1].Value.Trim());
			Assert.Equal("avigo - Suchergebnis", page.GetElementsByTagName("title")[0].InnerText);
			Assert.Equal("06.10.2006 - 13.10.2006", page.GetElementsByTagName("p")[0].InnerText);
			XmlNodeList offers = page.GetElementsByTagName("tr");
			Assert.Equal(3, offers.Count);
			Assert.Equal("LH 400 FRA 10:15 - JFK 12:45", offers[1].ChildNodes[1].InnerText);
			Assert.Equal("512,00 EUR", offers[2].ChildNodes[3].InnerText);
		}
	}
}
