using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melderio.JsonRpc
{
    /// <summary>
    /// Wire form of a JSON-RPC 2.0 request. Only members marked JsonProperty are written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRpcRequest
    {
        /// <summary>
        /// A String specifying the version of the JSON-RPC protocol. 
        /// MUST be exactly "2.0".
        /// </summary>
        [JsonProperty(PropertyName = "jsonrpc", Required = Required.DisallowNull)]
        public string JsonRpc => "2.0";

        /// <summary>
        /// An identifier established by the Client that MUST contain a String, Number, or NULL value
        /// if included.
        /// If it is not included it is assumed to be a notification.
        /// The value SHOULD normally not be Null
        /// and Numbers SHOULD NOT contain fractional parts
        /// </summary>
        [JsonProperty(PropertyName = "id", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public JValue Id { get; set; }

        /// <summary>
        /// A String containing the name of the method to be invoked.
        /// Method names that begin with the word rpc followed by a period character (U+002E or ASCII 46)
        /// are reserved for rpc-internal methods and extensions and MUST NOT be used for anything else
        /// </summary>
        [JsonProperty(PropertyName = "method", Required = Required.DisallowNull)]
        public string Method { get; set; }

        /// <summary>
        /// A Structured value that holds the parameter values to be used during the invocation of
        /// the method.
        /// This member MAY be omitted
        /// </summary>
        [JsonProperty(PropertyName = "params", NullValueHandling = NullValueHandling.Ignore)]
        public JContainer Params { get; set; }

        /// <summary>
        /// Serialize the request object to a JSON string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
