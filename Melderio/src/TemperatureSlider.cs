/*
 * Builds a titled slider next to a button. The slider holds Celsius; the button shows the value
 * converted and formatted by MelderioValue, or Off at an enabled end. Each slider move updates the
 * button at once and, when listeners exist, schedules ValueChanged 500 ms later. Tapping the
 * button prompts for a number, converts it back to Celsius and sets the slider, which then takes
 * the same path as a drag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// A slider with a title and a button that shows the value, converted by MelderioValue. Either
    /// end of the range can mean "off". ValueChanged is debounced, so listeners get only the last
    /// value after the user stops moving the slider.
    /// </summary>
    public class TemperatureSlider : StackLayout
    {
        private readonly Slider slider;
        private readonly Label titleLabel;
        private readonly RoundedTextButton tempButton;

        /// <summary>
        /// Token source for the pending delayed ValueChanged. It is replaced on every move, so only
        /// the newest delay can finish.
        /// </summary>
        private CancellationTokenSource throttleCts = new CancellationTokenSource();

        public string Title
        {
            get
            {
                return titleLabel.Text;
            }
            set
            {
                titleLabel.Text = value;
            }
        }

        /// <summary>
        /// Maximum, Minimum and Value pass straight through to the inner slider.
        /// </summary>
        public double Maximum
        {
            get
            {
                return slider.Maximum;
            }
            set
            {
                slider.Maximum = value;
            }
        }

        public double Minimum
        {
            get
            {
                return slider.Minimum;
            }
            set
            {
                slider.Minimum = value;
            }
        }

        public double Value
        {
            get
            {
                return slider.Value;
            }
            set
            {
                slider.Value = value;
            }
        }

        public bool OffAtMin { get; set; }
        public bool OffAtMax { get; set; }

        private void doValueChanged(ValueChangedEventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// The slider values are in Celsius. The button shows them converted through
        /// MelderioValue.Convert.
        /// </summary>
        public TemperatureSlider(double max, double min, double val, string title, bool offAtMin = false, bool offAtMax = false)
        {
            slider = new Slider
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(5, 0, 5, 0),
                ThumbColor = MelderioColor.AccentGreen,
                MinimumTrackColor = MelderioColor.AccentGreen,
                MaximumTrackColor = MelderioColor.AccentGreen
            };

            titleLabel = new Label
            {
                Margin = new Thickness(30, 20, 20, 0),
                HorizontalOptions = LayoutOptions.Start,
                Text = "",
                TextColor = MelderioColor.DarkGrey,
                FontSize = MelderioFont.Small
            };

            tempButton = new RoundedTextButton
            {
                TextColor = Color.White,
                FillColor = MelderioColor.DarkGrey,
                WidthRequest = 50,
                HorizontalOptions = LayoutOptions.End,
                FontSize = MelderioFont.Medium
            };

            Spacing = 0;

            // Maximum is set first because Xamarin's Slider throws when Minimum would exceed
            // Maximum. With the default Maximum of 1, setting a Minimum of 30 first would fail.
            Maximum = max;
            Minimum = min;
            // Value is set after the range because the slider clamps it into Minimum..Maximum.
            Value = val;

            Title = title;

            OffAtMin = offAtMin;
            OffAtMax = offAtMax;

            // Uses the same Off rule as the slider handler below. Example: with min 0 and
            // OffAtMin, a value of 0 shows Off.
            if ((slider.Value <= Minimum && OffAtMin) || (slider.Value >= Maximum && OffAtMax))
            {
                tempButton.Text = AppResources.Off;
            }
            else
            {
                tempButton.Text = MelderioValue.Formatted(MelderioValue.Convert(slider.Value), true);
            }

            tempButton.Command = new Command(async () =>
            {
                // The prompt is pre-filled with the converted value, and the number entered is
                // read in that same display unit.
                var result = await UserDialogs.Instance.PromptAsync(AppResources.EnterTemperature, null, null, null, MelderioValue.Formatted(MelderioValue.Convert(slider.Value), true), InputType.Number);

                if (result.Ok)
                {
                    var temp = 0.0;

                    // Text that does not parse leaves the slider unchanged. TryParse without a
                    // culture uses the current one.
                    if (double.TryParse(result.Text, out temp))
                    {
                        // Setting the slider raises its ValueChanged, which updates the button and
                        // schedules the delayed event.
                        slider.Value = MelderioValue.ConvertToC(temp);
                    }
                }
            });

            slider.ValueChanged += (sender, e) =>
            {
                if ((e.NewValue <= Minimum && OffAtMin) || (e.NewValue >= Maximum && OffAtMax))
                {
                    tempButton.Text = AppResources.Off;
                }
                else
                {
                    tempButton.Text = MelderioValue.Formatted(MelderioValue.Convert(e.NewValue), true);
                }

                // Nothing is scheduled when no listener is attached.
                if (ValueChanged != null) {
                    // Swaps in a fresh token source and cancels the old one, so an earlier delay
                    // that is still waiting never fires. Example: moves at 0, 200 and 400 ms raise
                    // one ValueChanged at about 900 ms, carrying the last value.
                    Interlocked.Exchange(ref throttleCts, new CancellationTokenSource()).Cancel();
                    // OnlyOnRanToCompletion skips cancelled delays. The scheduler is taken from
                    // the synchronization context current when the slider changed, so listeners
                    // are called there. e is captured, so they receive this move's old and new
                    // values.
                    Task.Delay(TimeSpan.FromMilliseconds(500), throttleCts.Token).ContinueWith(a => doValueChanged(e), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
                }
            };

            Children.Add(titleLabel);

            Children.Add(new StackLayout
            {
                Margin = new Thickness(30, 0, 20, 20),
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    slider,
                    tempButton
                }
            });
        }
    }
}
