/*
 * Shows an email-and-password sign-in form and signs the user in through MelderioCloud.LoginUser.
 * The constructor builds the controls, stacks them in a ScrollView and wires them up. The login
 * button and the password field's Completed event both run doLogin, while the create-account
 * button and the forgot-password label push other pages. On success doLogin stores the returned
 * login and moves the app on with NextPage. Any failure clears both fields and shows errorLabel,
 * which focusing either field hides again.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class EmailSignInPage : ContentPage
    {
        readonly Entry emailEntry;

        readonly Entry passwordEntry;

        readonly Label forgotPasswordLabel;

        readonly MelderioButton createAccountButton;

        readonly MelderioButton loginButton;

        /// <summary>
        /// Hidden until an attempt fails, and hidden again by both entries' Focused handlers, so it
        /// only shows between a failure and the next edit.
        /// </summary>
        readonly Label errorLabel;

        /// <summary>
        /// async void so it can back both a Command and an event handler; the whole body sits in
        /// one try, so no exception escapes to a caller. The user is stored and FirstRunDone set
        /// before NextPage, so both are in place by the time the app moves on.
        /// </summary>
        async void doLogin()
        {
            try
            {
                var loginInfo = await MelderioCloud.LoginUser(emailEntry.Text, passwordEntry.Text, null);
                // A null result is turned into an exception so it takes the same path as a network
                // failure.
                if (loginInfo == null)
                {
                    throw new InvalidOperationException();
                }
                await MelderioUser.SetAppUser(loginInfo);
                var currentApp = (App)App.Current;
				Settings.FirstRunDone = true;
                currentApp.NextPage();
            }
            catch (Exception)
            {
                // Every exception lands here, including one from SetAppUser or NextPage, and each
                // is reported as a failed login; both fields are emptied so the user types them
                // again.
                emailEntry.Text = "";
                passwordEntry.Text = "";
                errorLabel.IsVisible = true;
            }
        }

        public EmailSignInPage(bool showCreateAccount = true)
        {
            emailEntry = new Entry
            {
                Keyboard = Keyboard.Email,
                Placeholder = AppResources.EmailEntryPlaceholder,
                PlaceholderColor = MelderioColor.CoolGrey,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
            };
            emailEntry.Margin = new Thickness(30, 0);
            passwordEntry = new Entry
            {
                Placeholder = AppResources.PasswordEntryPlaceholder,
                PlaceholderColor = MelderioColor.CoolGrey,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
            };
            passwordEntry.Margin = new Thickness(30, 0);
            passwordEntry.IsPassword = true;
            forgotPasswordLabel = new Label
            {
                Text = AppResources.ForgotPassword,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = MelderioFont.Medium,
                TextColor = MelderioColor.CoolGrey,
            };
            forgotPasswordLabel.Margin = new Thickness(10);
            createAccountButton = new MelderioButton
            {
                Text = AppResources.CreateAnAccount.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Light,
                Margin = new Thickness(30, 0, 30, 20),
                VerticalOptions = LayoutOptions.End,
            };
            // EndAndExpand gives this button the stack's spare vertical space and puts it at the
            // end of that space, grouping it with the create-account button below it.
            loginButton = new MelderioButton
            {
                Text = AppResources.LogIn.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Dark,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(30, 0)
            };

            errorLabel = new Label
            {
                IsVisible = false,
                Text = AppResources.FailedLogin,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Red
            };
                

            var scrollView = new ScrollView();

            scrollView.Content = new StackLayout
            {
                Children = {
                    new Label {
                        Text = AppResources.SignIn,
                        TextColor = MelderioColor.DarkGrey,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Large,
                        Margin = new Thickness(30, 10, 30, 0)
                    },
                    new Label {
                        Text = AppResources.EnterYourEmailAndPassword,
                        TextColor = MelderioColor.CoolGrey,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Medium,
                        Margin = new Thickness(10, 0, 10, 40)
                    },
                    errorLabel,
                    emailEntry,
                    passwordEntry,
                    forgotPasswordLabel,
                    loginButton,
                    createAccountButton,
                }
            };
            
            Content = scrollView;

            // The password field's Completed event also calls doLogin, so pressing return and
            // tapping the button behave alike.
            loginButton.Command = new Command(doLogin);

            // SignUpPage opens this page with false, and this page opens SignUpPage with false, so
            // neither page shows the link back to the other and the navigation stack stops growing
            // after two pages.
            createAccountButton.IsVisible = showCreateAccount;
            createAccountButton.Command = new Command(() => {
                Navigation.PushAsync(new SignUpPage(false));
            });
            forgotPasswordLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => {
                    Navigation.PushAsync(new ForgotPasswordPage());
                })
            });

            // Return in the email field moves focus to the password field rather than submitting.
            emailEntry.Completed += (sender, e) =>
            {
                passwordEntry.Focus();
            };
            passwordEntry.Completed += (sender, e) =>
            {
                doLogin();
            };
            emailEntry.Focused += (sender, e) =>
            {
                errorLabel.IsVisible = false;
            };
            passwordEntry.Focused += (sender, e) =>
            {
                errorLabel.IsVisible = false;
            };
        }
    }
}
