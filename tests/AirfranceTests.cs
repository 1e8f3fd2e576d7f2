/*
 * Runs the Airfrance loader through the shared start fixture for a Paris round trip and checks the
 * printed itineraries. With offers, every outbound offer is combined with every return option, so
 * two of each give four lines. With an empty offer list nothing is stored, but the answer page is
 * still saved.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	/// <summary>
	/// Tests in the "start" collection share one StartFixture, and xUnit runs them one after
	/// another.
	/// </summary>
	[Collection("start")]
	public class AirfranceTests {
		private readonly StartFixture start;

		public AirfranceTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripPairsEveryOutboundOfferWithEveryReturnOption() {
			string output = start.Run("Airfrance", "FRA", "CDG", "14.05.2008", "21.05.2008");
			// total = outbound + return + 15 per adult; "+1" on the return's arrival moves it to the next day.
			Assert.Contains("itinerary: out: FRA 14.05.2008 07:10 -> CDG 14.05.2008 08:25 Air france AF1019 stops 0; back: CDG 21.05.2008 18:00 -> FRA 21.05.2008 19:15 Air france AF1018 stops 0; total: 230,00 EUR", output);
			// Worked numbers: the two return options differ by 16,00 with either outbound (230
			// against 214, 259 against 243), and the two outbounds differ by 29,00.
			Assert.Contains("itinerary: out: FRA 14.05.2008 07:10 -> CDG 14.05.2008 08:25 Air france AF1019 stops 0; back: CDG 21.05.2008 23:10 -> FRA 22.05.2008 00:25 Air france AF1118 stops 0; total: 214,00 EUR", output);
			Assert.Contains("itinerary: out: FRA 14.05.2008 13:45 -> CDG 14.05.2008 15:00 Air france AF1519 stops 0; back: CDG 21.05.2008 18:00 -> FRA 21.05.2008 19:15 Air france AF1018 stops 0; total: 259,00 EUR", output);
			Assert.Contains("itinerary: out: FRA 14.05.2008 13:45 -> CDG 14.05.2008 15:00 Air france AF1519 stops 0; back: CDG 21.05.2008 23:10 -> FRA 22.05.2008 00:25 Air france AF1118 stops 0; total: 243,00 EUR", output);
			// Exactly four lines means no pairing is dropped or repeated.
			Assert.Equal(4, Regex.Matches(output, "itinerary:").Count);
			Assert.DoesNotContain("Exception", output);
		}

		[Fact]
		public void OfferListWithoutOffersStoresNothing() {
			string output = start.Run("Airfrance", "FRA", "BOD", "14.05.2008", "21.05.2008");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			// "saved: " shows the run got as far as writing out the answer, even though no
			// itinerary came of it.
			Assert.Contains("saved: ", output);
		}
	}
}
