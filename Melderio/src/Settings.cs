/*
 * Wraps the Plugin.Settings key-value store in typed static properties. Each getter reads its key
 * with a default and each setter writes the value straight back, so no value is held in memory
 * here. Units is stored as an int and cast back to the enum on reading.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Melderio
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters.
    /// </summary> 
    public static class Settings
    {
        /// <summary>
        /// Values are stored as these numbers, so changing them would change how already saved
        /// values read back.
        /// </summary>
        public enum UnitsValue { Metric = 0, Imperial = 1 };

        private const string FirstRunDoneKey = "firstrundone_key";
        private static readonly bool FirstRunDoneDefault = false;
        private const string UnitsKey = "units_key";
        private static readonly UnitsValue UnitsDefault = UnitsValue.Imperial;
        private const string UserIDKey = "userid_key";
        /// <summary>
        /// UserID and AuthToken read as null until first written.
        /// </summary>
        private static readonly string UserIDDefault = null;
        private const string AuthTokenKey = "authtoken_key";
        private static readonly string AuthTokenDefault = null;
        private const string BetaKey = "beta_key";
        private static readonly bool BetaDefault = false;
        private const string ParkModeKey = "parkmode_key";
        private static readonly bool ParkModeDefault = false;

        /// <summary>
        /// CrossSettings.Current is fetched again on every property access.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        public static bool FirstRunDone
        {
            get
            {
                // Every property passes null as the third argument, so all keys are read and
                // written the same way.
                return AppSettings.GetValueOrDefault(FirstRunDoneKey, FirstRunDoneDefault, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(FirstRunDoneKey, value, null);
            }
        }

        public static UnitsValue Units
        {
            get
            {
                // The int is cast without a range check, so a stored 2 would read back as an
                // unnamed UnitsValue; with nothing stored the result is Imperial.
                return (UnitsValue)AppSettings.GetValueOrDefault(UnitsKey, (int)UnitsDefault, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(UnitsKey, (int)value, null);
            }
        }

        public static string UserID
        {
            get
            {
                return AppSettings.GetValueOrDefault(UserIDKey, UserIDDefault, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(UserIDKey, value, null);
            }
        }

        public static string AuthToken
        {
            get
            {
                return AppSettings.GetValueOrDefault(AuthTokenKey, AuthTokenDefault, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(AuthTokenKey, value, null);
            }
        }

        public static bool Beta
        {
            get
            {
                return AppSettings.GetValueOrDefault(BetaKey, BetaDefault, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(BetaKey, value, null);
            }
        }

        public static bool ParkMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(ParkModeKey, ParkModeDefault, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(ParkModeKey, value, null);
            }
        }
    }
}
