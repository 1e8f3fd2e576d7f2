/*
 * Runs the Expedia loader for a round trip, in which flight rows are paired into itineraries whose
 * euro total comes from separate price rows. When the flights come without a total, nothing is
 * stored and the loader logs that no data was added to the cache.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class ExpediaTests {
		private readonly StartFixture start;

		public ExpediaTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripPairsFlightRowsAndTakesTheTotalInEuroFromThePriceRows() {
			string output = start.Run("Expedia", "FRA", "PMI", "12.05.2008", "19.05.2008");
			Assert.Contains("itinerary: out: FRA 12.05.2008 07:05 -> PMI 12.05.2008 09:20 LH 1128 stops 0; back: PMI 19.05.2008 10:10 -> FRA 19.05.2008 12:30 LH 1129 stops 0; total: 1093,85 EUR", output);
			// "+1" after the arrival time moves it to the next day.
			Assert.Contains("itinerary: out: FRA 12.05.2008 22:40 -> PMI 13.05.2008 00:55 DE 1156 stops 0; back: PMI 19.05.2008 19:15 -> FRA 19.05.2008 21:35 DE 1157 stops 0; total: 187,40 EUR", output);
			// Two paired rows give exactly two itineraries.
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void FlightsWithoutTotalAreLoggedAndNotStored() {
			string output = start.Run("Expedia", "FRA", "IBZ", "12.05.2008", "19.05.2008");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("Info: data not added to cache", output);
			// A single match shows the failure appears once in the output, not once per flight.
			Assert.Single(Regex.Matches(output, "Exception"));
		}
	}
}
