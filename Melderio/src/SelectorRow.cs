/*
 * A tappable settings row built as a horizontal layout. It shows a text label and a grey "›"
 * chevron pushed to the right end. Label is write-only and sets the left-hand text.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class SelectorRow : StackLayout
    {
        readonly Label label = new Label { VerticalTextAlignment = TextAlignment.Center };

        public string Label { set { label.Text = value; } }

        public event EventHandler Tapped;

        public SelectorRow()
        {
            Orientation = StackOrientation.Horizontal;
            Padding = new Thickness(30, 20);
            Spacing = 20;
            Children.Add(label);
            Children.Add(new Label
            {
                Text = "›",
                TextColor = MelderioColor.LightGrey,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MelderioFont.ExtraLarge
            });
            // The recognizer sits on the whole layout, so taps on the padding or the chevron also
            // raise Tapped; with no subscribers nothing happens.
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Xamarin.Forms.Command(()=>Tapped?.Invoke(this, new EventArgs()))
            });
        }
    }
}
