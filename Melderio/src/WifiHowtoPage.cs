/*
 * Shows network-selection instructions with an optional "not found" message and a Next button. The
 * message label is a field so ShowNotFound can toggle it after construction, and it starts hidden.
 * Next pops back on the App's Navigation, or replaces the main page with WifiSettingsPage when
 * that Navigation is null. The callout image has a source only on iOS.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class WifiHowtoPage : ContentPage
	{
		readonly Label noMelderioFound = new Label
		{
			Text = AppResources.NoMelderioFound,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			HorizontalTextAlignment = TextAlignment.Center,
			TextColor = MelderioColor.DarkGrey,
			FontSize = MelderioFont.Large,
			IsVisible = false,
			Margin = new Thickness(30, 10, 30, 10)
		};

		public bool ShowNotFound
		{
			get {
				return noMelderioFound.IsVisible;
			}
			set {
				noMelderioFound.IsVisible = value;
			}
		}

		public WifiHowtoPage()
		{
			Title = AppResources.WiFiSetup;

			var finishSetup = new MelderioButton
			{
				Theme = MelderioButton.ButtonTheme.Dark,
				Text = AppResources.NextText,
				Margin = new Thickness(30, 0)
			};

			// With no App navigation stack to pop, swapping MainPage is the only way forward.
			finishSetup.Clicked += (sender, e) =>
			{
				var app = (App)Application.Current;

				if (app.Navigation != null)
				{
					app.Navigation.PopAsync();
				}
				else
				{
					app.MainPage = new WifiSettingsPage();
				}
			};

			// Device.OnPlatform returns its first argument on iOS and null on Android and Windows
			// Phone, so the image stays empty there.
			var image = new Image
			{
				WidthRequest = 200,
				Source = Device.OnPlatform("ios_settings_callout.jpg",
									null,
									null),
			};

			image.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() => {
				})
			});

			// Vertical centering keeps the short content mid-screen, and the scroll view lets it
			// scroll when the optional message makes it taller.
			Content = new ScrollView
			{
				Content = new StackLayout {
					VerticalOptions = LayoutOptions.Center,

					Children = {
						noMelderioFound,
						new Label
						{
							HorizontalTextAlignment = TextAlignment.Center,
							Text = AppResources.SelectNetworkText,
							TextColor = MelderioColor.CoolGrey,
							HorizontalOptions = LayoutOptions.CenterAndExpand,
							FontSize = MelderioFont.Medium,
							Margin = new Thickness(40, 0, 40, 40)
						},
						image,
						finishSetup
					}
				}
			};
		}
	}
}
