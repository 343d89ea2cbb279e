/*
 * Converts between DateTime and JavaScript millisecond timestamps counted from the UTC Unix epoch,
 * and turns a past moment into short "time ago" text. GetElapsedTime builds its phrase by trying
 * the largest calendar unit first and falling through to smaller ones through ProcessPeriod.
 * FriendlyDate gives minutes, hours, or an abbreviated month and day. Both measure against the
 * local clock and return a "right now" text for moments at or after the present.
 */
using System;
using System.Diagnostics.Contracts;
using System.Globalization;

namespace Melderio
{
    public class DateUtil
    {
        /// <summary>
        /// The value of Unix epoch which is midnight - January 1, 1970 
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateUtil()
        {
         
        }

        /// <summary>
        /// Converts the given js time since epoch to DateTime with precision
        /// up to milliseconds.
        /// </summary>
        /// <param name="time">The js time since epoch</param>
        /// <returns>The corresponding DateTime value</returns>
        public static DateTime FromJsTime(long time)
        {
            // Negative values give moments before 1970; for example 86400000 gives midnight on
            // January 2, 1970 UTC.
            return UnixEpoch.AddMilliseconds(time);
        }

        /// <summary>
        /// Converts DateTime value to js time since epoch with milliseconds 
        /// precision  
        /// </summary>
        /// <param name="d">The DateTime to be converted</param>
        /// <returns>The corresponding js time since epoch</returns>
        public static long ToJsTime(DateTime d)
        {
            // The cast truncates toward zero, so a span of 1.9 ms becomes 1.
            return (long)d.Subtract(UnixEpoch).TotalMilliseconds;
        }

        public static string GetElapsedTime(DateTime datetime)
        {
            TimeSpan ts = DateTime.Now.Subtract(datetime);

            if (ts.Ticks > 0)
            {
                // Adding the span to January 1 of year 1 turns it into calendar fields: Year-1 is
                // whole years, Month-1 whole months, Day-1 whole days. A 40-day span lands on
                // February 10, giving 0 years, 1 month and 9 days.
                DateTime time = DateTime.MinValue + ts;
                // ProcessPeriod returns null for a zero count, so the first nonzero unit wins, and
                // the next smaller unit decides whether to say "About". For 40 days this yields
                // "About a month ago". A span under one second falls through to "Right now".
                return ProcessPeriod(time.Year - 1, time.Month - 1, "year")
                       ?? ProcessPeriod(time.Month - 1, time.Day - 1, "month")
                       ?? ProcessPeriod(time.Day - 1, time.Hour, "day", "Yesterday")
                       ?? ProcessPeriod(time.Hour, time.Minute, "hour")
                       ?? ProcessPeriod(time.Minute, time.Second, "minute")
                       ?? ProcessPeriod(time.Second, 0, "second")
                       ?? "Right now";
            }
            else
            {
                return "Right now";
            }
        }

        public static string FriendlyDate(DateTime datetime)
        {
            TimeSpan ts = DateTime.Now.Subtract(datetime);

            if (ts.Ticks > 0)
            {
                // Counts are truncated: 90 seconds gives "1 Min Ago", and under a minute gives "0
                // Mins Ago".
                if (ts.TotalMinutes < 60)
                {
                    if ((int)ts.TotalMinutes == 1){
                        return string.Format("{0} Min Ago", (int)ts.TotalMinutes);
                    }
                    else{
                        return string.Format("{0} Mins Ago", (int)ts.TotalMinutes);
                    }
                }
                else if (ts.TotalHours < 24)
                {
                    if ((int)ts.TotalHours == 1){
                        return string.Format("{0} Hr Ago", (int)ts.TotalHours);
                    }
                    else{
                        return string.Format("{0} Hrs Ago", (int)ts.TotalHours);
                    }
                }
                else
                {
                    // From 24 hours on, the month name comes from the current culture, and the
                    // year is added only for dates outside the current year.
                    if (datetime.Year == DateTime.Now.Year)
                    {
                        return string.Format("{0} {1}",
                                             CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(datetime.Month), datetime.Day);
                    }
                    else
                    {
                        return string.Format("{0} {1} {2}",
                                             CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(datetime.Month), datetime.Day, datetime.Year);
                    }
                }
            }
            else
            {
                return "Right Now";
            }
        }

        /// <summary>
        /// Returns null when value is zero so the caller's ?? chain moves to the next unit. A value
        /// of 1 returns singularName if one is given, otherwise the singular phrase. Larger values
        /// use the plural, with "About" whenever subValue is nonzero: value 3, subValue 5 and "day"
        /// give "About 3 days ago".
        /// </summary>
        private static string ProcessPeriod(int value, int subValue, string name, string singularName = null)
        {
            if (value == 0)
                return null;
            if (value == 1)
            {
                if (!string.IsNullOrEmpty(singularName))
                {
                    return singularName;
                }
                // Only the first letter is checked; of the names passed in, only "hour" starts
                // with 'h', giving "An hour ago".
                string ins = name[0] == 'h' ? "n" : string.Empty;
                if (subValue != 0)
                    return String.Format("About a{0} {1} ago", ins, name);
                return String.Format("A{0} {1} ago", ins, name);
            }
            else
            {
                if (subValue != 0)
                    return String.Format("About {0} {1}s ago", value, name);
                return String.Format("{0} {1}s ago", value, name);
            }
        }
    }
}
