/*
 * JSON record of one Wi-Fi network, mapping its ssid, sec and rssi fields.
 */
using Newtonsoft.Json;

namespace Melderio
{
	[JsonObject(MemberSerialization.OptOut)]
	public class MelderioWifiNetwork
	{
		public string ssid;
		public string sec;
		public int rssi;
	}
}
