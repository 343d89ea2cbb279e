/*
 * Shows a sign-up form and creates an account through MelderioCloud.SignupUser. The four entries
 * chain focus through their Completed events, and the last one runs doSignup, like the sign-up
 * button. doSignup checks the two passwords locally and passes on the UID of any user already
 * stored. On success it stores the new login and calls NextPage. A refused sign-up is reported on
 * the email field and a network error in an alert, and each field's Focused handler restores its
 * normal placeholder.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class SignUpPage : ContentPage
    {
        readonly Entry nameEntry;

        readonly Entry emailEntry;

        readonly Entry passwordEntry;

        readonly Entry password2Entry;

        /// <summary>
        /// async void so it can back both a Command and an event handler; its failures are caught
        /// inside because no caller awaits it.
        /// </summary>
        async void doSignup()
        {
            try
            {
                // Runs before any network call. An empty first password or any mismatch fails:
                // "abc" and "abd" differ, and an empty confirm field never equals a non-empty
                // password. Both fields are cleared so the red placeholder becomes visible.
                if (string.IsNullOrEmpty(passwordEntry.Text) || !passwordEntry.Text.Equals(password2Entry.Text))
                {
                    passwordEntry.Text = "";
                    password2Entry.Text = "";
                    passwordEntry.Placeholder = AppResources.PasswordDoesNotMatch;
                    passwordEntry.PlaceholderColor = Color.Red;
                    return;
                }
                var currentApp = (App)App.Current;
                // The stored user, if any, supplies oldUid; with no stored user the call gets
                // null.
                var currentUser = MelderioUser.GetAppUser();
                string oldUid = null;
                if (currentUser != null)
                {
                    oldUid = currentUser.UID;
                }

                var loginInfo = await MelderioCloud.SignupUser(nameEntry.Text, emailEntry.Text, passwordEntry.Text, oldUid, null);
                // A null result, the server refusing the sign-up, is thrown so it ends in the
                // email-in-use catch; a network failure shows an error instead.
                if (loginInfo == null)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    // The new login is stored before NextPage so it is in place when the app moves
                    // on.
                    await MelderioUser.SetAppUser(loginInfo);
                    currentApp.NextPage();
                }
            }
            // A network failure is a WebException, which is an InvalidOperationException too.
            catch (InvalidOperationException e) when (!(e is System.Net.WebException))
            {
                // Cleared so the red email-in-use placeholder shows in place of the rejected
                // address.
                emailEntry.Text = "";
                emailEntry.Placeholder = AppResources.EmailAlreadyInUse;
                emailEntry.PlaceholderColor = Color.Red;
                return;
            }
            catch (Exception)
            {
                // Any other failure, including a WebException let through by the filter above,
                // keeps the form as typed and shows a network-error alert.
                await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
            }
        }

        /// <summary>
        /// showLoginOption defaults to false, and EmailSignInPage opens this page with false, so
        /// the sign-in link appears only when a caller passes true.
        /// </summary>
        public SignUpPage(bool showLoginOption = false)
        {
            nameEntry = new Entry
            {
                Placeholder = AppResources.NameTitleLabel,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
                PlaceholderColor = MelderioColor.CoolGrey,
            };
            nameEntry.Margin = new Thickness(30, 0);
            emailEntry = new Entry
            {
                Keyboard = Keyboard.Email,
                Placeholder = AppResources.EmailEntryPlaceholder,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
                PlaceholderColor = MelderioColor.CoolGrey,
            };
            emailEntry.Margin = new Thickness(30, 0);
            passwordEntry = new Entry
            {
                Placeholder = AppResources.PasswordEntryPlaceholder,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
                PlaceholderColor = MelderioColor.CoolGrey,
            };
            passwordEntry.Margin = new Thickness(30, 0);
            passwordEntry.IsPassword = true;
            password2Entry = new Entry
            {
                Placeholder = AppResources.VerifyPasswordEntryPlaceholder,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
                PlaceholderColor = MelderioColor.CoolGrey,
            };
            password2Entry.Margin = new Thickness(30, 0);
            password2Entry.IsPassword = true;

            var signupButton = new MelderioButton {
                Text = AppResources.SignUp.ToUpper(),
                Command = new Command(doSignup),
                Theme = MelderioButton.ButtonTheme.Dark,
                Margin = new Thickness(30),
                VerticalOptions = LayoutOptions.EndAndExpand,
            };

            var loginButton = new MelderioButton {
                Text = AppResources.SignInWithEmail.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Light,
                Margin = new Thickness(30, 0, 30, 20),
                VerticalOptions = LayoutOptions.End,
                IsVisible = showLoginOption
            };
            // Opens the sign-in page with its create-account link hidden, so the two pages don't
            // keep pushing each other.
            loginButton.Command = new Command(() => {
                Navigation.PushAsync(new EmailSignInPage(false));
            });

            var scrollView = new ScrollView();

            scrollView.Content = new StackLayout
            {
                Children = {
                    new Label {
                        Text = AppResources.CreateAnAccount,
                        TextColor = MelderioColor.DarkGrey,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Large,
                        Margin = new Thickness(30, 10, 30, 10)
                    },
                    new Label {
                        Text = AppResources.CreateAnAccountSubtitle,
                        TextColor = MelderioColor.CoolGrey,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Medium,
                        Margin = new Thickness(40, 0, 40, 40)
                    },
                    nameEntry,
                    emailEntry,
                    passwordEntry,
                    password2Entry,
                    signupButton,
                    loginButton
                }
            };

            Content = scrollView;

            // Return moves through name, email, password and confirm in order; only the confirm
            // field submits.
            nameEntry.Completed += (sender, e) =>
            {
                emailEntry.Focus();
            };
            emailEntry.Completed += (sender, e) =>
            {
                passwordEntry.Focus();
            };
            passwordEntry.Completed += (sender, e) =>
            {
                password2Entry.Focus();
            };
            password2Entry.Completed += (sender, e) =>
            {
                doSignup();
            };
            // Each Focused handler undoes the red warning doSignup may have put on its field,
            // restoring the normal placeholder in gray. The name field needs none because doSignup
            // never marks it.
            passwordEntry.Focused += (sender, e) =>
            {
                passwordEntry.Placeholder = AppResources.PasswordEntryPlaceholder;
                passwordEntry.PlaceholderColor = Color.Gray;
            };
            password2Entry.Focused += (sender, e) =>
            {
                password2Entry.Placeholder = AppResources.VerifyPasswordEntryPlaceholder;
                password2Entry.PlaceholderColor = Color.Gray;
            };
            emailEntry.Focused += (sender, e) =>
            {
                emailEntry.Placeholder = AppResources.EmailEntryPlaceholder;
                emailEntry.PlaceholderColor = Color.Gray;
            };
        }
    }
}
