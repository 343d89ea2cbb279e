/*
 * Lets a user request a password reset by email. The reset button and the email field's Completed
 * event both run resetPassword. resetPassword rejects a blank address by turning the placeholder
 * into a red warning; otherwise it calls MelderioCloud.ForgotPassword. On success it swaps the
 * form for a confirmation label and a login button that pops this page off the navigation stack.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class ForgotPasswordPage : ContentPage
    {
        readonly Entry emailEntry;

        readonly Label checkEmail;

        readonly MelderioButton resetPasswordButton;

        readonly MelderioButton loginButton;


        public ForgotPasswordPage()
        {
            emailEntry = new Entry
            {
                Keyboard = Keyboard.Email,
                HeightRequest = 40,
                FontSize = MelderioFont.Medium,
                Placeholder = AppResources.EmailEntryPlaceholder,
                PlaceholderColor = MelderioColor.CoolGrey,
            };
            emailEntry.Margin = new Thickness(30, 0);
            checkEmail = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = AppResources.CheckEmailForInstructions,
                TextColor = MelderioColor.DarkGrey,
            };
            checkEmail.Margin = new Thickness(30, 0);
            checkEmail.IsVisible = false;
            resetPasswordButton = new MelderioButton
            {
                Text = AppResources.ResetPassword,
            };
            // Hidden until a reset request succeeds; it returns by popping this page rather than
            // pushing a new sign-in page.
            loginButton = new MelderioButton
            {
                Text = AppResources.LogIn,
                Theme = MelderioButton.ButtonTheme.Dark,
                Margin = new Thickness(30, 0),
                IsVisible = false,
            };
            resetPasswordButton.Command = new Command(resetPassword);
            loginButton.Command = new Command(async () => {
                await Navigation.PopAsync();
            });
            Title = AppResources.LogIn;
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Children = {
                    emailEntry,
                    resetPasswordButton,
                    checkEmail,
                    loginButton
                }
            };
            // Undoes the red warning set by resetPassword once the user returns to the field.
            emailEntry.Focused += (sender, e) =>
            {
                emailEntry.Placeholder = AppResources.EmailEntryPlaceholder;
                emailEntry.PlaceholderColor = MelderioColor.CoolGrey;
            };
            emailEntry.Completed += (sender, e) =>
            {
                resetPassword();
            };
        }

        /// <summary>
        /// async void so it can back both a Command and an event handler; it catches its own
        /// network failures because nothing awaits it.
        /// </summary>
        async void resetPassword()
        {
            if (string.IsNullOrWhiteSpace(emailEntry.Text))
            {
                emailEntry.Placeholder = AppResources.InvalidEmail;
                emailEntry.PlaceholderColor = Color.Red;
                // An Entry shows its placeholder only while empty, so a whitespace-only address
                // such as "  " is cleared to let the warning appear.
                emailEntry.Text = "";
                return;
            }
            // A request that cannot be sent shows an error and keeps the form; otherwise the
            // confirmation is shown.
            try {
                await MelderioCloud.ForgotPassword(emailEntry.Text);
            }
            catch(Exception)
            {
                Log.WriteLine("failed to request forgotten password reset");
                await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                return;
            }
            // Reached only after ForgotPassword returned without throwing; hiding the form stops
            // the same address being submitted again from this page.
            emailEntry.IsVisible = false;
            resetPasswordButton.IsVisible = false;
            checkEmail.IsVisible = true;
            loginButton.IsVisible = true;
        }
    }
}
