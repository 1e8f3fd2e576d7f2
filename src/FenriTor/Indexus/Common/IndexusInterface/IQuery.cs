namespace FenriTor.Indexus.Common.IndexusInterface {
	/// <summary>
	/// A search the host hands to a loader; each kind of search has its own class.
	/// </summary>
	public interface IQuery {
	}
}
