/*
 * Edits one cooking session, either an existing one or a new manual one, and writes it back to the
 * cloud. The constructor only stores the session and subscribes to its change event; OnAppearing
 * rebuilds the whole layout each time the page shows, reading the session afresh. Picture
 * thumbnails live in a field layout that OnAppearing, addPicture and sessionUpdated all change. If
 * the session has no cloud id when a picture is added or the page is saved, saveSession first
 * tries to get one from the user's first device. Saving sends the sensor goals and alerts first,
 * then the session itself.
 */
using FFImageLoading.Forms;
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using SkiaSharp;
using System.Collections.Generic;

namespace Melderio
{
    public class SessionEditPage : ContentPage
    {
        /// <summary>
        /// Shown in the thumbnail row while a picture uploads; addPicture removes it whenever it
        /// adds a thumbnail.
        /// </summary>
        readonly ActivityIndicator imageLoadingIndicator = new ActivityIndicator { Color = Color.Gray, IsRunning = true, HeightRequest = 32, WidthRequest = 32 };
        /// <summary>
        /// Kept as a field, not built in OnAppearing, because sessionUpdated adds and removes
        /// thumbnails in it between rebuilds.
        /// </summary>
        readonly StackLayout imageLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.StartAndExpand };
        MelderioSession Session { get; set; }
        bool FinishedSession { get; set; }

        /// <summary>
        /// With no session a fresh one is created; a finished session gets its own title, which
        /// overrides either of the other two.
        /// </summary>
        public SessionEditPage(MelderioSession session = null, bool finishedSession = false)
        {
            Session = session;
            FinishedSession = finishedSession;

            if (Session == null) {
                Session = MelderioSession.New();
                Title = AppResources.AddManualSession;
            } else {
                Title = AppResources.Edit;
            }

            if (FinishedSession)
                Title = AppResources.SessionFinished;

            Session.SessionChanged += sessionUpdated;
        }

        /// <summary>
        /// Gets a cloud id by starting a session on the user's first device and stopping it at
        /// once, then copies the id, timestamp, serial number and users into the local Session.
        /// With no device, or when either call throws, the id stays null and the failure is only
        /// logged.
        /// </summary>
        async System.Threading.Tasks.Task saveSession()
        {
            var app = (App)Application.Current;

            var firstDeviceSN = app.User.Lokis.FirstOrDefault();
            if (firstDeviceSN != null) {
                try {
                    var session = await MelderioCloud.NewSession(firstDeviceSN);
                    await MelderioCloud.StopSession(firstDeviceSN);
                    Session.SessionID = session.SessionID;
                    Session.Timestamp = session.Timestamp;
                    Session.MelderioSerialNumber = session.MelderioSerialNumber;
                    Session.Users = session.Users;
                } catch (Exception e) {
                    Log.WriteLine($"new session failed {e.Message}");
                }
            }
        }

        void addPicture(string fileOrUrl)
        {
            // Pictures already shown are skipped, so calling this again for the whole list adds
            // only the new ones.
            if (ImageUtil.ContainsImage(imageLayout, fileOrUrl))
                return;

            var image = new CachedImage {
                DownsampleToViewSize = true,
                HeightRequest = 32,
                WidthRequest = 32,
                Aspect = Aspect.AspectFill,
                Source = fileOrUrl,
                CacheDuration = TimeSpan.FromDays(30),
                LoadingPlaceholder = "icon_photo.png",
                GestureRecognizers = {
                    new TapGestureRecognizer {
                        Command = new Command(() => {
                            // The viewer gets the session's Own value and RemovePicture, so a
                            // removal there goes through the session rather than through this
                            // layout.
                            Navigation.PushModalAsync(new ImageViewerPage(fileOrUrl, Session.Own, Session.RemovePicture), false);
                        })
                    }
                }
            };

            Log.WriteLine($"adding image {fileOrUrl}");

            imageLayout.Children.Add(image);
            // This ends the upload state when a thumbnail arrives; the add-picture command removes
            // the indicator itself when the upload returns null.
            imageLayout.Children.Remove(imageLoadingIndicator);
        }

