namespace FenriTor.Indexus.ObjectModel.Basic.DateTime {
	/// <summary>
	/// A date with a time of day, as a page prints it.
	/// </summary>
	public class DateTime {
		/// <summary>The day; until set, the first day of year 1.</summary>
		public Date Date { get; set; } = new Date(System.DateTime.MinValue);

		/// <summary>The time of day; until set, midnight.</summary>
		public Time Time { get; set; } = new Time();

		/// <summary>Date and time.</summary>
		public override string ToString() {
			return Date + " " + Time;
		}
	}
}
