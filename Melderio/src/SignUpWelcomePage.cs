/*
 * The sign-up start page, offering Facebook, Google and email sign-up plus a tappable terms label.
 * It assigns Signup and googleLoginButton on its GoogleSignInPage base and registers an App-wide
 * Facebook callback that runs the sign-up path. Building the page also marks the first run as done
 * in Settings.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class SignUpWelcomePage : GoogleSignInPage
    {
        public SignUpWelcomePage()
        {
            // Signup and googleLoginButton are base-class members, and both are set before the
            // content is laid out.
            Signup = true;
            googleLoginButton = new GoogleLoginButton
            {
                Margin = new Thickness(56, 0),
            };

            var signupButton = new MelderioButton
            {
                Text = AppResources.SignUpWithEmail,
                Theme = MelderioButton.ButtonTheme.Light,
                HeightRequest = 40,
                Margin = new Thickness(60, 0)
            };

            signupButton.Command = new Command(() =>
            {
                // Passes true to SignUpPage. PushAsync is not awaited, so the command returns at
                // once.
                Navigation.PushAsync(new SignUpPage(true));
            });

            var privacyLink = new Label
            {
                Text = AppResources.TermsAndConditions,
                TextColor = MelderioColor.DarkGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.EndAndExpand,
                FontSize = MelderioFont.Tiny,
                Margin = new Thickness(40, 10)
            };

            privacyLink.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => {
                    // Opens the privacy policy through Device.OpenUri, which hands the URI to the
                    // platform.
                    Device.OpenUri(new Uri("https://www.vendor.example/privacy-policy"));
                })
            });

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        new Label
                        {
                            Text = AppResources.CreateAnAccount,
                            TextColor = MelderioColor.DarkGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            Margin = new Thickness(0, 80),
                            FontSize = MelderioFont.Large
                        },
                        new FacebookLoginButton
                        {
                            Margin = new Thickness(60, 0)
                        },
                        googleLoginButton,
                        signupButton,
                        privacyLink
                    }
                }
            };

            // PostSuccessFacebookAction is static on App, so building this page replaces any
            // earlier handler. Whichever page assigned it last decides what a Facebook login does.
            App.PostSuccessFacebookAction = async (token) =>
            {
                // True: this sign-up entry point signs up.
                await FacebookAuthenticationHelper.LoginOrSignup(token, true);
            };

            // This is set as soon as the page is built, before any account exists.
            Settings.FirstRunDone = true;
        }
    }
}
