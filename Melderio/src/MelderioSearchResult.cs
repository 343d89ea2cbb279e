/*
 * Carries one search hit read from JSON; only the "user" and "recipe" properties map in, and
 * either may be absent and left null.
 */
using Newtonsoft.Json;

namespace Melderio
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioSearchResult
    {
        [JsonProperty(PropertyName = "user", NullValueHandling = NullValueHandling.Ignore)]
        public MelderioUser User { get; set; }

        [JsonProperty(PropertyName = "recipe", NullValueHandling = NullValueHandling.Ignore)]
        public MelderioRecipe Recipe { get; set; } 
    }
}
