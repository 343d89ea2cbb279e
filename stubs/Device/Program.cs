// Stands in for the thermometer (the device and its firmware), on loopback only, so the app's own
// code can run against it: its JSON-RPC over TCP, SSDP, Bluetooth LE service and Wi-Fi set-up.
//
// Usage: Device <serial> <rpc port> <radio port> <cloud url> [--setup] [--version boot;main;wifi]
//               [--fw-port <port>] [<name>:<password> ...]
//   serial      12 hex digits (upper-cased); the SSDP USN is uuid:5A765D85-2B4B-4B96-9BBB-<serial>.
//   rpc port    JSON-RPC over TCP (one call per connection) on 127.0.0.1 and the hosting address 127.0.0.2.
//   radio port  the radio link (MELDERIO_RADIO: hello, ap, read, write) on 127.0.0.1.
//   cloud url   e.g. http://127.0.0.1:5080; after "start" the readings go to <cloud url>/v1.0/json-rpc
//               (addValues) every <sample> seconds (5 until the cloud says otherwise) until "stop".
//   --setup     start in set-up mode: access point melderio-<last 4> and BLE Melderio-<LAST 4>; SSDP is
//               answered from and with 127.0.0.2, only while the phone has joined the access point.
//               Joining a home network (set_network, or BLE 1aa1) leaves set-up mode: SSDP from 127.0.0.1.
//   --version   firmware versions at start, default 1.0;1.0;1.0.
//   --fw-port   firmware upload port (127.0.0.1 and 127.0.0.2), default 3204.
//   name:password  the home networks the device sees (scan results); the first ':' splits.
// Readings: sensor 0 = food probe, 1 = its air sensor, computed from the time since "start" (or since
// launch): the air nears an oven setpoint of 110 C within minutes, the food nears it over hours.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melderio.Device
{
	static class Program
	{
		const string ST = "urn:welsatix-com:melderio:1";
		const double Room = 20, Oven = 110;
		static readonly IPAddress Home = IPAddress.Parse("127.0.0.1");
		static readonly IPAddress Hosting = IPAddress.Parse("127.0.0.2");
		static readonly string[] Parts = { "bootloader", "main", "wifi" };
		static readonly Dictionary<string, string> networks = new Dictionary<string, string>();
		static readonly HttpClient http = new HttpClient();

		static string serial, cloud, status = "idle";
		static string[] version = { "1.0", "1.0", "1.0" };
		static int rpcPort, sample = 5, duty;
		static volatile bool setup, apJoined, started, cloudOk;
		static DateTime since = DateTime.UtcNow, downUntil;

		static bool Down => DateTime.UtcNow < downUntil;

		static void Main(string[] args)
		{
			serial = args[0].ToUpperInvariant();
			rpcPort = int.Parse(args[1]);
			var radioPort = int.Parse(args[2]);
			cloud = args[3].TrimEnd('/');
			var fwPort = 3204;
			for (int i = 4; i < args.Length; i++)
			{
				if (args[i] == "--setup")
					setup = true;
				else if (args[i] == "--version")
					version = args[++i].Split(';');
				else if (args[i] == "--fw-port")
					fwPort = int.Parse(args[++i]);
				else
				{
					var p = args[i].Split(':', 2);
					networks[p[0]] = p.Length > 1 ? p[1] : "";
				}
			}

			foreach (var addr in new[] { Home, Hosting })
			{
				Listen(addr, rpcPort, ServeRpc);
				Listen(addr, fwPort, ServeFirmware);
			}
			Listen(Home, radioPort, ServeRadio);
			new Thread(Ssdp) { IsBackground = true }.Start();
			Console.WriteLine($"device {serial} up: rpc {rpcPort}, radio {radioPort}, fw {fwPort}, setup {setup}, version {string.Join(";", version)}");
			Report().GetAwaiter().GetResult();
		}

		static void Listen(IPAddress addr, int port, Func<NetworkStream, Task> serve)
		{
			var listener = new TcpListener(addr, port);
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					var c = await listener.AcceptTcpClientAsync();
					_ = Task.Run(async () =>
					{
						using (c)
						{
							try
							{
								// While "restarting" after a firmware update the device answers nothing.
								if (!Down)
									await serve(c.GetStream());
							}
							catch (Exception e)
							{
								Console.WriteLine($"connection on {addr}:{port} failed: {e.Message}");
							}
						}
					});
				}
			});
		}

		static void Ssdp()
		{
			var group = IPAddress.Parse("239.255.255.250");
			var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			// Bound to the group address (not a unicast one) and joined on the loopback interface only.
			s.Bind(new IPEndPoint(group, 1900));
			s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, Home));
			var buf = new byte[2048];
			while (true)
			{
				try
				{
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					var msg = Encoding.ASCII.GetString(buf, 0, s.ReceiveFrom(buf, ref from));
					if (!msg.StartsWith("M-SEARCH") || !Regex.IsMatch(msg, @"^ST:\s*" + ST + @"\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase) || Down || (setup && !apJoined))
						continue;
					var addr = setup ? Hosting : Home;
					var reply = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nST: {ST}\r\nUSN: uuid:5A765D85-2B4B-4B96-9BBB-{serial}::{ST}\r\nLOCATION: http://{addr}:{rpcPort}/\r\n\r\n";
					using (var u = new UdpClient(new IPEndPoint(addr, 0)))
						u.Send(Encoding.ASCII.GetBytes(reply), (IPEndPoint)from);
				}
				catch (Exception e)
				{
					Console.WriteLine($"ssdp failed: {e.Message}");
				}
			}
		}

		static async Task ServeRpc(NetworkStream s)
		{
			// No delimiter: read until the bytes hold one complete JSON object.
			var buf = new byte[4096];
			var got = new MemoryStream();
			JsonNode req = null;
			while (req == null)
			{
				var n = await s.ReadAsync(buf);
				if (n == 0)
					return;
				got.Write(buf, 0, n);
				try
				{
					req = JsonNode.Parse(got.ToArray());
				}
				catch (JsonException)
				{
				}
			}

			var method = (string)req["method"];
			var p = req["params"];
			Console.WriteLine($"rpc {method} {p?.ToJsonString()}");
			JsonNode result = new JsonObject();
			switch (method)
			{
				case "version":
					result = new JsonObject { ["version"] = string.Join(";", version) };
					break;
				case "get_wifi_ssids":
					result = Scan();
					break;
				case "set_network":
					Join((string)p["ssid"], (string)p["key"]);
					break;
				case "start":
					since = DateTime.UtcNow;
					started = true;
					break;
				case "stop":
					started = false;
					break;
				case "get_temp":
					var sid = (int)p["sid"];
					var t = Temps();
					result = new JsonObject
					{
						["cloud_ok"] = cloudOk,
						["sensors"] = new JsonArray(Enumerable.Range(0, t.Length).Where(i => sid == -1 || i == sid)
							.Select(i => (JsonNode)new JsonObject { ["sid"] = i, ["temp"] = t[i] }).ToArray())
					};
					break;
				case "set_sample":
					sample = (int)p["sample"];
					break;
				case "lotus_present":
					result = new JsonObject { ["present"] = true };
					break;
				case "lotus_set_pwm":
					duty = (int)p["duty"];
					break;
				case "lotus_get_pwm":
					result = new JsonObject { ["duty"] = duty };
					break;
				case "get_wifi_mode":
					result = new JsonObject { ["mode"] = setup ? 1 : 0 };
					break;
				case "set_led":
					break;
				default:
					result = null;
					break;
			}

			var res = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = req["id"]?.DeepClone() };
			if (result != null)
				res["result"] = result;
			else
				res["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
			// The default encoder escapes every non-ASCII character, so the reply is ASCII.
			await s.WriteAsync(Encoding.ASCII.GetBytes(res.ToJsonString()));
		}

		static async Task ServeRadio(NetworkStream s)
		{
			var reader = new StreamReader(s);
			var req = JsonNode.Parse(await reader.ReadLineAsync());
			var last4 = serial.Substring(serial.Length - 4);
			JsonObject res = new JsonObject { ["ok"] = true };
			switch ((string)req["op"])
			{
				case "hello":
					res = new JsonObject
					{
						["serial"] = serial,
						["setup"] = setup,
						["ap"] = setup ? "melderio-" + last4.ToLowerInvariant() : null,
						["ble"] = setup ? "Melderio-" + last4 : null
					};
					break;
				case "ap":
					apJoined = (bool)req["joined"];
					Console.WriteLine($"phone {(apJoined ? "joined" : "left")} the access point");
					break;
				case "read":
					res = new JsonObject { ["value"] = Read((string)req["char"]) };
					break;
				case "write":
					if ((string)req["char"] == "1aa1")
					{
						var v = JsonNode.Parse((string)req["value"]);
						Join((string)v["ssid"], (string)v["key"]);
					}
					break;
				default:
					res["ok"] = false;
					break;
			}
			await s.WriteAsync(Encoding.ASCII.GetBytes(res.ToJsonString() + "\n"));
		}

		static string Read(string characteristic)
		{
			switch (characteristic)
			{
				case "1bb1":
					return status;
				case "1cc1":
					return Scan().ToJsonString();
				case "1dd1":
					return serial;
				case "1ee1":
					var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
					var t = Temps();
					var sensors = new JsonObject();
					for (int i = 0; i < t.Length; i++)
						sensors[i.ToString()] = new JsonObject { ["ts"] = ts, ["v"] = t[i] };
					return sensors.ToJsonString();
				default:
					return "";
			}
		}

		static async Task ServeFirmware(NetworkStream s)
		{
			var got = new MemoryStream();
			await s.CopyToAsync(got);
			var headers = Regex.Matches(Encoding.Latin1.GetString(got.ToArray()), @"MELDERIO-FW (bootloader|main|wifi) (\S+)\n");
			foreach (Match m in headers)
				version[Array.IndexOf(Parts, m.Groups[1].Value)] = m.Groups[2].Value;
			Console.WriteLine($"firmware: {got.Length} bytes, {headers.Count} images, version {string.Join(";", version)}");
			if (headers.Count > 0)
				downUntil = DateTime.UtcNow.AddSeconds(2);
		}

		static JsonArray Scan()
		{
			return new JsonArray(networks.Keys.Select((name, i) => (JsonNode)new JsonObject
			{
				["ssid"] = name,
				["sec"] = networks[name] == "" ? "open" : "wpa2",
				["rssi"] = -40 - 10 * i
			}).ToArray());
		}

		// Known name: connected_dhcp, then after a second station_connected (leaving set-up mode)
		// or invalid_psk. Unknown name: ssid_not_found.
		static void Join(string ssid, string key)
		{
			if (ssid == null || !networks.TryGetValue(ssid, out var password))
			{
				status = "ssid_not_found";
				return;
			}
			status = "connected_dhcp";
			Task.Run(async () =>
			{
				await Task.Delay(1000);
				if (password != (key ?? ""))
				{
					status = "invalid_psk";
					return;
				}
				status = "station_connected";
				setup = false;
				apJoined = false;
				Console.WriteLine($"joined {ssid}, left set-up mode");
			});
		}

		static double[] Temps()
		{
			var t = (DateTime.UtcNow - since).TotalSeconds;
			return new[] { Math.Round(Oven - (Oven - Room) * Math.Exp(-t / 3600), 1), Math.Round(Oven - (Oven - Room) * Math.Exp(-t / 60), 1) };
		}

		static async Task Report()
		{
			while (true)
			{
				await Task.Delay(Math.Max(1, sample) * 1000);
				// Only a device on the home network reaches the cloud.
				if (!started || setup || Down)
					continue;
				var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				var t = Temps();
				var sensors = new JsonObject();
				for (int i = 0; i < t.Length; i++)
					sensors[i.ToString()] = new JsonArray(new JsonObject { ["ts"] = ts, ["v"] = t[i] });
				var req = new JsonObject
				{
					["jsonrpc"] = "2.0",
					["id"] = Guid.NewGuid().ToString(),
					["method"] = "addValues",
					// The fan accessory is always attached: period > 0 tells the cloud so.
					["params"] = new JsonObject { ["sn"] = serial, ["sensors"] = sensors, ["battery"] = 100, ["period"] = 10 }
				};
				try
				{
					var resp = await http.PostAsync(cloud + "/v1.0/json-rpc", new StringContent(req.ToJsonString(), Encoding.UTF8, "application/json"));
					var result = JsonNode.Parse(await resp.Content.ReadAsStringAsync())["result"];
					cloudOk = result != null;
					if (cloudOk)
					{
						sample = (int)result["sample"];
						duty = (int)result["duty"];
					}
				}
				catch (Exception e)
				{
					cloudOk = false;
					Console.WriteLine($"addValues failed: {e.Message}");
				}
			}
		}
	}
}
