/*
 * Runs the Condor loader for a round trip and checks which outward and return rows it pairs: only
 * return rows later than the outward row are combined with it. An empty result page stores nothing
 * but is still saved. A destination the site has no page for ends in a logged HTTP 404.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class CondorTests {
		private readonly StartFixture start;

		public CondorTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerOutwardAndLaterReturnRow() {
			string output = start.Run("Condor", "FRA", "PMI", "30.08.2007", "07.09.2007");
			// The first outward row pairs with the 22:30 return, whose 01:05 arrival falls on
			// 08.09, the day after departure.
			Assert.Contains("itinerary: out: FRA 30.08.2007 06:00 -> PMI 30.08.2007 08:20 Condor 1514 stops 0; back: PMI 07.09.2007 22:30 -> FRA 08.09.2007 01:05 Condor 1515 stops 0; total: 398,00 EUR", output);
			// "+1" after the last day of August arrives on the first of September.
			Assert.Contains("itinerary: out: FRA 31.08.2007 23:10 -> PMI 01.09.2007 01:30 Condor 1516 stops 0; back: PMI 07.09.2007 14:05 -> FRA 07.09.2007 17:45 Condor 1519 stops 1; total: 412,50 EUR", output);
			// The return row on the outward day pairs with neither outward row.
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void ResultPageWithoutRowsStoresNothing() {
			string output = start.Run("Condor", "FRA", "LPA", "30.08.2007", "07.09.2007");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.Contains("saved: ", output);
		}

		[Fact]
		public void SearchTheSiteHasNoPageForLogsItsHttpError() {
			string output = start.Run("Condor", "FRA", "XXX", "30.08.2007", "07.09.2007");
			// "Condor [" with the status text shows the error is logged under the loader's name.
			// The absence of "Root element is missing" shows no XML load error follows the HTTP
			// error.
			Assert.Contains("Condor [", output);
			Assert.Contains("404 (Not Found)", output);
			Assert.DoesNotContain("Root element is missing", output);
		}
	}
}
