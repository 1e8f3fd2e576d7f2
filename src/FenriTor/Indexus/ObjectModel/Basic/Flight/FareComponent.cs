using FenriTor.Indexus.ObjectModel.Basic.Fee;

namespace FenriTor.Indexus.ObjectModel.Basic.Flight {
	/// <summary>
	/// The price of an itinerary.
	/// </summary>
	public class FareComponent {
		/// <summary>Total price; null when the page gave none that could be read.</summary>
		public Currency.Currency FareAmountTotal { get; set; }

		/// <summary>The raw price texts of the page.</summary>
		public string FareAmountDetails { get; set; }

		/// <summary>Fees of the adults.</summary>
		public FeeDetails Adults { get; set; }

		/// <summary>Fees of the children.</summary>
		public FeeDetails Children { get; set; }

		/// <summary>Fees of the infants.</summary>
		public FeeDetails Infants { get; set; }
	}
}
