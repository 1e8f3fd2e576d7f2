namespace FenriTor.Indexus.ObjectModel.Basic.DateTime {
	/// <summary>
	/// A time of day, or a duration.
	/// </summary>
	public class Time {
		/// <summary>Midnight, or no duration.</summary>
		public Time() {
		}

		/// <summary>Hours and minutes.</summary>
		public Time(int hour, int minute) : this(hour, minute, 0) {
		}

		/// <summary>Hours, minutes and seconds.</summary>
		public Time(int hour, int minute, int second) {
			Hour = hour;
			Minute = minute;
			Second = second;
		}

		/// <summary>Hours.</summary>
		public int Hour { get; private set; }

		/// <summary>Minutes.</summary>
		public int Minute { get; private set; }

		/// <summary>Seconds.</summary>
		public int Second { get; private set; }

		/// <summary>"HH:mm".</summary>
		public override string ToString() {
			return string.Format("{0:00}:{1:00}", Hour, Minute);
		}
	}
}
