using FenriTor.Indexus.ObjectModel.Basic.DateTime;

namespace FenriTor.Indexus.ObjectModel.Basic.Flight {
	/// <summary>
	/// Places, times and details of one segment.
	/// </summary>
	public class FlightInformation {
		/// <summary>Departure airport.</summary>
		public string DepartureFrom { get; set; }

		/// <summary>Arrival airport.</summary>
		public string ArrivalAt { get; set; }

		/// <summary>Local departure date and time.</summary>
		public DateTime.DateTime DepartureDateTime { get; set; }

		/// <summary>Local arrival date and time.</summary>
		public DateTime.DateTime ArrivalDateTime { get; set; }

		/// <summary>Duration of the flight.</summary>
		public Time AddFlyTime { get; set; }

		/// <summary>Number of stops.</summary>
		public int AddNoOfStops { get; set; }

		/// <summary>Departure terminal.</summary>
		public string FlightInfoDepartureTerminal { get; set; }

		/// <summary>Arrival terminal.</summary>
		public string ArrivalTerminal { get; set; }

		/// <summary>Aircraft type.</summary>
		public string AddAirplaneType { get; set; }

		/// <summary>Airline operating a code-share flight.</summary>
		public string CodeSharedBy { get; set; }

		/// <summary>Meal on board.</summary>
		public string Food { get; set; }

		/// <summary>Further notes of the page.</summary>
		public string AdditionalInfo { get; set; }
	}
}
