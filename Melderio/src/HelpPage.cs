/*
 * Builds a scrolling help screen with support text, a button for submitting diagnostics, a colour
 * key with a rainbow, a blue and a black swatch, and button help text. The submit button asks for
 * a support ticket number, checks it, and either shows an error or opens a DiagnosticPage with the
 * entered text. A timer that runs only while the page is visible calls cycleRainbow every 30 ms.
 * Each call moves one step of a fade from one colour channel into the next, so the first swatch
 * keeps cycling through blue, red and green.
 */
using System;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace Melderio
{
    public class HelpPage : ContentPage
    {
        /// <summary>
        /// The animated dot's current RGB value, starting at pure blue; each tick moves one unit
        /// from one channel to the next, so the channels always add up to 255.
        /// </summary>
        int[] color = { 0, 0, 255 };
        /// <summary>
        /// Counts the ticks spent in the current fade, from 0 up to 255.
        /// </summary>
        int iteration;
        /// <summary>
        /// Index of the channel fading out; the next index, wrapping from 2 to 0, is the channel
        /// fading in.
        /// </summary>
        int dec = 2;

        /// <summary>
        /// The animated swatch, whose BackgroundColor cycleRainbow replaces on every tick.
        /// </summary>
        readonly Frame rainbowDot;

        /// <summary>
        /// Started in OnAppearing and stopped in OnDisappearing, so the dot is animated only while
        /// the page is shown.
        /// </summary>
        private Timer timer;

        public HelpPage()
        {
            // Starts blue to match the initial color array, so the first tick changes it by only
            // one step.
            rainbowDot = new Frame()
            {
                Margin = new Thickness(10),
                BackgroundColor = Xamarin.Forms.Color.Blue,
                Padding = 1,
                WidthRequest = 30,
                HeightRequest = 30,
                HasShadow = false,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
            };

            // Set up to call cycleRainbow at a 30 ms interval; it starts only when the page
            // appears.
            this.timer = new Timer(cycleRainbow, TimeSpan.FromMilliseconds(30), true, false);

            var submit = new MelderioButton
            {
                Text = AppResources.SubmitDiagnostic,
                Theme = MelderioButton.ButtonTheme.Light,
                Margin = new Thickness(40, 0, 40, 40),
            };
            // Runs on every tap: prompt for a number, check it, then show an alert or navigate.
            submit.Command = new Command(async () =>
            {
                // Cancel closes the prompt with nothing to check.
                var ticket = await UserDialogs.Instance.PromptAsync(AppResources.EnterSupportTicketNumber, null, null, null, AppResources.TicketNumber, Acr.UserDialogs.InputType.Default);
                if (!ticket.Ok)
                {
                    return;
                }
                int i = 0;
                // A ticket must be at least 3 characters long and parse as an int: "12" fails on
                // length, "12a" fails to parse, and "0042" passes.
                if((ticket.Text.Length < 3) || !int.TryParse(ticket.Text, out i))
                {
                    await DisplayAlert(AppResources.Error, AppResources.InvalidTicketNumber, AppResources.OK);
                }
                else
                {
                    // The raw text is passed on, not the parsed number, so an entry like "0042"
                    // keeps its leading zeros.
                    await Navigation.PushAsync(new DiagnosticPage(ticket.Text));
                }
            });


            // The long stack of labels sits in a ScrollView so it can scroll when it is taller
            // than the screen.
            ScrollView scrollView = new ScrollView();

            scrollView.Content = new StackLayout()
            {
                Margin = new Thickness(20),
                Children =
                {
                    new Label
                    {
                        Text = AppResources.Help,
                        Margin = new Thickness(30, 10, 30, 10),
                        FontSize = MelderioFont.Large,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = MelderioColor.DarkGrey,
                    },
                    new Xamarin.Forms.Image
                    {
                        Source = "icon_help.png",
                        WidthRequest = 24,
                    },
                    new Label
                    {
                        Text = AppResources.SupportEmail,
                        TextColor = MelderioColor.DarkGrey,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Medium,
                        Margin = new Thickness(40, 0, 40, 40),
                    },
                    submit,


                    new Label()
                    {
                        FontSize = MelderioFont.Large,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = MelderioColor.DarkGrey,
                        Text = AppResources.MelderioColors,
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            rainbowDot,
                            new Label
                            {
                                Text = AppResources.ColorRainbow,
                                TextColor = MelderioColor.DarkGrey,
                                FontSize = MelderioFont.Medium,
                                VerticalOptions = LayoutOptions.Center,
                            },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Frame()
                            {
                                // A fixed blue swatch, the same size and margin as rainbowDot so
                                // the key entries line up.
                                Margin = new Thickness(10),
                                BackgroundColor = Xamarin.Forms.Color.Blue,
                                Padding = 1,
                                WidthRequest = 30,
                                HeightRequest = 30,
                                HasShadow = false,
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.Center,
                            },
                            new Label
                            {
                                VerticalOptions = LayoutOptions.Center,
                                Text = AppResources.ColorBlue,
                                TextColor = MelderioColor.DarkGrey,
                                FontSize = MelderioFont.Medium,
                            },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Frame()
                            {
                                // A fixed black swatch, paired with the ColorOff label.
                                Margin = new Thickness(10),
                                BackgroundColor = Xamarin.Forms.Color.Black,
                                Padding = 1,
                                WidthRequest = 30,
                                HeightRequest = 30,
                                HasShadow = false,
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.Center,
                            },
                            new Label
                            {
                                VerticalOptions = LayoutOptions.Center,
                                Text = AppResources.ColorOff,
                                TextColor = MelderioColor.DarkGrey,
                                FontSize = MelderioFont.Medium,
                            },
                        }
                    },

                    new Label
                    {
                        Text = AppResources.MelderioButton,
                        Margin = new Thickness(10),
                        FontSize = MelderioFont.Large,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = MelderioColor.DarkGrey,
                    },
                    new Label
                    {
                        Text = AppResources.ButtonHelp1,
                        Margin = new Thickness(20, 0),
                        TextColor = MelderioColor.DarkGrey,
                        FontSize = MelderioFont.Medium,
                    },
                    new Label
                    {
                        Text = AppResources.ButtonHelp2,
                        Margin = new Thickness(20, 0),
                        TextColor = MelderioColor.DarkGrey,
                        FontSize = MelderioFont.Medium,
                    },
                    new Label
                    {
                        Text = AppResources.ButtonHelp3,
                        Margin = new Thickness(20, 0),
                        TextColor = MelderioColor.DarkGrey,
                        FontSize = MelderioFont.Medium,
                    },
                },
            };

            Content = scrollView;
        }

        protected override void OnAppearing()
        {
            // The colour fields are never reset, so when the page returns the dot carries on from
            // where it stopped.
            timer.Start();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Stopping here keeps the timer from changing the dot while the page is hidden.
            timer.Stop();
            base.OnDisappearing();
        }

        /// <summary>
        /// Moves one step of a linear fade per tick. From {0,0,255} with dec 2, inc is 0, so blue
        /// falls and red rises until, after 255 ticks, the colour is {255,0,0}. Then dec becomes 0
        /// and red fades into green, then green into blue. A full loop takes 765 ticks, about 23
        /// seconds at 30 ms per tick.
        /// </summary>
        void cycleRainbow()
        {
            int inc = (dec + 1) % 3;

            color[dec]--;
            color[inc]++;
            iteration++;

            // At 255 ticks the fading channel has reached exactly 0 and the rising one 255, so
            // handing over the roles keeps every channel within 0..255.
            if (iteration == 255)
            {
                dec = inc;
                iteration = 0;
            }

            // The fade keeps each channel within 0..255, which is the range FromRgb takes for
            // integer arguments.
            rainbowDot.BackgroundColor = Xamarin.Forms.Color.FromRgb(color[0], color[1], color[2]);
        }
    }
}
