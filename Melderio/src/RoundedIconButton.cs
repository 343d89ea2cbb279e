/*
 * A rounded, bordered control showing an icon with optional text beside it. The Text setter
 * resizes the control to suit icon only, one character, or more.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class RoundedIconButton : RoundedBorderControl
    {
        readonly Label label;

        readonly Image icon;

        /// <summary>
        /// Width follows the text: null or empty hides the label and gives 44, one character gives
        /// 64, and anything longer gives 84. So "5" is 64 wide, while "12" and "100" are both 84,
        /// because longer text gets no extra room.
        /// </summary>
        public string Text
        {
            get { return label.Text; }
            set
            {
                label.Text = value;
                if (String.IsNullOrEmpty(value))
                {
                    WidthRequest = 44;
                    label.IsVisible = false;
                }
                else
                {
                    label.IsVisible = true;
                    if (label.Text.Length > 1)
                    {
                        WidthRequest = 84;
                    }
                    else
                    {
                        WidthRequest = 64;
                    }
                }
            }
        }

        /// <summary>
        /// Write-only; the string becomes the image source through ImageSource's implicit
        /// conversion from string.
        /// </summary>
        public string Icon
        {
            set { icon.Source = value; }
        }

        public Color TextColor
        {
            set { label.TextColor = value; }
        }

        public RoundedIconButton()
        {
            label = new Label
            {
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false
            };
            icon = new Image
            {
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
            };
            var stackLayout = new StackLayout()
            {
                Children = { icon, label },
                Spacing = 10,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(5, 5),
                Padding = new Thickness(5, 5)
            };
            InnerContent = stackLayout;
            BorderColor = Color.Gray;
            BorderWidth = 0;
            HeightRequest = 40;
            // Starts at the icon-only width that the Text setter also uses for empty text.
            WidthRequest = 44;
        }
    }
}
