/*
 * Newtonsoft.Json maps both public fields, sid and temp, of one sensor entry.
 */
using Newtonsoft.Json;

namespace Melderio
{
	[JsonObject(MemberSerialization.OptOut)]
	public class MelderioDeviceSensor
	{
		public int sid;
		public double temp;
	}
}
