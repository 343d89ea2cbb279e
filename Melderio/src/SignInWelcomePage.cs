/*
 * Builds the welcome sign-in screen in its constructor. It shows a greeting, Facebook, Google and
 * email sign-in buttons, and a terms label at the bottom that can be tapped. Building the page
 * also sets the app-wide Facebook success callback and records in Settings that the first run is
 * done.
 */
using System;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace Melderio
{
    public class SignInWelcomePage : GoogleSignInPage
    {
        public SignInWelcomePage()
        {
            // The button goes into the field inherited from GoogleSignInPage, and that same
            // instance is added to the layout below.
            googleLoginButton = new GoogleLoginButton()
            {
                Margin = new Thickness(20 + 36, 0)
            };
            var signInEmailButton = new MelderioButton()
            {
                Text = AppResources.SignInWithEmail,
                Theme = MelderioButton.ButtonTheme.Light,
                HeightRequest = 40,
                Margin = new Thickness(20 + 40, 0)
            };
            signInEmailButton.Command = new Command(() =>
            {
                // The push is not awaited, so the command returns right away.
                Navigation.PushAsync(new EmailSignInPage(true));
            });
            var tcLabel = new Label()
            {
                Text = AppResources.TermsAndConditions,
                TextColor = MelderioColor.DarkGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.EndAndExpand,
                FontSize = MelderioFont.Tiny,
                Margin = new Thickness(40, 10)
            };

            // Tapping the terms label hands the privacy policy link to the system through
            // Device.OpenUri, which opens it outside the app.
            tcLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    Device.OpenUri(new Uri("https://www.vendor-site.example/privacy-policy"));
                }),
            });
            Content = new ScrollView()
            {
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label()
                        {
                            Text = AppResources.HiWelcomeToMelderio,
                            TextColor = MelderioColor.DarkGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Large,
                            Margin = new Thickness(0,80)
                        },
                        new FacebookLoginButton()
                        {
                            Margin = new Thickness(20 + 40, 0)
                        },
                        googleLoginButton,
                        signInEmailButton,
                        tcLabel
                    }
                }
            };

            // This static hook is replaced each time the page is built, so the most recently
            // constructed page decides what happens after a Facebook login.
            App.PostSuccessFacebookAction = async (token) =>
            {
                await FacebookAuthenticationHelper.LoginOrSignup(token, false);
            };

            // no longer first run
            Settings.FirstRunDone = true;
        }
    }
}
