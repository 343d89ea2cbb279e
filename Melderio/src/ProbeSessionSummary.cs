/*
 * Shows one probe's readings as a white card: main temperature, air temperature, goal, estimated
 * time left, a mini graph and a progress bar. The constructor stores the session and probe, then
 * builds a fixed layout of rows around label fields that are declared once as readonly fields.
 * Setting Probe rewrites those labels' text and colors from the probe's latest readings, so a
 * refresh only needs Probe assigned again. Field initializers run before the constructor body, so
 * the labels already exist when the constructor's assignment to Probe reaches the setter.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class ProbeSessionSummary : Frame
    {
        public MelderioSession Session { get; set; }

        MelderioProbe probe;
        /// <summary>
        /// The value is always stored, but the labels change only when it is non-null and Main.Last
        /// is non-null; otherwise every label keeps whatever it showed before, including after a
        /// null assignment.
        /// </summary>
        public MelderioProbe Probe { get { return probe; }
            set
            {
                probe = value;
                if (probe != null && probe.Main.Last != null)
                {
                    mainTempLabel.Text = probe.Main.Last.ToString();
                    if (probe.Air != null && probe.Air.Last != null)
                    {
                        airTempLabel.Text = probe.Air.Last.ToString();
                        // A threshold of zero or below turns off that side of the check. Example:
                        // OverAlertC 30 and a reading of 32 C turn the text red, while UnderAlertC
                        // 0 skips the lower check entirely.
                        if ((probe.Air.OverAlertC > 0 && probe.Air.Last.ValueC > probe.Air.OverAlertC) ||
                            (probe.Air.UnderAlertC > 0 && probe.Air.Last.ValueC < probe.Air.UnderAlertC))
                        {
                            airTempLabel.TextColor = MelderioColor.Red;
                        }
                        else
                        {
                            airTempLabel.TextColor = Color.Black;
                        }
                    }
                    else
                    {
                        airTempLabel.Text = "--°";
                        airTempLabel.TextColor = Color.Gray;
                    }
                    // The label text comes from Goal, but the color compares the reading with
                    // GoalC in Celsius. Example: GoalC 60 and ValueC 61 give green, while exactly
                    // 60 stays black because the test is strict.
                    if (probe.Main.Goal > 0)
                    {
                        goalTempLabel.Text = MelderioValue.Formatted(probe.Main.Goal, true);
                        if (probe.Main.GoalC > 0 && probe.Main.Last.ValueC > probe.Main.GoalC)
                        {
                            goalTempLabel.TextColor = MelderioColor.AccentGreen;
                        }
                        else
                        {
                            goalTempLabel.TextColor = Color.Black;
                        }
                    }
                    else
                    {
                        goalTempLabel.Text = "--°";
                        goalTempLabel.TextColor = Color.Gray;
                    }
                    // Time, graph sensor and progress are refreshed on every qualifying
                    // assignment, but the progress bar's visibility is not touched here; only the
                    // constructor decides it.
                    probeTimeLabel.Text = probe.Main.EstimatedTimeLeft();
                    miniGraphView.Sensor = probe.Main;
                    progressBar.Progress = probe.Main.Progress;
                }
            }
        }



        /// <summary>
        /// Readonly controls created by field initializers, so the Probe setter and the layout
        /// built in the constructor share the same instances.
        /// </summary>
        readonly MiniGraphView miniGraphView = new MiniGraphView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = 60
        };

        /// <summary>
        /// Starts with the same gray "--°" placeholder that the setter falls back to when the probe
        /// has no air reading.
        /// </summary>
        readonly Label airTempLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            TextColor = Color.Gray,
            FontSize = 16,
            Text = "--°"
        };
        readonly Label airTempTitle = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.EndAndExpand,
            Text = AppResources.ProbeAirTempLabelText.ToUpperInvariant(),
            TextColor = Color.Gray,
            FontSize = 10,
        };
        /// <summary>
        /// No initial text, so it stays empty until the setter sees a main reading.
        /// </summary>
        readonly Label mainTempLabel = new Label
        {
            HorizontalOptions = LayoutOptions.EndAndExpand,
            TextColor = Color.Black,
            FontSize = 32,
        };
        readonly Label goalTempLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            TextColor = Color.Black,
            FontSize = 16
        };
        readonly Label goalTempTitle = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.EndAndExpand,
            Text = AppResources.GoalText.ToUpperInvariant(),
            TextColor = Color.Gray,
            FontSize = 10,
        };
        readonly Label probeTimeLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Text = "",
            TextColor = Color.Black,
            FontSize = 16
        };
        /// <summary>
        /// Hidden by default; made visible only in the constructor when a goal is set.
        /// </summary>
        readonly ProgressBar progressBar = new ProgressBar { BackgroundColor = Color.FromHex("dddddd"), HeightRequest = 4, IsVisible = false };

        /// <summary>
        /// Reads probe.Main and Session.Title directly, so session, probe and probe.Main must all
        /// be non-null or construction throws.
        /// </summary>
        public ProbeSessionSummary(MelderioSession session, MelderioProbe probe)
        {
            Session = session;
            Probe = probe;
            // These repeat steps of the setter because the setter skips them when Main.Last is
            // null; here the graph and progress bar are set even before any reading exists.
            miniGraphView.Sensor = probe.Main;
            // The bar's color is taken from the probe only here; later Probe assignments do not
            // change it.
            progressBar.ProgressColor = probe.Color;
            progressBar.Progress = probe.Main.Progress;
            if (probe.Main.Goal > 0)
            {
                progressBar.IsVisible = true;
            }

            // The heading is the session title unless the probe's main sensor has a non-blank
            // name. Example: a Name of "  " keeps the session title.
            var heading = Session.Title.ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(probe.Main.Name))
            {
                heading = probe.Main.Name;
            }

            Content = new StackLayout
            {
                Children =
                {
                    new StackLayout
                    {
                        // Top row: logo, a column with the heading and sensor title, then the main
                        // temperature pushed to the right edge by EndAndExpand.
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Children =
                        {
                            new Image
                            {
                                HorizontalOptions = LayoutOptions.Start,
                                Source = ImageSource.FromFile(probe.Main.Logo),
                                HeightRequest = 40,
                                Margin = new Thickness(0, 0, 10, 10)
                            },
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.Start,
                                Children =
                                {
                                    new Label
                                    {
                                        // The fixed width with tail truncation keeps a long
                                        // heading from crowding the main temperature out of the
                                        // row.
                                        HorizontalOptions = LayoutOptions.Start,
                                        VerticalOptions = LayoutOptions.Start,
                                        Text = heading.ToUpperInvariant(),
                                        TextColor = Color.Black,
                                        FontSize = 12,
                                        LineBreakMode = LineBreakMode.TailTruncation,
                                        WidthRequest = 130
                                    },
                                    new Label
                                    {
                                        HorizontalOptions = LayoutOptions.Start,
                                        VerticalOptions = LayoutOptions.Start,
                                        Text = probe.Main.Title.ToUpperInvariant(),
                                        TextColor = Color.Gray,
                                        FontSize = 10
                                    },
                                }
                            },
                            mainTempLabel,
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Children =
                        {
                            miniGraphView
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Children =
                        {
                            new StackLayout
                            {
                                // The bottom row has three columns: air at the start, goal
                                // centered with expansion, and time done at the end.
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Center,
                                Padding = new Thickness(0),
                                Spacing = 0,
                                Children =
                                {
                                    airTempTitle,
                                    airTempLabel,
                                }
                            },
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.CenterAndExpand,
                                VerticalOptions = LayoutOptions.Center,
                                Padding = new Thickness(0),
                                Spacing = 0,
                                Children =
                                {
                                    goalTempTitle,
                                    goalTempLabel,
                                }
                            },
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                Padding = new Thickness(0),
                                Spacing = 0,
                                Children =
                                {
                                    new Label
                                    {
                                        // Caption above the time-left value that the setter fills
                                        // in.
                                        HorizontalOptions = LayoutOptions.Center,
                                        VerticalOptions = LayoutOptions.EndAndExpand,
                                        Text = AppResources.TimeDone.ToUpperInvariant(),
                                        TextColor = Color.Gray,
                                        FontSize = 10,
                                    },
                                    probeTimeLabel,
                                }
                            },
                        }
                    },
                    progressBar
                }
            };
            // The card has a fixed height, so the content must fit in 165 units after the 10-unit
            // padding on each side.
            HeightRequest = 165;
            BackgroundColor = Color.White;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Padding = new Thickness(10, 10, 10, 10);
        }
    }
}
