/*
 * Runs the example program for Travelscout and loads the result page it saved. It checks the two
 * flight result tables there. It expects each table to be logged as not added and no itinerary
 * printed.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class TravelscoutTests {
		private readonly StartFixture start;

		public TravelscoutTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void ResultPageIsSavedAndEachResultTableLoggedAsNotAdded() {
			string output = start.Run("Travelscout", "FRA", "PMI", "12.05.2008", "16.05.2008");
			XmlDocument page = new XmlDocument();
			page.Load(Regex.Match(output, "saved: (.*)").Groups[1].Value.Trim());
			// This path follows how the page nests once converted, with the result div placed
			// inside a link element.
			XmlNodeList tables = page.SelectNodes("/html/body/div/link/div/table/tr/td/table/tr/td/div/table[@class='flightResultTable']");
			Assert.Equal(2, tables.Count);
			// The result page is read as code page 1252.
			Assert.Equal("264,00 €", tables[1].SelectSingleNode("tr/td/NOBR").InnerText);
			Assert.Equal(2, Regex.Matches(output, "System.Exception: Info: data not added").Count);
			// Both "Exception" matches are the two info messages, so no other exception was
			// logged.
			Assert.Equal(2, Regex.Matches(output, "Exception").Count);
			Assert.DoesNotContain("itinerary:", output);
		}
	}
}
