/*
 * JSON body holding a cloud_ok flag and an array of per-sensor entries.
 */
using Newtonsoft.Json;

namespace Melderio
{
	[JsonObject(MemberSerialization.OptOut)]
	public class MelderioGetTemp
	{
		public bool cloud_ok;
		public MelderioDeviceSensor [] sensors;
	}
}
