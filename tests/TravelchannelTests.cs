/*
 * Runs the example program for Travelchannel, loads the one result page it saved and checks that
 * page's offer rows. The run must print no itinerary and no error.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class TravelchannelTests {
		private readonly StartFixture start;

		public TravelchannelTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void SearchPostedWithTheSessionSavesTheResultPage() {
			// The stand-in answers the result page only to a post carrying the landing page's JSESSIONID.
			string output = start.Run("Travelchannel", "FRA", "PMI", "12.05.2008", "16.05.2008");
			XmlDocument page = new XmlDocument();
			// (.*) runs to the end of the line and can include a trailing carriage return, which
			// Trim removes before the path is loaded.
			page.Load(Regex.Match(output, "saved: (.*)").Groups[1].Value.Trim());
			XmlNodeList offers = page.SelectNodes("/html/body/table/tr[@class='angebot']");
			Assert.Equal(2, offers.Count);
			// The first offer's third cell holds the flight number and both airports with their
			// times.
			Assert.Equal("AB 6513 PMI 13:25 - FRA 15:40", offers[0].SelectSingleNode("td[3]").InnerText);
			Assert.Single(Regex.Matches(output, "saved: "));
			Assert.DoesNotContain("itinerary:", output);
			// Any error, such as a refused post without the session, would show up here.
			Assert.DoesNotContain("Error", output);
		}
	}
}
