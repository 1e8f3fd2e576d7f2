using System;
using System.Diagnostics;

namespace FenriTor.Indexus.Common.Handler {
	/// <summary>
	/// Writes the loaders' errors and notes to the trace listeners the host has set up.
	/// </summary>
	public static class LogHandler {
		/// <summary>
		/// Logs an error with its source.
		/// </summary>
		public static void Error(string source, Exception ex) {
			Trace.TraceError("{0}: {1}", source, ex);
		}

		/// <summary>
		/// Logs the raw price texts a loader passes to ParseCurrency.
		/// </summary>
		public static void LogParseCurrencyMethod(string message) {
			Trace.TraceInformation(message);
		}
	}
}
