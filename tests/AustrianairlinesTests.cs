/*
 * Runs the Austrianairlines loader for a Vienna round trip and checks that each outbound choice is
 * combined with each inbound choice, so two by two gives four itineraries. The airline name is cut
 * before "(OS)", and a "+1" arrival moves to the next day. A result page without flight rows
 * stores nothing, raises no exception and is still saved.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FenriTor.Indexus.Tests {
	[Collection("start")]
	public class AustrianairlinesTests {
		private readonly StartFixture start;

		public AustrianairlinesTests(StartFixture start) {
			this.start = start;
		}

		[Fact]
		public void RoundTripStoresOneItineraryPerOutboundAndInboundChoice() {
			string output = start.Run("Austrianairlines", "FRA", "VIE", "12.05.2008", "19.05.2008");
			// The airline is cut before "(OS)" and keeps the space in front of it.
			Assert.Contains("itinerary: out: FRA 12.05.2008 10:30 -> VIE 12.05.2008 12:00 Austrian Airlines  OS 122 stops 0; back: VIE 19.05.2008 19:05 -> FRA 19.05.2008 20:35 Austrian Airlines  OS 125 stops 0; total: 245,00 EUR", output);
			// The later outbound is 67,40 dearer whichever return is taken (312,40 against 245,00,
			// 296,40 against 229,00), and the late return is 16,00 cheaper with either outbound.
			Assert.Contains("itinerary: out: FRA 12.05.2008 16:55 -> VIE 12.05.2008 18:25 Austrian Airlines  OS 128 stops 0; back: VIE 19.05.2008 19:05 -> FRA 19.05.2008 20:35 Austrian Airlines  OS 125 stops 0; total: 312,40 EUR", output);
			// The second return choice lands after midnight ("00:10 +1"): it arrives on the next day.
			Assert.Contains("itinerary: out: FRA 12.05.2008 10:30 -> VIE 12.05.2008 12:00 Austrian Airlines  OS 122 stops 0; back: VIE 19.05.2008 22:40 -> FRA 20.05.2008 00:10 Austrian Airlines  OS 127 stops 0; total: 229,00 EUR", output);
			Assert.Contains("itinerary: out: FRA 12.05.2008 16:55 -> VIE 12.05.2008 18:25 Austrian Airlines  OS 128 stops 0; back: VIE 19.05.2008 22:40 -> FRA 20.05.2008 00:10 Austrian Airlines  OS 127 stops 0; total: 296,40 EUR", output);
			// Two outbound and two return choices give exactly four lines, so every combination
			// appears once.
			Assert.Equal(4, Regex.Matches(output, "itinerary:").Count);
			Assert.DoesNotContain("Exception", output);
		}

		[Fact]
		public void ResultPageWithoutFlightRowsStoresNothing() {
			// GRZ yields a result page with no flight rows, which must end quietly rather than in
			// an exception.
			string output = start.Run("Austrianairlines", "FRA", "GRZ", "12.05.2008", "19.05.2008");
			Assert.DoesNotContain("itinerary:", output);
			Assert.DoesNotContain("Exception", output);
			Assert.Contains("saved: ", output);
		}
	}
}
