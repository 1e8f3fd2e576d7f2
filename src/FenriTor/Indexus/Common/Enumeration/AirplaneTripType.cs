namespace FenriTor.Indexus.Common.Enumeration {
	/// <summary>
	/// Kind of trip a flight search asks for.
	/// </summary>
	public enum AirplaneTripType {
		/// <summary>Outward flight only.</summary>
		OneWay,
		/// <summary>Outward and return flight.</summary>
		RoundTrip
	}
}
