/*
 * Builds a white start screen stacking a logo, a sign-in button, a setup button and a tappable
 * learn-more label inside a scroll view. Sign-in pushes SignInWelcomePage onto this page's own
 * Navigation stack, while setup pushes WhatYouNeedPage through the App's Navigation property. The
 * label opens an external web page in the system browser.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class StartPage : ContentPage
	{
		public StartPage()
		{
			var signInButton = new MelderioButton
			{
				Text = AppResources.SignIn.ToUpper(),
				Theme = MelderioButton.ButtonTheme.Light,
				Margin = new Thickness(30, 0),
				Command = new Command(() =>
				{
					var app = (App)Application.Current;

                    Navigation.PushAsync(new SignInWelcomePage());
				})
			};

			// End keeps this button low within the space the stack gives it, below the sign-in
			// button.
			var setupButton = new MelderioButton
			{
				Text = AppResources.SetUpMelderio.ToUpper(),
				Theme = MelderioButton.ButtonTheme.Dark,
				VerticalOptions = LayoutOptions.End,
				Margin = new Thickness(30, 0),
				Command = new Command(() => ((App)Application.Current).Navigation.PushAsync(new WhatYouNeedPage()))
			};

			var learnMore = new Label
			{
				Margin = 20,
				Text = AppResources.LearnMore,
				TextColor = MelderioColor.CoolGrey,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = MelderioFont.Small,
			};

			// A Label has no Clicked event, so a tap recognizer carries the command.
			learnMore.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					Device.OpenUri(new System.Uri("https://www.grillprobe.example"));
				})
			});

			BackgroundColor = Color.White;
			Content = new ScrollView
			{
				Content = new StackLayout
				{
					Spacing = 5,
					Padding = new Thickness(0, 5),
					Children = {
						new Image {
							// CenterAndExpand lets the logo absorb spare vertical space, pushing
							// the buttons and label toward the bottom on tall screens.
							Aspect = Aspect.AspectFit,
							Source = ImageSource.FromFile("melderio_logo_dark.png"),
							Margin = 10,
							WidthRequest = 200,
							VerticalOptions = LayoutOptions.CenterAndExpand
						},
						signInButton,
						setupButton,
						learnMore
					}
				}
			};
		}
	}
}
