using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class EbookersCHTests {
		private readonly StartFixture start;

		public EbookersCHTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerOfferInFrancs() {
			// The result list comes at once with a Content-Type meta in its head: it is kept as
			// the result page, not taken for a holding page. The second offer's detail page comes
			// after a holding page. Each offer row gives its own detail page, the last one too (no
			// row follows it in the list). The second offer changes planes in Nuremberg: the stop
			// row between its outbound legs names no departure, and the legs after it are read.
			string output = start.Run("CH.Ebookers", "ZRH", "PMI", "15.09.2007", "22.09.2007");
			Assert.Contains("itinerary: out: ZRH 15.09.2007 07:05 -> PMI 15.09.2007 09:00 Swiss LX 1970 stops 0; back: PMI 22.09.2007 09:45 -> ZRH 22.09.2007 11:40 Swiss LX 1971 stops 0; total: 412,00 CHF", output);
			Assert.Contains("itinerary: out: ZRH 15.09.2007 14:35 -> NUE 15.09.2007 15:35 Air Berlin AB 8201 stops 0, NUE 15.09.2007 16:25 -> PMI 15.09.2007 18:30 Air Berlin AB 8204 stops 0; back: PMI 22.09.2007 18:50 -> ZRH 22.09.2007 20:50 Air Berlin AB 8202 stops 0; total: 356,50 CHF", output);
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void ResultPageWithoutOffersStoresNothing() {
			string output = start.Run("CH.Ebookers", "ZRH", "LPA", "15.09.2007", "22.09.2007");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.Contains("saved: ", output);
		}
	}
}
