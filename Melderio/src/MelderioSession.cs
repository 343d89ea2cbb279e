/*
 * Holds one cook session as the cloud stores it, plus values derived from those fields, and the
 * actions that change it on the cloud and then locally. StartNew and QuickstartSession start a
 * cook either on the first local device or as a cloud draft, and register the result in
 * app.ActiveSessions. Polling depends on that registration and on at least one entry in
 * ProbeUpdatedListeners. Each tick fetches readings, hands them to the app and then reports each
 * probe with a reading to every listener. Likes, comments and pictures call the cloud first,
 * replace the local array and then raise SessionChanged with the property's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// One cook. Only properties marked JsonProperty are serialized; the rest is derived from
    /// them or kept in memory.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioSession : IComments
    {
        /// <summary>
        /// Raised with "Likes", "Comments" or "Pictures" after the matching array has been
        /// replaced, on whichever thread finished the cloud call.
        /// </summary>
        public event Action<MelderioSession, string> SessionChanged;

        /// <summary>
        /// Polling stops at the first tick that finds this list empty. updateValues iterates over a
        /// copy, so a listener may remove itself while it is being called.
        /// </summary>
        public List<Action<MelderioProbe>> ProbeUpdatedListeners { get; } = new List<Action<MelderioProbe>>();

        [JsonProperty(PropertyName = "sid", Required = Required.Default)]
        public string SessionID { get; set; }

        [JsonProperty(PropertyName = "sn", Required = Required.Default)]
        public string MelderioSerialNumber { get; set; }

        [JsonProperty(PropertyName = "ts", Required = Required.Default)]
        public long Timestamp { get; set; }

        [JsonProperty(PropertyName = "title", Required = Required.Default)]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "notes", Required = Required.Default)]
        public string Notes { get; set; }

        [JsonProperty(PropertyName = "meat", Required = Required.Default)]
        public string Meat { get; set; }

        [JsonProperty(PropertyName = "cut", Required = Required.Default)]
        public string Cut { get; set; }

        [JsonProperty(PropertyName = "weight", Required = Required.Default)]
        public double Weight { get; set; }

        [JsonProperty(PropertyName = "thickness", Required = Required.Default)]
        public double Thickness { get; set; }

        [JsonProperty(PropertyName = "quickstart", Required = Required.Default)]
        public bool Quickstart { get; set; }

        [JsonProperty(PropertyName = "recipe", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public MelderioRecipe Recipe { get; set; }

        [JsonProperty(PropertyName = "public", Required = Required.Default)]
        public bool Public { get; set; }

        [JsonProperty(PropertyName = "users", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string[] Users { get; set; }

        [JsonProperty(PropertyName = "likes", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string[] Likes { get; set; }

        [JsonProperty(PropertyName = "comments", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public MelderioComment[] Comments { get; set; }

        [JsonProperty(PropertyName = "pictures", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string[] Pictures { get; set; }

        /// <summary>
        /// The empty array lets Probes and UpdateSensors work before any sensor arrives;
        /// NullValueHandling.Ignore also makes Json.NET skip a null "sensors" on reading, so the
        /// default is kept.
        /// </summary>
        [JsonProperty(PropertyName = "sensors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public MelderioSensor[] Sensors { get; set; } = new MelderioSensor[0];

        /// <summary>
        /// DateUtil.FromJsTime turns the stored number into a DateTime, which is then shown in the
        /// device's local time.
        /// </summary>
        public DateTime Date => DateUtil.FromJsTime(Timestamp).ToLocalTime();

        public string TitleUpper => Title?.ToUpperInvariant();

        /// <summary>
        /// Time since the session started, e.g. "26:03:09" after a day and two hours.
        /// </summary>
        public string ElapsedTime
        {
            get
            {
                // If Timestamp lies in the future, the span is negative and the fields below come
                // out negative.
                var ts = DateTime.UtcNow - DateUtil.FromJsTime(Timestamp);
                // Hours are TotalHours truncated, so they keep counting past 24 instead of rolling
                // into days; minutes and seconds are the remaining components.
                return string.Format("{0:D2}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            }
        }

        public bool Own
        {
            get
            {
                var app = (App)Xamarin.Forms.Application.Current;
                // False when there is no Users list or no signed-in user; otherwise it checks
                // whether the signed-in user's UID is among Users.
                return Users != null && app.User != null && Users.Contains(app.User.UID);
            }
        }

        /// <summary>
        /// One probe per even sensor ID, with sensor ID+1 as its air sensor when present.
        /// </summary>
        public List<MelderioProbe> Probes
        {
            get
            {
                // Each read builds new MelderioProbe objects. For example, sensor IDs 0, 1, 2 and
                // 5 give a probe for 0 with air sensor 1, and a probe for 2 with no air sensor; 5
                // has no even partner and appears in no probe.
                return Sensors.Where(arg => arg.ID % 2 == 0).Select(arg => new MelderioProbe {
                    Main = arg,
                    Air = Sensors.FirstOrDefault(air => air.ID == arg.ID + 1),
                    Session = this
                }).ToList();
            }
        }

        /// <summary>
        /// Written only by PopulateRegisteredUsers.
        /// </summary>
        List<MelderioUser> registeredUsers;

        /// <summary>
        /// Null only while there are Users that PopulateRegisteredUsers has not resolved yet; the
        /// pages test for that null to start the lookup.
        /// </summary>
        public List<MelderioUser> RegisteredUsers => registeredUsers ?? (Users == null ? new List<MelderioUser>() : null);

        public override string ToString()
        {
            return Title;
        }

        public static MelderioSession New()
        {
            // Only the start time is set; the session is neither sent to the cloud nor added to
            // ActiveSessions.
            return new MelderioSession { Timestamp = DateUtil.ToJsTime(DateTime.UtcNow) };
        }

        /// <summary>
        /// Starts the cook on the first local device, or opens a draft session when there is none.
        /// Returns null on failure.
        /// </summary>
        public static async Task<MelderioSession> StartNew(MelderioSensor[] sensors)
        {
            var app = (App)Xamarin.Forms.Application.Current;
            try
            {
                // A local device takes precedence; the draft below is used only when there is
                // none.
                var device = MelderioDevice.GetFirstLocalDevice();
                if (device != null)
                {
                    return await start(device, sensors);
                }
                // Needs a signed-in user: with app.User null this throws, and the catch below
                // turns that into a null result.
                var session = await MelderioCloud.DraftSession(app.User.UID, sensors);
                // Registering here is what lets poll keep the session's timer running.
                app.ActiveSessions[session.SessionID] = session;
                return session;
            }
            catch (Exception e)
            {
                Log.WriteLine(String.Format("Failed to start session {0}", e.Message));
            }
            return null;
        }

        /// <summary>
        /// Sets up the given session, or a new one on the first local device, as a quickstart.
        /// False when there is no device to start on or the start failed.
        /// </summary>
        public static async Task<bool> QuickstartSession(MelderioSession session)
        {
            var app = (App)Xamarin.Forms.Application.Current;
            var recipe = MelderioRecipe.QuickstartRecipe();
            // Air alerts bracket the cooking temperature, e.g. CookingTemp 110 with an
            // AirAlertWindow of 10 passes 100 and 120.
            var sensors = MelderioSensor.SensorTemplate(recipe.FinalTemp, recipe.CookingTemp - MelderioSensor.AirAlertWindow, recipe.CookingTemp + MelderioSensor.AirAlertWindow, false);
            try
            {
                // Unlike StartNew, there is no draft fallback here: without a device the
                // quickstart fails.
                if (session == null)
                {
                    var device = MelderioDevice.GetFirstLocalDevice();
                    if (device == null)
                    {
                        return false;
                    }
                    session = await start(device, sensors);
                }
                else
                {
                    // An existing session keeps its ID and registration; only its sensors are
                    // rewritten.
                    await session.editSensors(sensors);
                }
                // These fields are set locally and then sent together in the single EditSession
                // call below.
                session.Title = recipe.Title;
                session.Meat = recipe.Meat;
                session.Cut = recipe.Cut;
                session.Quickstart = true;
                session.Recipe = recipe;
                // Without a signed-in user the quickstart is private.
                session.Public = app.User != null && app.User.PublicByDefault;
                await MelderioCloud.EditSession(session);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteLine(String.Format("Failed to start quickstart {0}", e.Message));
            }
            return false;
        }

        /// <summary>
        /// A park-mode device has no client; its readings reach the new session through the relay.
        /// </summary>
        static async Task<MelderioSession> start(MelderioDevice device, MelderioSensor[] sensors)
        {
            if (device.Client != null)
            {
                // The device is started before the cloud session exists.
                await device.Client.Start();
            }
            var session = await MelderioCloud.NewSession(device.SerialNumber);
            // Sensors can only be edited once NewSession has supplied the SessionID they are filed
            // under.
            await session.editSensors(sensors);
            ((App)Xamarin.Forms.Application.Current).ActiveSessions[session.SessionID] = session;
            return session;
        }

        async Task editSensors(MelderioSensor[] sensors)
        {
            foreach (var sensor in sensors)
            {
                // Edits run one after another; the first one that throws stops the rest and passes
                // the exception to the caller.
                await MelderioCloud.EditSensor(SessionID, sensor);
            }
        }

        /// <summary>
        /// True while the 5-second timer is running; poll rewrites it on every tick.
        /// </summary>
        bool polling;

        /// <summary>
        /// Polls the cloud every 5 seconds until no listener is left or the session is no longer
        /// active. A call while polling does nothing.
        /// </summary>
        public void StartPolling()
        {
            // Because of the short-circuit, poll is not run again while polling is already true.
            // Otherwise the first poll runs at once, and the timer starts only if that poll finds
            // listeners and an active session.
            if (polling || !poll())
            {
                return;
            }
            // Xamarin.Forms repeats the callback for as long as it returns true, so poll returning
            // false ends the timer.
            Device.StartTimer(TimeSpan.FromSeconds(5), poll);
        }

        bool poll()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            polling = ProbeUpdatedListeners.Count > 0 && app.ActiveSessions.ContainsKey(SessionID);
            if (polling)
            {
                // The fetch runs on the thread pool and is not awaited. A slow cloud can therefore
                // overlap fetches from successive ticks, and listeners are called off the UI
                // thread.
                Task.Factory.StartNew(updateValues);
            }
            return polling;
        }

        /// <summary>
        /// Listeners hear only of probes with a reading, so a card appears as its probe reports in.
        /// </summary>
        async Task updateValues()
        {
            try
            {
                var app = (App)Xamarin.Forms.Application.Current;
                // The fetched sensors go to the app, not to UpdateSensors. The probes below read
                // this session's Sensors as they stand after that call.
                app.UpdateSessionValues(SessionID, await MelderioCloud.GetValues(SessionID, false));
                foreach (var probe in Probes.Where(arg => arg.Main.Last != null))
                {
                    foreach (var listener in ProbeUpdatedListeners.ToArray())
                    {
                        listener(probe);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed fetch is only logged; the timer still fires again five seconds later.
                Log.WriteLine(String.Format("Failed to poll session {0}", e.Message));
            }
        }

        public async Task GetValues(bool cache)
        {
            var sensors = await MelderioCloud.GetValues(SessionID, cache);
            // A null result leaves the current sensors as they are.
            if (sensors != null)
            {
                UpdateSensors(sensors);
            }
        }

        /// <summary>
        /// Sensors are matched by ID: known ones take the new readings and settings, unknown ones
        /// are appended.
        /// </summary>
        public void UpdateSensors(MelderioSensor[] sensors)
        {
            foreach (var sensor in sensors)
            {
                // Matched by ID. For example, existing sensors 0 and 1 with incoming sensors 1 and
                // 2 update 1 in place and append 2, giving 0, 1, 2.
                var known = Sensors.FirstOrDefault(arg => arg.ID == sensor.ID);
                if (known != null)
                {
                    known.UpdateFromSensor(sensor);
                }
                else
                {
                    // Appending creates a new array each time, so code holding the old Sensors
                    // array does not see added sensors.
                    Sensors = Sensors.Append(sensor).ToArray();
                }
            }
        }

        public void Cache()
        {
            MelderioCache.SaveSession(this);
        }

        /// <summary>
        /// Keeps the users with an email; a failed lookup leaves the list as far as it got.
        /// </summary>
        public async Task PopulateRegisteredUsers()
        {
            // The list is assigned only at the end, so RegisteredUsers stays null while the lookup
            // runs. With Users null, the foreach throws, the catch logs it and the result is an
            // empty list.
            var users = new List<MelderioUser>();
            try
            {
                foreach (var uid in Users)
                {
                    var user = await MelderioCloud.GetUser(uid);
                    if (user != null && user.IsRegistered)
                    {
                        users.Add(user);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(String.Format("Failed to get session users {0}", e.Message));
            }
            registeredUsers = users;
        }

        public async Task AddLike()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            // The local likes are replaced with the list the server returns.
            var session = await MelderioCloud.LikeSession(SessionID, app.User);
            // The returned session's list replaces the local one. If the call throws, Likes is
            // unchanged and no event is raised.
            this.Likes = session.Likes;
            OnSessionChanged("Likes");
        }

        public async Task RemoveLike()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            var session = await MelderioCloud.UnlikeSession(SessionID, app.User);
            this.Likes = session.Likes;
            OnSessionChanged("Likes");
        }

        public async Task<MelderioComment> AddComment(string comment)
        {
            var app = (App)Xamarin.Forms.Application.Current;
            // A null result leaves Comments unchanged, raises no event and is passed on to the
            // caller.
            var ret = await MelderioCloud.AddComment(SessionID, comment, app.User);
            if (ret != null)
            {
                if (Comments == null) { Comments = new MelderioComment[0]; }
                Comments = Comments.Concat(new[] { ret }).ToArray();
                OnSessionChanged("Comments");
            }
            return ret;
        }

        public async Task DeleteComment(string cid)
        {
            var app = (App)Xamarin.Forms.Application.Current;
            // The cloud delete runs first; if it throws, the local list and the event are skipped.
            await MelderioCloud.DeleteComment(SessionID, cid, app.User);
            // Comments is non-null here; InitComments or AddComment set it.
            Comments = Comments.Where(arg => !arg.CommentID.Equals(cid)).ToArray();
            OnSessionChanged("Comments");
        }

        public MelderioComment[] GetComments()
        {
            // May be null until InitComments or AddComment has run.
            return Comments;
        }

        public void InitComments()
        {
            if (Comments == null) {
                Comments = new MelderioComment[0];
            }
        }

        /// <summary>
        /// The name uses the current picture count, e.g. session "abc" with 2 pictures gives
        /// "abc_2.jpg".
        /// </summary>
        public string NextPictureFilename()
        {
            var count = 0;
            if (Pictures != null) {
                count = Pictures.Length;
            }
            return String.Format("{0}_{1}.jpg", SessionID, count);
        }

        public async Task<string> AddPicture(string fileOrUrl)
        {
            try {
                var url = fileOrUrl;
                // Duplicates are found by exact, case-sensitive string equality against the stored
                // entries.
                if (Pictures != null && Pictures.FirstOrDefault(arg => arg.Equals(url)) != null) {
                    // don't add same pic twice
                    return null;
                }
                // Any value not starting with "http" in any case, which also covers "https", is
                // taken as a local file and uploaded; the URL the cloud returns is what gets
                // stored.
                if (!fileOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    url = await MelderioCloud.AddPicture(this, fileOrUrl);
                }
                if (Pictures == null) {
                    Pictures = new[] { url };
                } else {
                    Pictures = Pictures.Concat(new[] { url }).ToArray();
                }
                OnSessionChanged("Pictures");
                return url;
            } catch (Exception e) {
                // On failure nothing is added, no event is raised and null is returned.
                Log.WriteLine(String.Format("Failed to add picture {0}", e.Message));
            }
            return null;
        }

        public async Task RemovePicture(string url)
        {
            try {
                // Removal happens on the cloud first; if that throws, the local list stays as it
                // is.
                await MelderioCloud.RemovePicture(this, url);
                if (Pictures != null) {
                    // Except yields distinct elements, so besides removing url it also collapses
                    // any repeated entries into one.
                    Pictures = Pictures.Except(new[] { url }).ToArray();
                }
            } catch (Exception e) {
                Log.WriteLine(String.Format("Failed to remove picture {0}", e.Message));
            }
            // Outside the try, so listeners hear of a removal even when the cloud call failed.
            OnSessionChanged("Pictures");
        }

        void OnSessionChanged(string property)
        {
            // Handlers run synchronously, before the calling method returns.
            SessionChanged?.Invoke(this, property);
        }
    }
}
