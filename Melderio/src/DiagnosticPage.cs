/*
 * Builds a diagnostic report form that takes a name, email and description, checks them on submit,
 * and then sends them to the cloud with the given ticket number. The report also carries the debug
 * log, the Bluetooth devices and state, the Wi-Fi SSIDs, the device and app version details, and
 * the first active session's probe readings. All controls are fields built in the constructor. The
 * submit command and the Focused handler close over these fields and over the app instance. A
 * successful send hides the inputs and shows a confirmation, while a failure restores the button
 * and shows an alert.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Plugin.DeviceInfo;

namespace Melderio
{
    /// <summary>
    /// All work happens in the constructor and in the handlers it wires up; the page keeps no state
    /// beyond its controls.
    /// </summary>
    public class DiagnosticPage : ContentPage
    {
        readonly Label helpLabel;
        readonly Entry nameEntry;
        readonly Entry emailEntry;
        readonly Label descriptionLabel;
        /// <summary>
        /// Set to FillAndExpand in the constructor, so the description box takes the spare vertical
        /// space in the stack.
        /// </summary>
        readonly ExpandableEditor descriptionEntry;
        readonly MelderioButton submitButton;
        /// <summary>
        /// Stays empty until a successful submit sets its text to the confirmation message.
        /// </summary>
        readonly Label resultLabel;
        /// <summary>
        /// Created already running, so showing or hiding it only needs IsVisible to change.
        /// </summary>
        readonly ActivityIndicator submittingIndicator;
        /// <summary>
        /// ticketNumber is captured by the submit command and sent with every report from this
        /// page.
        /// </summary>
        public DiagnosticPage(string ticketNumber)
        {
            Title = AppResources.SubmitDiagnostic;

            helpLabel = new Label { TextColor = MelderioColor.DarkGrey, Text = AppResources.DiagnosticHelpText, FontSize = MelderioFont.Medium };
            // Thickness(30, 0) gives 30 on the left and right and none on top and bottom; the form
            // controls share this inset so they line up.
            helpLabel.Margin = new Thickness(30, 0);

            nameEntry = new Entry { Keyboard = Keyboard.Create(KeyboardFlags.All), Placeholder = AppResources.NameEntryPlaceholder, PlaceholderColor = Color.Gray };
            nameEntry.Margin = new Thickness(30, 0);

            emailEntry = new Entry { Keyboard = Keyboard.Create(KeyboardFlags.All), Placeholder = AppResources.EmailEntryPlaceholder, PlaceholderColor = Color.Gray };
            emailEntry.Margin = new Thickness(30, 0);

            descriptionLabel = new Label { Text = AppResources.DescriptionEntryPlaceholder, TextColor = MelderioColor.DarkGrey };
            descriptionLabel.Margin = new Thickness(30, 0);

            descriptionEntry = new ExpandableEditor { Keyboard = Keyboard.Create(KeyboardFlags.All), VerticalOptions = LayoutOptions.FillAndExpand };
            descriptionEntry.Margin = new Thickness(30, 0);


            // Thickness(30, 30) puts 30 on every side, which spaces the button away from the
            // fields above and the result text below.
            submitButton = new MelderioButton { Text = AppResources.SubmitDiagnostic, Margin = new Thickness(30, 30), Theme = MelderioButton.ButtonTheme.Dark };

            resultLabel = new Label { TextColor = MelderioColor.DarkGrey, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(30, 30), FontSize = MelderioFont.Medium };
            submittingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                Color = MelderioColor.DarkGrey,
                IsVisible = false
            };

            // Set name and email from user if present
            {
                // Fields are prefilled from the signed-in user, but the user can still edit them
                // before sending.
                App app = (App)Application.Current;
                // With no signed-in user the null-conditional yields null, IsNullOrWhiteSpace
                // returns true, and the entry keeps its placeholder.
                if (!string.IsNullOrWhiteSpace(app.User?.Name))
                {
                    nameEntry.Text = app.User.Name;
                }
                if (!string.IsNullOrWhiteSpace(app.User?.Email))
                {
                    emailEntry.Text = app.User.Email;
                }

                // Submit button
                {
                    // All three fields are checked before returning, so every missing field gets
                    // marked at once rather than one per tap.
                    submitButton.Command = new Command(async () =>
                    {
                        // Set by any failed field check; it is tested only after all three checks
                        // have run.
                        bool error = false;
                        if (string.IsNullOrWhiteSpace(nameEntry.Text))
                        {
                            error = true;
                            // Clearing whitespace-only text makes the red placeholder visible in
                            // place of blank spaces.
                            nameEntry.Text = "";
                            // Unlike the description label, the name and email placeholders are
                            // not set back anywhere in this page, so the red text stays once
                            // shown.
                            nameEntry.Placeholder = AppResources.NameRequired;
                            nameEntry.PlaceholderColor = Color.Red;
                        }
                        if (string.IsNullOrWhiteSpace(emailEntry.Text))
                        {
                            error = true;
                            emailEntry.Text = "";
                            emailEntry.Placeholder = AppResources.EmailRequired;
                            emailEntry.PlaceholderColor = Color.Red;
                        }
                        if (string.IsNullOrWhiteSpace(descriptionEntry.Text))
                        {
                            error = true;
                            descriptionEntry.Text = "";
                            // The editor has no placeholder, so the error is shown on the label
                            // above it; the Focused handler below restores it.
                            descriptionLabel.Text = AppResources.DescriptionRequired;
                            descriptionLabel.TextColor = Color.Red;
                        }
                        // When any field is missing, nothing is gathered or sent, and the button
                        // stays visible for another try.
                        if (error)
                        {
                            return;
                        }
                        // The button is hidden while sending so the report cannot be submitted
                        // twice.
                        submittingIndicator.IsVisible = true;
                        submitButton.IsVisible = false;
                        try
                        {
                            // Stays null when no user is signed in and is passed to the report
                            // that way.
                            string[] melderioIDs = null;
                            if (app.User != null)
                            {
                                melderioIDs = app.User.Lokis.ToArray();
                            }
                            string[] log = Log.DebugLog();
                            // Each Bluetooth device becomes one line in the form "id - name -
                            // state".
                            string[] devices = app.Ble.Devices.Select(arg => $"{arg.Id} - {arg.Name} - {arg.State}").ToArray();
                            // Joins manufacturer, model, device name and OS version, then appends
                            // the idiom after a dash.
                            var deviceInfoString = $"{CrossDeviceInfo.Current.Manufacturer} {CrossDeviceInfo.Current.Model} {CrossDeviceInfo.Current.DeviceName} {CrossDeviceInfo.Current.Version} - {CrossDeviceInfo.Current.Idiom.ToString()}";
                            var appVersionString = $"{CrossDeviceInfo.Current.AppVersion} Build {CrossDeviceInfo.Current.AppBuild}";
                            // Only the first active session is reported; with none, FirstOrDefault
                            // gives a default pair whose Value is null and the session fields stay
                            // null.
                            var activeSession = app.ActiveSessions.FirstOrDefault();
                            MelderioSession session = null;
                            string sessionInfoString = null;
                            string[] sessionProbeString = null;
                            if (activeSession.Value != null)
                            {
                                session = activeSession.Value;
                                sessionInfoString = $"sid: {session.SessionID} Title: {session.Title} Melderio SN: {session.MelderioSerialNumber} Quickstart: {session.Quickstart} Timestamp: {DateUtil.FromJsTime(session.Timestamp)}";
                                // The array is sized to the probe count, so slot i holds the line
                                // for probe i.
                                sessionProbeString = new string[session.Probes.Count()];
                                for (var i = 0; i < session.Probes.Count(); i++)
                                {
                                    var probe = session.Probes[i];
                                    string airString = null;
                                    // Air temperature is optional per probe and is left null when
                                    // no reading exists.
                                    if (probe.Air != null && probe.Air.Last != null)
                                    {
                                        airString = probe.Air.Last.ToString();
                                    }
                                    string mainString = null;
                                    string timeString = null;
                                    // The main reading's text comes from probe.LastValue, while
                                    // its time comes from the timestamp on Main.Last.
                                    if (probe.Main.Last != null)
                                    {
                                        mainString = probe.LastValue.ToString();
                                        timeString = DateUtil.FromJsTime(probe.Main.Last.Timestamp).ToString();
                                    }
                                    // Null parts turn into empty text when interpolated; for
                                    // example, a probe with no readings gives "Title Main  Air
                                    // Last Time Updated ".
                                    sessionProbeString[i] = $"{probe.Title} Main {mainString} Air {airString} Last Time Updated {timeString}";
                                }
                            }
                            // Anything thrown while gathering data or sending brings the form
                            // back with an error, so the report can be sent again.
                            await MelderioCloud.DiagnosticReport(ticketNumber, nameEntry.Text, emailEntry.Text, app.User?.UID, descriptionEntry.Text, melderioIDs, log, app.WifiConfig.SSIDs.ToArray(), app.Ble.State.ToString(), devices, deviceInfoString, appVersionString, sessionInfoString, sessionProbeString);
                        }
                        catch (Exception e)
                        {
                            // The failure is logged before the UI is restored, so the log keeps a
                            // record even if the alert is dismissed.
                            Log.WriteLine($"failed to submit diagnostic {e.Message}");
                            submittingIndicator.IsVisible = false;
                            submitButton.IsVisible = true;
                            await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                            return;
                        }
                        // On success the submit button stays hidden from the earlier step, so the
                        // same report cannot be sent again from this page.
                        submittingIndicator.IsVisible = false;
                        descriptionLabel.IsVisible = false;
                        descriptionEntry.IsVisible = false;
                        nameEntry.IsVisible = false;
                        emailEntry.IsVisible = false;
                        helpLabel.IsVisible = false;
                        resultLabel.Text = AppResources.DiagnosticSubmitted;
                    });
                }

                // Puts back the normal description prompt and colour as soon as the user returns
                // to the editor after a failed check.
                descriptionEntry.Focused += (sender, e) =>
                {
                    descriptionLabel.Text = AppResources.DescriptionEntryPlaceholder;
                    descriptionLabel.TextColor = MelderioColor.DarkGrey;
                };

                // Only visible when debug mode is on; it opens the developer tools page.
                var devButton = new MelderioButton
                {
                    IsVisible = Dev.DebugEnabled,
                    Text = "Developer",
                    Command = new Command(() => Navigation.PushAsync(new DeveloperPage()))
                };

                // The indicator sits just above the button, so it appears in about the same place
                // while a send is under way.
                var innerLayout = new StackLayout();
                innerLayout.Margin = new Thickness(0, 20);
                innerLayout.Children.Add(helpLabel);
                innerLayout.Children.Add(nameEntry);
                innerLayout.Children.Add(emailEntry);
                innerLayout.Children.Add(descriptionLabel);
                innerLayout.Children.Add(descriptionEntry);
                innerLayout.Children.Add(submittingIndicator);
                innerLayout.Children.Add(submitButton);
                innerLayout.Children.Add(resultLabel);
                innerLayout.Children.Add(devButton);
                var scrollLayout = new ScrollView();
                scrollLayout.Content = innerLayout;

                // The whole form scrolls, so the controls stay reachable when the keyboard or the
                // expanding editor takes up the screen.
                Content = scrollLayout;
            }
        }
    }
}
