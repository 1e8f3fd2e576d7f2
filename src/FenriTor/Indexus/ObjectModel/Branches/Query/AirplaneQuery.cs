using System;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.IndexusInterface;

namespace FenriTor.Indexus.ObjectModel.Branches.Query {
	/// <summary>
	/// A flight search.
	/// </summary>
	public class AirplaneQuery : IQuery {
		/// <summary>The search's id, part of its cache key.</summary>
		public Guid Id { get; set; } = Guid.NewGuid();

		/// <summary>Departure airport code.</summary>
		public string From { get; set; }

		/// <summary>Destination airport code.</summary>
		public string To { get; set; }

		/// <summary>Outward day.</summary>
		public Basic.DateTime.DateTime Departure { get; set; }

		/// <summary>Return day; set for one-way searches too.</summary>
		public Basic.DateTime.DateTime Return { get; set; }

		/// <summary>One way or round trip.</summary>
		public AirplaneTripType TripType { get; set; }

		/// <summary>Cabin class.</summary>
		public FlightAirplaneCabinClass CabinClass { get; set; }

		/// <summary>Adults.</summary>
		public int PassengerAmountAdults { get; set; }

		/// <summary>Children.</summary>
		public int PassengerAmountChildern { get; set; }

		/// <summary>Infants.</summary>
		public int PassengerAmountInfants { get; set; }

		/// <summary>Youths.</summary>
		public int PassengerAmountYouth { get; set; }

		/// <summary>Whether the outward day may move by three days.</summary>
		public bool FlexibilityDeparture { get; set; }

		/// <summary>Whether the return day may move by three days.</summary>
		public bool FelxibilityReturn { get; set; }

		/// <summary>Whether only nonstop flights are wanted.</summary>
		public bool NonstopFlight { get; set; }

		/// <summary>Price limit; its currency is the one the prices are asked in.</summary>
		public Basic.Currency.Currency Price { get; set; }
	}
}
