/*
 * Builds the profile editing screen for the app-wide current user. The screen has a round,
 * tappable picture with an overlay image, entries for name, location, email and bio, and a save
 * button, all inside a scroll view. Tapping the picture asks for camera or gallery, uploads the
 * chosen file through the user's SetPicture, deletes the local file and reloads the image. Saving
 * copies the entries onto the shared App.User, sends it with MelderioCloud.EditUser, notifies
 * listeners and pops the page.
 */
using System;
using System.IO;
using Xamarin.Forms;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Refractored.XamForms.PullToRefresh;

namespace Melderio
{
    public class EditProfilePage : ContentPage
    {

        public EditProfilePage()
        {
            Title = AppResources.Profile;

            var app = App.Current as App;
            // With no current user the constructor stops here, so the page gets its title but
            // never any content.
            if (app.User == null)
                return;

            var saveButton = new MelderioButton()
            {
                Margin = new Thickness(20),
                Text = AppResources.SaveButtonText,
                Theme = MelderioButton.ButtonTheme.Dark
            };

            // A user with no picture gets the bundled placeholder. The 30-day cache does not hide
            // a new upload, because SetPicture clears the FFImageLoading memory and disk caches
            // before the source is reset below.
            var profilePicture = new CachedImage()
            {
                Source = app.User?.Picture ?? "icon_person_large.png",
                DownsampleToViewSize = true,
                LoadingPlaceholder = "icon_person_large.png",
                ErrorPlaceholder = "icon_person_large.png",
                Transformations = { 
                    new CircleTransformation()
                },
                HeightRequest = 150,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFill,
                CacheDuration = TimeSpan.FromDays(30)
            };
            // This one recognizer is attached to the picture and also to the grid holding it, so a
            // tap on the overlay image opens the same action sheet.
            var picTapRecognizer = new TapGestureRecognizer();
            picTapRecognizer.Tapped += async (sender, e) =>
            {
                var answer = await this.DisplayActionSheet(AppResources.EditProfilePicture,
                    AppResources.Cancel, null, AppResources.TakePicture, AppResources.SelectFromGallery);
                // The pick, upload and image reload are posted to the main thread, so the
                // CachedImage Source is changed there.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        string file = null;
                        // Cancel or a dismissed sheet gives an answer matching neither option, so
                        // file stays null and nothing is uploaded.
                        if (answer != null && answer.Equals(AppResources.TakePicture))
                        {
                            file = await ImageUtil.TakeOrPick(app.User?.UID, true);
                        }
                        else if (answer != null && answer.Equals(AppResources.SelectFromGallery))
                        {
                            file = await ImageUtil.TakeOrPick(app.User?.UID, false);
                        }
                        if (file != null && app.User != null)
                        {
                            // SetPicture catches its own errors and returns the unchanged Picture.
                            // A failed upload therefore still deletes the file and reloads the
                            // previous image.
                            await app.User.SetPicture(file);
                            app.NotifyUserChanged();
                            // If the delete throws, the catch below logs it and the image is not
                            // reloaded, although the upload has already happened.
                            File.Delete(file);
                            profilePicture.Source = app.User.Picture;
                            profilePicture.ReloadImage();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged; the user gets no message here.
                        Log.WriteLine(string.Format("failed to set profile picture {0}", ex.Message));
                    }
                });
            };
            profilePicture.GestureRecognizers.Add(picTapRecognizer);

            var nameEntry = new Entry()
            {
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Text = app.User?.Name,
                Placeholder = AppResources.UserNamePlaceholder,
                PlaceholderColor = Color.Gray
            };
            var locationEntry = new Entry()
            {
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Text = app.User?.Location,
                Placeholder = AppResources.LocationPlaceholder,
                PlaceholderColor = Color.Gray
            };
            var emailEntry = new Entry()
            {
                Keyboard = Keyboard.Email,
                Text = app.User.Email,
                Placeholder = AppResources.EmailEntryPlaceholder,
                PlaceholderColor = Color.Gray
            };
            var bioEntry = new Entry()
            {
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Text = app.User.Bio,
                Placeholder = AppResources.UserBioPlaceholder,
                PlaceholderColor = Color.Gray
            };

            // Caps the bio at 50 characters by dropping the last character whenever the length
            // exceeds 50. Setting Text raises TextChanged again, so a paste that reaches 53
            // characters is trimmed to 52, then 51, then 50.
            bioEntry.TextChanged += (sender, e) => {
                var text = e.NewTextValue;
                if (text.Length > 50)
                {
                    text = text.Remove(text.Length - 1); // remove last char
                    bioEntry.Text = text;
                }
            };

            // Fields are copied onto the live user before the cloud call; a failed save puts the
            // old values back, tells the user and leaves the page open for another try.
            saveButton.Clicked += async (sender, e) => {
                saveButton.IsEnabled = false;
                // Snapshot of the four edited fields, restored in the catch so a failed save
                // leaves App.User as it was.
                var old = (app.User.Name, app.User.Location, app.User.Bio, app.User.Email);
                try
                {
                    app.User.Name = nameEntry.Text;
                    app.User.Location = locationEntry.Text;
                    app.User.Bio = bioEntry.Text;
                    app.User.Email = emailEntry.Text;
                    await MelderioCloud.EditUser(app.User);
                    app.NotifyUserChanged();
                }
                catch (Exception ex)
                {
                    Log.WriteLine(string.Format("Save Profile failed {0}", ex.Message));
                    (app.User.Name, app.User.Location, app.User.Bio, app.User.Email) = old;
                    await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                    saveButton.IsEnabled = true;
                    return;
                }
                // The page closes once the save succeeded; the button stays disabled until then
                // to block double submits.
                await this.Navigation.PopAsync();
            };

            // A one-cell grid places the picture and the overlay image in the same cell. The
            // overlay is added second, so it is drawn on top.
            var imageGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                },
                RowDefinitions =
                {
                    new RowDefinition()
                },

                Children = 
                {
                    { profilePicture, 0, 0 },
                    { new Image { Source = "editprofile.png", WidthRequest= 150} , 0, 0 }
                }
            };
            imageGrid.GestureRecognizers.Add(picTapRecognizer);


            var all = new StackLayout
            {
                Margin = new Thickness(10),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children = {
                    imageGrid,
                    new Label(){ Text = AppResources.NameTitleLabel, TextColor = MelderioColor.CoolGrey},
                    nameEntry,
                    new Label(){ Text = AppResources.Location, TextColor = MelderioColor.CoolGrey},
                    locationEntry,
                    new Label(){ Text = AppResources.EmailEntryPlaceholder, TextColor = MelderioColor.CoolGrey},
                    emailEntry,
                    new Label(){ Text = AppResources.BioTitleLabel, TextColor = MelderioColor.CoolGrey},
                    bioEntry,
                    saveButton
                }
            };

            // Wrapping the stack in a ScrollView keeps the save button reachable when the keyboard
            // or a small screen cuts the layout short.
            Content = new ScrollView { Content = all };
        }
    }
}
