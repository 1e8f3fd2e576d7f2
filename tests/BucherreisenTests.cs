using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class BucherreisenTests {
		private readonly StartFixture start;

		public BucherreisenTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerOfferRowOfEveryAirlineBlock() {
			string output = start.Run("Bucherreisen", "DUS", "PMI", "14.05.2007", "21.05.2007");
			// The result page comes as code page 1252: its umlauts must read back.
			Assert.Contains("itinerary: out: Düsseldorf 14.05.2007 06:40 -> Palma de Mallorca 14.05.2007 09:05 lh LH 4402 stops 0; back: Palma de Mallorca 21.05.2007 10:15 -> Düsseldorf 21.05.2007 12:35 lh LH 4403 stops 0; total: 398,00 EUR", output);
			Assert.Contains("itinerary: out: Düsseldorf 14.05.2007 13:30 -> Palma de Mallorca 14.05.2007 18:45 lh LH 4410, LH 4416 stops 1; back: Palma de Mallorca 21.05.2007 16:20 -> Düsseldorf 21.05.2007 21:55 lh LH 4417, LH 4411 stops 1; total: 1024,50 EUR", output);
			// The second block has no logo: the airline is its name.
			Assert.Contains("itinerary: out: Düsseldorf 14.05.2007 11:50 -> Palma de Mallorca 14.05.2007 14:15 Condor DE 1304 stops 0; back: Palma de Mallorca 21.05.2007 15:05 -> Düsseldorf 21.05.2007 17:30 Condor DE 1305 stops 0; total: 279,00 EUR", output);
			// Arrivals not later than the departure's clock time are on the next day.
			Assert.Contains("itinerary: out: Düsseldorf 14.05.2007 21:50 -> Palma de Mallorca 15.05.2007 00:15 Condor DE 1306 stops 0; back: Palma de Mallorca 21.05.2007 23:05 -> Düsseldorf 22.05.2007 01:30 Condor DE 1307 stops 0; total: 249,00 EUR", output);
			// The airberlin and ltu blocks keep each leg in its own table, two rows per flight; each
			// block's total is the sum of its own two leg prices.
			Assert.Contains("itinerary: out: Düsseldorf 14.05.2007 08:15 -> Palma de Mallorca 14.05.2007 10:40 airberlin AB 7402 stops 0; back: Palma de Mallorca 21.05.2007 12:00 -> Düsseldorf 21.05.2007 14:25 airberlin AB 7403 stops 0; total: 219,50 EUR", output);
			Assert.Contains("itinerary: out: Düsseldorf 14.05.2007 22:30 -> Palma de Mallorca 15.05.2007 01:15 ltu LT 1232 stops 0; back: Palma de Mallorca 21.05.2007 23:40 -> Düsseldorf 22.05.2007 02:05 ltu LT 1233 stops 0; total: 179,00 EUR", output);
			Assert.Equal(6, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void OfferWithoutPriceIsLoggedAndNotStored() {
			string output = start.Run("Bucherreisen", "DUS", "IBZ", "14.05.2007", "21.05.2007");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("Info: data not added to cache", output);
			Assert.Single(Regex.Matches(output, "Exception"));
		}
	}
}
