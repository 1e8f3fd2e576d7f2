using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class AirberlinTests {
		private readonly StartFixture start;

		public AirberlinTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripPairsOutboundAndReturnRowsOfTheRequestedDays() {
			string output = start.Run("Airberlin", "TXL", "PMI", "12.05.2009", "19.05.2009");
			// Totals: adult fare plus both tax cells, per leg, summed with their cents under de-DE.
			Assert.Contains("itinerary: out: TXL 12.05.2009 06:30 -> PMI 12.05.2009 09:15 Airberlin AB7400 stops 1; back: PMI 19.05.2009 10:05 -> TXL 19.05.2009 12:55 Airberlin AB7401 stops 1; total: 147,78 EUR", output);
			Assert.Contains("itinerary: out: TXL 12.05.2009 17:45 -> PMI 12.05.2009 20:35 Airberlin AB7406 stops 1; back: PMI 19.05.2009 21:40 -> TXL 20.05.2009 00:25 Niki HG8711 stops 1; total: 202,35 EUR", output);
			// Flights that land after midnight arrive on the next day.
			Assert.Contains("itinerary: out: TXL 12.05.2009 22:30 -> PMI 13.05.2009 01:15 Airberlin AB7408 stops 1; back: PMI 19.05.2009 17:20 -> TXL 19.05.2009 20:10 Airberlin AB7405 stops 1; total: 158,19 EUR", output);
			// The second outbound row flies on the 13th, so it and its return row are left out.
			Assert.Equal(3, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void OneWayPricesEachOutboundRow() {
			string output = start.Run("Airberlin", "TXL", "PMI", "12.05.2009");
			Assert.Contains("itinerary: out: TXL 12.05.2009 06:30 -> PMI 12.05.2009 09:15 Airberlin AB7400 stops 1; total: 69,79 EUR", output);
			Assert.Contains("itinerary: out: TXL 12.05.2009 22:30 -> PMI 13.05.2009 01:15 Airberlin AB7408 stops 1; total: 99,70 EUR", output);
			// This branch filters no day, so the row of the 13th is listed too.
			Assert.Equal(4, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void AnswerWithoutRowsStoresNothing() {
			string output = start.Run("Airberlin", "TXL", "LPA", "12.05.2009", "19.05.2009");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.DoesNotContain("no route", output);
		}
	}
}
