/*
 * Supplies the fixed list of menu entries in display order. Other code reaches entries by index,
 * so reordering them changes what those indexes point to.
 */
using System.Collections.ObjectModel;

namespace Melderio
{
    public class MenuListData: ObservableCollection<MelderioMenuItem>
    {
		/// <summary>
		/// Kept as a field so its update badge can be set without searching the list.
		/// </summary>
		public MelderioMenuItem SettingsMenuItem;
        public MenuListData()
        {
			this.SettingsMenuItem = new MelderioMenuItem() {Title = AppResources.Settings, TargetType = typeof(SettingsPage), Icon = "icon_settings.png"};

            // This entry starts with the highlight colours set, matching the list view's initial
            // selection of the first entry.
            this.Add(new MelderioMenuItem() { Title = AppResources.NowCooking, TargetType = typeof(NowCookingPage), Icon = "icon_nowcooking.png", HighlightColor = MelderioColor.AccentGreen, BackgroundColor = MelderioColor.LightGrey });
            this.Add(new MelderioMenuItem() { Title = AppResources.TheFeed, TargetType = typeof(FeedsTabbedPage), Icon = "icon_thefeed.png" });
            this.Add(new MelderioMenuItem() { Title = AppResources.Profile, TargetType = typeof(ProfilePage), Icon = "icon_person_outline.png" });
			this.Add (SettingsMenuItem);
            this.Add(new MelderioMenuItem() { Title = AppResources.SetupNewMelderio, TargetType = typeof(WifiSettingsPage), Icon = "icon_setupnewloki.png"});
        }
    }
}
