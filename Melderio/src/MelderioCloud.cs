/*
 * Wraps a cloud JSON-RPC service in static async methods: each builds a JObject of named
 * parameters, creates a fresh JsonRpcWebClient on EndpointUri, awaits Invoke with a method name
 * and hands back the unwrapped Result. Reads of users, session lists, sensor values, notifications
 * and recipes go through MelderioCache first, write non-null results back, and answer from the
 * cache alone when the device reports no connectivity. Several writes update or clear cache
 * entries before the request is sent. Picture methods chain an RPC that yields an upload URL with
 * a plain WebClient upload, and firmware downloads fetch files from CloudHost directly. The only
 * state shared between calls is the CloudHost field and whatever MelderioCache holds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using Plugin.DeviceInfo;
using Plugin.Connectivity;
using Xamarin.Forms;
using Melderio.JsonRpc;
using Newtonsoft.Json.Linq;
using MonkeyCache.LiteDB;

namespace Melderio
{
	/// <summary>
	/// A static client side interface to the Melderio cloud API.
	/// </summary>
	public static class MelderioCloud
	{
		/// <summary>
		/// Base address for both the RPC endpoint and the firmware downloads. It is a mutable
		/// public field, and EndpointUri and the Download methods read it at call time, so
		/// assigning it redirects every later call.
		/// </summary>
		public static string CloudHost = "https://api.grillcloud.example";
		/// <summary>
		/// Recomputed on every access, so it always reflects the current CloudHost; each method
		/// passes it to a new JsonRpcWebClient.
		/// </summary>
		public static string EndpointUri => CloudHost + "/v1.0/json-rpc";

		/// <summary>
		/// Ping the API end point.
		/// </summary>
		public async static Task<string> Ping()
		{
			// A new client is created per call and none is kept, so calls carry no client state
			// from one another; the same pattern repeats in every RPC method below.
			var client = new JsonRpcWebClient(EndpointUri);
			// The cast gives the null literal a JObject type, so null is passed as the parameter
			// object to the JObject form of Invoke.
			return (await client.Invoke<string>("ping", (JObject)null)).Result;
		}

		/// <summary>
		/// Asks the service to create a user with no input; the returned user is not written to
		/// MelderioCache here, unlike the network results of GetUser.
		/// </summary>
		public async static Task<MelderioUser> NewUser()
		{
			var client = new JsonRpcWebClient(EndpointUri);
			return (await client.Invoke<MelderioUser>("newUser", (JObject)null)).Result;
		}

		/// <summary>
		/// Get a user from the Melderio cloud.
		/// </summary>
		public async static Task<MelderioUser> GetUser (string uid, bool cached = true)
		{
			// Whitespace-only ids are rejected as well, so "  " throws ArgumentNullException just
			// as null does, before any cache or network access.
			if (string.IsNullOrWhiteSpace(uid)) {
				throw new ArgumentNullException ("uid");
			}

			// If we don't have a connection, just get what's cached. 
			if (!CrossConnectivity.Current.IsConnected)
				return MelderioCache.GetUser (uid);

			// If we can load from cache, do that.
			if (cached) {
				// With cached true, a hit returns without any request, so a cached copy stays
				// visible until a caller passes cached=false. A null from the cache counts as a
				// miss and falls through to the request.
				var cachedUser = MelderioCache.GetUser(uid);
				if (cachedUser != null)
					return cachedUser;
			}

			var param = new JObject (
				new JProperty ("uid", uid)
				);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioUser> ("getUser", param);
			// Only non-null results are written back, so a null answer leaves any earlier cache
			// entry in place.
			if (result.Result != null)
				MelderioCache.SaveUser (result.Result);
			// On the offline path the method returns whatever MelderioCache.GetUser gives, which
			// the online branch treats as possibly null, so callers need to handle null from
			// either path.
			return result.Result;
		}

		/// <summary>
		/// Looks a user up through the same getUser RPC, but sends email instead of uid; there is
		/// no validation, connectivity check or caching, so every call goes to the network.
		/// </summary>
		public async static Task<MelderioUser> GetUserByEmail (string email)
		{
			var param = new JObject (
				new JProperty ("email", email)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioUser> ("getUser", param);
			return result.Result;
		}

		/// <summary>
		/// All five properties are always sent; uid and token default to null and then appear as
		/// JSON null values rather than being left out of the object.
		/// </summary>
		public async static Task<MelderioUser> SignupUser (string name, string email, string password, string uid = null, string token = null)
		{
			var param = new JObject (
				new JProperty ("name", name),
				new JProperty ("email", email),
				new JProperty ("password", password),
				new JProperty ("uid", uid),
				new JProperty ("token", token)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioUser> ("signupUser", param);
			return result.Result;
		}

		/// <summary>
		/// As with signup, a null token is sent as an explicit JSON null. The returned user is not
		/// saved to MelderioCache here.
		/// </summary>
		public async static Task<MelderioUser> LoginUser (string email, string password, string token = null)
		{
            var param = new JObject(
                new JProperty("email", email),
                new JProperty("password", password),
                new JProperty("token", token)
            );
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioUser> ("loginUser", param);

			return result.Result;
		}

		/// <summary>
		/// The result is typed as object, so the caller receives whatever Invoke deserializes
		/// without a specific shape.
		/// </summary>
		public async static Task<object> ForgotPassword (string email)
		{
			var param = new JObject (
				new JProperty ("email", email)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("forgotPassword", param);
			return result.Result;
		}

		public async static Task<object> SetDeviceName (string serialNumber, string name)
		{
			if (string.IsNullOrWhiteSpace (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}
			// Serial numbers may be 1 to 12 characters after the blank check: "ABC123" passes,
			// while a 13-character serial throws ArgumentOutOfRangeException before any request.
			// The same pair of checks guards every method whose parameter is named serialNumber.
			if (12 < serialNumber.Length) {
				throw new ArgumentOutOfRangeException ("serialNumber", "Wrong length");
			}
			// The device is addressed by the "sn" key; name is passed as given, and a null name is
			// sent as JSON null.
			var param = new JObject (
				new JProperty ("sn", serialNumber),
				new JProperty ("name", name)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("setDeviceName", param);
			return result.Result;
		}

		/// <summary>
		/// Same serial checks as SetDeviceName, then a single getDeviceName request; nothing is
		/// read from or written to the cache.
		/// </summary>
		public async static Task<string> GetDeviceName (string serialNumber)
		{
			if (string.IsNullOrWhiteSpace (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}
			if (12 < serialNumber.Length) {
				throw new ArgumentOutOfRangeException ("serialNumber", "Wrong length");
			}
			var param = new JObject (
				new JProperty ("sn", serialNumber)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<string> ("getDeviceName", param);
			return result.Result;
		}

		/// <summary>
		/// Returns the service's device record for the serial; no cache path, so each call goes to
		/// the network.
		/// </summary>
		public async static Task<MelderioDeviceInfo> GetDevice (string serialNumber)
		{
			if (string.IsNullOrWhiteSpace (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}
			if (12 < serialNumber.Length) {
				throw new ArgumentOutOfRangeException ("serialNumber", "Wrong length");
			}
			var param = new JObject (
				new JProperty ("sn", serialNumber)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioDeviceInfo> ("getDevice", param);
			return result.Result;
		}

		public async static Task<MelderioAddValuesResponse> AddValues(string serialNumber, Dictionary<int, MelderioValue[]> sensors)
		{
			if (string.IsNullOrWhiteSpace (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}
			if (12 < serialNumber.Length) {
				throw new ArgumentOutOfRangeException ("serialNumber", "Wrong length");
			}
			// Build a sensor obj.
			var sensorsObj = new JObject ();
			// sensors must be non-null; a null dictionary throws NullReferenceException here. Each
			// int key becomes a property name through ToString, so sensor 3 maps to "3", and
			// dictionary keys are unique, so JObject.Add never sees a duplicate name.
			foreach (var id in sensors.Keys) {
				var obj = new JArray ();
				// Only element [0] of each MelderioValue array is sent, wrapped in a one-element
				// JSON array; an empty array throws IndexOutOfRangeException. For {3: [a, b]} the
				// payload holds sensors {"3": [{ts: a.Timestamp, v: a.ValueC}]}.
				obj.Add (new JObject(
					new JProperty ("ts", sensors[id][0].Timestamp),
					new JProperty ("v", sensors[id][0].ValueC)
				));
				sensorsObj.Add (id.ToString(), obj);
			}

			// Build the parameters.
			var param = new JObject (
				new JProperty ("sn", serialNumber),
				new JProperty ("sensors", sensorsObj)
			);

			// The serial and the sensor object go out together in one addValues call; the typed
			// response is returned without caching.
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioAddValuesResponse> ("addValues", param);
			return result.Result;
		}

		/// <summary>
		/// The cache is keyed on every argument but cache, so a public-only fetch and an
		/// unrestricted fetch with the same other arguments each have their own cache entry.
		/// </summary>
		public async static Task<MelderioSession[]> GetSessions(string uid, bool activeOnly = false, int skip = 0, int limit = 4,
													 		bool includeFollowing = false, bool popular = false, bool publicOnly = false, bool cache = true)
		{
			// Validation runs first, so a blank uid throws even when the device is offline.
			if (string.IsNullOrWhiteSpace (uid)) {
				throw new ArgumentNullException ("uid");
			}

			// If we don't have a connection, just get what's cached. 
			if (!CrossConnectivity.Current.IsConnected)
				return MelderioCache.GetSessions (uid, activeOnly, skip, limit, includeFollowing, popular, publicOnly);

			// If we can load from cache, do that.
			if (cache) {
				// A non-null cache result returns at once. The same seven query arguments are
				// passed to the lookup, so skip 0 and skip 4 with limit 4 are looked up
				// separately, and only an exact match of every argument returns a hit.
				var sessionCache = MelderioCache.GetSessions (uid, activeOnly, skip, limit, includeFollowing, popular, publicOnly);
				if (sessionCache != null)
					return sessionCache;
			}

			// Get from the cloud.
			var param = new JObject (
				new JProperty ("uid", uid),
				new JProperty ("activeOnly", activeOnly),
				new JProperty ("limit", limit),
				new JProperty ("skip", skip),
				new JProperty ("includeFollowing", includeFollowing),
				new JProperty ("popular", popular)
			);
			// publicOnly is the one flag sent conditionally: when false, no "public" key is sent
			// at all rather than public: false, while the other flags are always present.
			if (publicOnly)
				param.Add (new JProperty ("public", true));

			var client = new JsonRpcWebClient (EndpointUri);
			// The write-back happens only for a non-null array; an empty array is non-null, so it
			// is saved and served as a hit on the next cached call with the same arguments.
			var result = await client.Invoke<MelderioSession[]> ("getSessions", param);

			// Save to cache.
			if (result.Result != null)
				MelderioCache.SaveSessions (result.Result, uid, activeOnly, skip, limit, includeFollowing, popular, publicOnly);
			return result.Result;
		}

		public async static Task<MelderioSession> GetSession (string sid)
		{
			// The blank check sits outside the try block, so a bad sid still throws instead of
			// becoming null.
			if (string.IsNullOrWhiteSpace (sid)) {
				throw new ArgumentNullException ("sid");
			}
			var param = new JObject (
				new JProperty ("sid", sid)
			);
			var client = new JsonRpcWebClient (EndpointUri);
            // This is the only method here that catches exceptions from Invoke: any failure is
            // logged with its message and turned into a null return, so null can mean either a
            // failed request or no session.
            try
            {
                var result = await client.Invoke<MelderioSession>("getSession", param);
                return result.Result;
            }
            catch (Exception e)
            {
                Log.WriteLine($"failed to get session from cloud {e.Message}");
                return null;
            }
		}

		/// <summary>
		/// Starts a session for the device serial; same serial rules as the other serialNumber
		/// methods, and the new session is not cached.
		/// </summary>
		public async static Task<MelderioSession> NewSession (string serialNumber)
		{
			if (string.IsNullOrWhiteSpace (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}
			if (12 < serialNumber.Length) {
				throw new ArgumentOutOfRangeException ("serialNumber", "Wrong length");
			}
			var param = new JObject (
				new JProperty ("sn", serialNumber)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioSession> ("newSession", param);
			return result.Result;
		}

		/// <summary>
		/// user may be null: the null-conditional reads send uid and token as JSON null instead of
		/// throwing, whereas the recipe methods read user.UID directly and throw
		/// NullReferenceException for a null user.
		/// </summary>
		public async static Task<MelderioSession> LikeSession (string sessionID, MelderioUser user)
		{
			var param = new JObject (
				new JProperty ("sid", sessionID),
				new JProperty ("uid", user?.UID),
				new JProperty ("token", user?.AuthToken)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioSession> ("likeSession", param);
			return result.Result;
		}

		/// <summary>
		/// Mirror of LikeSession with the same parameter set and the same null handling for user.
		/// </summary>
		public async static Task<MelderioSession> UnlikeSession (string sessionID, MelderioUser user)
		{
			var param = new JObject (
				new JProperty ("sid", sessionID),
				new JProperty ("uid", user?.UID),
				new JProperty ("token", user?.AuthToken)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioSession> ("unlikeSession", param);
			return result.Result;
		}

		/// <summary>
		/// Sends the comment text with the session id and the caller's credentials; a null user
		/// yields null uid and token instead of an exception.
		/// </summary>
		public async static Task<MelderioComment> AddComment (string sessionID, string comment, MelderioUser user)
		{
			var param = new JObject (
				new JProperty ("sid", sessionID),
				new JProperty ("comment", comment),
				new JProperty ("uid", user?.UID),
				new JProperty ("token", user?.AuthToken)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioComment> ("addComment", param);
			return result.Result;
		}

		/// <summary>
		/// Addresses the comment by both session id ("sid") and comment id ("cid"); user handling
		/// matches AddComment.
		/// </summary>
		public async static Task<object> DeleteComment (string sessionID, string commentID, MelderioUser user)
		{
			var param = new JObject (
				new JProperty ("sid", sessionID),
				new JProperty ("cid", commentID),
				new JProperty ("uid", user?.UID),
				new JProperty ("token", user?.AuthToken)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("deleteComment", param);
			return result.Result;
		}

		/// <summary>
		/// Same serial checks as the other serialNumber methods; the stop is keyed by device
		/// serial, not by session id.
		/// </summary>
		public async static Task<object> StopSession (string serialNumber)
		{
			if (string.IsNullOrWhiteSpace (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}
			if (12 < serialNumber.Length) {
				throw new ArgumentOutOfRangeException ("serialNumber", "Wrong length");
			}
			var param = new JObject (
				new JProperty ("sn", serialNumber)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("stopSession", param);
			return result.Result;
		}


        public async static Task<MelderioSession> DraftSession(string userID, MelderioSensor[] sensors)
        {
            // Only the user id is validated; the sensors array is optional.
            if (string.IsNullOrWhiteSpace(userID))
            {
                throw new ArgumentNullException("userID");
            }
            var param = new JObject(
                new JProperty("uid", userID)
            );
            // A null sensors array leaves the "sensors" key out entirely, while an empty array is
            // serialized by JArray.FromObject as [].
            if (sensors != null)
            {
                param.Add(new JProperty("sensors", JArray.FromObject(sensors)));
            }
            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioSession>("draftSession", param);
            return result.Result;
        }

        /// <summary>
        /// Sends only the user id; the same blank check as DraftSession applies.
        /// </summary>
        public async static Task<object> StopDraftSession(string userID)
        {
            if (string.IsNullOrWhiteSpace(userID))
            {
                throw new ArgumentNullException("userID");
            }
            var param = new JObject(
                new JProperty("uid", userID)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<object>("stopDraftSession", param);
            return result.Result;
        }


        /// <summary>
        /// sessionId is not validated here, unlike GetSession, so a null or blank id goes to the
        /// cache lookup and, on a miss, to the service.
        /// </summary>
        public async static Task<MelderioSensor[]> GetValues(string sessionId, bool cache = true)
		{
			// Load from cache if we can.
			if (!CrossConnectivity.Current.IsConnected)
				return MelderioCache.GetSensors (sessionId);
			// A non-null cached sensor array returns without a request; pass cache=false to force
			// a fetch, whose non-null result then replaces the cache entry.
			if (cache) {
				var sensorsCache = MelderioCache.GetSensors (sessionId);
				if (sensorsCache != null)
					return sensorsCache;
			}

			var param = new JObject (
				new JProperty ("sid", sessionId)
			);
			var client = new JsonRpcWebClient (EndpointUri);
			// The write-back is skipped for a null result, so an earlier cached array stays
			// available offline.
			var result = await client.Invoke<MelderioSensor[]> ("getValues", param);

			// Save to cache.
			if (result.Result != null)
				MelderioCache.SaveSensors (result.Result, sessionId);

			return result.Result;
		}

		public async static Task<object> EditSensor(string sessionId, MelderioSensor sensor)
		{
			// Only sensor is checked; sessionId is sent as given.
			if (sensor == null) {
				throw new ArgumentNullException ("sensor");
			}
			// Every goal, alert, name, notify and units field is sent on each edit, so fields the
			// caller did not touch are resent from the sensor object as they stand. sensor.ID is
			// converted to a string for "sensor_id".
			var param = new JObject (
								new JProperty ("sid", sessionId),
								new JProperty ("sensor_id", sensor.ID.ToString()),
								new JProperty ("goal", sensor.GoalC),
								new JProperty ("overAlert", sensor.OverAlertC),
								new JProperty ("underAlert", sensor.UnderAlertC),
								new JProperty ("stallAlert", sensor.StallAlert),
								new JProperty ("name", sensor.Name),
								new JProperty ("notifyInterval", sensor.NotifyInterval), 
								new JProperty ("notifyPadding", sensor.NotifyPadding),
                new JProperty("units", sensor.Units)
							);

			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("editSensor", param);
			return result.Result;
		}

		public async static Task<object> EditSession(MelderioSession session)
		{
			// session is dereferenced without a check, so null throws NullReferenceException.
			// Recipe is converted to a JObject when present and sent as null otherwise.
			var param = new JObject (
				new JProperty ("sid", session.SessionID),
				new JProperty ("title", session.Title),
				new JProperty ("notes", session.Notes),
                new JProperty ("meat", session.Meat),
                new JProperty ("cut", session.Cut),
                new JProperty ("weight", session.Weight),
                new JProperty ("thickness", session.Thickness),
                new JProperty ("quickstart", session.Quickstart),
                new JProperty ("recipe", session.Recipe != null ? JObject.FromObject(session.Recipe) : null),
				new JProperty ("public", session.Public)
			);

			// Update the cache.
			session.Cache ();

			// session.Cache() has already run by this point, so the local copy reflects the edit
			// whether or not this request succeeds.
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("editSession", param);
			return result.Result;
		}

		public async static Task<object> DeleteSession(string sessionId)
		{
			var param = new JObject (
				new JProperty ("sid", sessionId)
			);

			// Clear from the cache.
			MelderioCache.ClearSession (sessionId);

			// The cache entry was cleared before this request, so even if the delete fails the
			// session is absent locally until it is fetched again.
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("deleteSession", param);
			return result.Result;
		}

		public async static Task<object> EditUser(MelderioUser user)
		{
			// The auth token travels among the profile fields; user is dereferenced without a null
			// check.
			var param = new JObject (
				new JProperty ("uid", user.UID), 
				new JProperty ("name", user.Name),
				new JProperty ("location", user.Location),
				new JProperty ("bio", user.Bio),
				new JProperty ("email", user.Email),
				new JProperty ("units", user.Units),
				new JProperty ("publicByDefault", user.PublicByDefault),
				new JProperty ("token", user.AuthToken),
				new JProperty ("notifyInterval", user.NotifyInterval),
				new JProperty ("notifyPadding", user.NotifyPadding)
			);

			// Cache the user.
			MelderioCache.SaveUser (user);

			// The user was saved to MelderioCache before this request, so the local copy shows the
			// edit whether or not the service accepts it.
			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<object> ("editUser", param);
			return result.Result;
		}

		public async static Task<MelderioSearchResult[]> Search(string uid, string search, bool users, bool recipes)
		{
			// uid, the search text and both booleans are passed through unvalidated; the results
			// are not cached.
			var param = new JObject (
				new JProperty ("uid", uid),
				new JProperty ("search", search),
				new JProperty ("users", users),
				new JProperty ("recipes", recipes)
			);

			var client = new JsonRpcWebClient (EndpointUri);
			var result = await client.Invoke<MelderioSearchResult[]> ("search", param);
			return result.Result;
		}

		public async static Task<string> SetUserPhoto (MelderioUser user, string file)
		{
			var client = new JsonRpcWebClient (EndpointUri);
			var param = new JObject (
				new JProperty ("uid", user.UID),
				new JProperty ("token", user.AuthToken)
			);
			// First of two steps: setUserPhoto returns a PictureTarget whose URL is the upload
			// destination. If Result is null, the URL read below throws NullReferenceException
			// before any upload.
			var result = await client.Invoke<PictureTarget> ("setUserPhoto", param);

			var webClient = new System.Net.WebClient ();
			// The file is uploaded to that URL with a separate WebClient, outside the JSON-RPC
			// client.
			var response = await webClient.UploadFileTaskAsync (result.Result.URL, file);
			// The upload response bytes are decoded as ASCII and become the user's Picture; bytes
			// above 127 decode to "?". The updated user object is then cached and the same string
			// returned.
			user.Picture = System.Text.Encoding.ASCII.GetString (response);

			// Cache the user.
			MelderioCache.SaveUser (user);

			return user.Picture;
		}

		public async static Task<string> SetUserPhoto (MelderioUser user, byte[] data)
		{
			var client = new JsonRpcWebClient (EndpointUri);
			var param = new JObject (
				new JProperty ("uid", user.UID),
				new JProperty ("token", user.AuthToken)
			);
			var result = await client.Invoke<PictureTarget> ("setUserPhoto", param);

			// Save to temp file for upload
			var tempFile = Path.Combine (Path.GetTempPath (), user.UID + ".jpg");
			File.WriteAllBytes (tempFile, data);
			var webClient = new WebClient ();
			var response = await webClient.UploadFileTaskAsync (result.Result.URL, tempFile);

			// Remove the file & save cache.
			File.Delete (tempFile);
			// Decoding and caching follow the file overload: the response bytes become Picture as
			// ASCII text before the user is saved.
			user.Picture = System.Text.Encoding.ASCII.GetString (response);
			MelderioCache.SaveUser (user);

			return user.Picture;
		}

		public async static Task<object> FollowUser(MelderioUser user, MelderioUser followUser)
		{
			var client = new JsonRpcWebClient (EndpointUri);

			var param = new JObject (
				new JProperty ("uid", user.UID),
				new JProperty ("fuid", followUser.UID),
				new JProperty ("token", user.AuthToken)
			);

			// Clear followers count in cache.
			MelderioCache.ClearUser (user.UID);
			// Both users' cache entries are cleared before the request, so a later cached GetUser
			// for either does not return the copy from before the follow, even if this request
			// fails.
			MelderioCache.ClearUser (followUser.UID);

			var result = await client.Invoke<object> ("followUser", param);
			return result.Result;
		}

		public async static Task<object> UnfollowUser(MelderioUser user, MelderioUser unfollowUser)
		{
			var client = new JsonRpcWebClient (EndpointUri);

			var param = new JObject (
				new JProperty ("uid", user.UID),
				new JProperty ("fuid", unfollowUser.UID),
				new JProperty ("token", user.AuthToken)
			);

			// Clear followers count in cache.
			MelderioCache.ClearUser (user.UID);
			// Same clearing as FollowUser, for both the caller and the unfollowed user, again
			// before the request.
			MelderioCache.ClearUser (unfollowUser.UID);

			var result = await client.Invoke<object> ("unfollowUser", param);
			return result.Result;
		}

        #region "Lotus PI API"

        /// <summary>
        /// Returns a bare Task, so callers learn only that the call finished; sn is passed through
        /// without the blank or length checks used by the serialNumber methods.
        /// </summary>
        public async static Task LotusSetPWMDuty(string sn, int duty)
        {
            var client = new JsonRpcWebClient(EndpointUri);
            var param = new JObject(
                new JProperty("sn", sn),
                new JProperty("duty", duty)
            );
            var result = await client.Invoke<object>("setPWMDuty", param);
        }
        #endregion

		public async static Task<object> SubscribeNotifications(string uid, string deviceToken)
		{
			// Here "token" carries the deviceToken argument, not a user auth token as in the
			// social methods.
			var client = new JsonRpcWebClient (EndpointUri);
			var param = new JObject (
				new JProperty ("uid", uid),
				new JProperty ("token", deviceToken)
			);
			var result = await client.Invoke<object> ("subscribeNotifications", param);
			return result.Result;
		}

		public async static Task<object> UnsubscribeNotifications(string uid, string deviceToken)
		{
			// Same parameter shape as SubscribeNotifications, sent to the unsubscribe method.
			var client = new JsonRpcWebClient (EndpointUri);
			var param = new JObject (
				new JProperty ("uid", uid),
				new JProperty ("token", deviceToken)
			);
			var result = await client.Invoke<object> ("unsubscribeNotifications", param);
			return result.Result;
		}

		public async static Task<MelderioNotification[]> GetNotifications(string uid, bool cache = true)
		{
			// Load from cache if we can.
			if(!CrossConnectivity.Current.IsConnected)
				return MelderioCache.GetNotifications (uid);
			// uid is not validated; a non-null cached array returns without a request, and
			// cache=false forces a fetch.
			if (cache) {
				var notificationsCache = MelderioCache.GetNotifications (uid);
				if (notificationsCache != null)
					return notificationsCache;
			}

			var client = new JsonRpcWebClient (EndpointUri);
			var param = new JObject (
				new JProperty ("uid", uid)
			);
			// A non-null result replaces the cached notifications for uid so that the offline path
			// serves the latest list.
			var result = await client.Invoke<MelderioNotification[]> ("getNotifications", param);

			// Save to cache.
			if (result.Result != null)
				MelderioCache.SaveNotifications (result.Result, uid);

			return result.Result;
		}

		public async static Task<MelderioNotification[]> MarkNotificationsRead(string uid)
		{
			var client = new JsonRpcWebClient (EndpointUri);
			var param = new JObject (
				new JProperty ("uid", uid)
			);
			// The list returned by this call is written to the same cache entry that
			// GetNotifications reads, so the next cached read returns it without a request.
			var result = await client.Invoke<MelderioNotification[]> ("markNotificationsRead", param);

			// Save to cache.
			if (result.Result != null)
				MelderioCache.SaveNotifications (result.Result, uid);

			return result.Result;
		}

		/// <summary>
		/// Links a device with the specified serial to the user with the specified UID.
		/// </summary>
		public async static Task<object> LinkDevice(string serial, string uid)
		{
			// Only null is rejected; an empty or blank serial or uid passes, and the 12-character
			// serial limit used elsewhere is not applied.
			if (serial == null)
			{
				throw new ArgumentNullException("serial");
			}
			if (uid == null)
			{
				throw new ArgumentNullException("uid");
			}
			var param = new JObject(
				new JProperty("sn", serial),
				new JProperty("uid", uid)
			);

			// Clear from the cache.
			MelderioCache.ClearUser(uid);

			// ClearUser runs for uid before the request, so the cached user entry is dropped even
			// if linking then fails.
			var client = new JsonRpcWebClient(EndpointUri);
			var result = await client.Invoke<object>("linkDevice", param);
			return result.Result;
		}

		/// <summary>
		/// Unlinks a device with the specified serial to the user with the specified UID.
		/// </summary>
		public async static Task<object> UnlinkDevice(string serial, string uid)
		{
			if (serial == null)
			{
				throw new ArgumentNullException("serial");
			}
			if (uid == null)
			{
				throw new ArgumentNullException("uid");
			}
			var param = new JObject(
				new JProperty("sn", serial),
				new JProperty("uid", uid)
			);

			// Clear from the cache.
			MelderioCache.ClearUser(uid);

			// Same order as LinkDevice: the user's cache entry is cleared before the request is
			// sent.
			var client = new JsonRpcWebClient(EndpointUri);
			var result = await client.Invoke<object>("unlinkDevice", param);
			return result.Result;
		}

		public async static Task<Meat[]> GetMeats()
		{
			var client = new JsonRpcWebClient (EndpointUri);
			// Sends no parameters, using the same null-JObject form as Ping; the list is not
			// cached.
			var result = await client.Invoke<Meat[]> ("getMeats", (JObject)null);
			return result.Result;
		}

		public async static Task<MelderioFirmware> GetFirmware()
		{
			var client = new JsonRpcWebClient (EndpointUri);
			// Uses the first local device if there is one; with none, the null-conditional sends
			// sn as JSON null instead of throwing.
			var device = MelderioDevice.GetFirstLocalDevice ();
			// The app version comes from the IPackage implementation resolved through the
			// Xamarin.Forms DependencyService, and the beta flag from Settings.
			var package = DependencyService.Get<IPackage> ();
			var param = new JObject (
				new JProperty ("app", package.Version ()),
				new JProperty ("beta", Settings.Beta),
				new JProperty ("sn", device?.SerialNumber)
			);
			var result = await client.Invoke<MelderioFirmware> ("getFirmware", param);
			return result.Result;
		}

		public async static Task<byte[]> DownloadBootloader (string version, FirmwareUpdateProgressHandler progress = null)
		{
			// Firmware is fetched by a plain HTTP GET from CloudHost rather than through the RPC
			// endpoint; version "1.4" yields {CloudHost}/fw/bootloader_1.4.fw, with version
			// inserted as given.
			var uri = $"{CloudHost}/fw/bootloader_{version}.fw";
			Log.WriteLine ($"downloading bootloader fw {uri}");
			var client = new System.Net.WebClient ();
			if (progress != null)
			{
				// Each DownloadProgressChanged event forwards ProgressPercentage, a whole
				// percentage from 0 to 100; with no handler, no event is subscribed.
				client.DownloadProgressChanged += (sender, e) => {
					progress (e.ProgressPercentage);
				};
			}
			// The whole file is returned as a byte array once the download completes.
			return await client.DownloadDataTaskAsync (uri);

		}

		public async static Task<byte[]> DownloadMain(string version, FirmwareUpdateProgressHandler progress = null)
		{
			// Same pattern as DownloadBootloader with the "main_" file prefix; version "1.4"
			// yields {CloudHost}/fw/main_1.4.fw.
			var uri = $"{CloudHost}/fw/main_{version}.fw";
			Log.WriteLine ($"downloading main fw {uri}");
			var client = new System.Net.WebClient ();
			if (progress != null)
			{
				client.DownloadProgressChanged += (sender, e) => {
					progress (e.ProgressPercentage);
				};
			}
			return await client.DownloadDataTaskAsync (uri);
		}

		public async static Task<byte[]> DownloadWifi(string version, FirmwareUpdateProgressHandler progress = null)
		{
			// Same pattern again with the "wifi_" file prefix; progress is forwarded the same way.
			var uri = $"{CloudHost}/fw/wifi_{version}.fw";
			Log.WriteLine ($"downloading wifi fw {uri}");
			var client = new System.Net.WebClient();
			if (progress != null)
			{
				client.DownloadProgressChanged += (sender, e) => {
					progress (e.ProgressPercentage);
				};
			}
			return await client.DownloadDataTaskAsync(uri);
		}

        public async static Task<string> AddPicture(MelderioSession session, string file)
        {
            var client = new JsonRpcWebClient(EndpointUri);
            var param = new JObject(
                new JProperty("sid", session.SessionID)
            );
            // Same two-step upload as SetUserPhoto, keyed by session id; no credentials are sent
            // in this request.
            var result = await client.Invoke<PictureTarget>("addPicture", param);

            var webClient = new System.Net.WebClient();
            var response = await webClient.UploadFileTaskAsync(result.Result.URL, file);
            // The ASCII-decoded response is only returned: the session object is not changed and
            // nothing is cached.
            return System.Text.Encoding.ASCII.GetString(response);
        }

        public async static Task<object> RemovePicture(MelderioSession session, string url)
        {
            var client = new JsonRpcWebClient(EndpointUri);
            var param = new JObject(
                new JProperty("sid", session.SessionID),
                new JProperty("url", url)
            );
            // Invoke is typed as PictureTarget here, and that value is returned through the
            // object-typed task.
            var result = await client.Invoke<PictureTarget>("removePicture", param);
            return result.Result;
        }

        public async static Task<MelderioRecipe[]> GetRecipes(string uid, string meat = null, string cut = null, int skip = 0, int limit = 4,
                                                            bool includeFollowing = false, bool popular = false, bool cache = true)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                throw new ArgumentNullException("uid");
            }

            // If we don't have a connection, just get what's cached. 
            if (!CrossConnectivity.Current.IsConnected)
                return MelderioCache.GetRecipes(uid, meat, cut, skip, limit, includeFollowing, popular);

            // If we can load from cache, do that.
            if (cache)
            {
                // A non-null cached array returns at once; meat and cut are part of the lookup, so
                // a null meat and a given meat are looked up separately.
                var recipesCache = MelderioCache.GetRecipes(uid, meat, cut, skip, limit, includeFollowing, popular);
                if (recipesCache != null)
                    return recipesCache;
            }

            // Get from the cloud.
            var param = new JObject(
                new JProperty("uid", uid),
                new JProperty("meat", meat),
                new JProperty("cut", cut),
                new JProperty("limit", limit),
                new JProperty("skip", skip),
                new JProperty("includeFollowing", includeFollowing),
                new JProperty("popular", popular)
            );

            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioRecipe[]>("getRecipes", param);

            // Save to cache.
            if (result.Result != null)
                MelderioCache.SaveRecipes(result.Result, uid, meat, cut, skip, limit, includeFollowing, popular);
            // Only a non-null array is saved, under the same seven arguments used for the lookup.
            return result.Result;
        }

        public async static Task<int> GetRecipeCount(string uid, string meat = null, string cut = null)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                throw new ArgumentNullException("uid");
            }
            var param = new JObject(
                new JProperty("uid", uid),
                new JProperty("meat", meat),
                new JProperty("cut", cut)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            // No cache or connectivity path; every call asks the service for the count.
            var result = await client.Invoke<int>("getRecipeCount", param);        
            return result.Result;
                                                 
        }

        public async static Task<MelderioRecipe> GetRecipe(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException("id");
            }
            var param = new JObject(
                new JProperty("id", id)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            // Fetches one recipe by id with no caching, after the blank check.
            var result = await client.Invoke<MelderioRecipe>("getRecipe", param);
            return result.Result;
        }

        public async static Task<MelderioRecipe> NewRecipe(MelderioRecipe recipe, MelderioUser user)
        {
            // No id is sent, so the service decides the new recipe's identity; the recipe and the
            // user are both dereferenced without null checks.
            var param = new JObject(
                            new JProperty("meat", recipe.Meat),
                            new JProperty("cut", recipe.Cut),
                            new JProperty("title", recipe.Title),
                            new JProperty("ingredients", recipe.Ingredients),
                            new JProperty("instructions", recipe.Instructions),
                            new JProperty("source", recipe.Source),
                            new JProperty("estimated_time", recipe.EstimatedTime),
                            new JProperty("min_cooking_temp", recipe.MinCookingTemp),
                            new JProperty("max_cooking_temp", recipe.MaxCookingTemp),
                            new JProperty("final_temp", recipe.FinalTemp),
                            new JProperty("public", recipe.Public),
                            new JProperty("uid", user.UID),
                            new JProperty("token", user.AuthToken)

                        );

            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioRecipe>("newRecipe", param);
            return result.Result;
        }

        public async static Task<MelderioRecipe> EditRecipe(MelderioRecipe recipe, MelderioUser user)
        {
            // Sends the same fields as NewRecipe plus the recipe's id, so every field is resent on
            // each edit.
            var param = new JObject(
                            new JProperty("id", recipe.ID),
                            new JProperty("meat", recipe.Meat),
                            new JProperty("cut", recipe.Cut),
                            new JProperty("title", recipe.Title),
                            new JProperty("ingredients", recipe.Ingredients),
                            new JProperty("instructions", recipe.Instructions),
                            new JProperty("source", recipe.Source),
                            new JProperty("estimated_time", recipe.EstimatedTime),
                            new JProperty("min_cooking_temp", recipe.MinCookingTemp),
                            new JProperty("max_cooking_temp", recipe.MaxCookingTemp),
                            new JProperty("final_temp", recipe.FinalTemp),
                            new JProperty("public", recipe.Public),
                            new JProperty("uid", user.UID),
                            new JProperty("token", user.AuthToken)

                        );

            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioRecipe>("editRecipe", param);
            return result.Result;
        }

        public async static Task<string> AddPictureRecipe(MelderioRecipe recipe, string file)
        {
            var client = new JsonRpcWebClient(EndpointUri);
            var param = new JObject(
                new JProperty("id", recipe.ID)
            );
            // Same two-step upload as AddPicture, keyed by recipe id; the recipe object is not
            // changed.
            var result = await client.Invoke<PictureTarget>("addPictureRecipe", param);

            var webClient = new System.Net.WebClient();
            var response = await webClient.UploadFileTaskAsync(result.Result.URL, file);
            return System.Text.Encoding.ASCII.GetString(response);
        }

        public async static Task<object> RemovePictureRecipe(MelderioRecipe recipe, string url)
        {
            var client = new JsonRpcWebClient(EndpointUri);
            var param = new JObject(
                new JProperty("id", recipe.ID),
                new JProperty("url", url)
            );
            // As in RemovePicture, the typed result is returned through an object-typed task.
            var result = await client.Invoke<PictureTarget>("removePictureRecipe", param);
            return result.Result;
        }

        public async static Task<MelderioRecipe> DeleteRecipe(string id, MelderioUser user)
        {
            // user is dereferenced directly, so a null user throws before any request.
            var param = new JObject(
                new JProperty("id", id),
                new JProperty("uid", user.UID),
                new JProperty("token", user.AuthToken)
            );

            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioRecipe>("deleteRecipe", param);
            return result.Result;
        }

        public async static Task<MelderioRecipe> LikeRecipe(string ID, MelderioUser user)
        {
            // Unlike LikeSession, a null user throws NullReferenceException here instead of
            // sending null credentials.
            var param = new JObject(
                new JProperty("id", ID),
                new JProperty("uid", user.UID),
                new JProperty("token", user.AuthToken)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioRecipe>("likeRecipe", param);
            return result.Result;
        }

        public async static Task<MelderioRecipe> UnlikeRecipe(string ID, MelderioUser user)
        {
            // Mirror of LikeRecipe with the same parameters and null behavior.
            var param = new JObject(
                new JProperty("id", ID),
                new JProperty("uid", user.UID),
                new JProperty("token", user.AuthToken)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioRecipe>("unlikeRecipe", param);
            return result.Result;
        }

        public async static Task<MelderioComment> AddCommentRecipe(string ID, string comment, MelderioUser user)
        {
            // Same shape as AddComment but keyed by recipe id and requiring a non-null user.
            var param = new JObject(
                new JProperty("id", ID),
                new JProperty("comment", comment),
                new JProperty("uid", user.UID),
                new JProperty("token", user.AuthToken)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<MelderioComment>("addCommentRecipe", param);
            return result.Result;
        }

        public async static Task<object> DeleteCommentRecipe(string ID, string commentID, MelderioUser user)
        {
            // Addresses the comment by recipe id and "cid"; a null user throws before the request.
            var param = new JObject(
                new JProperty("id", ID),
                new JProperty("cid", commentID),
                new JProperty("uid", user.UID),
                new JProperty("token", user.AuthToken)
            );
            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<object>("deleteCommentRecipe", param);
            return result.Result;
        }

        public async static Task<string> DiagnosticReport(string ticketNumber, string name, string email, string uid, string description, string[] lokis, string[] debugLog, string[] ssids, string bleState, string[] bleDevices, string deviceInfo, string appVersion, string activeSession, string[] activeProbes)
        {
            // Each string[] given to JProperty becomes a JSON array, and a null array becomes JSON
            // null; the ssids argument is sent under the "wifiNetworks" key.
            var data = new JObject(
                new JProperty("ticket", ticketNumber),
                new JProperty("name", name),
                new JProperty("email", email),
                new JProperty("uid", uid),
                new JProperty("description", description),
                new JProperty("lokis", lokis),
                new JProperty("debugLog", debugLog),
                new JProperty("wifiNetworks", ssids),
                new JProperty("bleState", bleState),
                new JProperty("bleDevices", bleDevices),
                new JProperty("deviceInfo", deviceInfo),
                new JProperty("appVersion", appVersion),
                new JProperty("activeSession", activeSession),
                new JProperty("activeProbes", activeProbes)
            );

            var client = new JsonRpcWebClient(EndpointUri);
            var result = await client.Invoke<JObject>("diagnosticReport", data);
            // The response is read as a JObject, and its "id" property is returned as a string; a
            // null result or a null Result yields null instead of an exception.
            if (result != null && result.Result != null)
                return result.Result.GetValue("id").Value<string>();
            return null;
        }
    }
}
