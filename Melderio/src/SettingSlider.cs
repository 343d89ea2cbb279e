/*
 * Combines a captioned Slider with a button that shows the rounded value and, when tapped, prompts
 * for a number. Moving the slider updates the button text at once. ValueChanged is raised only
 * after 500 ms with no further change, because each move cancels the previous pending delay.
 * Setting SuppressChanged stops ValueChanged while the button text keeps following the slider, so
 * Value can be set from code without raising the event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
    public class SettingSlider : StackLayout
    {
        /// <summary>
        /// Read at each slider change, not when the delayed event fires. A change made while it was
        /// clear still raises ValueChanged, even if it is set before the 500 ms pass.
        /// </summary>
        public bool SuppressChanged;

        public string Label
        {
            set
            {
                label.Text = value;
            }
        }
        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 shows as 2 and 3.5 as 4. The slider's own
        /// ValueChanged handler writes the same text.
        /// </summary>
        public double Value
        {
            set
            {
                try
                {
                    slider.Value = value;
                    valueButton.Text = Math.Round(value).ToString();
                }
                catch(Exception e)
                {
                    Log.WriteLine($"failed to set value {e.Message}");
                }
            }
            get
            {
                return slider.Value;
            }
        }

        /// <summary>
        /// An exception from the slider is logged and not rethrown, which leaves the previous bound
        /// in place.
        /// </summary>
        public double Minimum
        {
            set
            {
                try
                {
                    slider.Minimum = value;
                }
                catch(Exception e)
                {
                    Log.WriteLine($"failed to set value {e.Message}");
                }
            }
            get
            {
                return slider.Minimum;
            }
        }

        public double Maximum
        {
            set
            {
                try
                {
                    slider.Maximum = value;
                }
                catch (Exception e)
                {
                    Log.WriteLine($"failed to set value {e.Message}");
                }
            }
            get
            {
                return slider.Maximum;
            }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        void doValueChanged(ValueChangedEventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        readonly Label label = new Label
        {
            TextColor = MelderioColor.CoolGrey,
            FontSize = MelderioFont.Small
        };

        /// <summary>
        /// Replaced on every slider change. The old source is cancelled, so its pending delay never
        /// raises the event.
        /// </summary>
        CancellationTokenSource throttleCts = new CancellationTokenSource();


        readonly RoundedTextButton valueButton = new RoundedTextButton
        {
            HorizontalOptions = LayoutOptions.End,
            FillColor = MelderioColor.DarkGrey,
            TextColor = Color.White,
            FontSize = MelderioFont.Small,
            WidthRequest = 50
        };

        readonly Slider slider = new Slider(0, 100, 0)
        {
            ThumbColor = MelderioColor.AccentGreen,
            MinimumTrackColor = MelderioColor.AccentGreen,
            MaximumTrackColor = MelderioColor.AccentGreen,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        public SettingSlider()
        {
            Padding = new Thickness(30, 20);
            Orientation = StackOrientation.Horizontal;

            HorizontalOptions = LayoutOptions.FillAndExpand;
            Spacing = 20;
            Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    label,
                    slider
                }
            });
            Children.Add(valueButton);

            slider.ValueChanged += (sender, e) =>
            {
                valueButton.Text = Math.Round(e.NewValue).ToString();

                if (!SuppressChanged)
                {
                    // Worked example: moves to 11 and then 12 within 500 ms cancel the first
                    // delay, so a single event fires with NewValue 12 and OldValue 11. These are
                    // the args of the last change, not the value from before the drag.
                    Interlocked.Exchange(ref throttleCts, new CancellationTokenSource()).Cancel();
                    Task.Delay(TimeSpan.FromMilliseconds(500), throttleCts.Token)
                        .ContinueWith(a =>
                        {
                            doValueChanged(e);
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion,
                        TaskScheduler.FromCurrentSynchronizationContext());
                }
            };

            valueButton.Command = new Command(
                async () =>
                {
                    var result = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(AppResources.EnterValue,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         $"{Math.Round(slider.Value)}",
                                                                         Acr.UserDialogs.InputType.Number);

                    double tmp = 0;
                    // A confirmed entry that parses with the current culture goes to the slider.
                    // That raises the slider's ValueChanged and so, after the delay, this
                    // control's event. A cancelled or unparsable entry changes nothing.
                    if (result.Ok && double.TryParse(result.Text, out tmp))
                    {
                        slider.Value = tmp;
                    }
                });

        }
    }
}
