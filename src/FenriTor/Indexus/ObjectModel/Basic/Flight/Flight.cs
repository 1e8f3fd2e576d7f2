namespace FenriTor.Indexus.ObjectModel.Basic.Flight {
	/// <summary>
	/// One segment of an itinerary.
	/// </summary>
	public class Flight {
		/// <summary>Where and when the segment flies.</summary>
		public FlightInformation FlightInformation { get; set; }

		/// <summary>The merchant's home page the offer comes from.</summary>
		public string NumberMerchant { get; set; }

		/// <summary>Airline name or code.</summary>
		public string Airline { get; set; }

		/// <summary>Flight number or numbers.</summary>
		public string NumberNum { get; set; }

		/// <summary>Whether another airline operates the flight.</summary>
		public bool CodeShare { get; set; }

		/// <summary>"FRA 14.08.2007 06:00 -> PMI 14.08.2007 08:20 Condor 1514 stops 0".</summary>
		public override string ToString() {
			FlightInformation info = FlightInformation ?? new FlightInformation();
			return string.Format("{0} {1} -> {2} {3} {4} {5} stops {6}", info.DepartureFrom, info.DepartureDateTime, info.ArrivalAt, info.ArrivalDateTime, Airline, NumberNum, info.AddNoOfStops);
		}
	}
}
