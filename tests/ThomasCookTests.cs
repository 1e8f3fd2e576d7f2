/*
 * Runs the example program for ThomasCook on two routes and checks the log. FRA to PMI must give
 * five exact itinerary lines. They cover next-day arrivals in both directions and per-leg prices
 * that are summed. FRA to LPA reaches an offer without a price. It must give no itinerary, only
 * the "data not added" info.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class ThomasCookTests {
		private readonly StartFixture start;

		public ThomasCookTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerOfferWithItsOwnFormsPrice() {
			string output = start.Run("ThomasCook", "FRA", "PMI", "12.05.2008", "16.05.2008");
			// The plain case: same-day flights with one price for the whole offer.
			Assert.Contains("itinerary: out: Frankfurt 12.05.2008 06:10 -> Palma 12.05.2008 08:25 Condor DE 1514 stops 0; back: Palma 16.05.2008 09:20 -> Frankfurt 16.05.2008 11:35 Condor DE 1515 stops 0; total: 398,00 EUR", output);
			// Flights that land after midnight arrive on the next day, in both layouts and both directions.
			Assert.Contains("itinerary: out: Frankfurt 12.05.2008 23:10 -> Palma 13.05.2008 01:25 Condor DE 1516 stops 0; back: Palma 16.05.2008 23:40 -> Frankfurt 17.05.2008 01:55 Condor DE 1517 stops 0; total: 289,00 EUR", output);
			// airberlin and ltu give a price per leg in their own forms: 99,50 + 120,00, 79,00 + 89,00 and
			// 84,00 + 95,00.
			Assert.Contains("itinerary: out: Frankfurt 12.05.2008 10:30 -> Palma 12.05.2008 12:40 airberlin AB 6512 stops 0; back: Palma 16.05.2008 13:25 -> Frankfurt 16.05.2008 15:40 airberlin AB 6513 stops 0; total: 219,50 EUR", output);
			// The 79,00 + 89,00 case: 168,00 EUR, with both legs arriving after midnight and so
			// dated the next day.
			Assert.Contains("itinerary: out: Frankfurt 12.05.2008 22:45 -> Palma 13.05.2008 00:55 airberlin AB 6514 stops 0; back: Palma 16.05.2008 23:30 -> Frankfurt 17.05.2008 01:45 airberlin AB 6515 stops 0; total: 168,00 EUR", output);
			// The 84,00 + 95,00 case: 179,00 EUR. One stop lists both outward flight numbers on a
			// single line, from 07:00 out to the final 11:50 arrival.
			Assert.Contains("itinerary: out: Frankfurt 12.05.2008 07:00 -> Palma 12.05.2008 11:50 ltu LT 2101, LT 1320 stops 1; back: Palma 16.05.2008 20:15 -> Frankfurt 16.05.2008 22:30 ltu LT 1321 stops 0; total: 179,00 EUR", output);
			// Exactly five: one per offer and nothing more.
			Assert.Equal(5, Regex.Matches(output, "itinerary:").Count);
		}

		[Fact]
		public void OfferWithoutPriceIsLoggedNotStored() {
			string output = start.Run("ThomasCook", "FRA", "LPA", "12.05.2008", "16.05.2008");
			Assert.DoesNotContain("itinerary:", output);
			Assert.Contains("System.Exception: Info: data not added", output);
			// The info message is the only exception in the log.
			Assert.Single(Regex.Matches(output, "Exception"));
		}
	}
}
