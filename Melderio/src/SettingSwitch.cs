/*
 * A settings row with a title, a state label reading Enabled or Disabled, and a switch on the
 * right. Setting Value updates both the switch and the state label. User changes pass through the
 * switch's handler, which refreshes the label and forwards Toggled. Tapping anywhere on the row
 * flips the switch.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class SettingSwitch : StackLayout
    {
        readonly Label label = new Label { TextColor = MelderioColor.CoolGrey, FontSize = MelderioFont.Small };
        readonly Label stateLabel = new Label();
        /// <summary>
        /// Settings.Beta is only the field's starting value. The constructor overwrites it with
        /// Value = initial.
        /// </summary>
        readonly Switch toggle = new Switch { HorizontalOptions = LayoutOptions.EndAndExpand, IsToggled = Settings.Beta };

        /// <summary>
        /// When true, the state label still updates, but Toggled isn't raised. This lets callers
        /// set Value without their own handler running.
        /// </summary>
        public bool SuppressToggled;

        public string Label { set { label.Text = value; } }
        public bool Value
        {
            get => toggle.IsToggled;
            set
            {
                toggle.IsToggled = value;
                stateLabel.Text = value ? AppResources.Enabled : AppResources.Disabled;
            }
        }

        public event EventHandler<ToggledEventArgs> Toggled;

        public SettingSwitch(bool initial = false)
        {
            Padding = new Thickness(30, 20);
            Orientation = StackOrientation.Horizontal;
            Spacing = 20;
            Children.Add(new StackLayout { Children = { label, stateLabel } });
            Children.Add(toggle);
            // Value is applied before the handler is attached, so the initial value never raises
            // Toggled.
            Value = initial;
            toggle.Toggled += (object sender, ToggledEventArgs e) => {
                stateLabel.Text = e.Value ? AppResources.Enabled : AppResources.Disabled;
                if (!SuppressToggled)
                {
                    Toggled?.Invoke(this, e);
                }
            };
            GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Xamarin.Forms.Command(() =>
                {
                    // Flipping IsToggled goes through the same handler, so a row tap also respects
                    // SuppressToggled.
                    toggle.IsToggled = !toggle.IsToggled;
                }),
            });
        }
    }
}
