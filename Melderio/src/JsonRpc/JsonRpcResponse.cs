using Newtonsoft.Json;

namespace Melderio.JsonRpc
{
    /// <summary>
    /// Non-generic shorthand for a response whose result is left untyped.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRpcResponse : JsonRpcResponse<object>
    {
    }

    /// <summary>
    /// Wire form of a JSON-RPC 2.0 response. Only one of Result and Error is expected to be set.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRpcResponse<T>
    {
        /// <summary>
        /// A String specifying the version of the JSON-RPC protocol. 
        /// MUST be exactly "2.0".
        /// </summary>
        [JsonProperty(PropertyName = "jsonrpc", Required = Required.DisallowNull)]
        public string JsonRpc => "2.0";

        /// <summary>
        /// It MUST be the same as the value of the id member in the Request Object.
        /// If there was an error in detecting the id in the Request object (e.g. Parse error/Invalid Request), 
        /// it MUST be Null.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Include)]
        public object Id { get; set; }

        /// <summary>
        /// This member is REQUIRED on success.
        /// This member MUST NOT exist if there was an error invoking the method.
        /// The value of this member is determined by the method invoked on the Server.
        /// </summary>
        [JsonProperty(PropertyName = "result", NullValueHandling = NullValueHandling.Ignore)]
        public T Result { get; set; }

        /// <summary>
        /// This member is REQUIRED on error.
        /// This member MUST NOT exist if there was no error triggered during invocation.
        /// The value for this member MUST be an Object as defined in section 5.1.
        /// </summary>
        [JsonProperty(PropertyName = "error", NullValueHandling = NullValueHandling.Ignore)]
        public JsonRpcError Error { get; set; }

        /// <summary>
        /// Serialize the response object to a JSON string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
