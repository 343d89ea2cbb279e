/*
 * A comment's JSON form: because of OptIn, only the JsonProperty members are read or written,
 * under the short names cid, comment, uid and ts, and none of them is required.
 */
using System;
using Newtonsoft.Json;

namespace Melderio
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioComment
    {
        [JsonProperty(PropertyName = "cid", Required = Required.Default)]
        public string CommentID { get; set; }

        [JsonProperty(PropertyName = "comment", Required = Required.Default)]
        public string Comment { get; set; }

        [JsonProperty(PropertyName = "uid", Required = Required.Default)]
        public string UserID { get; set; }

        /// <summary>
        /// Milliseconds since the Unix epoch.
        /// </summary>
        [JsonProperty(PropertyName = "ts", Required = Required.Default)]
        public long Timestamp { get; set; }

        /// <summary>
        /// Date is computed and never serialized: it passes the ts milliseconds through
        /// DateUtil.FromJsTime and then converts the result to local time.
        /// </summary>
        public DateTime Date => DateUtil.FromJsTime(Timestamp).ToLocalTime();
    }
}
