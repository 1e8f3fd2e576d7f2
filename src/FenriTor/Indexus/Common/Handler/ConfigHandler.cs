using System.Configuration;
using System.Globalization;

namespace FenriTor.Indexus.Common.Handler {
	/// <summary>
	/// Reads the host's application settings.
	/// </summary>
	public static class ConfigHandler {
		/// <summary>
		/// Reads a numeric setting, written with a decimal point.
		/// </summary>
		public static double GetDoubleValueFromConfigByKey(string key) {
			return double.Parse(ConfigurationManager.AppSettings[key], CultureInfo.InvariantCulture);
		}
	}
}
