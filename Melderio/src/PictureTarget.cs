using Newtonsoft.Json;

namespace Melderio
{
    /// <summary>
    /// The upload target the cloud returns for a picture.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PictureTarget
    {
        [JsonProperty(PropertyName = "url", Required = Required.Default)]
        public string URL { get; set; }
    }
}
