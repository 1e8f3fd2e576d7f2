using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class QuelleTests {
		private readonly StartFixture start;

		public QuelleTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOffersWithFlightsBeforeAndAfterTheDivider() {
			string output = start.Run("Quelle", "FRA", "PMI", "14.06.2007", "21.06.2007");
			Assert.Contains("itinerary: out: FRA 14.06.2007 06:10 -> PMI 14.06.2007 08:25 Condor DE 1514 stops 0; back: PMI 21.06.2007 09:20 -> FRA 21.06.2007 11:35 Condor DE 1515 stops 0; total: 398,00 EUR", output);
			// A divider row without class fdivider2 keeps the connection on the way out; the first departure sits in a span.
			Assert.Contains("itinerary: out: FRA 14.06.2007 13:05 -> STR 14.06.2007 13:50 Hapag-Lloyd Express X3 2150 stops 0, STR 14.06.2007 15:10 -> PMI 14.06.2007 17:20 Hapag-Lloyd Express X3 2344 stops 0; back: PMI 21.06.2007 19:45 -> FRA 21.06.2007 22:05 Hapag-Lloyd Express X3 2347 stops 0; total: 412,50 EUR", output);
			// The third offer has no return flight, the fourth no price: both logged as not valid, not stored.
			Assert.Contains("Data:out: FRA 14.06.2007 17:40 -> PMI 14.06.2007 19:55 Condor DE 1518 stops 0; total: ", output);
			Assert.Contains("Data:out: FRA 14.06.2007 20:15 -> PMI 14.06.2007 22:30 Condor DE 1520 stops 0; back: PMI 21.06.2007 23:05 -> FRA 22.06.2007 01:20 Condor DE 1521 stops 0; total: ", output);
			Assert.Equal(2, Regex.Matches(output, "System.Exception: Info: data not added").Count);
			Assert.Equal(2, Regex.Matches(output, "Exception").Count);
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}
	}
}
