namespace FenriTor.Indexus.ObjectModel.Basic.Currency {
	/// <summary>
	/// An amount of money in a currency.
	/// </summary>
	public class Currency {
		/// <summary>An amount and its currency's code.</summary>
		public Currency(string amount, string name) : this(amount, string.Empty, name) {
		}

		/// <summary>An amount, its currency's symbol and its code.</summary>
		public Currency(string amount, string symbol, string name) {
			Amount = amount;
			Symbol = symbol;
			Name = name;
		}

		/// <summary>The amount as the page gave it.</summary>
		public string Amount { get; private set; }

		/// <summary>The currency's symbol, if known.</summary>
		public string Symbol { get; private set; }

		/// <summary>The currency's code, "EUR".</summary>
		public string Name { get; private set; }

		/// <summary>"amount CODE".</summary>
		public override string ToString() {
			return Amount + " " + Name;
		}
	}
}
