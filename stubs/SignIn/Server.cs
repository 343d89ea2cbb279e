// Stand-in for the Facebook and Google sign-in services (the account a phone signs in with, the
// token the sign-in SDKs hand to the app and the Graph API the app reads it back with).
// Usage: dotnet run --project stubs/SignIn -- <port>   Listens on http://127.0.0.1:<port>/ only.
// POST /token with form fields email and name: a new token for that account, as text.
// GET /v2.7/me?access_token=TOKEN&fields=name,email: {"id","name","email"} of the token's account.
// GET /v2.7/me/picture?access_token=TOKEN...: a 16x16 PNG in the account's colour.
// An unknown token gets 400 {"error":{"message":...}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace SignIn
{
	public class Server
	{
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, JObject> accounts = new Dictionary<string, JObject>();

		public static void Main(string[] args)
		{
			new Server(int.Parse(args[0]));
			Console.WriteLine($"sign-in stand-in on http://127.0.0.1:{args[0]}");
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(int port)
		{
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Task.Run(Loop);
		}

		public void Stop()
		{
			listener.Close();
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
			var path = c.Request.Url.AbsolutePath;
			byte[] reply;
			string type = "application/json";
			JObject account;
			lock (accounts)
			{
				if (c.Request.HttpMethod == "POST" && path == "/token")
				{
					var form = HttpUtility.ParseQueryString(new StreamReader(c.Request.InputStream).ReadToEnd());
					var email = form["email"];
					var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
					accounts[token] = new JObject { ["id"] = Hash(email.Trim().ToLowerInvariant()).Substring(0, 16), ["name"] = form["name"], ["email"] = email };
					reply = Encoding.UTF8.GetBytes(token);
					type = "text/plain";
				}
				else if (!accounts.TryGetValue(c.Request.QueryString["access_token"] ?? "", out account) || (path != "/v2.7/me" && path != "/v2.7/me/picture"))
				{
					c.Response.StatusCode = 400;
					reply = Encoding.UTF8.GetBytes("{\"error\":{\"message\":\"Invalid OAuth access token.\"}}");
				}
				else if (path == "/v2.7/me")
				{
					reply = Encoding.UTF8.GetBytes(account.ToString());
				}
				else
				{
					reply = Png(Convert.FromHexString(Hash((string)account["email"])));
					type = "image/png";
				}
			}
			c.Response.ContentType = type;
			c.Response.ContentLength64 = reply.Length;
			c.Response.OutputStream.Write(reply, 0, reply.Length);
			c.Response.Close();
		}

		static string Hash(string text)
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
		}

		/// <summary>
		/// A 16x16 PNG of one colour, the first three bytes of rgb.
		/// </summary>
		static byte[] Png(byte[] rgb)
		{
			var pixels = new MemoryStream();
			using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
				for (int y = 0; y < 16; y++)
				{
					z.WriteByte(0);
					for (int x = 0; x < 16; x++)
						z.Write(rgb, 0, 3);
				}
			var png = new MemoryStream();
			png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
			Chunk(png, "IHDR", new byte[] { 0, 0, 0, 16, 0, 0, 0, 16, 8, 2, 0, 0, 0 });
			Chunk(png, "IDAT", pixels.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void Chunk(Stream png, string type, byte[] data)
		{
			var body = Encoding.ASCII.GetBytes(type);
			Array.Resize(ref body, 4 + data.Length);
			data.CopyTo(body, 4);
			uint crc = 0xFFFFFFFF;
			foreach (var b in body)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
			}
			png.Write(BigEndian((uint)data.Length));
			png.Write(body);
			png.Write(BigEndian(~crc));
		}

		static byte[] BigEndian(uint n)
		{
			return new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
		}
	}
}
