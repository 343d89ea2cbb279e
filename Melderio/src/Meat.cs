/*
 * Loads the catalog of meats and their cuts from a JSON resource embedded in the assembly and
 * answers lookups by name. Meats parses the resource on first access, fills each meat's menu
 * background from a fixed name table, and keeps the array in a static cache that later calls
 * return as is. Meat.FromName and Cut.FromName scan linearly with exact, case-sensitive matches.
 * Cut also maps a temperature to a localized doneness label.
 */
using System;
using System.Reflection;
using System.IO;

using Newtonsoft.Json;

namespace Melderio
{
	[JsonObject(MemberSerialization.OptIn)]
	public class Cut
	{
		public const double DEFAULT_DONENESS_TEMP = 60;

		/// <summary>
		/// A null name in the JSON makes deserialization throw; an absent name is allowed and
		/// leaves Name null.
		/// </summary>
		[JsonProperty(PropertyName = "name", Required = Required.DisallowNull)]
		public string Name { get; set; }
		/// <summary>
		/// When the JSON omits these value-typed fields or gives null, they keep their defaults (0
		/// or false).
		/// </summary>
		[JsonProperty(PropertyName = "hours_per_pound", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public double HoursPerPound { get; set; }
		[JsonProperty(PropertyName = "doneness_range", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool DonenessRange { get; set; }
		[JsonProperty(PropertyName = "stall_alert", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool StallAlert { get; set; }
		[JsonProperty(PropertyName = "default_recipe", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public MelderioRecipe DefaultRecipe { get; set; }
		/// <summary>
		/// Returns the first cut whose name matches exactly, or null when the meat or its cut list
		/// is missing or nothing matches.
		/// </summary>
		public static Cut FromName(Meat meat, string name)
		{
			if (meat == null || meat.Cuts == null) return null;
			foreach (Cut cut in meat.Cuts)
			{
				if (cut.Name.Equals(name))
				{
					return cut;
				}
			}
			return null;
		}
		public static string DonenessFromTemp(double temp)
		{
			// Thresholds run from hottest down and the first one reached wins: a temp at or above
			// the converted 140 but below the converted 150 gives Medium, and anything below the
			// converted 120 gives Bleu. temp must be in the unit ToCelsius returns.
			if (temp >= MelderioValue.ToCelsius(160))
				return AppResources.WellDone;
			else if (temp >= MelderioValue.ToCelsius(150))
				return AppResources.MediumWell;
			else if (temp >= MelderioValue.ToCelsius(140))
				return AppResources.Medium;
			else if (temp >= MelderioValue.ToCelsius(130))
				return AppResources.MediumRare;
			else if (temp >= MelderioValue.ToCelsius(120))
				return AppResources.Rare;
			return AppResources.Bleu;
		}
	}

	/// <summary>
	/// Under opt-in serialization Icon and Background carry no JsonProperty, so they are never read
	/// from the JSON; Background is filled by LookupMenuBackground instead.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Meat
	{
		const string meatsResource = "Melderio.Droid.Shared.meats.json";

		[JsonProperty(PropertyName = "name", Required = Required.DisallowNull)]
		public string Name { get; set; }
		public string Icon { get; set; }
		public string Background { get; set; }
		[JsonProperty(PropertyName = "cuts", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public Cut[] Cuts { get; set; }
		static Meat[] meatsCache;
		public static Meat[] Meats
		{
			get
			{
				// Once filled, the cache is returned without rereading, so the backgrounds below
				// are set only on the first access.
				if (meatsCache != null) return meatsCache;

				string meatsJson;
				var assembly = Assembly.GetExecutingAssembly();
				Stream stream = assembly.GetManifestResourceStream(meatsResource);
				using (StreamReader reader = new StreamReader(stream))
				{
					meatsJson = reader.ReadToEnd();
				}
				meatsCache = JsonConvert.DeserializeObject<Meat[]>(meatsJson);
				foreach (Meat meat in meatsCache)
				{
					// Names missing from the table leave Background null.
					meat.Background = LookupMenuBackground(meat.Name);
				}
				return meatsCache;
			}
        }

        /// <summary>
        /// Matches the meat's JSON name exactly and case-sensitively: "pork" gives "pork_menu.png",
        /// but "Pork" gives null.
        /// </summary>
        public static string LookupMenuBackground(string meat)
        {
            switch(meat)
            {
                case "beef":
                    return "beef_menu.png";
                case "pork":
                    return "pork_menu.png";
                case "poultry":
                    return "poultry_menu.png";
                case "lamb":
                    return "lamb_menu.png";
                case "seafood":
                    return "seafood_menu.png";
                case "quickstart":
                    return "quickstart_menu.png";
                default:
                    return null;
            }
        }

		/// <summary>
		/// Goes through Meats, so the first call loads and caches the resource.
		/// </summary>
		public static Meat FromName(string name)
		{
			Meat[] meats = Meats;
			if (meats == null) return null;
			foreach (Meat meat in meats)
			{
				if (meat.Name.Equals(name))
				{
					return meat;
				}
			}
			return null;
		}
	}
}
