/*
 * Runs the Ferienknaller loader and checks one itinerary per detail page, whether that page is
 * reached through a redirect or served at once. On the second page, the marked second segment ends
 * the outward legs, so the Munich connection is the outward journey. A search answer without a
 * result list stores nothing and raises neither an exception nor a route error.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class FerienknallerTests {
		private readonly StartFixture start;

		public FerienknallerTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerDetailPage() {
			string output = start.Run("Ferienknaller", "FRA", "PMI", "14.09.2007", "21.09.2007");
			// Reached through a redirect and converted.
			Assert.Contains("itinerary: out: FRA 14.09.2007 07:15 -> PMI 14.09.2007 09:30 Air Berlin AB 2418 stops 0; back: PMI 21.09.2007 20:05 -> FRA 21.09.2007 22:20 Air Berlin AB 2419 stops 0; total: 299,00 EUR", output);
			// Served at once without a redirect and converted as well; the marked second segment ends the outward legs.
			Assert.Contains("itinerary: out: FRA 14.09.2007 10:40 -> MUC 14.09.2007 11:35 Lufthansa LH 107 stops 0, MUC 14.09.2007 12:50 -> PMI 14.09.2007 14:55 Lufthansa LH 3564 stops 0; back: PMI 21.09.2007 15:45 -> FRA 21.09.2007 18:00 Lufthansa LH 1179 stops 0; total: 246,50 EUR", output);
			// Exactly two lines show both detail pages were read, one itinerary each.
			Assert.Equal(2, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void SearchAnswerWithoutResultListStoresNothing() {
			string output = start.Run("Ferienknaller", "FRA", "LPA", "14.09.2007", "21.09.2007");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			// The absence of "no route" shows the empty answer is not reported as an unknown
			// route.
			Assert.DoesNotContain("no route", output);
		}
	}
}
