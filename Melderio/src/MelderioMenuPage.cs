/*
 * Builds the side-menu page: a round profile picture, the user's name and location, a separator
 * and the menu list below. The picture and labels are public fields so the home page can fill them
 * in as the user changes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using FFImageLoading.Forms;

namespace Melderio
{
	public class MelderioMenuPage : ContentPage
{
		public MelderioMenuListView Menu { get; set; }
		public CachedImage Profile;
		public Label User;
		public Label Location;

		public MelderioMenuPage ()
		{
			// The same person icon is used as the initial source and as the loading and error
			// placeholder, so a missing or failing picture still shows something. Downloaded
			// pictures are cached for 30 days.
			Profile = new CachedImage
			{
				Margin = new Thickness(0,50,0,15),
				HeightRequest = 100,
				WidthRequest = 100,
				LoadingPlaceholder = "icon_person_large.png",
				ErrorPlaceholder = "icon_person_large.png",
				Transformations = new List<FFImageLoading.Work.ITransformation>
				{
					new FFImageLoading.Transformations.CircleTransformation(),
				},
				Aspect = Aspect.AspectFill,
				Source = "icon_person_large.png",
				HorizontalOptions = LayoutOptions.Center,
				CacheDuration = TimeSpan.FromDays(30),
			};

			User = new Label
			{
				Margin = new Thickness(0,0,0,5),
				HorizontalOptions = LayoutOptions.Center,
				FontSize = MelderioFont.Large,
				TextColor = Color.Black,
			};

			Location = new Label
			{
				Margin = new Thickness(0,0,0,30),
				HorizontalOptions = LayoutOptions.Center,
				FontSize = MelderioFont.Tiny,
				TextColor = MelderioColor.CoolGrey,
			};

			Icon = "icon_menu.png";
			Title = "menu"; // The Title property must be set.
			Menu = new MelderioMenuListView();
			// Only the list expands vertically, so it takes whatever height is left below the
			// header.
			var menuLayout = new StackLayout
			{
				Spacing = 0,
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.Transparent,
				Children = {
					Profile,
					User,
					Location,
					new BoxView {
						HeightRequest = 3,
						Color = MelderioColor.LightGrey
					},				
					Menu
				}
			};

			Content = menuLayout;
		}
	}
}
