using System;
using System.Globalization;

namespace FenriTor.Indexus.Common.Helper {
	/// <summary>
	/// Date helpers for the German pages.
	/// </summary>
	public static class HelperDateTime {
		private static readonly string[] germanMonths = { "jan", "feb", "mär", "apr", "mai", "jun", "jul", "aug", "sep", "okt", "nov", "dez" };

		/// <summary>
		/// The month (1 to 12) of a German month name, its abbreviation ("Mär", "Mrz", "Okt")
		/// or its number ("06").
		/// </summary>
		public static int MapGermanMonth(string month) {
			string name = month.Trim().ToLowerInvariant().Replace("ae", "ä").Replace("mrz", "mär");
			for (int i = 0; i < germanMonths.Length; i++) {
				if (name.StartsWith(germanMonths[i], StringComparison.Ordinal))
					return i + 1;
			}
			return int.Parse(name, NumberStyles.None, CultureInfo.InvariantCulture);
		}
	}
}
