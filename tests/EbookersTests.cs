using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class EbookersTests {
		private readonly StartFixture start;

		public EbookersTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerOfferAfterTheHoldingPage() {
			string output = start.Run("Ebookers", "FRA", "PMI", "14.09.2007", "21.09.2007");
			// The detail pages carry a Content-Type meta and the tracking block: they are kept
			// as they come, not taken for holding pages. Each offer row gives its own detail page,
			// the last one too (no row follows it in the list). The offer between them names no
			// airports: it is skipped, and the offers around it are still requested. The spacer
			// rows between the offers are passed over.
			Assert.Contains("itinerary: out: FRA 14.09.2007 06:45 -> PMI 14.09.2007 09:00 Air Berlin AB 7542 stops 0; back: PMI 21.09.2007 19:30 -> FRA 21.09.2007 21:50 Air Berlin AB 7543 stops 0; total: 278,45 EUR", output);
			Assert.Contains("itinerary: out: FRA 14.09.2007 13:20 -> PMI 14.09.2007 15:35 Lufthansa LH 1176 stops 0; back: PMI 21.09.2007 16:10 -> FRA 21.09.2007 18:30 Lufthansa LH 1177 stops 0; total: 312,90 EUR", output);
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void ResultPageWithoutOffersStoresNothing() {
			string output = start.Run("Ebookers", "FRA", "LPA", "14.09.2007", "21.09.2007");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.DoesNotContain("no route", output);
		}
	}
}
