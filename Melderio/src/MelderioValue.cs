using Newtonsoft.Json;

namespace Melderio
{
    /// <summary>
    /// One reading: ValueC is stored in Celsius, Value follows Settings.Units.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioValue
    {
        [JsonProperty(PropertyName = "ts", Required = Required.Default)]
        public long Timestamp { get; set; }

        [JsonProperty(PropertyName = "v", Required = Required.Default)]
        public double ValueC { get; set; }

        public double Value => Convert(ValueC);

        public override string ToString()
        {
            return Formatted(Value, true);
        }

        public static double ToCelsius(double f) => (f - 32.0) * 5.0 / 9.0;

        public static double ToFahrenheit(double c) => c * 9.0 / 5.0 + 32.0;

        public static double ToKg(double lbs) => lbs * 0.45359237;

        /// <summary>
        /// From the user's units to Celsius.
        /// </summary>
        public static double ConvertToC(double v) => Settings.Units == Settings.UnitsValue.Imperial ? ToCelsius(v) : v;

        /// <summary>
        /// From Celsius to the user's units.
        /// </summary>
        public static double Convert(double c) => Settings.Units == Settings.UnitsValue.Imperial ? ToFahrenheit(c) : c;

        /// <summary>
        /// Whole degrees, e.g. "165°", or "165°F" with the unit.
        /// </summary>
        public static string Formatted(double v, bool unit = false)
        {
            return string.Format("{0:F0}°{1}", v, unit ? (Settings.Units == Settings.UnitsValue.Imperial ? "F" : "C") : "");
        }
    }

    public static class MelderioValueExtensions
    {
        public static string Formatted(this double v, bool unit = false) => MelderioValue.Formatted(v, unit);
    }
}
