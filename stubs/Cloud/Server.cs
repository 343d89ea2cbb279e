// Stand-in for the Melderio cloud server, the app's only server: the JSON-RPC 2.0 API at
// POST /v1.0/json-rpc (users, devices, sessions, recipes, likes, comments, follows,
// notifications, search, firmware versions, meats, diagnostic reports), the firmware images at
// GET /fw/<part>_<version>.fw and picture uploads. Written from what the client expects
// (MelderioCloud.cs and its models). All state is kept in memory for the life of the process.
// Usage: dotnet run --project stubs/Cloud -- <port> [--meats PATH] [--fw BOOT;MAIN;WIFI] [--signin URL]
// Listens on http://127.0.0.1:<port>/ only. --meats defaults to Melderio/src/meats.json found
// above the working or program folder; --fw defaults to 1.1;1.1;1.1. --signin is the address of the
// sign-in stand-in (stubs/SignIn) that vouches for loginUser / signupUser tokens; without it none is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
	public class Server
	{
		/// <summary>
		/// Maps a sign-in token (loginUser / signupUser "token") to the email it signs in, or null.
		/// The sign-in stand-in plugs its tokens in here.
		/// </summary>
		public static Func<string, string> SignInEmail = token => null;

		/// <summary>
		/// A SignInEmail that asks the sign-in service at url whose token it is (its Graph "me").
		/// </summary>
		public static Func<string, string> SignInFrom(string url)
		{
			var http = new HttpClient();
			return token => (string)JObject.Parse(http.GetAsync($"{url}/v2.7/me?access_token={Uri.EscapeDataString(token)}&fields=email").Result.Content.ReadAsStringAsync().Result)["email"];
		}

		static readonly string[] Parts = { "bootloader", "main", "wifi" };

		readonly HttpListener listener = new HttpListener();
		readonly string baseUrl, meatsPath;
		readonly string[] fw;
		readonly Dictionary<string, JObject> users = new Dictionary<string, JObject>(), devices = new Dictionary<string, JObject>(),
			sessions = new Dictionary<string, JObject>(), recipes = new Dictionary<string, JObject>();
		readonly Dictionary<string, JArray> notifications = new Dictionary<string, JArray>();
		readonly Dictionary<string, (JObject item, string field)> uploads = new Dictionary<string, (JObject, string)>();
		readonly Dictionary<string, byte[]> pictures = new Dictionary<string, byte[]>();
		readonly List<JObject> reports = new List<JObject>();
		long seq;

		public static void Main(string[] args)
		{
			int i = Array.IndexOf(args, "--meats"), j = Array.IndexOf(args, "--fw"), k = Array.IndexOf(args, "--signin");
			if (k > 0)
				SignInEmail = SignInFrom(args[k + 1]);
			new Server(int.Parse(args[0]), i > 0 ? args[i + 1] : null, (j > 0 ? args[j + 1] : "1.1;1.1;1.1").Split(';'));
			Console.WriteLine($"cloud stand-in on http://127.0.0.1:{args[0]}");
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(int port, string meatsPath, string[] fw)
		{
			baseUrl = $"http://127.0.0.1:{port}";
			this.meatsPath = meatsPath;
			this.fw = fw;
			listener.Prefixes.Add(baseUrl + "/");
			listener.Start();
			Task.Run(Loop);
		}

		public void Stop()
		{
			listener.Close();
		}

		/// <summary>
		/// The diagnostic reports received, oldest first (tests look at them).
		/// </summary>
		public JObject[] Reports
		{
			get { lock (this) return reports.ToArray(); }
		}

		/// <summary>
		/// The push tokens subscribed for a user (tests look at them).
		/// </summary>
		public string[] PushTokens(string uid)
		{
			lock (this) return User(uid)["_tokens"].Select(t => (string)t).ToArray();
		}

		async Task Loop()
		{
			while (true)
			{
				HttpListenerContext c;
				try
				{
					c = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Handle(c));
			}
		}

		void Handle(HttpListenerContext c)
		{
			var body = new MemoryStream();
			c.Request.InputStream.CopyTo(body);
			var path = c.Request.Url.AbsolutePath;
			var post = c.Request.HttpMethod == "POST";
			byte[] reply = null;
			string type = "text/plain";
			lock (this)
			{
				if (post && path == "/v1.0/json-rpc")
				{
					reply = Rpc(Encoding.UTF8.GetString(body.ToArray()));
					type = "application/json";
				}
				else if (!post && path.StartsWith("/fw/"))
				{
					reply = Firmware(path.Substring(4));
					type = "application/octet-stream";
				}
				else if (post && path.StartsWith("/upload/"))
				{
					reply = Upload(path.Substring(8), body.ToArray(), c.Request.ContentType);
				}
				else if (!post && path.StartsWith("/pictures/") && pictures.TryGetValue(path.Substring(10), out reply))
				{
					type = "image/jpeg";
				}
			}
			c.Response.StatusCode = reply == null ? 404 : 200;
			c.Response.ContentType = type;
			c.Response.ContentLength64 = reply?.Length ?? 0;
			if (reply != null)
				c.Response.OutputStream.Write(reply, 0, reply.Length);
			c.Response.Close();
		}

		byte[] Rpc(string text)
		{
			JToken id = null;
			var reply = new JObject { ["jsonrpc"] = "2.0" };
			try
			{
				var req = JObject.Parse(text);
				id = req["id"];
				reply["result"] = Call((string)req["method"], req["params"] as JObject ?? new JObject()) ?? JValue.CreateNull();
			}
			catch (Exception e)
			{
				var code = e is Fail f ? f.Code : e is JsonReaderException ? -32700 : -32602;
				reply["error"] = new JObject { ["code"] = code, ["message"] = e.Message };
			}
			reply["id"] = id?.DeepClone();
			return Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
		}

		JToken Call(string method, JObject p)
		{
			var uid = (string)p["uid"];
			switch (method)
			{
				case "ping":
					return "pong";
				case "newUser":
					return UserOut(NewUser(), true);
				case "getUser":
					return UserOut(p["email"] != null ? ByEmail((string)p["email"]) ?? throw new Fail("no such user") : User(uid), false);
				case "signupUser":
				{
					var email = (string)p["email"];
					if (string.IsNullOrWhiteSpace(email) || ByEmail(email) != null)
						throw new Fail("email missing or already in use");
					var token = (string)p["token"];
					if (token != null ? !SameEmail(SignInEmail(token), email) : string.IsNullOrEmpty((string)p["password"]))
						throw new Fail("password or valid sign-in token needed");
					var u = uid != null && users.TryGetValue(uid, out var old) && string.IsNullOrWhiteSpace((string)old["email"]) ? old : NewUser();
					u["name"] = p["name"];
					u["email"] = email;
					u["_password"] = p["password"];
					return UserOut(u, true);
				}
				case "loginUser":
				{
					var u = ByEmail((string)p["email"]);
					var token = (string)p["token"];
					var password = (string)p["password"];
					if (u == null || (token != null ? !SameEmail(SignInEmail(token), (string)u["email"]) : password == null || password != (string)u["_password"]))
						throw new Fail("wrong email, password or sign-in token");
					return UserOut(u, true);
				}
				case "forgotPassword":
					return ByEmail((string)p["email"]) != null ? true : throw new Fail("no such user");
				case "editUser":
					Copy(p, Auth(p), "name", "location", "bio", "email", "units", "publicByDefault", "notifyInterval", "notifyPadding");
					return true;
				case "setUserPhoto":
					return Target(Auth(p), "picture");
				case "followUser":
				case "unfollowUser":
				{
					var u = Auth(p);
					var fuid = (string)p["fuid"];
					var f = User(fuid);
					if (method == "unfollowUser")
					{
						Remove(u["following"], fuid);
						Remove(f["followers"], uid);
					}
					else if (!Has(u["following"], fuid))
					{
						((JArray)u["following"]).Add(fuid);
						((JArray)f["followers"]).Add(uid);
						Notify(fuid, uid, "follower", uid, "New follower", $"{Name(uid)} is following you");
					}
					return true;
				}
				case "subscribeNotifications":
				{
					var u = User(uid);
					if (!Has(u["_tokens"], (string)p["token"]))
						((JArray)u["_tokens"]).Add(p["token"]);
					return true;
				}
				case "unsubscribeNotifications":
					Remove(User(uid)["_tokens"], (string)p["token"]);
					return true;
				case "getNotifications":
					User(uid);
					return new JArray(Notifications(uid).Reverse().Select(n => n.DeepClone()));
				case "markNotificationsRead":
					User(uid);
					foreach (var n in Notifications(uid))
						n["read"] = true;
					return new JArray(Notifications(uid).Reverse().Select(n => n.DeepClone()));
				case "search":
				{
					var q = (string)p["search"] ?? "";
					var res = new JArray();
					if (IsTrue(p["users"]))
						foreach (var u in users.Values.Where(u => Matches(u["name"], q)))
							res.Add(new JObject { ["user"] = UserOut(u, false) });
					if (IsTrue(p["recipes"]))
						foreach (var r in recipes.Values.Where(r => (IsTrue(r["public"]) || (string)r["uid"] == uid) && Matches(r["title"], q)))
							res.Add(new JObject { ["recipe"] = Out(r) });
					return res;
				}

				case "setDeviceName":
					Device((string)p["sn"])["name"] = (string)p["name"] ?? throw new Fail("name missing");
					return true;
				case "getDeviceName":
					return Device((string)p["sn"])["name"];
				case "getDevice":
					return Out(Device((string)p["sn"]));
				case "linkDevice":
				case "unlinkDevice":
				{
					var u = User(uid);
					var sn = (string)p["sn"];
					var d = Device(sn);
					Remove(u["lokis"], sn);
					Remove(d["users"], uid);
					if (method == "linkDevice")
					{
						((JArray)u["lokis"]).Add(sn);
						((JArray)d["users"]).Add(uid);
					}
					return true;
				}
				case "setPWMDuty":
					Device((string)p["sn"])["duty"] = p["duty"];
					return true;
				case "addValues":
				{
					var d = Device((string)p["sn"]);
					d["lastContact"] = Now;
					// The device itself reports its battery and fan accessory (period > 0) with its readings.
					foreach (var k in new[] { "battery", "period" })
						if (p[k] != null) d[k] = p[k];
					if (d["_sid"] != null && sessions.TryGetValue((string)d["_sid"], out var s))
					{
						foreach (var sensor in ((JObject)p["sensors"]).Properties())
						{
							var data = Sensor(s, int.Parse(sensor.Name));
							foreach (var v in sensor.Value)
								((JArray)data["data"]).Add(v);
							data["last"] = sensor.Value.Last?.DeepClone() ?? data["last"];
						}
					}
					return new JObject { ["sample"] = d["sample"], ["duty"] = d["duty"] };
				}
				case "getFirmware":
					return new JObject { ["bootloader"] = fw[0], ["main"] = fw[1], ["wifi"] = fw[2] };
				case "getMeats":
				{
					var path = meatsPath ?? FindMeats();
					return path != null && File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : throw new Fail("no meats.json");
				}
				case "diagnosticReport":
				{
					reports.Add(p);
					var ticket = (string)p["ticket"];
					return new JObject { ["id"] = string.IsNullOrWhiteSpace(ticket) ? (100000 + reports.Count).ToString() : ticket };
				}

				case "newSession":
				{
					var sn = (string)p["sn"];
					var d = Device(sn);
					End(d);
					var s = NewSession(sn, (JArray)d["users"].DeepClone(), new JArray());
					d["_sid"] = s["sid"];
					return SessionOut(s);
				}
				case "stopSession":
					End(Device((string)p["sn"]));
					return true;
				case "draftSession":
				{
					User(uid);
					EndDrafts(uid);
					var s = NewSession(null, new JArray(uid), (JArray)p["sensors"] ?? new JArray());
					foreach (JObject sensor in s["sensors"])
						sensor["data"] = sensor["data"] ?? new JArray();
					return SessionOut(s);
				}
				case "stopDraftSession":
					EndDrafts(uid);
					return true;
				case "getSessions":
				{
					var popular = IsTrue(p["popular"]);
					var follow = IsTrue(p["includeFollowing"]) ? User(uid)["following"].Select(t => (string)t).ToList() : new List<string>();
					var list = sessions.Values.Where(s => popular ? IsTrue(s["public"])
						: Has(s["users"], uid) || (IsTrue(s["public"]) && follow.Any(f => Has(s["users"], f))));
					if (IsTrue(p["activeOnly"]))
						list = list.Where(s => IsTrue(s["_active"]));
					if (IsTrue(p["public"]))
						list = list.Where(s => IsTrue(s["public"]));
					return new JArray(Page(list, p, popular).Select(SessionOut));
				}
				case "getSession":
					return SessionOut(Session(p));
				case "getValues":
					return Session(p)["sensors"].DeepClone();
				case "editSensor":
					Copy(p, Sensor(Session(p), int.Parse((string)p["sensor_id"])), "goal", "overAlert", "underAlert", "stallAlert", "name", "notifyInterval", "notifyPadding", "units");
					return true;
				case "editSession":
					Copy(p, Session(p), "title", "notes", "meat", "cut", "weight", "thickness", "quickstart", "recipe", "public");
					return true;
				case "deleteSession":
					sessions.Remove((string)Session(p)["sid"]);
					return true;
				case "likeSession":
				case "unlikeSession":
				{
					Auth(p);
					var s = Session(p);
					Like(s, uid, method == "likeSession", s["users"], "like", "cook");
					return SessionOut(s);
				}
				case "addComment":
				{
					Auth(p);
					var s = Session(p);
					return AddComment(s, uid, (string)p["comment"], s["users"], "comment");
				}
				case "deleteComment":
				{
					Auth(p);
					var s = Session(p);
					DeleteComment(s, uid, (string)p["cid"], s["users"]);
					return true;
				}
				case "addPicture":
					return Target(Session(p), "pictures");
				case "removePicture":
					return RemovePicture(Session(p), (string)p["url"]);

				case "newRecipe":
				{
					Auth(p);
					var r = new JObject { ["id"] = NewId(), ["uid"] = uid, ["pictures"] = new JArray(), ["likes"] = new JArray(), ["comments"] = new JArray(), ["_n"] = ++seq };
					SetRecipe(r, p);
					recipes[(string)r["id"]] = r;
					return Out(r);
				}
				case "editRecipe":
					return Out(SetRecipe(OwnRecipe(p), p));
				case "deleteRecipe":
				{
					var r = OwnRecipe(p);
					recipes.Remove((string)r["id"]);
					return Out(r);
				}
				case "getRecipe":
					return Out(Recipe(p));
				case "getRecipes":
				{
					var popular = IsTrue(p["popular"]);
					var follow = IsTrue(p["includeFollowing"]) ? User(uid)["following"].Select(t => (string)t).ToList() : new List<string>();
					var list = Recipes(p).Where(r => popular ? IsTrue(r["public"])
						: (string)r["uid"] == uid || (IsTrue(r["public"]) && follow.Contains((string)r["uid"])));
					return new JArray(Page(list, p, popular).Select(Out));
				}
				case "getRecipeCount":
					return Recipes(p).Count(r => (string)r["uid"] == uid);
				case "likeRecipe":
				case "unlikeRecipe":
				{
					Auth(p);
					var r = Recipe(p);
					Like(r, uid, method == "likeRecipe", new JArray(r["uid"]), "recipeLike", "recipe " + r["title"]);
					return Out(r);
				}
				case "addCommentRecipe":
				{
					Auth(p);
					var r = Recipe(p);
					return AddComment(r, uid, (string)p["comment"], new JArray(r["uid"]), "recipeComment");
				}
				case "deleteCommentRecipe":
				{
					Auth(p);
					var r = Recipe(p);
					DeleteComment(r, uid, (string)p["cid"], new JArray(r["uid"]));
					return true;
				}
				case "addPictureRecipe":
					return Target(Recipe(p), "pictures");
				case "removePictureRecipe":
					return RemovePicture(Recipe(p), (string)p["url"]);
			}
			throw new Fail("method not found", -32601);
		}

		// Users

		JObject NewUser()
		{
			var u = new JObject
			{
				["uid"] = NewId(),
				["authToken"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
				["lokis"] = new JArray(),
				["following"] = new JArray(),
				["followers"] = new JArray(),
				["_tokens"] = new JArray()
			};
			users[(string)u["uid"]] = u;
			return u;
		}

		JObject User(string uid)
		{
			return uid != null && users.TryGetValue(uid, out var u) ? u : throw new Fail("no such user");
		}

		JObject ByEmail(string email)
		{
			return email == null ? null : users.Values.FirstOrDefault(u => SameEmail((string)u["email"], email));
		}

		/// <summary>
		/// The user named by "uid", when "token" is that user's auth token.
		/// </summary>
		JObject Auth(JObject p)
		{
			var u = User((string)p["uid"]);
			return (string)p["token"] != null && (string)p["token"] == (string)u["authToken"] ? u : throw new Fail("bad token");
		}

		JObject UserOut(JObject u, bool own)
		{
			var o = Out(u);
			if (!own)
				o.Remove("authToken");
			return o;
		}

		string Name(string uid)
		{
			return (string)users[uid]["name"] ?? "Someone";
		}

		JArray Notifications(string uid)
		{
			return notifications.TryGetValue(uid, out var n) ? n : notifications[uid] = new JArray();
		}

		void Notify(string to, string from, string type, string typeId, string title, string body)
		{
			if (to != null && to != from && users.ContainsKey(to))
				Notifications(to).Add(new JObject { ["title"] = title, ["body"] = body, ["sent"] = false, ["read"] = false, ["ts"] = Now, ["type"] = type, ["type_id"] = typeId });
		}

		// Devices and sessions

		JObject Device(string sn)
		{
			if (string.IsNullOrWhiteSpace(sn))
				throw new Fail("no serial number");
			return devices.TryGetValue(sn, out var d) ? d : devices[sn] = new JObject
			{
				["users"] = new JArray(), ["lastContact"] = 0, ["duty"] = 0, ["period"] = 0, ["sample"] = 5
			};
		}

		JObject NewSession(string sn, JArray users, JArray sensors)
		{
			var s = new JObject
			{
				["sid"] = NewId(), ["sn"] = sn, ["ts"] = Now, ["public"] = false, ["users"] = users, ["likes"] = new JArray(),
				["comments"] = new JArray(), ["pictures"] = new JArray(), ["sensors"] = sensors, ["_active"] = true, ["_n"] = ++seq
			};
			sessions[(string)s["sid"]] = s;
			return s;
		}

		/// <summary>
		/// Ends the device's active session.
		/// </summary>
		void End(JObject device)
		{
			if (device["_sid"] != null && sessions.TryGetValue((string)device["_sid"], out var s))
				s["_active"] = false;
			device.Remove("_sid");
		}

		void EndDrafts(string uid)
		{
			foreach (var s in sessions.Values.Where(s => (string)s["sn"] == null && Has(s["users"], uid)))
				s["_active"] = false;
		}

		JObject Session(JObject p)
		{
			var sid = (string)p["sid"];
			return sid != null && sessions.TryGetValue(sid, out var s) ? s : throw new Fail("no such session");
		}

		/// <summary>
		/// The session's sensor with this id, made when it has none.
		/// </summary>
		static JObject Sensor(JObject session, int id)
		{
			var sensors = (JArray)session["sensors"];
			var sensor = sensors.Cast<JObject>().FirstOrDefault(x => (int)x["id"] == id);
			if (sensor == null)
				sensors.Add(sensor = new JObject { ["id"] = id, ["data"] = new JArray() });
			return sensor;
		}

		/// <summary>
		/// A session as lists carry it: each sensor with its last value, without its data.
		/// </summary>
		static JObject SessionOut(JObject s)
		{
			var o = Out(s);
			foreach (JObject sensor in o["sensors"])
				sensor.Remove("data");
			return o;
		}

		// Recipes

		JObject Recipe(JObject p)
		{
			var id = (string)p["id"];
			return id != null && recipes.TryGetValue(id, out var r) ? r : throw new Fail("no such recipe");
		}

		JObject OwnRecipe(JObject p)
		{
			var r = Recipe(p);
			return (string)Auth(p)["uid"] == (string)r["uid"] ? r : throw new Fail("not the recipe's owner");
		}

		static JObject SetRecipe(JObject r, JObject p)
		{
			if (p["title"]?.Type != JTokenType.String || p["meat"]?.Type != JTokenType.String || p["cut"]?.Type != JTokenType.String)
				throw new Fail("title, meat and cut needed");
			Copy(p, r, "meat", "cut", "title", "ingredients", "instructions", "source", "estimated_time", "min_cooking_temp", "max_cooking_temp", "final_temp", "public");
			return r;
		}

		IEnumerable<JObject> Recipes(JObject p)
		{
			var meat = (string)p["meat"];
			var cut = (string)p["cut"];
			return recipes.Values.Where(r => (meat == null || (string)r["meat"] == meat) && (cut == null || (string)r["cut"] == cut));
		}

		// Likes, comments, pictures

		void Like(JObject item, string uid, bool like, JToken owners, string type, string what)
		{
			var id = (string)(item["sid"] ?? item["id"]);
			if (!like)
				Remove(item["likes"], uid);
			else if (!Has(item["likes"], uid))
			{
				((JArray)item["likes"]).Add(uid);
				foreach (var owner in owners)
					Notify((string)owner, uid, type, id, "New like", $"{Name(uid)} likes your {what}");
			}
		}

		JObject AddComment(JObject item, string uid, string text, JToken owners, string type)
		{
			var c = new JObject { ["cid"] = NewId(), ["comment"] = text, ["uid"] = uid, ["ts"] = Now };
			((JArray)item["comments"]).Add(c);
			foreach (var owner in owners)
				Notify((string)owner, uid, type, (string)(item["sid"] ?? item["id"]), "New comment", $"{Name(uid)}: {text}");
			return c;
		}

		/// <summary>
		/// Only the comment's writer or the item's owners may delete it.
		/// </summary>
		static void DeleteComment(JObject item, string uid, string cid, JToken owners)
		{
			var c = item["comments"].FirstOrDefault(x => (string)x["cid"] == cid) ?? throw new Fail("no such comment");
			if ((string)c["uid"] != uid && !Has(owners, uid))
				throw new Fail("not allowed");
			c.Remove();
		}

		/// <summary>
		/// A PictureTarget whose url takes one upload for the item's field.
		/// </summary>
		JObject Target(JObject item, string field)
		{
			var key = NewId();
			uploads[key] = (item, field);
			return new JObject { ["url"] = $"{baseUrl}/upload/{key}" };
		}

		byte[] Upload(string key, byte[] body, string contentType)
		{
			var data = contentType?.Contains("boundary=") == true ? FilePart(body, contentType) : null;
			if (data == null || !uploads.Remove(key, out var target))
				return null;
			pictures[key + ".jpg"] = data;
			var url = $"{baseUrl}/pictures/{key}.jpg";
			if (target.field == "picture")
				target.item["picture"] = url;
			else
				((JArray)target.item["pictures"]).Add(url);
			return Encoding.ASCII.GetBytes(url);
		}

		/// <summary>
		/// The content of the multipart/form-data part named "file".
		/// </summary>
		static byte[] FilePart(byte[] body, string contentType)
		{
			var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
			foreach (var part in Encoding.Latin1.GetString(body).Split(boundary))
			{
				var head = part.IndexOf("\r\n\r\n");
				if (head > 0 && part.Substring(0, head).Contains("name=\"file\""))
					return Encoding.Latin1.GetBytes(part.Substring(head + 4, part.Length - head - 6));
			}
			return null;
		}

		JObject RemovePicture(JObject item, string url)
		{
			Remove(item["pictures"], url);
			if (url?.StartsWith(baseUrl + "/pictures/") == true)
				pictures.Remove(url.Substring(baseUrl.Length + 10));
			return new JObject { ["url"] = url };
		}

		byte[] Firmware(string file)
		{
			for (int i = 0; i < Parts.Length; i++)
				if (file == $"{Parts[i]}_{fw[i]}.fw")
					return Encoding.ASCII.GetBytes($"MELDERIO-FW {Parts[i]} {fw[i]}\n").Concat(new byte[4096]).ToArray();
			return null;
		}

		static string FindMeats()
		{
			foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
					if (File.Exists(Path.Combine(d.FullName, "Melderio", "src", "meats.json")))
						return Path.Combine(d.FullName, "Melderio", "src", "meats.json");
			return null;
		}

		// Small helpers

		/// <summary>
		/// Newest first (most liked first when popular), then skip and limit.
		/// </summary>
		static IEnumerable<JObject> Page(IEnumerable<JObject> list, JObject p, bool popular)
		{
			var sorted = popular ? list.OrderByDescending(x => x["likes"].Count()).ThenByDescending(x => (long)x["_n"]) : list.OrderByDescending(x => (long)x["_n"]);
			return sorted.Skip((int?)p["skip"] ?? 0).Take((int?)p["limit"] ?? 4).ToList();
		}

		/// <summary>
		/// A copy without the private ("_") fields.
		/// </summary>
		static JObject Out(JObject o)
		{
			var copy = (JObject)o.DeepClone();
			foreach (var prop in copy.Properties().Where(x => x.Name.StartsWith("_")).ToList())
				prop.Remove();
			return copy;
		}

		/// <summary>
		/// Sets the item's fields from the params that carry them.
		/// </summary>
		static void Copy(JObject p, JObject item, params string[] keys)
		{
			foreach (var k in keys.Where(p.ContainsKey))
				item[k] = p[k];
		}

		static bool Has(JToken list, string value)
		{
			return list.Any(t => (string)t == value);
		}

		static void Remove(JToken list, string value)
		{
			foreach (var t in list.Where(t => (string)t == value).ToList())
				t.Remove();
		}

		static bool IsTrue(JToken t)
		{
			return t?.Type == JTokenType.Boolean && (bool)t;
		}

		static bool Matches(JToken text, string q)
		{
			return ((string)text)?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;
		}

		static bool SameEmail(string a, string b)
		{
			return a != null && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
		}

		static string NewId()
		{
			return Guid.NewGuid().ToString("N");
		}

		static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

		class Fail : Exception
		{
			public readonly int Code;

			public Fail(string message, int code = -32000) : base(message)
			{
				Code = code;
			}
		}
	}
}
