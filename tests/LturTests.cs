/*
 * Runs the example program for Ltur on two routes and checks the log. The first run must print
 * exactly two itinerary lines with the expected text. The second must print none and log that the
 * data was not added to the cache.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class LturTests {
		private readonly StartFixture start;

		public LturTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerDetailPage() {
			// The dates are passed as dd.MM.yyyy, the same form the itinerary lines print.
			string output = start.Run("Ltur", "DUS", "PMI", "03.06.2008", "10.06.2008");
			// Pages in code page 1252; days read as dd.MM under de-DE (03.06. is the 3rd of June).
			Assert.Contains("itinerary: out: Düsseldorf (DUS) 03.06.2008 06:45 -> Palma de Mallorca (PMI) 03.06.2008 09:05 Air Berlin AB 7420 stops 0; back: Palma de Mallorca (PMI) 10.06.2008 09:55 -> Düsseldorf (DUS) 10.06.2008 12:20 Air Berlin AB 7421 stops 0; total: 189,98 EUR", output);
			// Legs are outward up to the one arriving at the page's return airport.
			Assert.Contains("itinerary: out: Düsseldorf (DUS) 03.06.2008 14:10 -> Nürnberg (NUE) 03.06.2008 15:15 Air Berlin AB 8210 stops 0, Nürnberg (NUE) 03.06.2008 16:00 -> Palma de Mallorca (PMI) 03.06.2008 18:10 Air Berlin AB 8634 stops 0; back: Palma de Mallorca (PMI) 10.06.2008 19:35 -> Düsseldorf (DUS) 10.06.2008 22:00 LTU LT 1203 stops 0; total: 214,00 EUR", output);
			// Exactly two itinerary lines: one per detail page, with no duplicates and no extra
			// offers.
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void DetailPageWithoutPriceStoresNothing() {
			// The AYT route leads to the detail page that has no price.
			string output = start.Run("Ltur", "DUS", "AYT", "03.06.2008", "10.06.2008");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("Info: data not added to cache", output);
			// Only one "Exception" appears in the log, so the missing-price info is the only
			// exception logged.
			Assert.Single(Regex.Matches(output, "Exception"));
		}
	}
}
