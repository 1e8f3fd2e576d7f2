using System.Collections.Generic;

namespace FenriTor.Indexus.Common.StaticData {
	/// <summary>
	/// Reference data shared by the loaders.
	/// </summary>
	public static class StaticData {
		private static readonly Dictionary<string, string> airlines = new Dictionary<string, string> {
			{ "AB", "Air Berlin" }, { "AF", "Air France" }, { "BA", "British Airways" }, { "DE", "Condor" },
			{ "DI", "dba" }, { "HF", "Hapagfly" }, { "KL", "KLM" }, { "LH", "Lufthansa" },
			{ "LT", "LTU" }, { "OS", "Austrian Airlines" }, { "X3", "Hapag-Lloyd Express" }, { "4U", "Germanwings" }
		};

		/// <summary>
		/// The airline's name for its code; an unknown code comes back unchanged.
		/// </summary>
		public static string GetAirline(string code) {
			string name;
			return airlines.TryGetValue(code.Trim(), out name) ? name : code;
		}
	}
}
