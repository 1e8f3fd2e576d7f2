using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class OpodoTests {
		private readonly StartFixture start;

		public OpodoTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerReferenceOfTheListPage() {
			string output = start.Run("Opodo", "FRA", "PMI", "12.05.2008", "16.05.2008");
			// The start searches economy, and the list page is answered only for CABIN=E.
			// The airline is the link text before "(", untrimmed: hence two spaces before the number.
			Assert.Contains("itinerary: out: FRA 12.05.2008 10:30 -> PMI 12.05.2008 12:45 Lufthansa  LH 1234 stops 0; back: PMI 16.05.2008 14:00 -> FRA 16.05.2008 16:15 Lufthansa  LH 1235 stops 0; total: 398,00 EUR", output);
			// "(1&nbsp;Stopp)" gives two outward segments, read from rows 3-5 and 8-10.
			Assert.Contains("itinerary: out: FRA 12.05.2008 07:05 -> MUC 12.05.2008 08:10 Lufthansa  LH 100 stops 0, MUC 12.05.2008 09:15 -> PMI 12.05.2008 11:20 Lufthansa  LH 1802 stops 0; back: PMI 16.05.2008 19:40 -> FRA 16.05.2008 22:00 Lufthansa  LH 1237 stops 0; total: 312,40 EUR", output);
			// An arrival clock time not later than the departure's is the next day, on both legs.
			Assert.Contains("itinerary: out: FRA 12.05.2008 22:50 -> PMI 13.05.2008 01:05 Lufthansa  LH 1238 stops 0; back: PMI 16.05.2008 23:35 -> FRA 17.05.2008 01:50 Lufthansa  LH 1239 stops 0; total: 176,00 EUR", output);
			Assert.Equal(3, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void DetailWithoutReturnIsLoggedAndNotStored() {
			string output = start.Run("Opodo", "FRA", "LPA", "12.05.2008", "16.05.2008");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("Info: data not added to cache", output);
			Assert.DoesNotContain("   at ", output);
		}
	}
}