        /// <summary>
        /// Builds a new layout on every appearance, such as on return from the recipe picker, so
        /// labels and inputs show the session's current values; the earlier controls are dropped.
        /// </summary>
        protected override void OnAppearing()
        {
            var titleEntry = new Entry {
                Text = Session.Title,
                Margin = new Thickness(30, 0, 20, 0),
                TextColor = MelderioColor.DarkGrey,
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Placeholder = AppResources.TitleEntryPlaceholder,
                PlaceholderColor = Color.Gray,
            };
            // The session field changes only on Completed; the save button also copies this text,
            // so an edit made without pressing return is still saved.
            titleEntry.Completed += (sender, e) => Session.Title = titleEntry.Text;

            var recipeTitleLabel = new Label {
                Text = (Session.Recipe != null) ? Session.Recipe.Title : AppResources.NotSet,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalTextAlignment = TextAlignment.Center,
            };

            var recipeEditButton = new RoundedIconButton {
                Icon = "icon_edit.png",
                BorderColor = Color.DarkGray,
                BorderWidth = 3,
                Command = new Command(() => {
                    // Hands this same session to the picker; on return, OnAppearing rebuilds the
                    // page from it.
                    Navigation.PushAsync(new MeatPickerPage { 
                        Request = new PickerRequest {
                            Session = Session,
                            ShowQuickstart = false,
                            NumberToPop = 1,
                        },
                    });
                }),
            };

            var addPictureButton = new RoundedIconButton {
                Icon = "icon_add_picture.png",
                BorderColor = Color.DarkGray,
                BorderWidth = 3,
                Command = new Command(async () => {
                    var result = await DisplayActionSheet(AppResources.AddPicture, AppResources.Cancel, null, AppResources.TakePicture, AppResources.SelectFromGallery);

                    Device.BeginInvokeOnMainThread(async () => {
                        try {
                            string file = null;
                            // A cancelled or dismissed sheet leaves file null, so nothing else
                            // happens.
                            if (result != null && result.Equals(AppResources.TakePicture))
                                file = await ImageUtil.TakeOrPick(Session.NextPictureFilename(), true);
                            else if (result != null && result.Equals(AppResources.SelectFromGallery))
                                file = await ImageUtil.TakeOrPick(Session.NextPictureFilename(), false);

                            if (file != null) {
                                // A new session first gets a cloud id here, before the picture is
                                // attached.
                                if (Session.SessionID == null)
                                    await saveSession();

                                if (!imageLayout.Children.Contains(imageLoadingIndicator))
                                    imageLayout.Children.Add(imageLoadingIndicator);

                                // A null result removes the indicator here; otherwise it stays
                                // until addPicture adds a thumbnail, which sessionUpdated does
                                // when Pictures changes.
                                if (await Session.AddPicture(file) == null)
                                    imageLayout.Children.Remove(imageLoadingIndicator);
                                // The local capture is deleted after the upload call returns,
                                // whatever its result; if AddPicture throws, the delete is skipped
                                // and the error is only logged.
                                File.Delete(file);
                            }
                        } catch (Exception e) {
                            Log.WriteLine($"failed to add picture {e.Message}");
                        }
                    });
                }),
            };

            //main layout
            imageLayout.Children.Clear();

            // The row was cleared just above, so each appearance re-adds every stored picture;
            // Pictures may be null.
            if (Session.Pictures != null)
                foreach (var image in Session.Pictures)
                    addPicture(image);

            // This runs only with at least two sensors and a recipe: the first sensor's goal sets
            // the recipe's final temperature, and the second sensor's cooking temperature sets
            // both its minimum and maximum. For example, goal 63 and air 110 give FinalTemp 63 and
            // Min and Max 110; a value of zero or less leaves that part unchanged.
            if (Session.Sensors.Length > 1 && Session.Recipe != null) {
                var goal = Session.Sensors.First().GoalC;
                var air = Session.Sensors[1].CookTempC;

                if (goal > 0)
                    Session.Recipe.FinalTemp = Session.Recipe.FinalTemp = goal;

                if (air > 0)
                    Session.Recipe.MaxCookingTemp = Session.Recipe.MinCookingTemp = air;
            }

            var notesEditor = new ExpandableEditor {
                Text = Session.Notes,
                Margin = new Thickness(30, 20, 20, 0),
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            notesEditor.Completed += (sender, e) => Session.Notes = notesEditor.Text;

            var saveButton = new MelderioButton {
                Margin = new Thickness(30, 20),
                Theme = MelderioButton.ButtonTheme.Dark,
                Text = AppResources.SaveButtonText,
            };

            // Starts from the recipe and weight; on save, its Weight, GoalTemp and CookingTemp are
            // read back.
            var recipeSetupLayout = new RecipeSetupLayout(Session.Recipe, Session.Weight);

            var detailsLayout = new StackLayout {
                Margin = new Thickness(30, 0)
            };

            // Ingredients, instructions and source each add a heading and a text label only when
            // they have non-blank text.
            if (Session.Recipe != null) {
                if (!string.IsNullOrWhiteSpace(Session.Recipe.Ingredients)) {
                    detailsLayout.Children.Add(new Label { Text = AppResources.Ingredients, FontSize = MelderioFont.Small, TextColor = MelderioColor.DarkGrey });
                    detailsLayout.Children.Add(new Label { Text = Session.Recipe.Ingredients });
                }

                if (!string.IsNullOrWhiteSpace(Session.Recipe.Instructions)) {
                    detailsLayout.Children.Add(new Label { Text = AppResources.Instructions, FontSize = MelderioFont.Small, TextColor = MelderioColor.DarkGrey });
                    detailsLayout.Children.Add(new Label { Text = Session.Recipe.Instructions });
                }

                if (!string.IsNullOrWhiteSpace(Session.Recipe.Source)) {
                    detailsLayout.Children.Add(new Label { Text = AppResources.Source, FontSize = MelderioFont.Small, TextColor = MelderioColor.DarkGrey });
                    detailsLayout.Children.Add(new Label { Text = Session.Recipe.Source });
                }
            }

            // Session.Public is written only on save, from this switch's Value.
            var publicToggle = new SettingSwitch(initial: false) {
                Label = AppResources.Public,
                Value = Session.Public
            };

            // Disabled at once to block a second tap while the cloud calls run; it is enabled
            // again only when a call fails and the page stays open.
            saveButton.Clicked += async (sender, e) => {
                saveButton.IsEnabled = false;

                // If creating the session fails here, the sensor and session edits below run with
                // a null id; sensor failures are only logged, a failed session edit keeps the page
                // open.
                if (Session.SessionID == null)
                    await saveSession();

                // Copying the inputs here catches text not yet committed by Completed events.
                Session.Public = publicToggle.Value;
                Session.Title = titleEntry.Text;
                Session.Notes = notesEditor.Text;
                Session.Weight = recipeSetupLayout.Weight;

                try {
                    // Each probe's main sensor gets the goal temperature, and its air sensor, when
                    // present, gets alerts a fixed window either side of the cooking temperature:
                    // with cooking temperature T and window W, the under alert is T minus W and
                    // the over alert is T plus W. One throwing call ends the loop, so later probes
                    // are not sent.
                    foreach (var probe in Session.Probes) {
                        probe.Main.SetGoal(recipeSetupLayout.GoalTemp);
                        await MelderioCloud.EditSensor(Session.SessionID, probe.Main);

                        if (probe.Air != null) {
                            probe.Air.SetUnderAlert(recipeSetupLayout.CookingTemp - MelderioSensor.AirAlertWindow);
                            probe.Air.SetOverAlert(recipeSetupLayout.CookingTemp + MelderioSensor.AirAlertWindow);
                            await MelderioCloud.EditSensor(Session.SessionID, probe.Air);
                        }
                    }
                } catch (Exception ex) {
                    Log.WriteLine($"Edit sensors failed {ex}");
                }

                try {
                    // Only this call decides success: a failure re-enables the button, shows an
                    // alert and keeps the page open.
                    await MelderioCloud.EditSession(Session);
                } catch (Exception ex) {
                    Log.WriteLine($"Edit session failed {ex}");
                    saveButton.IsEnabled = true;
                    await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                    return;
                }

                // A finished session leads to the feeds tab; an edit opened from elsewhere returns
                // to the previous page.
                if (FinishedSession)
                    ((App)Application.Current).NavigateTo(typeof(FeedsTabbedPage));
                else
                    await Navigation.PopAsync();
            };

            var detailsLayoutDivider = new SettingDividerLarge();
            // With no recipe the details layout stays empty, so its divider is hidden too.
            if (Session.Recipe == null)
                detailsLayoutDivider.IsVisible = false;

            // Discard appears only for a finished session.
            var discardButton = new MelderioButton {
                Margin = new Thickness(30, 0, 30, 20),
                Theme = MelderioButton.ButtonTheme.Light,
                Text = AppResources.Discard,
                IsVisible = FinishedSession
            };
            discardButton.Clicked += async (sender, e) => {
                var result = await DisplayActionSheet(AppResources.ConfirmDelete, AppResources.Cancel, null, AppResources.Delete);

                // Only an explicit Delete choice deletes; after a failed delete, the page stays
                // open with an alert.
                if (result != null && result.Equals(AppResources.Delete)) {
                    try {
                        await MelderioCloud.DeleteSession(Session.SessionID);
                    } catch (Exception ex) {
                        Log.WriteLine($"Delete session failed {ex}");
                        await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                        return;
                    }

                    await Navigation.PopAsync();
                }
            };

            //assemble
            var scrollView = new ScrollView();
            Content = scrollView;

            scrollView.Content = new StackLayout {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    new Label {
                        FontSize = MelderioFont.Small,
                        TextColor = MelderioColor.DarkGrey,
                        Margin = new Thickness(30, 20, 20, 0),
                        Text = AppResources.EnterTitleLabel,
                    },
                    titleEntry,
                    new StackLayout {
                        Margin = new Thickness(30, 0, 20, 0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            addPictureButton,
                            imageLayout,
                        }
                    },
                    new Label {
                        FontSize = MelderioFont.Small,
                        TextColor = MelderioColor.DarkGrey,
                        Margin = new Thickness(30, 20, 20, 0),
                        Text = AppResources.Recipe,
                    },
                    new StackLayout {
                        Margin = new Thickness(30, 0, 20, 20),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            recipeEditButton,
                            recipeTitleLabel
                        },
                    },
                    new SettingDividerLarge(),
                    recipeSetupLayout,
                    detailsLayoutDivider,
                    detailsLayout,
                    new Label {
                        Text = AppResources.EnterNotesLabel,
                        FontSize = MelderioFont.Small,
                        TextColor = MelderioColor.DarkGrey,
                        Margin = new Thickness(30, 20, 20, 0)
                    },
                    notesEditor,
                    publicToggle,
                    saveButton,
                    discardButton,
                },
            };

            base.OnAppearing();
        }

        /// <summary>
        /// Reacts only to the Pictures property: every listed picture is offered to addPicture,
        /// which skips those already shown, then RemoveMissing clears thumbnails no longer listed.
        /// Other property changes are ignored.
        /// </summary>
        void sessionUpdated(MelderioSession session, string property)
        {
            if (Session.Pictures != null && property.Equals("Pictures")) {
                foreach (var image in Session.Pictures)
                    addPicture(image);

                ImageUtil.RemoveMissing(imageLayout, Session.Pictures);
            }
        }
    }
}
