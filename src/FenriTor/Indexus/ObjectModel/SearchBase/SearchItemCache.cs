using System.Collections.Generic;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;

namespace FenriTor.Indexus.ObjectModel.SearchBase {
	/// <summary>
	/// A search's results as the cache holds them.
	/// </summary>
	public class SearchItemCache {
		/// <summary>Itineraries and merchants' placeholders.</summary>
		public List<ItineraryResultBase> Result { get; } = new List<ItineraryResultBase>();
	}
}
