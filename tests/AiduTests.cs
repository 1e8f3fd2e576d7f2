using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class AiduTests {
		private readonly StartFixture start;

		public AiduTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerDetailPageWithEachSegmentsOwnDeparture() {
			string output = start.Run("Aidu", "FRA", "PMI", "12.05.2009", "19.05.2009");
			Assert.Contains("itinerary: out: FRA 12.05.2009 07:00 -> MUC 12.05.2009 08:05 Lufthansa 100 stops 0, MUC 12.05.2009 09:10 -> PMI 12.05.2009 11:15 Lufthansa 1800 stops 0; back: PMI 19.05.2009 12:05 -> FRA 19.05.2009 14:20 Lufthansa 1807 stops 0; total: 289,50 EUR", output);
			Assert.Contains("itinerary: out: FRA 12.05.2009 06:00 -> PMI 12.05.2009 08:20 Condor 1514 stops 0; back: PMI 19.05.2009 14:30 -> STR 19.05.2009 16:35 Condor 1525 stops 0, STR 19.05.2009 17:40 -> FRA 19.05.2009 18:30 Condor 2108 stops 0; total: 198,00 EUR", output);
			// An arrival clock time not later than the departure's is the next day, on both legs.
			Assert.Contains("itinerary: out: FRA 12.05.2009 22:45 -> PMI 13.05.2009 00:55 Condor 1516 stops 0; back: PMI 19.05.2009 23:40 -> FRA 20.05.2009 01:55 Condor 1517 stops 0; total: 159,00 EUR", output);
			// The fourth result block links to the first one's detail page, which is requested once.
			Assert.DoesNotContain("Exception", output);
			Assert.Equal(3, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void DetailPageWithoutPriceIsLoggedAndNotStored() {
			string output = start.Run("Aidu", "FRA", "LPA", "12.05.2009", "19.05.2009");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("Info: data not added to cache because it's seems not be valid.", output);
			// The info is logged, not thrown: no stack trace.
			Assert.DoesNotContain("   at ", output);
		}
	}
}
