using Newtonsoft.Json;

namespace Melderio.JsonRpc
{
    /// <summary>
    /// The error is an exception so it can be thrown. Opt-in serialization limits the JSON to code
    /// and message, and Data is left out.
    /// </summary>
    [System.Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRpcError : System.ApplicationException
    {
        /// <summary>
        /// A Number that indicates the error type that occurred.
        /// This MUST be an integer.
        /// </summary>
        [JsonProperty(PropertyName = "code", Required = Required.Always)]
        public int Code => HResult;

        /// <summary>
        /// A String providing a short description of the error.
        /// The message SHOULD be limited to a concise single sentence.
        /// </summary>
        [JsonProperty(PropertyName = "message", Required = Required.Always)]
        public override string Message { get; }

        /// <summary>
        /// A Primitive or Structured value that contains additional information about the error. 
        /// (E.g. Nested errors, etc)
        /// This may be omitted.
        /// The value of this member is defined by the Server (e.g. detailed error information, nested error
        /// s etc.)
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// HResult holds the JSON-RPC code, so Code and the exception's HResult always agree.
        /// </summary>
        public JsonRpcError(int code, string message, object data)
            : base(message)
        {
            HResult = code;
            Message = message;
            Data = data;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
