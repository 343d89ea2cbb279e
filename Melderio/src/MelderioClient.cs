/*
 * Wraps named JSON-RPC calls to the device. Each call is built from a method name plus an optional
 * JObject of parameters and sent through the inherited Invoke. Query methods read one field or a
 * typed result from the reply, and throw a plain Exception when the response or its result is
 * null. Setter methods await the call and ignore the reply. GetTemps sends "start" and retries
 * once when its first attempt fails. Firmware upload bypasses JSON-RPC and streams raw bytes over
 * a separate TCP connection to the same host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melderio.JsonRpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sockets.Plugin;
using Xamarin.Forms;

namespace Melderio
{
	// Json client for communicating with the Melderio device
	public class MelderioClient : JsonRpcTcpClient
	{
		/// <summary>
		/// Port for the raw firmware socket, used in place of the JSON-RPC port given to the
		/// constructor.
		/// </summary>
		private const int FW_PORT = 3204;
		public MelderioClient(string addr, int port) : base(addr, port)
		{
		}

		// Queries the temperature of a single sensor.
		// sid: sensor id.
		public async Task<double> GetTemp(int sid)
		{
			var method = "get_temp";
			var payload = new JObject(new JProperty("sid", sid));
			var response = await base.Invoke<MelderioGetTemp>(method, payload);
			// A result with an empty sensors array skips the lookup and ends in the exception
			// below.
			if (response != null && response.Result != null && response.Result.sensors.Length > 0)
			{
				// We bind the lookup only to the requested SID
				var s = response.Result.sensors.FirstOrDefault(arg => arg.sid == sid);

				// If no entry carries the requested sid, control falls through to the throw rather
				// than returning a default temperature.
				if (s != null)
				{
					return s.temp;
				}
			}

			throw new Exception("failed to get_temp");
		}

		public async Task<MelderioGetTemp> GetTemps()
		{
			var method = "get_temp";
			// Same call as GetTemp but with sid -1; the whole result is returned unfiltered, with
			// every sensor it lists.
			var payload = new JObject(new JProperty("sid", -1));
			var response = await base.Invoke<MelderioGetTemp>(method, payload);
			if (response != null && response.Result != null)
			{
				return response.Result;
			}

			// retry once to be sure
			await Start();

			// The second attempt repeats the identical request after "start" has been sent; a
			// second null result ends in the exception.
			method = "get_temp";
			payload = new JObject(new JProperty("sid", -1));
			response = await base.Invoke<MelderioGetTemp>(method, payload);
			if (response != null && response.Result != null)
			{
				return response.Result;
			}

			throw new Exception("failed to get_temp");
		}

		// Change the sample rate
		public async Task SetSample(int sample_rate)
		{
			var method = "set_sample";
			var payload = new JObject(new JProperty("sample", sample_rate));
			await base.Invoke<JObject>(method, payload);
		}

		// Query if the Lotus is connected
		public async Task<bool> LotusPresent()
		{
			// Parameterless calls pass null, cast to JObject so the argument has a concrete type.
			var response = await base.Invoke<JObject>("lotus_present", (JObject)null);
			if (response != null && response.Result != null)
			{
				return response.Result.GetValue("present").Value<bool>();
			}

			throw new Exception("Failed jsonrpc");
		}

		// Set duty cycle manually
		public async Task LotusSetPWMDuty(int duty)
		{
			var method = "lotus_set_pwm";
			var payload = new JObject(new JProperty("duty", duty));
			await base.Invoke<JObject>(method, payload);
		}

		// Get duty cycle manually
		public async Task<int> LotusGetPWMDuty()
		{
			var response = await base.Invoke<JObject>("lotus_get_pwm", (JObject)null);
			if (response != null && response.Result != null)
			{
				return response.Result.GetValue("duty").Value<int>();
			}

			throw new Exception("Failed jsonrpc");
		}

		public async Task<int> GetWifiMode()
		{
			var response = await base.Invoke<JObject>("get_wifi_mode", (JObject)null);
			if (response != null && response.Result != null)
			{
				return response.Result.GetValue("mode").Value<int>();
			}

			throw new Exception("failed to get wifi mode");
		}

		public async Task SetNetwork(string ssid, string key)
		{
			var method = "set_network";

			var payload = new JObject(new JProperty("ssid", ssid), new JProperty("key", key));

			await base.Invoke<JObject>(method, payload);
		}

		public async Task SetLed(int[] colors, int blink, int blink_count, double brightness)
		{
			var method = "set_led";
			// colors becomes a JSON array of ints, and brightness is sent as a double alongside
			// the two blink integers.
			var payload = new JObject(new JProperty("colors", colors), new JProperty("blink", blink),
				new JProperty("blink_count", blink_count), new JProperty("brightness", brightness));

			await base.Invoke<JObject>(method, payload);
		}

		/// <summary>
		/// Besides direct use, GetTemps calls this before its single retry.
		/// </summary>
		public async Task Start()
		{
			await base.Invoke<JObject>("start", (JObject)null);
		}

		public async Task Stop()
		{
			await base.Invoke<JObject>("stop", (JObject)null);
		}

		public async Task<string> GetVersion()
		{
			var response = await base.Invoke<JObject>("version", (JObject)null);
			if (response != null && response.Result != null)
			{
				// For a scalar token, ToString yields its plain text, so the version comes back as
				// a string whichever JSON type the device used.
				return response.Result.GetValue("version").ToString();
			}

			throw new Exception("failed to get version");
		}

		public async Task UploadFirmware(byte[] bootloader_fw, byte[] main_fw, byte[] wifi_fw)
		{
			// A fresh socket is opened for each upload and disposed when the method exits,
			// including when a write throws.
			using var fw_client = new Sockets.Plugin.TcpSocketClient();
			// Reuses the host address of the inherited endpoint but connects to FW_PORT.
			await fw_client.ConnectAsync(Endpoint.Address.ToString(), FW_PORT);

			// Images are written back to back in bootloader, main, wifi order with no separator
			// between them; a null image is simply skipped.
			if (bootloader_fw != null)
			{
				await fw_client.WriteStream.WriteAsync(bootloader_fw, 0, bootloader_fw.Length);
			}

			if (main_fw != null)
			{
				await fw_client.WriteStream.WriteAsync(main_fw, 0, main_fw.Length);
			}

			if (wifi_fw != null)
			{
				await fw_client.WriteStream.WriteAsync(wifi_fw, 0, wifi_fw.Length);
			}

			// Flushing before disconnecting makes sure buffered bytes are pushed out before the
			// socket closes.
			await fw_client.WriteStream.FlushAsync();
			await fw_client.DisconnectAsync();
		}

		public async Task<MelderioWifiNetwork[]> GetWifiSSIDs()
		{
			// The result deserializes directly into an array of network entries.
			var response = await base.Invoke<MelderioWifiNetwork[]>("get_wifi_ssids", (JObject)null);
			if (response != null && response.Result != null)
			{
				return response.Result;
			}

			throw new Exception("failed to get wifi ssids");
		}
	}
}
