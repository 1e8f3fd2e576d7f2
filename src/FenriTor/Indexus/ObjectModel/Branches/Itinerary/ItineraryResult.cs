namespace FenriTor.Indexus.ObjectModel.Branches.Itinerary {
	/// <summary>
	/// An itinerary of a search's result.
	/// </summary>
	public class ItineraryResult : ItineraryResultBase {
	}
}
