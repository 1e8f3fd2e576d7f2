using System;
using System.Runtime.Caching;

namespace FenriTor.Indexus.Common.Handler {
	/// <summary>
	/// The in-process cache that holds each search's results.
	/// </summary>
	public static class CacheUtil {
		/// <summary>
		/// Key of a search's entry: the session, the query and an optional suffix.
		/// </summary>
		public static string CreateCacheKey(string sessionKey, string queryId, string suffix) {
			return sessionKey + "_" + queryId + suffix;
		}

		/// <summary>
		/// Stores the value for the given minutes; a null value removes the entry.
		/// </summary>
		public static void Add(string key, object value, double lifetime) {
			if (value == null)
				MemoryCache.Default.Remove(key);
			else
				MemoryCache.Default.Set(key, value, DateTimeOffset.Now.AddMinutes(lifetime));
		}

		/// <summary>
		/// The stored value, or null.
		/// </summary>
		public static object Get(string key) {
			return MemoryCache.Default.Get(key);
		}
	}
}
