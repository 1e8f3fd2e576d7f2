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
			Assert.Equal(3, Regex.Matches(output, "itinerary:").Count);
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
