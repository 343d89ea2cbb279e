/*
 * Holds one probe's state: its JSON-mapped settings, with every threshold stored in Celsius, its
 * reading history, and the notified stamps that throttle alerts. New readings enter through
 * AddValue, which appends to Data and raises goal, under and over notifications through
 * ILocalNotifier. It then runs CheckForStall. UpdateFromSensor and UpdateAlerts copy state from
 * another instance. Display properties convert to Fahrenheit when Settings.Units is Imperial and
 * derive name, color and logo from ID pairs. EstimatedTimeLeft and CheckForStall fit straight
 * lines to the samples with MathNet.Numerics.
 */
using System;
using MathNet.Numerics;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Melderio
{
	/// <summary>
	/// Opt-in serialization: only members marked JsonProperty are read or written, so
	/// StallAlertNotified, the cache fields and the computed properties stay out of the JSON.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class MelderioSensor
	{
        public static Color Lava = Color.FromRgb(201, 67, 65);
		public static Color Torch = Color.FromRgb(104, 198, 170);
        public static Color Blaze = Color.FromRgb(198, 173, 59);
		public static Color Smoke = Color.FromRgb(84, 160, 238);

		/// <summary>
		/// The air alarm band: this far below and above the cooking temperature (25 °F).
		/// </summary>
		public const double AirAlertWindow = 13.8889;

		/// <summary>
		/// id must not be null in incoming JSON; the other members may be absent or null and then
		/// keep their defaults.
		/// </summary>
		[JsonProperty(PropertyName = "id", Required = Required.DisallowNull)]
		public byte ID { get; set; }

		[JsonProperty(PropertyName = "type", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Type { get; set; }

		[JsonProperty(PropertyName = "data", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public MelderioValue[] Data { get; set; }

		[JsonProperty(PropertyName = "goal", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public double GoalC { get; set; }

		[JsonProperty(PropertyName = "goal_notified", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public long GoalNotified { get; set; }

		[JsonProperty(PropertyName = "underAlert_notified", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public long UnderAlertNotified { get; set; }

		[JsonProperty(PropertyName = "overAlert_notified", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public long OverAlertNotified { get; set; }

		[JsonProperty(PropertyName = "name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "notifyInterval", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public long NotifyInterval { get; set; }

		[JsonProperty(PropertyName = "notifyPadding", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public long NotifyPadding { get; set; }

		[JsonProperty(PropertyName = "units", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Units { get; set; }

		/// <summary>
		/// Clearing GoalNotified lets the next reading above the new goal notify without waiting
		/// out NotifyInterval from an old notice. Resetting lastCalcTimeLeft makes
		/// EstimatedTimeLeft recompute on its next call instead of honoring its five-minute
		/// throttle.
		/// </summary>
		public void SetGoal(double g)
		{
			GoalC = g;
			GoalNotified = 0;

			lastCalcTimeLeft = DateTime.MinValue;
		}

		/// <summary>
		/// A positive Celsius goal becomes Fahrenheit in Imperial mode, while 0, meaning no goal,
		/// passes through unchanged so callers can still test for it. UnderAlert and OverAlert
		/// follow the same rule.
		/// </summary>
		public double Goal
		{
			get
			{
				if (GoalC > 0 && Settings.Units == Settings.UnitsValue.Imperial)
				{
                    return MelderioValue.ToFahrenheit(GoalC);
				}

				return GoalC;
			}
		}

		[JsonProperty(PropertyName = "underAlert", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public double UnderAlertC { get; set; }

		public double UnderAlert
		{
			get
			{
				if (UnderAlertC > 0 && Settings.Units == Settings.UnitsValue.Imperial)
				{
                    return MelderioValue.ToFahrenheit(UnderAlertC);
				}

				return UnderAlertC;
			}
		}

		/// <summary>
		/// Like SetGoal, storing a new threshold zeroes its notified stamp so that alert can fire
		/// again at once. SetOverAlert does the same for the upper bound.
		/// </summary>
		public void SetUnderAlert(double v)
		{
			UnderAlertC = v;
			UnderAlertNotified = 0;
		}

		[JsonProperty(PropertyName = "overAlert", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public double OverAlertC { get; set; }

		public double OverAlert
		{
			get
			{
				if (OverAlertC > 0 && Settings.Units == Settings.UnitsValue.Imperial)
				{
                    return MelderioValue.ToFahrenheit(OverAlertC);
				}
				return OverAlertC;
			}
		}

		public void SetOverAlert(double v)
		{
			OverAlertC = v;
			OverAlertNotified = 0;
		}

		/// <summary>
		/// Midpoint of the under/over band, for example 100 °C and 120 °C give 110 °C. It is 0
		/// unless both thresholds are set.
		/// </summary>
		public double CookTempC { get {
				if (OverAlertC > 0 && UnderAlertC > 0 )
				{
					return UnderAlertC + ((OverAlertC - UnderAlertC) / 2);
				}
				return 0;
			}  }

		[JsonProperty(PropertyName = "stallAlert", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool StallAlert { get; set; }

		/// <summary>
		/// CheckForStall stamps this when it notifies and UpdateAlerts clears it.
		/// </summary>
		public long StallAlertNotified { get; set; }

		[JsonProperty(PropertyName = "last", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public MelderioValue Last { get; set; }

		/// <summary>
		/// Highest Value among the samples (Value, not ValueC), or 0 when Data is null or empty.
		/// </summary>
		public double Max
		{
			get
			{
				if (Data == null || Data.Length == 0)
					return 0;

				return Data.Max(arg => arg.Value);
			}
		}


		public override string ToString()
		{
			return Title;
		}
        
        /// <summary>
        /// IDs come in pairs sharing a name, color and logo, so 0 and 1 are both Red Probe. IDs 8
        /// and above use the localized format with a 1-based number, so ID 8 shows as 9.
        /// </summary>
        public string Title
		{
            get {
                switch (ID) 
                {
                    case 0: case 1:
                        return "Red Probe";
                    case 2: case 3:
                        return "Green Probe";
                    case 4: case 5:
                        return "Yellow Probe";
                    case 6: case 7:
                        return "Blue Probe";
                    default:
                        return string.Format(AppResources.SensorTitleFormat, ID + 1);
                }
            }
		}

		/// <summary>
		/// Same ID pairing as Title. Any other ID reuses the first pair's color, and Logo does the
		/// same with the first pair's image.
		/// </summary>
		public Color Color
		{
			get
			{
				switch (ID)
				{
					case 0:
					case 1:
						return Lava;
					case 2:
					case 3:
						return Torch;
					case 4:
					case 5:
						return Blaze;
					case 6:
					case 7:
						return Smoke;
					default:
						return Lava;
				}
			}
		}

		public string Logo
		{
			get
			{
				switch (ID)
				{
					case 0:
					case 1:
						return "lava_circle.png";
					case 2:
					case 3:
						return "torch_circle.png";
					case 4:
					case 5:
						return "blaze_circle.png";
					case 6:
					case 7:
						return "smoke_circle.png";
					default:
						return "lava_circle.png";
				}
			}
		}

        /// <summary>
        /// Time from the first sample to Last as hh:mm:ss. It needs two or more samples and reads
        /// Last's timestamp whenever they exist.
        /// </summary>
        public string ElapsedTime()
        {
            if (Data != null && Data.Length > 1) {
                var ts = TimeSpan.FromMilliseconds(Last.Timestamp - Data[0].Timestamp);
                return string.Format("{0:D2}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
            }
            return "00:00:00";
        }

		/// <summary>
		/// X and Y are index-aligned: timestamps as doubles and Celsius readings, used as the point
		/// set for the line fit.
		/// </summary>
		public double[] X
		{
			get
			{
				if (Data != null)
				{
					return Data.Select(arg => (double) arg.Timestamp).ToArray();
				}

				return null;
			}
		}

		public double[] Y
		{
			get
			{
				if (Data != null)
				{
                    return Data.Select(arg => arg.ValueC).ToArray();
				}

				return null;
			}
		}

		/// <summary>
		/// Cache for EstimatedTimeLeft: the estimate string is reused until five minutes after
		/// lastCalcTimeLeft, and MinValue forces a fresh calculation.
		/// </summary>
		TimeSpan timeLeft = TimeSpan.Zero;
		DateTime lastCalcTimeLeft = DateTime.MinValue;
		string lastEstimatedTimeLeft = "--:--";

		/// <summary>
		/// Returns the cached estimate unless beta is on, a goal is set, there are at least two
		/// samples and five minutes have passed since the last calculation.
		/// </summary>
		public string EstimatedTimeLeft()
		{
			if (!Settings.Beta)
				return lastEstimatedTimeLeft;

			if (GoalC == 0 || Data == null || Data.Length < 2 )
				return lastEstimatedTimeLeft;

			if (lastCalcTimeLeft.AddMinutes(5) > DateTime.UtcNow ) 
			{ 
				return lastEstimatedTimeLeft;
			}

			lastCalcTimeLeft = DateTime.UtcNow;

			TimeSpan intervalStep = TimeSpan.FromMinutes(5);

			// Least-squares straight line through all samples, mapping a JS timestamp to a Celsius
			// value.
			var func = Fit.LineFunc(X, Y);

			// The search horizon is one day, and timeLeft starts at that full span so the loop
			// runs and keeps it if the goal is never crossed.
			DateTime lastDate = DateTime.UtcNow.AddDays(1);

			timeLeft = lastDate - DateTime.UtcNow;

			DateTime d1 = DateTime.UtcNow;

			// If the fitted line is already above the goal now, MinValue skips the loop and the
			// result becomes --:--.
			if (func(DateUtil.ToJsTime(d1)) > GoalC)
			{
				Log.WriteLine("already hit goal");
				timeLeft = TimeSpan.MinValue;
			}

			// Walks forward in five-minute steps, and the first step whose predicted value exceeds
			// the goal ends the search. The estimate is the step before that, so a first crossing
			// at +15 min gives a timeLeft of 10 min.
			while (timeLeft > TimeSpan.Zero && d1 < lastDate)
			{
				d1 = d1 + intervalStep;

				if (func(DateUtil.ToJsTime(d1)) > GoalC) {
					timeLeft = d1 - DateTime.UtcNow - intervalStep;

					Log.WriteLine(string.Format("goal will be hit in {0}", timeLeft));
					break;
				}
			}

			// Spans over four hours show truncated whole hours, so 5.5 h gives 5 HOURS. Shorter
			// spans show the local clock time of arrival, and a zero or negative span shows --:--.
			if (timeLeft > TimeSpan.Zero)
			{
				DateTime targetDay = DateTime.UtcNow + timeLeft;
				if (timeLeft > TimeSpan.FromHours(4))
				{
					lastEstimatedTimeLeft = string.Format("{0} HOURS", (int)timeLeft.TotalHours);
				}
				else if (timeLeft > TimeSpan.FromDays(2))
				{
					lastEstimatedTimeLeft = "--:--";
				}
				else
				{
					lastEstimatedTimeLeft = targetDay.ToLocalTime().ToShortTimeString();
				}
			}
			else
			{
				lastEstimatedTimeLeft = "--:--";
			}

			return lastEstimatedTimeLeft;
		}

		/// <summary>
		/// TimeSpan form of ElapsedTime, zero with fewer than two samples.
		/// </summary>
		public TimeSpan ElapsedTimeSpan()
		{
			if ( Data != null && Data.Length > 1 ) {
                return TimeSpan.FromMilliseconds(Last.Timestamp - Data[0].Timestamp);
			}
			return TimeSpan.FromMilliseconds(0);
		}

		/// <summary>
		/// Share of the way from the lowest reading toward the goal reached by the highest reading,
		/// clamped to 0..1. For example, min 20, max 50 and goal 80 give 30/60 = 0.5. It is 0 with
		/// no samples or no goal and 1 once any reading reaches the goal.
		/// </summary>
		public double Progress
		{
			get
			{
				double result = 0;

				// min starts high so the first reading replaces it.
				double min = 1000;
				double max = 0;

				if (Data == null || Data.Length == 0 || GoalC <= 0)
					return result;

				foreach (var value in Data)
				{
					if (value.ValueC > max)
					{
						max = value.ValueC;
					}

					if (value.ValueC < min)
					{
						min = value.ValueC;
					}
				}

				if (max >= GoalC || min >= GoalC)
				{
					result = 1.0;
				}
				else if (GoalC - min <= 0 )
				{
					result = 1.0;
				}
				else
				{
					result = (max - min) / (GoalC - min);
				}

				if ( result < 0 ) 
				{
					result = 0;
				} 

				if ( result > 1) 
				{
					result = 1;
				}

				return result;
			}
		}

		/// <summary>
		/// Notifies at most once per NotifyInterval, and only when the stall alert is on and at
		/// least two samples exist.
		/// </summary>
		public void CheckForStall()
		{
			var now = DateUtil.ToJsTime(DateTime.Now);
			if (Data == null || Data.Length < 2 || !StallAlert || now - StallAlertNotified < NotifyInterval)
				return;

			// The window covers the 30 minutes before the latest sample, not before now, and a
			// sample exactly at the window start is excluded.
			var lEnd = DateUtil.FromJsTime(Last.Timestamp);
			var lStart = lEnd.AddMinutes(-30);

			long windowStart = DateUtil.ToJsTime(lStart);

			var dataSplit = Data.Where(arg => arg.Timestamp > windowStart);

			double[] sx = dataSplit.Select(arg => (double)arg.Timestamp).ToArray();
			double[] sy = dataSplit.Select(arg => arg.ValueC).ToArray();

			// A line needs two points, so a sparse window skips the check.
			if (sx.Length < 2)
				return;
			// Item2 of the fit is the slope in °C per millisecond. The ±0.000001 band equals ±0.06
			// °C per minute, and a stall counts only above 37 °C.
			double m = Fit.Line(sx, sy).Item2;

			if (m < 0.000001 && m > -0.000001 && Last.ValueC > 37.0)
			{
				StallAlertNotified = now;

				var notifier = DependencyService.Get<ILocalNotifier>();
				notifier.ShowMultiline("Cooking has stalled!", new[] { string.Format("The temperature is stalled at {0}", Last) }, ID + 1, true);
			}
		}

		/// <summary>
		/// Copies readings, thresholds and their notified stamps from s. Name, Type, Units, the
		/// notify settings and StallAlertNotified stay as they are, and Data is taken as the same
		/// array reference.
		/// </summary>
		public void UpdateFromSensor(MelderioSensor s)
		{
			Data = s.Data;

			Last = s.Last;

			GoalC = s.GoalC;
			OverAlertC = s.OverAlertC;
			UnderAlertC = s.UnderAlertC;
			StallAlert = s.StallAlert;

			GoalNotified = s.GoalNotified;
			OverAlertNotified = s.OverAlertNotified;
			UnderAlertNotified = s.UnderAlertNotified;
		}

		/// <summary>
		/// Takes only the thresholds and the stall flag, and zeroes every notified stamp so each
		/// alert can fire on its next qualifying reading.
		/// </summary>
		public void UpdateAlerts(MelderioSensor s)
		{
			GoalC = s.GoalC;
			GoalNotified = 0;

			OverAlertC = s.OverAlertC;
			OverAlertNotified = 0;

			UnderAlertC = s.UnderAlertC;
			UnderAlertNotified = 0;

			StallAlert = s.StallAlert;
			StallAlertNotified = 0;
		}

		/// <summary>
		/// Copies notification timing and units from the app's User; with no User nothing changes.
		/// </summary>
		public void SyncUserSettings()
		{
			var app = (App)Xamarin.Forms.Application.Current;

			if (app.User != null)
			{
				NotifyPadding = app.User.NotifyPadding;
				NotifyInterval = app.User.NotifyInterval;

				Units = app.User.Units;
			}
		}

		/// <summary>
		/// Data must be non-null because Concat throws on a null source; SensorTemplate starts it
		/// as an empty array. The sample is stamped with the current local time as JS time.
		/// </summary>
		public void AddValue(double val)
		{
			var timestamp = DateUtil.ToJsTime(DateTime.Now);

			Data = Data.Concat(new[] { new MelderioValue { Timestamp = timestamp, ValueC = val } }).ToArray();

			Last = Data.Last();

			var notifier = DependencyService.Get<ILocalNotifier>();

			// Each alert needs its threshold set, more than NotifyInterval milliseconds since its
			// last notice, and the reading past the threshold. With NotifyInterval 60000, a second
			// over-goal reading 30 s after the first notice stays silent.
			if (GoalC > 0 && timestamp - GoalNotified > NotifyInterval && val > GoalC)
			{
				GoalNotified = timestamp;
				notifier.ShowMultiline("Your food is done!", new[] { string.Format("The temperature is {0}", Last.ToString()) }, ID + 1, true);
			}

			if (UnderAlertC > 0 && timestamp - UnderAlertNotified > NotifyInterval && val < UnderAlertC)
			{
				UnderAlertNotified = timestamp;
				notifier.ShowMultiline("Too cool!", new[] { string.Format("The air temperature is {0}", Last.ToString()) }, ID + 1, true);
			}

			if (OverAlertC > 0 && timestamp - OverAlertNotified > NotifyInterval && val > OverAlertC)
			{
				OverAlertNotified = timestamp;
                notifier.ShowMultiline("Too hot!", new[] { string.Format("The air temperature is {0}", Last.ToString()) }, ID + 1, true);
			}

			// Runs after the append so the stall fit includes this reading.
			CheckForStall();
		}

		/// <summary>
		/// Builds eight probes with IDs 0 to 7. Even IDs get the goal and stall flag, matching the
		/// food-done alert, and odd IDs get the under/over band, matching the air temperature
		/// alerts.
		/// </summary>
		public static MelderioSensor [] SensorTemplate(double goal, double under, double over, bool stall)
		{
			var app = (App)Xamarin.Forms.Application.Current;

			var sensors = new MelderioSensor[8];

			for (int i = 0; i < sensors.Length; i++)
			{
				var sensor = new MelderioSensor();
				sensor.ID = (byte)i;

				sensor.GoalC = i % 2 == 0 ? goal : 0;
				sensor.UnderAlertC = i % 2 == 1 ? under : 0;
				sensor.OverAlertC = i % 2 == 1 ? over : 0;
				sensor.StallAlert = i % 2 == 0 ? stall : false;

				sensor.Data = new MelderioValue[0]; //Nothing to start with from the app's point of view

				if (app.User != null)
				{
					sensor.NotifyPadding = app.User.NotifyPadding;
					sensor.NotifyInterval = app.User.NotifyInterval;

					sensor.Units = app.User.Units;
				}

				sensors[i] = sensor;
			}

			return sensors;
		}
	}
}
