/*
 * Three pages of a setup flow, each pushed onto the navigation stack by the one before it. The
 * naming page lets the user rename the first local device. It then pushes the warnings page,
 * whether the user names the device or skips. The warnings page checks the app user: it sends a
 * missing or unregistered user to sign-up, and anyone else to the start-cooking page. The last
 * page has no forward navigation of its own and asks the running App to reload instead. The pages
 * share no fields and pass no data between them; each reads the device or user it needs when its
 * button fires.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Lets the user name the device, which is saved on the device object and sent to the cloud, or
    /// skip to the warnings page.
    /// </summary>
    public class NameYourMelderioPage : ContentPage
    {
        public NameYourMelderioPage()
        {
            // The Next button is added last to the stack, so it sits below the skip button at the
            // bottom of the page.
            var button = new MelderioButton
            {
                Text = AppResources.NextText.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Dark,
                Margin = new Thickness(30, 0, 30, 20),
                VerticalOptions = LayoutOptions.End,
            };

            var nameEntry = new Entry
            {
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Placeholder = AppResources.MelderioNameEntryPlaceholder,
                PlaceholderColor = Color.Gray,
                Margin = new Thickness(30, 0)
            };


            // This first read is used only for prefilling the entry below; the Next command reads
            // the device again when it runs.
            var device = MelderioDevice.GetFirstLocalDevice();

            button.Command = new Command(async () =>
            {
                // Reading again at tap time picks up a device that became available after the page
                // was built; with no device, nothing is saved but the page still moves on.
                device = MelderioDevice.GetFirstLocalDevice();
                
                if (device != null)
                {
                    // The device object takes the new name before the cloud call, so it keeps that
                    // name even if the cloud update then fails.
                    device.Name = nameEntry.Text;
                    // A cloud failure is only logged, so the user is never blocked from continuing
                    // by a network or server error.
                    try
                    {
                        // The entry text is passed as it stands, with no trimming or empty check,
                        // so an untouched entry sends whatever Text currently holds.
                        await MelderioCloud.SetDeviceName(device.SerialNumber, nameEntry.Text);

                    }
                    catch (Exception exc)
                    {
                        Log.WriteLine(string.Format("failed to set melderio name {0}", exc.Message));
                    }
                    
                }
                
                
                // Reached on every path through the command, after any naming attempt has finished
                // or failed.
                await Navigation.PushAsync(new WarningsPage());
            });

            // Prefills the entry only with a name the user chose; the plain "Melderio" name leaves the
            // placeholder showing. The check uses the device read at construction, not the one the
            // Next command reads later.
            if (device != null && device.Name != null && device.Name.Equals("Melderio") == false)
            {
                nameEntry.Text = device.Name;
            }
            
            // EndAndExpand makes this button take up the spare vertical space, which pushes it and
            // the Next button below it toward the bottom.
            var skipButton = new MelderioButton
            {
                Theme = MelderioButton.ButtonTheme.Light,
                Text = AppResources.Skip,
                Margin = new Thickness(30, 0),
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            skipButton.Command = new Command(() =>
            {
                // Skipping leaves the device name unchanged both locally and in the cloud.
                Navigation.PushAsync(new WarningsPage());
            });

            // The ScrollView lets the labels, entry and buttons scroll when they are taller than
            // the screen.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children = {
                        new Label {
                            Text = AppResources.NameYourMelderio,
                            TextColor = MelderioColor.DarkGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Large,
                            Margin = new Thickness(30, 10, 30, 10)
                        },
                        new Label {
                            Text = AppResources.NameYourMelderioDescription,
                            TextColor = MelderioColor.CoolGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Medium,
                            Margin = new Thickness(40, 0, 40, 40)
                        },
                        nameEntry,
                        skipButton,
                        button,
                    }
                }
            };
        }
    }

    /// <summary>
    /// Shows the safety warnings and then chooses the next page from the app user's registration
    /// state.
    /// </summary>
    public class WarningsPage : ContentPage
    {
        public WarningsPage()
        {
            // The three images share a width of 120. The first image sits on its own row, and the
            // other two sit side by side in a centred horizontal row beneath it.
            var warningImage1 = new Image { Source = "warning_grill.png" };
            warningImage1.WidthRequest = 120;
            var warningImage2 = new Image { Source = "warning_smoker.png" };
            warningImage2.WidthRequest = 120;
            var warningImage3 = new Image { Source = "warning_oven.png" };
            warningImage3.WidthRequest = 120;

            var nextButton = new MelderioButton
            {
                Text = AppResources.NextText.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Dark,
                Margin = new Thickness(30, 0, 30, 20),
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            nextButton.Command = new Command(() =>
            {
                // The user is read when the button is tapped, so a registration that finishes
                // while this page is open is taken into account.
                var user = MelderioUser.GetAppUser();

                // A missing user is handled the same way as an unregistered one, and both go to
                // sign-up.
                if (user == null || (user != null && user.IsRegistered == false))
                {
                    Navigation.PushAsync(new SignUpWelcomePage());
                }
                else
                {
                    Navigation.PushAsync(new StartCookingPage());
                }
                
            });

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children = {
                        new Label {
                            Text = AppResources.Important,
                            TextColor = MelderioColor.Red,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Large,
                            Margin = new Thickness(30, 10, 30, 10)
                        },
                        new Label {
                            Text = AppResources.Warning1,
                            TextColor = MelderioColor.Red,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Medium,
                            Margin = new Thickness(40, 0, 40, 10)
                        },
                        new Label {
                            Text = AppResources.Warning2,
                            TextColor = MelderioColor.Red,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Medium,
                            Margin = new Thickness(40, 0, 40, 40)
                        },
                        warningImage1,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Center,
                            Children = {
                                warningImage2,
                                warningImage3,
                            }
                        },
                        nextButton
                    }
                }
            };
        }
    }

    /// <summary>
    /// The last page of this flow. Its only button hands control back to the application rather
    /// than pushing another page.
    /// </summary>
    public class StartCookingPage : ContentPage
    {
        public StartCookingPage()
        {
            // The button's command casts Application.Current to App and calls Reload on it. Its
            // label uses NextText without the ToUpper call the other Next buttons apply.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Margin = new Thickness(20, 20, 20, 20),
                    Children = {
                        new Label {
                            Text = AppResources.StartCooking,
                            Margin = new Thickness(30, 10, 30, 10),
                            FontSize = MelderioFont.Large,
                            HorizontalTextAlignment = TextAlignment.Center,
                            TextColor = MelderioColor.DarkGrey
                        },
                        new Label {
                            Text = AppResources.ConnectAProbe,
                            TextColor = MelderioColor.CoolGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Medium,
                            Margin = new Thickness(40, 0, 40, 10)
                        },
                        new Image { Source = "icon_success_large.png", WidthRequest = 80, },
                        new MelderioButton
                        {
                            Margin = new Thickness(10, 40, 10, 10),
                            VerticalOptions = LayoutOptions.EndAndExpand,
                            Command = new Command(() =>
                            {
                                ((App)Application.Current).Reload();
                            }  ),
                            Text = AppResources.NextText,
                            Theme = MelderioButton.ButtonTheme.Dark

                        }
                    }
                }
            };
        }
    }
}
