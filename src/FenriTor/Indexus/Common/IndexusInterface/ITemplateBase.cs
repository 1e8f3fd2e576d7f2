using System.Globalization;

namespace FenriTor.Indexus.Common.IndexusInterface {
	/// <summary>
	/// A merchant's loader as the host sees it.
	/// </summary>
	public interface ITemplateBase {
		/// <summary>Short name of the merchant.</summary>
		string Name { get; }
		/// <summary>Full type name of the loader.</summary>
		string QulifiedName { get; }
		/// <summary>The merchant's home page.</summary>
		string PresentationName { get; }
		/// <summary>Fetches the merchant's pages for the query and stores the itineraries found.</summary>
		void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID);
		/// <summary>Parses one fetched page.</summary>
		void ExtractItems(string content, string currentSessionKey);
	}
}
