namespace FenriTor.Indexus.Common.Enumeration {
	/// <summary>
	/// Cabin class a flight search asks for.
	/// </summary>
	public enum FlightAirplaneCabinClass {
		/// <summary>Economy class.</summary>
		Economy,
		/// <summary>Premium economy class.</summary>
		PremiumEconomy,
		/// <summary>Business class.</summary>
		Business,
		/// <summary>First class.</summary>
		First
	}
}
