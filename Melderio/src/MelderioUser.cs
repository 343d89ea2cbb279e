/*
 * Holds the JSON-mapped user record and the operations that keep the app-wide current user, the
 * local cache and the cloud in step. Under OptIn serialization only members marked JsonProperty
 * are read or written, so Notifications and RecipeCount live only in memory. SetAppUser replaces
 * App.User, unsubscribing the old user's device token when the identity changes, then stores the
 * new user in MelderioCache and Settings and raises NotifyUserChanged. Most instance methods call
 * MelderioCloud first and change local state only after that call succeeds. Errors are logged and
 * reported through the return value or unchanged fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Melderio
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioUser
    {
        /// <summary>
        /// Required.Always makes Json.NET throw during deserialization when "uid" is absent or
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "uid", Required = Required.Always)]
        public string UID { get; set; }

        /// <summary>
        /// Starts empty, so a payload with no "lokis" gives a user with no devices.
        /// </summary>
        [JsonProperty(PropertyName = "lokis", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> Lokis { get; set; } = new List<string>();

        /// <summary>
        /// Ignore on both handlings means a null name is omitted when writing, and a JSON null
        /// leaves the property as it was when reading.
        /// </summary>
        [JsonProperty(PropertyName = "name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "email", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "bio", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Bio { get; set; }

        [JsonProperty(PropertyName = "location", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Location { get; set; }

        [JsonProperty(PropertyName = "units", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Units { get; set; }

        [JsonProperty(PropertyName = "following", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] Following { get; set; }

        [JsonProperty(PropertyName = "followers", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] Followers { get; set; }

        [JsonProperty(PropertyName = "picture", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Picture { get; set; }

        /// <summary>
        /// With DefaultValueHandling.Ignore, false equals the default, so it is never written: a
        /// user set to not public is sent without the key rather than as false.
        /// </summary>
        [JsonProperty(PropertyName = "publicByDefault", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool PublicByDefault { get; set; }

        [JsonProperty(PropertyName = "authToken", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AuthToken { get; set; }

        /// <summary>
        /// No DefaultValueHandling here, so zero is still written out, unlike the bool above.
        /// </summary>
        [JsonProperty(PropertyName = "notifyInterval", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public long NotifyInterval { get; set; }

        [JsonProperty(PropertyName = "notifyPadding", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public long NotifyPadding { get; set; }

        /// <summary>
        /// Not marked JsonProperty, so it is never serialized; GetNotifications fills it.
        /// </summary>
        public MelderioNotification[] Notifications;
        public int RecipeCount = 0;

        /// <summary>
        /// Returns null when no user has been set on the app.
        /// </summary>
        public static MelderioUser GetAppUser()
        {
            return (App.Current as App).User;
        }

        public static async Task SetAppUser(MelderioUser user)
        {
            var app = App.Current as App;
            if (app.User != null)
            {
                // Unsubscribes only when the user is cleared or replaced by a different UID;
                // setting the same UID again keeps the subscription. UnsubscribeNotifications
                // swallows its errors, so a failed unsubscribe never blocks the switch.
                if ((user != null && app.User.UID != user.UID) || user == null)
                {
                    await app.User.UnsubscribeNotifications(app.DeviceToken);
                }

            }
            // App.User is assigned before the cache and Settings writes, so anything reading it
            // during those writes sees the new user.
            app.User = user;
            if (user != null)
            {
                MelderioCache.SaveUser(user);
                // A blank token leaves the previously stored Settings.AuthToken in place.
                if (!string.IsNullOrWhiteSpace(user.AuthToken))
                {
                    Settings.AuthToken = user.AuthToken;
                }

                Settings.UserID = user.UID;
                // Any other Units value, including null, leaves Settings.Units unchanged.
                if (user.Units == "metric")
                    Settings.Units = Settings.UnitsValue.Metric;
                else if (user.Units == "imperial")
                    Settings.Units = Settings.UnitsValue.Imperial;
            }
            else
            {
                // Clearing the user resets only the stored UserID here; Settings.AuthToken is not
                // touched.
                Settings.UserID = null;
            }
            app.NotifyUserChanged();
        }

        /// <summary>
        /// A user counts as registered only when Email is non-blank.
        /// </summary>
        public bool IsRegistered { get { return !string.IsNullOrWhiteSpace(this.Email); } }

        public async Task SubscribeNotifications(string token)
        {
            try
            {
                await MelderioCloud.SubscribeNotifications(this.UID, token);
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to subscribe for notifications {0}", e.Message));
            }
        }
        public async Task UnsubscribeNotifications(string token)
        {
            try
            {
                await MelderioCloud.UnsubscribeNotifications(this.UID, token);
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to unsubscribe for notifications {0}", e.Message));
            }
        }

        /// <summary>
        /// On failure Notifications keeps its previous value, which may still be null.
        /// </summary>
        public async Task GetNotifications(bool cache = true)
        {
            try
            {
                this.Notifications = await MelderioCloud.GetNotifications(this.UID, cache);
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to get notifications {0}", e.Message));
            }
        }

        /// <summary>
        /// Every local notification is marked read, but the cloud is called only if at least one
        /// was unread. Errors from that call are not caught here, and by then the local flags are
        /// already set.
        /// </summary>
        public async Task MarkNotificationsRead()
        {
            var anyUnread = false;
            if (this.Notifications != null)
            {
                foreach (var n in this.Notifications)
                {
                    if (!n.Read)
                        anyUnread = true;
                    n.Read = true;
                }
            }
            if (anyUnread)
                await MelderioCloud.MarkNotificationsRead(this.UID);
        }

        /// <summary>
        /// A null device gives false rather than throwing.
        /// </summary>
        public bool HasMelderio(MelderioDevice melderio)
        {
            return melderio != null && HasMelderio(melderio.SerialNumber);
        }

        public bool HasMelderio(string sn)
        {
            return Lokis.Contains(sn);
        }

        /// <summary>
        /// The cache is written only when the serial is new, so duplicates never enter Lokis.
        /// </summary>
        public void AddMelderio(string sn)
        {
            if (!HasMelderio(sn))
            {
                Lokis.Add(sn);
                MelderioCache.SaveUser(this);
            }
        }

        /// <summary>
        /// Removes the first matching serial and saves the cache even when nothing was removed.
        /// </summary>
        public void RemoveMelderio(string sn)
        {
            Lokis.Remove(sn);
            MelderioCache.SaveUser(this);
        }

        /// <summary>
        /// Picture is replaced by the value the cloud returns. The entire FFImageLoading memory and
        /// disk caches are then cleared, not just this image, so views reload it. On failure
        /// Picture is unchanged and the old value is returned.
        /// </summary>
        public async Task<string> SetPicture(string fileOrUrl)
        {
            try
            {
                this.Picture = await MelderioCloud.SetUserPhoto(this, fileOrUrl);
                FFImageLoading.ImageService.Instance.InvalidateMemoryCache();
                await FFImageLoading.ImageService.Instance.InvalidateDiskCacheAsync();
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("Failed to set user photo {0}", e.Message));
            }
            return this.Picture;
        }

        public async Task<string> SetPicture(byte[] data)
        {
            try
            {
                // A null array throws here and lands in the catch, which leaves Picture unchanged.
                Log.WriteLine($"set Picture len {data.Length}");
                this.Picture = await MelderioCloud.SetUserPhoto(this, data);
                FFImageLoading.ImageService.Instance.InvalidateMemoryCache();
                await FFImageLoading.ImageService.Instance.InvalidateDiskCacheAsync();
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("Failed to set user photo {0}", e.Message));
            }
            return this.Picture;
        }

        public async Task<bool> UnfollowUser(MelderioUser fuser)
        {
            try
            {
                // Local lists change only after the cloud call succeeds. Except also drops
                // duplicates, so Following ["a","b","a"] unfollowing "b" becomes ["a"].
                await MelderioCloud.UnfollowUser(this, fuser);
                if (Following == null)
                {
                    Following = new string[0];
                }
                // Rebuilds Following without the other user's UID, treating a null list as empty.
                this.Following = Following.Except(new string[] { fuser.UID }).ToArray();
                // Mirrors the change on the other user's Followers, treating null as empty.
                fuser.Followers = (fuser.Followers ?? new string[0]).Except(new string[] { this.UID }).ToArray();
                // Both users are saved so the cached copies match the new relationship.
                MelderioCache.SaveUser(fuser);
                MelderioCache.SaveUser(this);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to unfollow user {0}", e.Message));
                return false;
            }
        }

        public async Task<bool> FollowUser(MelderioUser fuser)
        {
            try
            {
                await MelderioCloud.FollowUser(this, fuser);
                if (this.Following == null)
                {
                    this.Following = new string[0];
                }
                // Concat does not check for an existing UID, so Following ["a"] plus "a" becomes
                // ["a","a"].
                this.Following = Following.Concat(new[] { fuser.UID }).ToArray();
                // Adds this user's UID to the other user's Followers, starting from an empty array
                // when it is null.
                fuser.Followers = (fuser.Followers ?? new string[0]).Concat(new[] { this.UID }).ToArray();
                // Both users are cached only after both arrays have been updated.
                MelderioCache.SaveUser(fuser);
                MelderioCache.SaveUser(this);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to follow user {0}", e.Message));
                return false;
            }
        }


    }
}
