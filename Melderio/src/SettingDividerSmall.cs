/*
 * Two light grey dividers for settings lists: a 1-high line inset 30 from the left, and a 20-high
 * full-width band.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class SettingDividerSmall : BoxView
    {
        public SettingDividerSmall()
        {
            BackgroundColor = MelderioColor.LightGrey;
            HeightRequest = 1;
            // The 30 left inset matches the horizontal padding of SelectorRow and SettingSwitch.
            Margin = new Thickness(30, 0, 0, 0);
        }
    }

    public class SettingDividerLarge : BoxView
    {
        public SettingDividerLarge()
        {
            BackgroundColor = MelderioColor.LightGrey;
            HeightRequest = 20;
        }
    }
}
