/*
 * Runs one flight search through a merchant loader from the command line and prints what it
 * yielded. Main fixes the culture and routes Trace output into an in-memory log, builds the loader
 * by type name and an AirplaneQuery from the arguments, and calls GetItems. It then waits for the
 * pooled detail requests before reading the cache entry keyed by session and query id, and prints
 * the saved files and the captured log last.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FenriTor.Indexus.Common.Enumeration;
using FenriTor.Indexus.Common.Handler;
using FenriTor.Indexus.Common.Pool;
using FenriTor.Indexus.ObjectModel.Basic.DateTime;
using FenriTor.Indexus.ObjectModel.Branches.Itinerary;
using FenriTor.Indexus.ObjectModel.Branches.Query;
using FenriTor.Indexus.ObjectModel.SearchBase;

namespace FenriTor.Indexus.Example {
	/// <summary>
	/// The start: does the host's part for one loader and one search. It creates the loader,
	/// runs GetItems, waits for the detail requests, and prints the itineraries of the search's
	/// cache entry, the pages saved and what the loader logged.
	/// </summary>
	internal static class Program {
		private static int Main(string[] args) {
			// Fewer than four arguments end the run with exit code 2.
			if (args.Length < 4) {
				Console.Error.WriteLine("usage: <Loader> <From> <To> <dd.MM.yyyy> [<dd.MM.yyyy>] (a second date: round trip)");
				return 2;
			}
			CultureInfo culture = new CultureInfo("de-DE");
			// Loader code formatting by the current culture (ParseCurrency, Date.ToString) then
			// writes German notation, for example "12,50 EUR".
			CultureInfo.CurrentCulture = culture;
			StringWriter log = new StringWriter();
			// Synchronized because pool threads may trace at the same time.
			Trace.Listeners.Add(new TextWriterTraceListener(TextWriter.Synchronized(log)));
			Trace.AutoFlush = true;

			// As the host does with QulifiedName; the Swiss loaders are named CH.<Loader>.
			string name = args[0].Contains(".") ? args[0].Replace(".", ".Flight.") : "DE.Flight." + args[0];
			// Throws if the assembly holding TemplateBase has no such type.
			TemplateBase loader = (TemplateBase)Activator.CreateInstance(typeof(TemplateBase).Assembly.GetType("FenriTor.Indexus.BusinessObject.Loader.Merchants." + name, true));
			loader.MerchantId = 1;
			loader.TemplateId = 1;
			loader.TemplateAffliliatePath = "example";

			AirplaneQuery query = new AirplaneQuery();
			query.From = args[1];
			query.To = args[2];
			query.Departure = ReadDay(args[3]);
			// Without a second date, Return repeats Departure and the trip is OneWay.
			query.Return = ReadDay(args.Length > 4 ? args[4] : args[3]);
			query.TripType = args.Length > 4 ? AirplaneTripType.RoundTrip : AirplaneTripType.OneWay;
			query.CabinClass = FlightAirplaneCabinClass.Economy;
			query.PassengerAmountAdults = 1;
			query.Price = new ObjectModel.Basic.Currency.Currency("0", "EUR");

			string sessionId = Guid.NewGuid().ToString("N");
			loader.GetItems(query, 0, culture, sessionId);
			// Must come before the cache read; results of requests still running after two minutes
			// are not included.
			ThreadPoolManagementRequestDetail.WaitForPendingRequests(TimeSpan.FromMinutes(2));

			SearchItemCache cache = loader.GetAvailableItemToMemCached(CacheUtil.CreateCacheKey(sessionId, query.Id.ToString(), string.Empty));
			// No cache entry yields an empty loop.
			foreach (ItineraryResultBase itinerary in cache == null ? new ItineraryResultBase[0] : cache.Result.ToArray()) {
				if (itinerary.HasResults)
					Console.WriteLine("itinerary: " + itinerary);
			}
			string dataPath = ConfigurationManager.AppSettings["DataPath"];
			if (Directory.Exists(dataPath)) {
				// Ordinal sort makes the listing order repeatable.
				string[] files = Directory.GetFiles(dataPath, sessionId + "_*");
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files)
					Console.WriteLine("saved: " + Path.GetFullPath(file));
			}
			Console.Write(log.ToString());
			return 0;
		}

		private static ObjectModel.Basic.DateTime.DateTime ReadDay(string text) {
			ObjectModel.Basic.DateTime.DateTime day = new ObjectModel.Basic.DateTime.DateTime();
			// Only exactly "dd.MM.yyyy" parses, so "1.3.2024" throws FormatException.
			day.Date = new Date(System.DateTime.ParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture));
			return day;
		}
	}
}
