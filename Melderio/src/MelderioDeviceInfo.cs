/*
 * Holds device fields read from JSON. Name, battery, duty, period and lastContact may be absent,
 * but an explicit null throws. The users list is fully optional.
 */
using System;
using System.Collections.Generic;
using Melderio.JsonRpc;

namespace Melderio
{
	using Newtonsoft.Json;

    [JsonObject(MemberSerialization.OptIn)]
	public class MelderioDeviceInfo
	{
		[JsonProperty(Required = Required.DisallowNull, PropertyName = "name")]
		public String Name;

		[JsonProperty(Required = Required.DisallowNull, PropertyName = "battery")]
		public Int64 Battery;

		[JsonProperty(Required = Required.DisallowNull, PropertyName = "duty")]
		public Int32 Duty;

		[JsonProperty(Required = Required.DisallowNull, PropertyName = "period")]
		public Int32 Period;

        [JsonProperty(Required = Required.DisallowNull, PropertyName = "lastContact")]
        public Int64 LastContact;

		/// <summary>
		/// The only member exposed as a property; a null list is skipped when reading and left out
		/// when writing.
		/// </summary>
		[JsonProperty(Required = Required.Default, PropertyName = "users", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public List<String> Users { get; set; }
	}
}
