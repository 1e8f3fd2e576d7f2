namespace FenriTor.Indexus.ObjectModel.Basic.Fee {
	/// <summary>
	/// The price parts of one kind of passenger.
	/// </summary>
	public class FeeDetails {
		/// <summary>Taxes, services and discount.</summary>
		public FeeDetails(TypeAirportTax[] taxes, FeeService[] services, FeeDiscount discount) {
			Taxes = taxes;
			Services = services;
			Discount = discount;
		}

		/// <summary>Airport taxes.</summary>
		public TypeAirportTax[] Taxes { get; private set; }

		/// <summary>Service fees.</summary>
		public FeeService[] Services { get; private set; }

		/// <summary>Discount.</summary>
		public FeeDiscount Discount { get; private set; }
	}

	/// <summary>
	/// One fee: an amount.
	/// </summary>
	public abstract class Fee {
		/// <summary>A fee of the given amount.</summary>
		protected Fee(Currency.Currency amount) {
			Amount = amount;
		}

		/// <summary>The amount.</summary>
		public Currency.Currency Amount { get; private set; }
	}

	/// <summary>An airport tax.</summary>
	public class TypeAirportTax : Fee {
		/// <summary>A tax of the given amount.</summary>
		public TypeAirportTax(Currency.Currency amount) : base(amount) {
		}
	}

	/// <summary>A service fee.</summary>
	public class FeeService : Fee {
		/// <summary>A service fee of the given amount.</summary>
		public FeeService(Currency.Currency amount) : base(amount) {
		}
	}

	/// <summary>A discount.</summary>
	public class FeeDiscount : Fee {
		/// <summary>A discount of the given amount.</summary>
		public FeeDiscount(Currency.Currency amount) : base(amount) {
		}
	}
}
