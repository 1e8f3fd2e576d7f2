using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class NeckermannreisenTests {
		private readonly StartFixture start;

		public NeckermannreisenTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerResultRowOfEveryAirline() {
			string output = start.Run("Neckermannreisen", "DUS", "PMI", "02.06.2009", "09.06.2009");
			// The airline is the logo's file name up to "_", or the span text when there is no logo.
			Assert.Contains("itinerary: out: Düsseldorf 02.06.2009 06:10 -> Palma 02.06.2009 08:45 condor DE 1234 stops 0; back: Palma 09.06.2009 10:00 -> Düsseldorf 09.06.2009 12:30 condor DE 1235 stops 0; total: 439,00 EUR", output);
			// The row's place cell is empty ("ab "): the place comes from the header of the results.
			Assert.Contains("itinerary: out: Düsseldorf 02.06.2009 14:00 -> Palma 02.06.2009 16:20 condor DE 1240 stops 0; back: Palma 09.06.2009 18:00 -> Düsseldorf 09.06.2009 20:35 condor DE 1245 stops 0; total: 499,00 EUR", output);
			Assert.Contains("itinerary: out: Düsseldorf 02.06.2009 19:30 -> Palma 02.06.2009 22:40 TUIfly X3 2150, X3 2151 stops 1; back: Palma 09.06.2009 07:15 -> Düsseldorf 09.06.2009 09:40 TUIfly X3 2152 stops 0; total: 389,00 EUR", output);
			// Arrivals not later than the departure's clock time are on the next day, out and back.
			Assert.Contains("itinerary: out: Düsseldorf 02.06.2009 22:30 -> Palma 03.06.2009 01:15 TUIfly X3 2160 stops 0; back: Palma 09.06.2009 23:45 -> Düsseldorf 10.06.2009 02:05 TUIfly X3 2161 stops 0; total: 349,00 EUR", output);
			// ltu and airberlin: two rows per flight, prices per leg from the block's own form.
			Assert.Contains("itinerary: out: Düsseldorf 02.06.2009 23:10 -> Palma 03.06.2009 02:00 ltu LT 1210 stops 0; back: Palma 09.06.2009 10:30 -> Düsseldorf 09.06.2009 12:55 ltu LT 1211 stops 0; total: 219,50 EUR", output);
			Assert.Contains("itinerary: out: Düsseldorf 02.06.2009 08:00 -> Palma 02.06.2009 10:25 airberlin AB 7410 stops 0; back: Palma 09.06.2009 22:50 -> Düsseldorf 10.06.2009 01:20 airberlin AB 7411 stops 0; total: 194,00 EUR", output);
			Assert.Equal(6, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void RowWithoutPriceIsLoggedAndNotStored() {
			string output = start.Run("Neckermannreisen", "DUS", "LPA", "02.06.2009", "09.06.2009");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("Info: data not added to cache", output);
			// Nothing was thrown: no stack trace in the log.
			Assert.DoesNotContain("   at ", output);
		}
	}
}
