/*
 * Deserialization target for the integer "sample" and "duty" values of a JSON reply; opt-in
 * serialization ignores every other member.
 */
using System;
using Melderio.JsonRpc;

namespace Melderio
{
	using Newtonsoft.Json;

    [JsonObject(MemberSerialization.OptIn)]
	public class MelderioAddValuesResponse
	{
		[JsonProperty(Required = Required.DisallowNull, PropertyName = "sample")]
		public Int32 Sample;

        [JsonProperty(Required = Required.DisallowNull, PropertyName = "duty")]
		public Int32 Duty;
	}
}
