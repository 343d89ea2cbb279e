/*
 * Builds the first step of a picker flow: a scrollable list of meat background tiles that leads to
 * CutPickerPage, plus an optional quickstart tile. One PickerRequest is created in the constructor
 * and kept across appearances. OnAppearing rebuilds the whole layout from it each time.
 * OnDisappearing throws the layout away and stops the status poller. A toolbar icon shows the last
 * result of MelderioDevice.ConnectionOK, refreshed once on each appearance and then by the poller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace Melderio
{
    public class MeatPickerPage : ContentPage
    {
        /// <summary>
        /// This same instance is handed to CutPickerPage, so changes made there or here (Meat,
        /// NumberToPop, Session) are seen by both pages.
        /// </summary>
        public PickerRequest Request;
        readonly ActivityIndicator startingIndicator;
        /// <summary>
        /// Created once with a five-second span and runs updateStatus on a background task. It is
        /// started in OnAppearing and stopped in OnDisappearing.
        /// </summary>
        Timer poller;

        /// <summary>
        /// Starts false and holds the last connection check; the toolbar command reads it to choose
        /// its message.
        /// </summary>
        bool statusOk = false;
        readonly ToolbarItem statusIcon;

        public MeatPickerPage()
        {
            Request = new PickerRequest
            {
                ShowQuickstart = true,
                NumberToPop = 0,
            };
            startingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = false,
                Color = Color.Gray,
            };

            statusIcon = new ToolbarItem { Order = ToolbarItemOrder.Primary };
            statusIcon.Text = AppResources.Status;
            statusIcon.Icon = "icon_check_circle_green.png";

            Padding = new Thickness(10, 10, 10, 0);
            BackgroundColor = Color.White;
            Title = AppResources.NewSession;

            // Each tick starts updateStatus on a new task instead of awaiting it.
            poller = new Timer(() => Task.Factory.StartNew(updateStatus), 
                               TimeSpan.FromSeconds(5), true, false);

            ToolbarItems.Add(statusIcon);
            statusIcon.Command = new Command(() =>
            {
                if (statusOk)
                {
                    DisplayAlert(AppResources.Status, AppResources.MelderioIsConnected, AppResources.OK);
                }
                else
                {
                    DisplayAlert(AppResources.Status, AppResources.MelderioIsNotConnected, AppResources.OK);
                }
            });
        }

        /// <summary>
        /// The check runs off the UI thread, so the icon change is marshalled back to the main
        /// thread.
        /// </summary>
        async Task updateStatus()
        {
            statusOk = await MelderioDevice.ConnectionOK();
            Device.BeginInvokeOnMainThread(() => statusIcon.Icon =
                statusOk ? "icon_check_circle_green.png" : "icon_error_red.png");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var app = (App)Application.Current;

            // Content is rebuilt from scratch on every appearance because OnDisappearing sets
            // Content to null.
            var allMeats = Meat.Meats;

            var layout = new StackLayout { Padding = new Thickness(0, 0, 0, 10), Spacing = 5 };

            // inform the user about how to get a melderio
            if (app.User != null && app.User.Lokis?.Count() == 0)
            {
                var howToGetMelderio = new Frame
                {
                    Padding = new Thickness(20),
                    BackgroundColor = MelderioColor.DarkGrey,
                    HasShadow = false,
                    Content = new Label
                    {
                        Text = AppResources.TapToSetupNewMelderio,
                        TextColor = Color.White,
                        HorizontalTextAlignment = TextAlignment.Center,
                    },
                };
                howToGetMelderio.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => app.NavigateTo(typeof(WifiSettingsPage))),
                });
                layout.Children.Add(howToGetMelderio);
            }

            if (app.ParkMode)
            {
                var parkMode = new Frame
                {
                    Padding = new Thickness(20),
                    BackgroundColor = MelderioColor.DarkGrey,
                    HasShadow = false,
                    Content = new Label
                    {
                        Text = AppResources.ParkModeActive,
                        TextColor = Color.White,
                        HorizontalTextAlignment = TextAlignment.Center,
                    },
                };
                layout.Children.Add(parkMode);
            }

            // Recipe picking takes priority for the title, then setup from a probe. Only when
            // neither applies and no session was supplied does it look for a session without a
            // cut.
            if (Request.PickForRecipe)
            {
                Title = AppResources.Recipe;
            }
            else if (Request.Probe != null)
            {
                Title = AppResources.SetupFromRecipe;
            }
            else if (Request.Session == null)
            {
                // If no session matches, FirstOrDefault returns a default pair whose Value is
                // null, hence the check on Value rather than on the pair.
                var unconfigured = app.ActiveSessions.FirstOrDefault(s => s.Value.Cut == null);
                if(unconfigured.Value != null)
                {
                    Log.WriteLine("picking for unconfigured session");
                    Title = AppResources.Setup;
                    // Adopting the session here means later appearances skip this search, because
                    // Request.Session is no longer null.
                    Request.Session = unconfigured.Value;
                    Request.PickForNewSession = true;
                }
            }

            foreach (var meat in allMeats)
            {
                // The quickstart tile is left out when ShowQuickstart is false or when picking for
                // a recipe. For example, PickForRecipe = true hides it even if ShowQuickstart is
                // true.
                if((!Request.ShowQuickstart || Request.PickForRecipe) && meat.Name.Equals("quickstart"))
                {
                    continue;
                }

                if (meat.Name.Equals("quickstart"))
                {
                    // The spinner is placed just above the quickstart tile and stays hidden until
                    // that tile is tapped.
                    layout.Children.Add(startingIndicator);
                }

                // Tiles start invisible and fade in over 100 ms once loading finishes, through
                // FinishCommand.
                CachedImage bg = new CachedImage
                {
                    DownsampleHeight = 150,
                    DownsampleUseDipUnits = true,
                    CacheDuration = TimeSpan.FromDays(30),
                    Source = meat.Background,
                    Aspect = Aspect.AspectFill,
                    Transformations = new System.Collections.Generic.List<FFImageLoading.Work.ITransformation>
                    {
                        new FFImageLoading.Transformations.RoundedTransformation(10, 2.3),
                    },
                    Opacity = 0,
                };
                bg.FinishCommand = new Command(async () => {
                    await bg.FadeTo(1, 100);
                });
                
                bg.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        if (meat.Name.Equals("quickstart"))
                        {
                            // A visible spinner means a quickstart is already running, so repeated
                            // taps are ignored until it fails or navigates away.
                            if (!startingIndicator.IsVisible)
                            {
                                startingIndicator.IsVisible = true;
                                if (!await MelderioSession.QuickstartSession(Request.Session))
                                {
                                    // On failure the spinner is hidden again so the tile can be
                                    // retried after the alert.
                                    startingIndicator.IsVisible = false;
                                    await DisplayAlert(AppResources.Alert, AppResources.NoMelderioFound, AppResources.OK);
                                    return;
                                }
                                app.NavigateTo(typeof(NowCookingPage));
                            }
                        }
                        else
                        {
                            // Counts one more pushed page in the shared request, so a later step
                            // can read how many pages this flow added.
                            Request.NumberToPop++;
                            Request.Meat = meat;
                            await Navigation.PushAsync(new CutPickerPage(Request));
                        }
                    }),
                });

                layout.Children.Add(bg);
            }

            // Refreshes the status right away instead of waiting for the first timer tick.
            Task.Factory.StartNew(updateStatus);
            poller.Start();

            Content = new ScrollView
            {
                Content = layout,
            };
        }

        protected override void OnDisappearing()
        {
            // Dropping the content releases the tiles and images; OnAppearing builds them again.
            Content = null;
            poller.Stop();
            base.OnDisappearing();
        }
    }
}
