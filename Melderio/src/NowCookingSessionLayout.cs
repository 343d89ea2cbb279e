/*
 * Shows one active cooking session as a stack of cards: an accessory frame, hidden at first, whose
 * slider sets a PWM duty percentage; a session card with bound title, date and elapsed time,
 * picture thumbnails and stop, edit and add-picture buttons; and one summary per probe below them.
 * The constructor builds all views, subscribes to the session's change event and probe-update
 * listeners, then starts session polling, while StopPolling detaches those handlers and stops the
 * accessory timers. Probe updates are marshalled to the main thread, where the first update for a
 * probe ID creates its summary and clears the waiting placeholders. The accessory slider and a
 * five-second poller share state: user moves pause polling and restart a 250 ms timer whose
 * callback writes the rounded value and resumes polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Vertical stack holding the accessory frame, the session card and the per-probe summaries, in
    /// that order of addition.
    /// </summary>
    public class NowCookingSessionLayout : StackLayout
    {
        public MelderioSession Session { get; set; }
        /// <summary>
        /// One summary per probe, matched by probe.Main.ID in probeUpdated; the list decides
        /// whether an update creates a new row or refreshes an existing one.
        /// </summary>
        readonly List<ProbeSessionSummary> probeSummaries = new List<ProbeSessionSummary>();
        /// <summary>
        /// Kept hidden until updateLotus sees the accessory attached; updateLotus does nothing
        /// while this is null.
        /// </summary>
        Frame lotusFrame;
        /// <summary>
        /// Periodic read of the accessory duty; it is stopped while the user drags the slider and
        /// restarted by setLotusPWM after each write.
        /// </summary>
        Timer lotusPoller;
        Timer lotusSetTimer;
        /// <summary>
        /// Reveals the two hint labels if no probe has reported within 10 seconds; probeUpdated
        /// stops it on the first probe.
        /// </summary>
        Timer helpMessageTimer;
        readonly Slider lotusSlider;
        readonly Label lotusLabel;
        readonly Label titleLabel;
        readonly Label dateLabel;
        readonly Label timeLabel;
        readonly ActivityIndicator loadingIndicator;
        readonly ActivityIndicator imageLoadingIndicator;
        readonly Label turnOnYourMelderio;
        readonly Label plugProbesInAllTheWay;
        readonly StackLayout imageLayout;

        /// <summary>
        /// Adds one 32x32 thumbnail for a file path or URL, using ImageUtil.ContainsImage to skip
        /// anything already shown, so it can be called repeatedly with the full picture list.
        /// </summary>
        void addPicture(string fileOrUrl)
        {
            if (ImageUtil.ContainsImage(imageLayout, fileOrUrl))
            {
                return;
            }
            var picture = new CachedImage
            {
                HeightRequest = 32,
                WidthRequest = 32,
                Aspect = Aspect.AspectFill,
                Source = fileOrUrl,
                DownsampleToViewSize = true,
                CacheDuration = TimeSpan.FromDays(30),
                LoadingPlaceholder = "icon_photo.png"
            };
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
            // Tapping a thumbnail opens a modal viewer, passing Session.Own and the session's
            // RemovePicture callback so the viewer can act on this picture.
            picture.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => Navigation.PushModalAsync(new ImageViewerPage(fileOrUrl, Session.Own, Session.RemovePicture), false))
            });
#pragma warning restore CS1998
            Log.WriteLine($"adding image {fileOrUrl}");
            imageLayout.Children.Add(picture);
            // A thumbnail has arrived, so the spinner shown by the add-picture flow is taken out
            // of the strip.
            imageLayout.Children.Remove(imageLoadingIndicator);
        }

        /// <summary>
        /// Writes the slider's rounded value as the duty, then restarts the poller whether or not
        /// the write threw, so polling resumes after every debounced change.
        /// </summary>
        async Task setLotusPWM()
        {
            try
            {
                // Math.Round rounds halves to even, so 42.5 is sent as 42 and 43.5 as 44.
                await MelderioDevice.LotusSetPWMDuty(Convert.ToInt32((Math.Round(lotusSlider.Value))));
            }
            catch (Exception)
            {
            }
            lotusPoller.Start();
        }

        /// <summary>
        /// Runs on a background task from lotusPoller; it reads attachment and duty off the main
        /// thread and only touches views inside BeginInvokeOnMainThread.
        /// </summary>
        void updateLotus()
        {
            if (lotusFrame != null)
            {
                try
                {
                    var attached = MelderioDevice.HasLotus();
                    var duty = 0;
                    if (attached)
                    {
                        duty = MelderioDevice.LotusGetPWMDuty();
                    }
                    // UI is updated only when visibility must change or the device duty differs
                    // from the rounded slider value; for example, duty 40 with slider 39.6 rounds
                    // to 40 and nothing is posted, but duty 55 moves the slider to 55.
                    if (attached != lotusFrame.IsVisible || (attached && duty != Convert.ToInt32((Math.Round(lotusSlider.Value)))))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            lotusSlider.Value = duty;
                            lotusFrame.IsVisible = attached;
                        });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public NowCookingSessionLayout(NowCookingPage page, MelderioSession session)
        {
            // Range 0 to 100 with initial value 0; the value is treated as a duty percentage.
            lotusSlider = new Slider(0, 100, 0)
            {
                ThumbColor = MelderioColor.AccentGreen,
                MinimumTrackColor = MelderioColor.AccentGreen,
                MaximumTrackColor = MelderioColor.AccentGreen,
            };
            lotusLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 12,
                LineBreakMode = LineBreakMode.HeadTruncation,
                WidthRequest = 130,
                Text = AppResources.LotusTitle
            };
            titleLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 12,
                LineBreakMode = LineBreakMode.HeadTruncation,
                WidthRequest = 130,
            };
            dateLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Gray,
                FontSize = 10,
            };
            timeLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                TextColor = Color.Black,
                FontSize = 16
            };
            loadingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                Color = Color.White,
            };
            imageLoadingIndicator = new ActivityIndicator
            {
                Color = Color.Gray,
                IsRunning = true,
                HeightRequest = 32,
                WidthRequest = 32,
            };
            turnOnYourMelderio = new Label
            {
                Text = AppResources.PleaseTurnOnYourMelderio,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.LightGray,
                HorizontalTextAlignment = TextAlignment.Center

            };
            plugProbesInAllTheWay = new Label
            {
                Text = AppResources.PlugProbesInAllTheWay,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.LightGray,
                HorizontalTextAlignment = TextAlignment.Center
            };
            imageLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            Session = session;

            // Opens the session editor for this session on the navigation stack.
            var editButton = new RoundedIconButton
            {
                Icon = "icon_edit.png",
                Command = new Command(() => Navigation.PushAsync(new SessionEditPage(this.Session)))
            };
            var startStopButton = new RoundedIconButton { Icon = "icon_stop.png" };
            // Stop handler: the button is disabled first so repeated taps cannot start a second
            // stop while the awaits below are pending.
            startStopButton.Command = new Command(async () =>
            {
                var app = (App)Application.Current;
                startStopButton.IsEnabled = false;
                try
                {
                    // An empty serial number with a signed-in user is handled as a draft session,
                    // stopped in the cloud by the user's UID; with no user it falls to the device
                    // branch even if the serial is empty.
                    if (String.IsNullOrWhiteSpace(this.Session.MelderioSerialNumber) && app.User != null)
                    {
                        app.RemoveActiveSession(this.Session.SessionID);
                        await MelderioCloud.StopDraftSession(app.User.UID);
                    }
                    else
                    {
                        // The device stop is sent only if a discovered device matches the
                        // session's serial number; otherwise only the local and cloud cleanup
                        // below runs.
                        if (app.Discover.Devices.Count > 0)
                        {
                            var device = app.Discover.Devices.FirstOrDefault(d => d.SerialNumber == this.Session.MelderioSerialNumber);
                            if (device != null)
                            {
                                await device.Client.Stop();
                            }
                        }
                        if (app.ParkMode)
                        {
                            app.ParkModeService.Stop();
                        }
                        // Local cleanup (active-session list and cache) happens before the cloud
                        // stop, so it is done even if the cloud call throws.
                        app.RemoveActiveSession(Session.SessionID);
                        MelderioCache.ClearSession(this.Session.SessionID);
                        await MelderioCloud.StopSession(this.Session.MelderioSerialNumber);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine($"Stop Session failed {e.Message}");
                }
                // Runs after success or a logged failure alike, opening the editor with the second
                // argument true.
                await Navigation.PushAsync(new SessionEditPage(this.Session, true));
            });
            var addPictureButton = new RoundedIconButton
            {
                Icon = "icon_add_picture.png",
                Command = new Command(async () =>
                {
                    // Returns the chosen button text, or null or the cancel text; neither of those
                    // matches the two options, so path stays null and nothing is added.
                    var result = await page.DisplayActionSheet(AppResources.AddPicture,
                                                               AppResources.Cancel, null,
                                                               AppResources.TakePicture,
                                                               AppResources.SelectFromGallery);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            string path = null;
                            if (result != null)
                            {
                                if (result.Equals(AppResources.TakePicture))
                                {
                                    // Both options pass the session's next picture filename; the
                                    // false argument selects the gallery instead of the camera.
                                    path = await ImageUtil.TakeOrPick(Session.NextPictureFilename());
                                }
                                else if (result.Equals(AppResources.SelectFromGallery))
                                {
                                    path = await ImageUtil.TakeOrPick(Session.NextPictureFilename(), false);
                                }
                            }
                            if (path != null)
                            {
                                // The spinner is added only once even if several adds overlap; it
                                // stays until addPicture shows a thumbnail or the add returns
                                // null.
                                if (!imageLayout.Children.Contains(imageLoadingIndicator))
                                {
                                    imageLayout.Children.Add(imageLoadingIndicator);
                                }
                                // A null result means no picture was added, so the spinner is
                                // removed here since no thumbnail will arrive to replace it.
                                if (await Session.AddPicture(path) == null)
                                {
                                    imageLayout.Children.Remove(imageLoadingIndicator);
                                }
                                // The local file from the camera or gallery is deleted once
                                // AddPicture has finished with it.
                                File.Delete(path);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine($"failed to add picture {e.Message}");
                        }
                    });
                })
            };
            var buttonRow = new StackLayout
            {
                Children = {
                     startStopButton,
                     editButton,
                     addPictureButton
                },
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // Shows the slider value; the ValueChanged handler below rewrites it with a percent
            // sign on every change.
            var lotusValue = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                Text = $"{Math.Round(lotusSlider.Value)}",
                TextColor = Color.Black
            };
            lotusFrame = new Frame
            {
                Content = new StackLayout
                {
                    Children = {
                        new StackLayout{ Children = { lotusLabel }, Orientation = StackOrientation.Horizontal, Spacing = 0 },
                        new StackLayout
                        {
                            Children = { lotusSlider, lotusValue },
                            Orientation = StackOrientation.Horizontal,
                            Margin = new Thickness(0, 10, 0, 10),
                        },
                }
                },
                IsVisible = false,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 10, 10, 10)
            };
            // No change event fires here, since the slider already holds 0 and the handler is
            // attached only on the next lines.
            lotusSlider.Value = 0;
            lotusSlider.HorizontalOptions = LayoutOptions.FillAndExpand;
            lotusSlider.Margin = new Thickness(10, 0, 10, 0);
            // The handler uses lotusPoller and lotusSetTimer, which are created just below, so the
            // slider value must not change before they exist.
            lotusSlider.ValueChanged += (sender, e) =>
            {
                lotusPoller.Stop();
                lotusSetTimer.Stop();
                // Stopping then starting the 250 ms timer on each change means setLotusPWM runs
                // only after that timer completes, and it restarts the poller stopped just above.
                lotusSetTimer.Start();
                lotusValue.Text = $"{Math.Round(e.NewValue)}%";
            };
            // Both callbacks start a new task, so updateLotus and setLotusPWM run off the timer
            // thread.
            lotusPoller = new Timer(() => Task.Factory.StartNew(updateLotus), TimeSpan.FromSeconds(5), true, true);
            lotusSetTimer = new Timer(() => Task.Factory.StartNew(setLotusPWM), TimeSpan.FromMilliseconds(250), false, false);


            var frame = new Frame
            {
                Content = new StackLayout
                {
                    Children = {
                        new StackLayout
                        {
                            Children = {
                                titleLabel,
                                dateLabel
                            },
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 0
                        },
                        imageLayout,
                        new StackLayout
                        {
                            Children = {
                                new StackLayout
                                {
                                    Children = {
                                        new Label
                                        {
                                            HorizontalOptions = LayoutOptions.Center,
                                            VerticalOptions = LayoutOptions.EndAndExpand,
                                            Text = AppResources.Time.ToUpperInvariant(),
                                            TextColor = Color.Gray,
                                            FontSize = 10,
                                        },
                                        timeLabel,
                                    },
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalOptions = LayoutOptions.Start,
                                    Padding = new Thickness (0),
                                    Spacing = 0,
                                },
                                buttonRow,
                            },
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 0
                        }
                    }
                },
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 10, 10, 10)
            };

            // Title, date and elapsed time are bound to the session's TitleUpper, Date and
            // ElapsedTime properties, so they follow the session's change notifications.
            titleLabel.SetBinding(Label.TextProperty, "TitleUpper");
            titleLabel.BindingContext = session;
            titleLabel.LineBreakMode = LineBreakMode.HeadTruncation;
            // Overrides the 130 width set at creation; HeadTruncation cuts long titles from the
            // start.
            titleLabel.WidthRequest = 220;
            // The d format gives the current culture's short date pattern.
            dateLabel.SetBinding(Label.TextProperty, new Binding(path: "Date", stringFormat: "{0:d}"));
            dateLabel.BindingContext = session;
            timeLabel.SetBinding(Label.TextProperty, "ElapsedTime");
            timeLabel.BindingContext = session;

            // Existing pictures are shown at once; later additions arrive through sessionUpdated.
            if (session.Pictures != null)
            {
                foreach (var p in session.Pictures)
                {
                    addPicture(p);
                }
            }

            Children.Add(lotusFrame);
            Children.Add(frame);
            helpMessageTimer = new Timer(() =>
            {
                turnOnYourMelderio.IsVisible = true;
                plugProbesInAllTheWay.IsVisible = true;
            }, TimeSpan.FromSeconds(10), false, false);

            // Any existing summaries are added after the session card; when there are none, a
            // spinner and two hidden hint labels stand in until the first probe update removes
            // them.
            bool found = false;
            foreach (var ps in probeSummaries)
            {
                found = true;
                Children.Add(ps);
            }
            if (!found)
            {
                this.Children.Add(loadingIndicator);
                this.Children.Add(turnOnYourMelderio);
                this.Children.Add(plugProbesInAllTheWay);
                turnOnYourMelderio.IsVisible = false;
                plugProbesInAllTheWay.IsVisible = false;
                // The hints are revealed only if this 10-second timer completes before
                // probeUpdated stops it.
                helpMessageTimer.Start();
            }

            if (session != null)
            {
                // These subscriptions keep this layout referenced by the session; StopPolling
                // removes them.
                session.SessionChanged += sessionUpdated;
                session.ProbeUpdatedListeners.Add(probeUpdated);
                session.StartPolling();
            }
        }

        /// <summary>
        /// Detaches both session handlers and stops the accessory timers, undoing the constructor's
        /// subscriptions.
        /// </summary>
        public void StopPolling()
        {
            Session.SessionChanged -= sessionUpdated;
            Session.ProbeUpdatedListeners.Remove(this.probeUpdated);
            lotusPoller.Stop();
            lotusSetTimer.Stop();
        }

        /// <summary>
        /// Handles only the Pictures property: adds thumbnails for new entries, skipping existing
        /// ones inside addPicture, then lets ImageUtil.RemoveMissing drop thumbnails no longer in
        /// the list.
        /// </summary>
        void sessionUpdated(MelderioSession session, string property)
        {
            if (Session.Pictures != null && property.Equals("Pictures"))
            {
                foreach (string p in Session.Pictures)
                {
                    addPicture(p);
                }
                ImageUtil.RemoveMissing(imageLayout, Session.Pictures);
            }
        }

        /// <summary>
        /// Probe listeners may be called off the main thread, so all view and list work is posted
        /// to it; probeSummaries is only touched there.
        /// </summary>
        void probeUpdated(MelderioProbe probe)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Summaries are matched by the probe's Main.ID, so a new probe object with the
                // same ID updates the existing row instead of adding another.
                var probeSummary = probeSummaries.FirstOrDefault(arg => arg.Probe.Main.ID == probe.Main.ID);
                if (probeSummary == null)
                {
                    probeSummary = new ProbeSessionSummary(probe.Session, probe);
                    var tap = new TapGestureRecognizer();
                    // The handler reads probeSummary.Probe at tap time, so the detail page gets
                    // the latest probe object assigned by later updates.
                    tap.Tapped += (sender, e) => Navigation.PushAsync(new NowCookingProbeDetailPage(probe.Session, probeSummary.Probe));
                    probeSummary.GestureRecognizers.Add(tap);
                    this.probeSummaries.Add(probeSummary);
                    Children.Add(probeSummary);
                    // The first probe update ends the waiting state: the help timer stops and the
                    // spinner and hints are removed; later removals are no-ops.
                    helpMessageTimer.Stop();
                    Children.Remove(loadingIndicator);
                    Children.Remove(turnOnYourMelderio);
                    Children.Remove(plugProbesInAllTheWay);
                }
                else
                {
                    probeSummary.Probe = probe;
                    // Existing-probe updates also refresh the elapsed time label from the session.
                    timeLabel.Text = Session.ElapsedTime;
                }
            });
        }
    }
}
