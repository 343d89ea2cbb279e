/*
 * Models one notification as received in JSON and turns it into app behaviour. Navigate opens the
 * page for the item it refers to, Date converts its millisecond timestamp, and Icon picks an image
 * from its type. Type selects the kind of target and TypeID carries that target's id.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Melderio
{
	[JsonObject(MemberSerialization.OptIn)]
	public class MelderioNotification
	{
		/// <summary>
		/// The five fields marked Always must be present and non-null in the JSON or
		/// deserialization throws; type and type_id may be absent.
		/// </summary>
		[JsonProperty(PropertyName = "title", Required = Required.Always)]
		public string Title { get; set; }
		[JsonProperty(PropertyName = "body", Required = Required.Always)]
		public string Body { get; set; }
		[JsonProperty(PropertyName = "sent", Required = Required.Always)]
		public bool Sent { get; set; }
		[JsonProperty(PropertyName = "read", Required = Required.Always)]
		public bool Read { get; set; }
		[JsonProperty(PropertyName = "ts", Required = Required.Always)]
		public long Timestamp { get; set; }
		[JsonProperty(PropertyName = "type", Required = Required.Default)]
		public string Type { get; set; }
		[JsonProperty(PropertyName = "type_id", Required = Required.Default)]
		public string TypeID { get; set; }

		public async Task Navigate(Page page)
		{
			// Without both a type and an id there is nothing specific to open, so the app goes to
			// the now-cooking page instead of pushing onto the given page.
			if (Type == null || TypeID == null)
			{
				((App)Application.Current).NavigateTo(typeof(NowCookingPage));
				return;
			}
			if (Type.Equals("follower"))
			{
				MelderioUser profile = await MelderioCloud.GetUser(TypeID, true);
				await page.Navigation.PushAsync(new ProfilePage(profile));
			}
			else if (Type.Equals("like") || Type.Equals("comment"))
			{
				// Only the session branch catches errors; a failed user or recipe fetch propagates
				// to the caller.
				try
				{
					MelderioSession session = await MelderioCloud.GetSession(TypeID);
					await session.GetValues(true);
					await page.Navigation.PushAsync(new SessionDetailPage(session));
				}
				catch (Exception e)
				{
					Log.WriteLine(string.Format("failed to get session {0}", e.Message));
				}
			}
			else if (Type.Equals("recipeLike") || Type.Equals("recipeComment"))
			{
				MelderioRecipe recipe = await MelderioCloud.GetRecipe(TypeID);
				// A recipe with neither meat nor cut opens nothing.
				if (recipe.Meat != null || recipe.Cut != null)
				{
					await page.Navigation.PushAsync(new RecipePage(new PickerRequest()
					{
						Recipe = recipe
					}));
				}
			}
		}

		public DateTime Date
		{
			get
			{
				DateTime date = DateUtil.UnixEpoch;
				// Integer division drops the milliseconds: a ts of 1500 adds 1 second to
				// DateUtil.UnixEpoch.
				date = date.AddSeconds(Timestamp / 1000);
				return date.ToLocalTime();
			}
		}

		public string Icon
		{
			get
			{
				// Null or unknown types fall back to the alarm icon.
				if (Type != null)
				{
					if (Type.Equals("follower")) return "icon_person.png";
					else if (Type.Equals("like") || Type.Equals("recipeLike")) return "icon_favorited.png";
					else if (Type.Equals("comment") || Type.Equals("recipeComment")) return "icon_comment.png";
				}
				return "icon_alarm.png";
			}
		}
	}
}
