/*
 * Holds a cooking recipe as exchanged in JSON with the cloud service, plus the operations that
 * change its likes, comments and pictures through MelderioCloud. Each changing method first awaits
 * the matching cloud call, then assigns a new array to the local property rather than resizing the
 * old one, then raises RecipeChanged so listeners refresh. Ownership comes from comparing the
 * stored user ID with the app's current user, and the temperature helpers derive display text and
 * a midpoint from the min and max values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Melderio
{
    /// <summary>
    /// Only properties marked JsonProperty are serialized; title, meat, cut and the three
    /// temperatures must be present when deserializing.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MelderioRecipe : IComments
    {
        /// <summary>
        /// Raised through OnRecipeChanged with only the recipe itself; the property name built by
        /// callers is not passed on, so listeners must reread whatever they show.
        /// </summary>
        public event RecipeChangedHandler RecipeChanged;

        /// <summary>
        /// Left out of the JSON while null, so a recipe without an ID serializes with no "id" key
        /// at all.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "title", Required = Required.Always)]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "ingredients", Required = Required.Default)]
        public string Ingredients { get; set; }

        [JsonProperty(PropertyName = "instructions", Required = Required.Default)]
        public string Instructions { get; set; }

        [JsonProperty(PropertyName = "source", Required = Required.Default)]
        public string Source { get; set; }

        [JsonProperty(PropertyName = "meat", Required = Required.Always)]
        public string Meat { get; set; }

        [JsonProperty(PropertyName = "cut", Required = Required.Always)]
        public string Cut { get; set; }

        [JsonProperty(PropertyName = "min_cooking_temp", Required = Required.Always)]
        public double MinCookingTemp { get; set; }

        [JsonProperty(PropertyName = "max_cooking_temp", Required = Required.Always)]
        public double MaxCookingTemp { get; set; }


        [JsonProperty(PropertyName = "final_temp", Required = Required.Always)]
        public double FinalTemp { get; set; }

        [JsonProperty(PropertyName = "estimated_time", Required = Required.Default)]
        public string EstimatedTime { get; set; }

        /// <summary>
        /// Compared against the current user's UID by Own; a recipe without it is never counted as
        /// the user's own.
        /// </summary>
        [JsonProperty(PropertyName = "uid", Required = Required.Default)]
        public string UserID { get; set; }

        [JsonProperty(PropertyName = "pictures", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string[] Pictures { get; set; }

        [JsonProperty(PropertyName = "likes", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string[] Likes { get; set; }

        [JsonProperty(PropertyName = "comments", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public MelderioComment[] Comments { get; set; }

        /// <summary>
        /// Being a bool, this is never null, so the ignore setting does not apply and false is
        /// written like true.
        /// </summary>
        [JsonProperty(PropertyName = "public", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool Public { get; set; }

        /// <summary>
        /// Shows one formatted value when min and max are equal, otherwise "min-max".
        /// </summary>
        public string CookingTempRange
        {
            get
            {
                if (MinCookingTemp != MaxCookingTemp)
                {
                    // Each end is converted and formatted on its own, e.g. min 100 and max 120
                    // give the two formatted values joined by a dash.
                    return MelderioValue.Convert(MinCookingTemp).Formatted(true) + "-" + MelderioValue.Convert(MaxCookingTemp).Formatted(true);
                }
                else
                {
                    return MelderioValue.Convert(MinCookingTemp).Formatted(true);
                }
            }
        }

        /// <summary>
        /// Midpoint of the range, e.g. 100 and 120 give 110.
        /// </summary>
        public double CookingTemp => MinCookingTemp + ((MaxCookingTemp - MinCookingTemp) / 2.0);

        public bool Own
        {
            get
            {
                var app = (App)Xamarin.Forms.Application.Current;
                // False when either the stored ID or the signed-in user is missing; the comparison
                // is an exact, case-sensitive string match.
                return UserID != null && app.User != null && UserID.Equals(app.User.UID);
            }
        }

        public async Task AddLike()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            // The local likes are replaced with the list the server returns rather than edited
            // locally.
            var recipe = await MelderioCloud.LikeRecipe(ID, app.User);
            this.Likes = recipe.Likes;
            OnRecipeChanged(new System.ComponentModel.PropertyChangedEventArgs("Likes"));
        }

        public async Task RemoveLike()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            // Mirrors AddLike: the server's answer replaces the whole Likes array.
            var recipe = await MelderioCloud.UnlikeRecipe(ID, app.User);
            this.Likes = recipe.Likes;
            OnRecipeChanged(new System.ComponentModel.PropertyChangedEventArgs("Likes"));
        }

        public async Task<MelderioComment> AddComment(string comment)
        {
            var app = (App)Xamarin.Forms.Application.Current;
            var ret = await MelderioCloud.AddCommentRecipe(ID, comment, app.User);
            // A null reply leaves Comments untouched, raises no event and is handed back to the
            // caller as is.
            if (ret != null)
            {
                if (Comments == null) { Comments = new MelderioComment[0]; }
                // Concat builds a new array, e.g. two existing comments plus the new one give an
                // array of three.
                Comments = Comments.Concat(new[] { ret }).ToArray();
                OnRecipeChanged(new System.ComponentModel.PropertyChangedEventArgs("Comments"));
            }
            return ret;
        }

        public async Task DeleteComment(string cid)
        {
            var app = (App)Xamarin.Forms.Application.Current;
            await MelderioCloud.DeleteCommentRecipe(ID, cid, app.User);
            // Assumes Comments is non-null here; InitComments or AddComment set it to an empty
            // array.
            Comments = Comments.Where(arg => !arg.CommentID.Equals(cid)).ToArray();
            OnRecipeChanged(new System.ComponentModel.PropertyChangedEventArgs("Comments"));
        }

        public MelderioComment[] GetComments()
        {
            // Returns the live array, which stays null until InitComments, AddComment or
            // deserialization sets it.
            return Comments;
        }

        public void InitComments()
        {
            if (Comments == null) {
                Comments = new MelderioComment[0];
            }
        }

        /// <summary>
        /// The name uses the current picture count, e.g. recipe "abc" with 2 pictures gives
        /// "abc_2.jpg".
        /// </summary>
        public string NextPictureFilename()
        {
            var count = 0;
            if (Pictures != null) {
                count = Pictures.Length;
            }
            return String.Format("{0}_{1}.jpg", ID, count);
        }

        /// <summary>
        /// Values starting with http are stored as given; anything else is uploaded first and its
        /// returned URL stored. Returns null for a duplicate or on failure.
        /// </summary>
        public async Task<string> AddPicture(string fileOrUrl)
        {
            try {
                var url = fileOrUrl;
                // The duplicate test compares the given text with stored entries exactly, so it
                // only catches a URL or value already present, not a local file whose uploaded URL
                // is already stored.
                if (Pictures != null && Pictures.FirstOrDefault(arg => arg.Equals(url)) != null) {
                    // don't add same pic twice
                    return null;
                }
                // The prefix test is case-insensitive and also matches https, so such values skip
                // the upload.
                if (!fileOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    url = await MelderioCloud.AddPictureRecipe(this, fileOrUrl);
                }
                if (Pictures == null) {
                    Pictures = new string[1];
                    Pictures[0] = url;
                } else {
                    Pictures = Pictures.Concat(new[] { url }).ToArray();
                }
                OnRecipeChanged(new System.ComponentModel.PropertyChangedEventArgs("Pictures"));
                return url;
            } catch (Exception e) {
                // An upload failure leaves Pictures as it was and raises no RecipeChanged.
                Log.WriteLine(String.Format("Failed to add picture {0}", e.Message));
            }
            return null;
        }

        public async Task RemovePicture(string url)
        {
            try {
                await MelderioCloud.RemovePictureRecipe(this, url);
                if (Pictures != null) {
                    // Except drops every entry equal to url and also collapses any other
                    // duplicates in the list.
                    Pictures = Pictures.Except(new[] { url }).ToArray();
                }
            } catch (Exception e) {
                Log.WriteLine(String.Format("Failed to remove picture {0}", e.Message));
            }
            // Raised even if removal failed, so listeners refresh in both cases.
            OnRecipeChanged(new System.ComponentModel.PropertyChangedEventArgs("Pictures"));
        }

        public void OnRecipeChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The null check covers a recipe with no subscribers, where raising the event would
            // otherwise throw.
            if (RecipeChanged != null)
                RecipeChanged(this);
        }

        public static MelderioRecipe QuickstartRecipe()
        {
            // Has no ID and no user ID, so it serializes without an id and Own is false for it.
            var recipe = new MelderioRecipe() {
                Meat = "quickstart",
                Cut = "quickstart",
                Title = "Quickstart",
                FinalTemp = MelderioValue.ToCelsius(160)
            };

            // Min and max are set equal, so CookingTempRange shows a single value.
            recipe.MinCookingTemp = recipe.MaxCookingTemp = MelderioValue.ToCelsius(350);
            return recipe;
        }
    }
}
