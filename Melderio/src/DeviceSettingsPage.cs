/*
 * Shows one Melderio device's settings: its nickname, IP or Bluetooth connection, serial number,
 * battery level, firmware version and an online/offline badge, plus buttons to update firmware,
 * link or unlink it for the current user and open its linked users. The constructor builds every
 * widget and subscribes to App messages about discovered and Bluetooth devices. OnAppearing fills
 * the labels from the cached device object, then fetches fresh device info on a background task
 * and starts the status poller, which OnDisappearing stops. Background work runs through
 * Task.Factory.StartNew, and every widget change is posted back with
 * Device.BeginInvokeOnMainThread. A firmware update flows from the update button, through
 * updateProgressChanged restarting discovery, to the DevicesChanged handler calling
 * checkForUpdate, which reports the outcome.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace Melderio
{
    public class DeviceSettingsPage : ContentPage
    {
        /// <summary>
        /// The device this page shows; every handler reads and writes its cached fields (Name, IP,
        /// FirmwareVersion, DeviceInfo).
        /// </summary>
        MelderioDevice Melderio;
        readonly Label nameLabel;
        readonly Label sphereName;
        readonly Label sphereStatusLabel;
        readonly Frame sphereStatusFrame;
        readonly Label ipLabel;
        readonly Label serialLabel;
        readonly MelderioButton updateButton;
        readonly ProgressBar updateProgress;
        readonly ActivityIndicator updateIndicator;
        readonly Label versionLabel;
        readonly ActivityIndicator versionSpinner;
        readonly Label batteryLevel;
        /// <summary>
        /// Runs updateStatus in the background each time it fires; started in OnAppearing and
        /// stopped in OnDisappearing.
        /// </summary>
        Timer poller;

        // Check for updates
        void checkForUpdate()
        {
            // The progress bar is the only marker that an update is running: the update command
            // shows it, and this method hides it, so its visibility must be read before the hide
            // below.
            bool finishingUpdate;

            finishingUpdate = updateProgress.IsVisible;

            updateProgress.IsVisible = false;
            updateIndicator.IsVisible = false;

            versionSpinner.IsVisible = true;
            versionLabel.IsVisible = false;

            updateButton.Text = AppResources.Update;

            // The version lookup and update check are network calls, so they run off the UI thread
            // and post their result back.
            Task.Factory.StartNew(async () =>
            {
                // A failed check keeps the last known result.
                bool updateNeeded = Melderio.UpdateNeeded;
                try
                {
                    // Version lookup
                    await Melderio.LookupDeviceVersion();

                    updateNeeded = await Melderio.CheckUpdateNeeded();
                }
                catch (Exception e)
                {
                    Log.WriteLine(String.Format("failed to check for update {0}", e.Message));
                }

                // The results are applied on the main thread because every widget below belongs to
                // the UI.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // A null or empty firmware version shows as Unknown instead of a blank line.
                    versionLabel.Text = Melderio.FirmwareVersion != null && Melderio.FirmwareVersion.Length > 0 ? Melderio.FirmwareVersion : AppResources.Unknown;

                    versionSpinner.IsVisible = false;
                    versionLabel.IsVisible = true;

                    updateButton.IsEnabled = true;

                    // The update button is shown only while the last check, or the last known
                    // value if the check failed, says an update is needed.
                    updateButton.IsVisible = updateNeeded;

                    // Only a check that began while an update was in progress shows an alert: if
                    // an update is still needed afterwards, the update is reported as failed.
                    if (finishingUpdate)
                    {
                        // done
                        if (updateNeeded)
                        {
                            await DisplayAlert(AppResources.Error, AppResources.YourMelderioFailedToUpdate, AppResources.OK);
                        }
                        else
                        {
                            await DisplayAlert(AppResources.UpdateDone, AppResources.YourMelderioIsUpToDate, AppResources.OK);
                        }
                    }

                    App app;

                    app = (App)App.Current;

                    app.SyncUpdatePending();
                });
            });
        }


        /// <summary>
        /// Takes an update progress in percent and scales it to the 0.0 to 1.0 range the
        /// ProgressBar uses; for example 45 becomes 0.45.
        /// </summary>
        void updateProgressChanged(int progress)
        {
            updateProgress.Progress = progress / 100.0;

            // At 100 percent or more the discovered list is cleared and discovery restarted; once
            // a DevicesChanged message lists this device again, its handler calls checkForUpdate,
            // which then reports the result of the update.
            if (progress >= 100)
            {
                App app;

                app = (App)App.Current;

                app.Discover.Clear();
                app.Discover.Start();
            }
        }

        /// <summary>
        /// Shows Bluetooth as the connection when park mode is on and a Bluetooth device with the
        /// same serial number is listed.
        /// </summary>
        void checkForBLE()
        {
            bool foundBle = false;

            App app;

            app = (App)App.Current;

            // Outside park mode no Bluetooth device is searched, so foundBle stays false and a
            // Bluetooth label falls back to Unknown below.
            if (app.ParkMode)
            {
                foreach (var ble in app.ParkModeService.Devices)
                {
                    if (ble.SerialNumber.Equals(Melderio.SerialNumber))
                    {
                        ipLabel.Text = AppResources.Bluetooth;
                        foundBle = true;
                        break;
                    }
                }
            }

            // no Ble device
            if (!foundBle && ipLabel.Text.Equals(AppResources.Bluetooth))
            {
                ipLabel.Text = AppResources.Unknown;
            }
        }

        public DeviceSettingsPage(MelderioDevice device)
        {
            Title = AppResources.MelderioSettings;

            nameLabel = new Label();

            sphereName = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MelderioFont.Medium
            };


            // The status text sits inside sphereStatusFrame, which is hidden until
            // updateSphereStatus first runs.
            sphereStatusLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                FontSize = MelderioFont.Small
            };

            sphereStatusFrame = new Frame
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0),
                Padding = new Thickness(20, 5),
                BackgroundColor = MelderioColor.AccentGreen,
                HasShadow = false,
                CornerRadius = 12,
                IsVisible = false
            };

            ipLabel = new Label();

            serialLabel = new Label();

            // Its text starts as the link action and is switched to unlink further down if the
            // current user already has this device.
            MelderioButton linkButton = new MelderioButton
            {
                Text = AppResources.LinkText,
                Margin = new Thickness(30, 20),
                Theme = MelderioButton.ButtonTheme.Light
            };

            // Hidden until checkForUpdate finds that an update is needed.
            updateButton = new MelderioButton
            {
                Text = AppResources.Update,
                Margin = new Thickness(30, 10),
                Theme = MelderioButton.ButtonTheme.Dark,
                Command = new Command(async () =>
               {
                   // Update progress
                   updateButton.Text = AppResources.Updating;
                   // Disabled so a second tap cannot start another update; checkForUpdate enables
                   // it again.
                   updateButton.IsEnabled = false;

                   updateIndicator.IsVisible = true;

                   // Making the progress bar visible is what lets checkForUpdate tell later that
                   // an update has just finished.
                   updateProgress.IsVisible = true;
                   updateProgress.Progress = 0.0;

                   updateButton.Text = AppResources.Updating + "...";

                   // Removing the handler before adding it keeps one subscription however often
                   // the button is tapped, so progress is not handled twice.
                   Melderio.FirmwareUpdateProgressChanged -= updateProgressChanged;
                   Melderio.FirmwareUpdateProgressChanged += updateProgressChanged;

                   try
                   {
                       // check fw
                       if (!await Melderio.UpdateFirmware(Dev.DebugEnabled))
                       {
                           checkForUpdate();
                       }
                   }
                   catch (Exception ex)
                   {
                       Log.WriteLine(String.Format("failed to update fw {0}", ex.Message));
                       checkForUpdate();
                   }
               }),
                IsVisible = false
            };

            updateProgress = new ProgressBar
            {
                Margin = new Thickness(30, 10),
                HeightRequest = 4,
                Progress = 0.0,
                IsVisible = false
            };

            updateIndicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = false,
                Color = Color.Gray
            };

            versionLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                IsVisible = false 
            };

            versionSpinner = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = false,
                Color = Color.Gray,
                HeightRequest = 15
            };

            batteryLevel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };

            // Must be set before the subscriptions and the link text below, which all read
            // Melderio.
            Melderio = device;
            App app = (App)App.Current;

            // Updates
            MessagingCenter.Subscribe<App>(this, "DevicesChanged", (sender) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    foreach (var dev in app.Discover.Devices)
                    {
                        if (dev.SerialNumber.Equals(Melderio.SerialNumber))
                        {
                            Melderio.IP = dev.IP;
                            ipLabel.Text = Melderio.IP != null && Melderio.IP.Length > 0 ? Melderio.IP : AppResources.Unknown;

                            // Seeing the device again while the progress bar is visible means it
                            // reappeared after a firmware update; the checkForUpdate call that
                            // follows reports the outcome.
                            if (updateProgress.IsVisible)
                            {
                                Log.WriteLine("found device after update");
                            }

                            checkForUpdate();
                            break;
                        }
                    }
                });
            });

            // The three Bluetooth messages all just rerun checkForBLE on the main thread; the
            // device passed with BleDisconnected is not used.
            MessagingCenter.Subscribe<App>(this, "BleDevicesChanged", (sender) =>
            {
                Device.BeginInvokeOnMainThread(checkForBLE);
            });

            MessagingCenter.Subscribe<App>(this, "BleConnected", (sender) =>
            {
                Device.BeginInvokeOnMainThread(checkForBLE);
            });

            MessagingCenter.Subscribe<App, Plugin.BLE.Abstractions.Contracts.IDevice>(this, "BleDisconnected", (sender, dev) =>
            {
                Device.BeginInvokeOnMainThread(checkForBLE);
            });

            // With no signed-in user the button keeps its link text and its click handler does
            // nothing.
            if (app.User != null)
            {
                // update the sphere link state
                if (app.User.HasMelderio(Melderio))
                {
                    linkButton.Text = AppResources.UnlinkText;
                }
            }


            // Toggles the link between this device and the current user; the text changes only
            // after the await returns, so a failed call leaves the old text in place.
            linkButton.Clicked += async (sender, e) =>
            {
                try
                {
                    if (app.User != null)
                    {
                        if (app.User.HasMelderio(Melderio))
                        {
                            await Melderio.UnlinkDevice(app.User);

                            linkButton.Text = AppResources.LinkText;
                        }
                        else
                        {
                            await Melderio.LinkDevice(app.User);

                            linkButton.Text = AppResources.UnlinkText;
                        }
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteLine(String.Format("unlink melderio failed {0}", e1.Message));
                }
            };


            var content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children = {
                        new StackLayout
                        {
                            Padding = new Thickness(30, 20),
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 20,
                            Children = {
                                new Image {
                                    Source = "icon_melderio.png",
                                    WidthRequest = 60
                                },
                                sphereName,
                                sphereStatusFrame
                            }
                        },
                        new SettingDividerLarge(),
                        new StackLayout {
                            Orientation = StackOrientation.Horizontal,
                            Padding = new Thickness(30, 20),
                            Spacing = 20,
                            Children = {
                                new StackLayout {
                                    Children = {
                                        new Label {
                                            Text = AppResources.Nickname,
                                            TextColor = MelderioColor.CoolGrey,
                                            FontSize = MelderioFont.Small
                                        },
                                        nameLabel
                                    }
                                },
                                new Label {
                                    Text = "›",
                                    TextColor = MelderioColor.CoolGrey,
                                    HorizontalOptions = LayoutOptions.EndAndExpand,
                                    VerticalTextAlignment = TextAlignment.Center,
                                    FontSize = MelderioFont.Large
                                }
                            },
                            GestureRecognizers = {
                                new TapGestureRecognizer {
                                    // Prompts for a new nickname with the current name as
                                    // placeholder; a cancelled prompt changes nothing, and the
                                    // entered text is taken as is, even when empty.
                                    Command = new Command (async () =>
                                          {
                                              PromptResult p = await UserDialogs.Instance.PromptAsync(
                                                  message: AppResources.EnterNameLabel,
                                                  placeholder: Melderio.Name
                                              );

                                              try
                                              {
                                                  if (p.Ok)
                                                  {
                                                      // The name is changed on the device object before
                                                      // the cloud save, so if the save throws
                                                      // Melderio.Name keeps the new text while both labels
                                                      // still show the old one until OnAppearing runs
                                                      // again.
                                                      Melderio.Name = p.Text;
                                                      // persist
                                                      await MelderioCloud.SetDeviceName(Melderio.SerialNumber, Melderio.Name);

                                                      nameLabel.Text = Melderio.Name;
                                                      sphereName.Text = Melderio.Name;
                                                  }
                                              }
                                              catch (Exception e1)
                                              {
                                                  Log.WriteLine(String.Format("settings save failed {0}", e1.Message));
                                              }
                                          })
                            } 
                            }
            },
                        new SettingDividerSmall(),
                        new StackLayout
                        {
                            Padding = new Thickness(30, 20),
                            Children = {
                                new Label {
                                    Text = AppResources.IPAddress,
                                    TextColor = MelderioColor.CoolGrey,
                                    FontSize = MelderioFont.Small
                                },
                                ipLabel
                            }
                        },
                        new SettingDividerSmall(),
                        new StackLayout
                        {
                            Padding = new Thickness(30, 20),
                            Children = {
                                new Label {
                                    Text = AppResources.SerialNumber,
                                    TextColor = MelderioColor.CoolGrey,
                                    FontSize = MelderioFont.Small
                                },
                                serialLabel
                            }
                        },
                        new SettingDividerSmall(),
                        new StackLayout
                        {
                            Padding = new Thickness(30, 20),
                            Children = {
                                new Label {
                                    Text = AppResources.Battery,
                                    TextColor = MelderioColor.CoolGrey,
                                    FontSize = MelderioFont.Small
                                },
                                batteryLevel
                            }
                        },
                        new SettingDividerSmall(),
                        new StackLayout
                        {
                            Padding = new Thickness(30, 20),
                            Children = {
                                new Label {
                                    Text = AppResources.Version,
                                    TextColor = MelderioColor.CoolGrey,
                                    FontSize = MelderioFont.Small
                                },
                                versionLabel,
                                versionSpinner
                            },
                            GestureRecognizers = {
                                new TapGestureRecognizer {
                                    // checkForUpdate only starts its lookup here, so the alert
                                    // shows the version text known before this refresh, not the
                                    // newly fetched one.
                                    Command = new Command(async () =>
                                           {
                                               checkForUpdate();

                                               await DisplayAlert(AppResources.Version, versionLabel.Text, AppResources.OK);
                                           })
                                }
                            }
                        },
                        new SettingDividerLarge(),
                        updateProgress,
                        updateIndicator,
                        updateButton,
                        linkButton,
                        new SettingDividerSmall(),
                        new MelderioButton
                        {
                            Margin = new Thickness(30, 20),
                            Theme = MelderioButton.ButtonTheme.Dark,
                            Command = new Command(async() =>
                            {
                                // Opens the list of users linked to this device.
                                await Navigation.PushAsync( new LinkedUsersPage(Melderio));
                            }),
                            Text = AppResources.LinkedUsers
                        }
                    }
                }
            };

            // The frame's content is set here, after the layout has been built, instead of in its
            // initializer.
            sphereStatusFrame.Content = sphereStatusLabel;

            // The timer only hands updateStatus to a background task, so a slow device call does
            // not block the timer callback.
            poller = new Timer(() =>
            {
                Task.Factory.StartNew(updateStatus);
            }, TimeSpan.FromSeconds(4), true, false);

            Content = content;
        }

        /// <summary>
        /// The labels are first filled from the cached device fields, so the page shows something
        /// before the network calls below return.
        /// </summary>
        protected override void OnAppearing()
        {
            nameLabel.Text = Melderio.Name;
            sphereName.Text = Melderio.Name;

            // A null or empty IP shows Unknown; checkForBLE then replaces it with Bluetooth if a
            // matching Bluetooth device is listed.
            ipLabel.Text = Melderio.IP != null && Melderio.IP.Length > 0 ? Melderio.IP : AppResources.Unknown;

            serialLabel.Text = Melderio.SerialNumber;

            checkForBLE();

            // device info
            Task.Factory.StartNew(async () =>
            {
                // A failed info request is only logged, and the widgets are still refreshed from
                // whatever the device object holds.
                try
                {
                    await Melderio.UpdateDeviceInfo();
                }
                catch (Exception e)
                {
                    Log.WriteLine(String.Format("failed to get device info {0}", e.Message));
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    // The first status comes from the time since the last contact. Later updates
                    // come from the poll.
                    updateSphereStatus(!Melderio.LastContactTooLong);

                    nameLabel.Text = Melderio.Name;

                    // Without DeviceInfo the battery label keeps its previous text; otherwise a
                    // value such as 80 shows as "80%".
                    if (Melderio.DeviceInfo != null)
                    {
                        batteryLevel.Text = String.Format("{0}%", Melderio.DeviceInfo.Battery);
                    }

                    // The update check runs after the info request, so it starts once the device
                    // info call has finished or failed.
                    checkForUpdate();
                });
            });

            // status
            Task.Factory.StartNew(updateStatus);

            // poll 
            poller.Start();

            // Both UpdateDeviceInfo calls, the one above and the one in updateStatus, run on their
            // own background tasks in parallel.
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Stopping the poller keeps status requests from running while the page is not
            // visible; OnAppearing starts it again.
            poller.Stop();
        }

        /// <summary>
        /// Refreshes the device info and shows the result of LastContactOk as the online badge;
        /// this runs on background tasks from OnAppearing and the poller.
        /// </summary>
        async Task updateStatus()
        {
            await Melderio.UpdateDeviceInfo();
            // The status is read into a local before posting, so the main thread uses the value
            // from this refresh.
            bool statusOk = Melderio.LastContactOk;
            Device.BeginInvokeOnMainThread(() =>
            {
                updateSphereStatus(statusOk);
            });
        }


        /// <summary>
        /// Makes the badge visible on first use and shows it green with Online text when online,
        /// dark grey with Offline text otherwise.
        /// </summary>
        void updateSphereStatus(bool online)
        {
            sphereStatusFrame.IsVisible = true;
            sphereStatusFrame.BackgroundColor = online ? MelderioColor.AccentGreen : MelderioColor.DarkGrey;
            sphereStatusLabel.Text = online ? AppResources.Online : AppResources.Offline;
        }
    }
}
