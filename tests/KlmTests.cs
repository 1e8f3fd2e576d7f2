/*
 * Runs the example program for Klm against the merchant sites that StartFixture serves, then
 * checks its log: no itinerary, exception or "no route" lines, and exactly one "saved:" line
 * naming an XML file. It then loads that saved page and reads the outbound and return flight
 * tables out of it.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace FenriTor.Indexus.Tests {
	/// <summary>
	/// Every class in the "start" collection shares one StartFixture, and xUnit runs that
	/// collection's tests one after another, so each run gets its own share of the fixture's
	/// unrouted-request log.
	/// </summary>
	[Collection("start")]
	public class KlmTests {
		private readonly StartFixture start;

		public KlmTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void FixedChainEndsWithTheShowFlightsPageSaved() {
			// The entry facade's route requires the search's route, dates and passengers.
			string output = start.Run("Klm", "DUS", "JFK", "09.11.2006", "16.11.2006");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.DoesNotContain("no route", output);
			// Multiline lets ^ and $ match at every line of the log, so the saved path must fill a
			// whole line and end in _Klm_, digits and .xml.
			Match saved = Regex.Match(output, "^saved: (.*_Klm_\\d+\\.xml)$", RegexOptions.Multiline);
			Assert.True(saved.Success, output);
			// Exactly one page is saved, so the chain ends after the show-flights page.
			Assert.Single(Regex.Matches(output, "saved: "));

			XmlDocument page = new XmlDocument();
			page.Load(saved.Groups[1].Value);
			// The page comes as HTML: converted, the unclosed hidden input holds what follows it.
			XmlNodeList outbound = page.SelectNodes("/html/body/form/input/table[@id='outbound']/tr[td]");
			// tr[td] keeps only rows with td cells, so a row without them, such as a header, is
			// not counted.
			Assert.Equal(2, outbound.Count);
			Assert.Equal("KL 1852, KL 643", outbound[0].SelectSingleNode("td[1]").InnerText);
			Assert.Equal("EUR 689.34", outbound[1].SelectSingleNode("td[5]").InnerText);
			Assert.Equal("KL 642, KL 1859", page.SelectSingleNode("/html/body/form/input/table[@id='return']/tr[td]/td[1]").InnerText);
		}
	}
}
