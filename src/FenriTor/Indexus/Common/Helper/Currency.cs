using System.Globalization;
using System.Text.RegularExpressions;

namespace FenriTor.Indexus.Common.Helper {
	/// <summary>
	/// Reads price texts of the merchants' pages.
	/// </summary>
	public static class Currency {
		private static readonly Regex amountPattern = new Regex(@"\d[\d.,]*");
		private static readonly Regex codePattern = new Regex(@"[A-Z]{3}|[€$£]");

		/// <summary>
		/// Turns a price text, in German or English notation, with the currency's code or symbol
		/// before or after it, into "amount CODE": the amount in the current culture's notation
		/// with two decimals, one space, the code. A text without currency gives the amount alone,
		/// one without digits "".
		/// </summary>
		public static string ParseCurrency(string price) {
			string digits = amountPattern.Match(price).Value.TrimEnd('.', ',');
			if (digits.Length == 0)
				return string.Empty;
			int comma = digits.LastIndexOf(',');
			int point = digits.LastIndexOf('.');
			int separator = System.Math.Max(comma, point);
			// A separator is the decimal one when it is the last of two kinds, or stands once
			// without three digits after it ("1.234" and "1,234,5" group thousands).
			bool isDecimal = separator >= 0 && (comma >= 0 && point >= 0
				|| digits.IndexOf(digits[separator]) == separator && digits.Length - separator - 1 != 3);
			string whole = (isDecimal ? digits.Substring(0, separator) : digits).Replace(".", string.Empty).Replace(",", string.Empty);
			string fraction = isDecimal ? digits.Substring(separator + 1) : "0";
			decimal amount = decimal.Parse(whole + "." + fraction, CultureInfo.InvariantCulture);
			string result = amount.ToString("0.00", CultureInfo.CurrentCulture);
			Match code = codePattern.Match(price);
			if (!code.Success)
				return result;
			switch (code.Value) {
				case "€": return result + " EUR";
				case "$": return result + " USD";
				case "£": return result + " GBP";
				default: return result + " " + code.Value;
			}
		}
	}
}
