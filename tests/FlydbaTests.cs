/*
 * Runs the Flydba loader and checks that every outward journey is combined with every return
 * option, the adult gross fares summed with their cents. An answer without journeys stores
 * nothing, throws nothing and is still saved.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class FlydbaTests {
		private readonly StartFixture start;

		public FlydbaTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripPairsEveryOutwardWithEveryReturnOption() {
			string output = start.Run("Flydba", "TXL", "MUC", "12.03.2007", "16.03.2007");
			// The adult gross fares with cents, summed and printed under de-DE.
			Assert.Contains("itinerary: out: TXL 12.03.2007 07:10 -> MUC 12.03.2007 08:20 dba DI 7002 stops 0; back: MUC 16.03.2007 17:15 -> TXL 16.03.2007 18:25 dba DI 7005 stops 0; total: 119,98 EUR", output);
			// Worked numbers: the late return is 35,00 cheaper than the early one with either
			// outward (119,98 against 84,98, 149,98 against 114,98), and the evening outward is
			// 30,00 dearer.
			Assert.Contains("itinerary: out: TXL 12.03.2007 07:10 -> MUC 12.03.2007 08:20 dba DI 7002 stops 0; back: MUC 16.03.2007 21:05 -> TXL 16.03.2007 22:15 dba DI 7013 stops 0; total: 84,98 EUR", output);
			Assert.Contains("itinerary: out: TXL 12.03.2007 18:40 -> MUC 12.03.2007 19:50 dba DI 7010 stops 0; back: MUC 16.03.2007 17:15 -> TXL 16.03.2007 18:25 dba DI 7005 stops 0; total: 149,98 EUR", output);
			Assert.Contains("itinerary: out: TXL 12.03.2007 18:40 -> MUC 12.03.2007 19:50 dba DI 7010 stops 0; back: MUC 16.03.2007 21:05 -> TXL 16.03.2007 22:15 dba DI 7013 stops 0; total: 114,98 EUR", output);
			// Two outward times by two return times give exactly four.
			Assert.Equal(4, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void AnswerWithoutJourneysStoresNothing() {
			string output = start.Run("Flydba", "TXL", "LBC", "12.03.2007", "16.03.2007");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.Contains("saved: ", output);
		}
	}
}
