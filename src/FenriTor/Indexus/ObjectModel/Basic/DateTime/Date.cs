using System.Globalization;

namespace FenriTor.Indexus.ObjectModel.Basic.DateTime {
	/// <summary>
	/// A calendar day.
	/// </summary>
	public class Date {
		private readonly System.DateTime value;

		/// <summary>
		/// The day of the given date.
		/// </summary>
		public Date(System.DateTime date) {
			value = date.Date;
		}

		/// <summary>
		/// The given day; a day that does not exist throws.
		/// </summary>
		public Date(int day, int month, int year) {
			value = new System.DateTime(year, month, day);
		}

		/// <summary>Day of the month.</summary>
		public int Day {
			get { return value.Day; }
		}

		/// <summary>Month, 1 to 12.</summary>
		public int Month {
			get { return value.Month; }
		}

		/// <summary>Year with four digits.</summary>
		public int Year {
			get { return value.Year; }
		}

		/// <summary>The day with two digits, "07".</summary>
		public string GetTwoLetterDay() {
			return value.ToString("dd", CultureInfo.InvariantCulture);
		}

		/// <summary>The month with two digits, "03".</summary>
		public string GetTwoLetterMonth() {
			return value.ToString("MM", CultureInfo.InvariantCulture);
		}

		/// <summary>The year with two digits, "14" for 2014.</summary>
		public string GetTwoLetterYear() {
			return value.ToString("yy", CultureInfo.InvariantCulture);
		}

		/// <summary>The date in the current culture's short notation.</summary>
		public override string ToString() {
			return value.ToString("d", CultureInfo.CurrentCulture);
		}
	}
}
