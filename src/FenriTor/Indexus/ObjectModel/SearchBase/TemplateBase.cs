using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.IndexusInterface;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;

namespace FenriTor.Indexus.ObjectModel.SearchBase {
	/// <summary>
	/// Base of every merchant's loader: the host sets its ids, calls GetItems, and reads the
	/// itineraries the loader stores in the search's cache entry.
	/// </summary>
	public abstract class TemplateBase : ITemplateBase {
		#region Variables
		/// <summary>Guards the cache entries that several loaders' threads write to.</summary>
		private static readonly object cacheLock = new object();
		private static int savedDocuments;
		#endregion

		static TemplateBase() {
			// Several loaders ask for code page 1252 before their first WebHelper exists.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
		}

		#region Properties
		/// <summary>Short name of the merchant.</summary>
		public abstract string Name { get; }

		/// <summary>Full type name of the loader.</summary>
		public abstract string QulifiedName { get; }

		/// <summary>The merchant's home page.</summary>
		public abstract string PresentationName { get; }

		/// <summary>The merchant's id, set by the host.</summary>
		public int MerchantId { get; set; }

		/// <summary>The template's id, set by the host.</summary>
		public int TemplateId { get; set; }

		/// <summary>The affiliate path that redirects carry, set by the host.</summary>
		public string TemplateAffliliatePath { get; set; }
		#endregion

		#region Search
		/// <summary>
		/// Fetches the merchant's pages for the query and stores the itineraries found.
		/// </summary>
		public abstract void GetItems(IQuery query, int maxItems, CultureInfo cInfo, string sessionID);

		/// <summary>
		/// Parses a fetched page. By default the page is loaded as XML and saved.
		/// </summary>
		public virtual void ExtractItems(string content, string currentSessionKey) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(content);
			SaveData(doc, currentSessionKey);
		}
		#endregion

		#region Logging
		/// <summary>
		/// Saves a page under the "DataPath" setting, one file per page, named by session,
		/// loader and a counter.
		/// </summary>
		public void SaveData(XmlDocument doc, string sessionKey) {
			string folder = ConfigurationManager.AppSettings["DataPath"];
			Directory.CreateDirectory(folder);
			doc.Save(Path.Combine(folder, string.Format("{0}_{1}_{2}.xml", sessionKey, Name, Interlocked.Increment(ref savedDocuments))));
		}

		/// <summary>
		/// Logs an error with the search it happened in.
		/// </summary>
		public void SaveError(string source, Exception ex, string searchDetails) {
			LogHandler.Error(source + " [" + searchDetails + "]", ex);
		}

		/// <summary>
		/// Logs an error.
		/// </summary>
		public void SaveError(string source, Exception ex) {
			LogHandler.Error(source, ex);
		}
		#endregion

		#region Cache
		/// <summary>
		/// Adds this merchant's placeholder to the search's entry before its detail requests run.
		/// </summary>
		public void RegisterForStartSearch(IQuery query, string sessionKey, string merchantName, int count) {
			ItineraryResultBase placeholder = new ItineraryResultBase();
			placeholder.UserSessionId = sessionKey;
			placeholder.MerchantID = MerchantId;
			placeholder.TemplateID = TemplateId;
			AddToCache(placeholder, query, sessionKey);
		}

		/// <summary>
		/// A copy of the search's entry (a new SearchItemCache holding the same items), taken under
		/// the cache lock, or null; the caller changes its own copy and stores it back.
		/// </summary>
		public SearchItemCache GetAvailableItemToMemCached(string key) {
			lock (cacheLock) {
				SearchItemCache cache = (SearchItemCache)CacheUtil.Get(key);
				if (cache == null)
					return null;
				SearchItemCache copy = new SearchItemCache();
				copy.Result.AddRange(cache.Result);
				return copy;
			}
		}

		/// <summary>
		/// Stores the search's entry again under the cache lock; null removes it.
		/// </summary>
		public void SaveAvailableItemSharedCache(string key, SearchItemCache cache) {
			lock (cacheLock) {
				CacheUtil.Add(key, cache, ConfigHandler.GetDoubleValueFromConfigByKey("MaxTimeCacheSearchResult"));
			}
		}

		/// <summary>
		/// Adds one itinerary to its search's entry.
		/// </summary>
		public void SaveIternaryItemsToCache(ItineraryResultBase item, IQuery query, string sessionKey) {
			AddToCache(item, query, sessionKey);
		}

		private static void AddToCache(ItineraryResultBase item, IQuery query, string sessionKey) {
			string key = CacheUtil.CreateCacheKey(sessionKey, ((AirplaneQuery)query).Id.ToString(), string.Empty);
			lock (cacheLock) {
				SearchItemCache cache = (SearchItemCache)CacheUtil.Get(key) ?? new SearchItemCache();
				cache.Result.Add(item);
				CacheUtil.Add(key, cache, ConfigHandler.GetDoubleValueFromConfigByKey("MaxTimeCacheSearchResult"));
			}
		}
		#endregion
	}
}
