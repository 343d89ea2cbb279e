/*
 * A ListView cell whose only view is a label, and whose bindable Ssid property drives that label's
 * text.
 */
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// One SSID in the Wi-Fi network list.
    /// </summary>
    public class WifiNetworkListElement : ViewCell
    {
        /// <summary>
        /// The change callback copies the new value straight into the label. No other code in this
        /// class reads Ssid, so the label is its only visible effect.
        /// </summary>
        public static readonly BindableProperty SsidProperty = BindableProperty.Create("Ssid", typeof(string), typeof(WifiNetworkListElement), null,
            propertyChanged: (bindable, oldValue, newValue) => ((WifiNetworkListElement)bindable).label.Text = (string)newValue);

        readonly Label label;

        public WifiNetworkListElement()
        {
            label = new Label
            {
                TextColor = MelderioColor.DarkGrey,
                FontSize = MelderioFont.Medium,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(10, 0)
            };
            View = label;
        }
    }
}
