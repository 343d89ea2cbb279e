/*
 * Builds a fixed-height card that stacks a recipe's image, meat and cut, title, description and
 * cooking time from top to bottom, with the time pinned to the bottom next to a clock icon.
 */
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace Melderio
{
    public class RecipeCard : MaterialFrame
    {
        private readonly CachedImage image = new CachedImage()
        {
            Aspect = Aspect.AspectFill,
            HeightRequest = 120
        };
        private readonly Label meatLabel = new Label()
        {
            TextColor = MelderioColor.AccentGreen,
            FontSize = MelderioFont.Small
        };
        private readonly Label titleLabel = new Label()
        {
            TextColor = MelderioColor.DarkGrey,
            FontAttributes = FontAttributes.Bold,
            FontSize = MelderioFont.Small,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        private readonly Label descLabel = new Label()
        {
            TextColor = MelderioColor.DarkGrey,
            FontSize = MelderioFont.Small,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        private readonly Label timeLabel = new Label()
        {
            TextColor = MelderioColor.AccentGreen,
            FontSize = MelderioFont.Small,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        /// <summary>
        /// All values are set once here; nothing in the class changes them afterwards.
        /// </summary>
        public RecipeCard(string imageSource, string meat, string cut, string title, string desc, string time)
        {
            HasShadow = true;
            CornerRadius = 5;
            Padding = 5;
            HeightRequest = 220;

            image.Source = imageSource;
            // Null parts become empty text: meat "beef" with a null cut shows "BEEF ~ ".
            meatLabel.Text = $"{meat?.ToUpper()} ~ {cut?.ToUpper()}";
            titleLabel.Text = title;
            // Trimming drops leading and trailing whitespace so the truncated line starts with
            // text.
            descLabel.Text = desc?.Trim();
            timeLabel.Text = time;

            var stack = new StackLayout();
            stack.Children.Add(image);
            stack.Children.Add(meatLabel);
            stack.Children.Add(titleLabel);
            stack.Children.Add(descLabel);
            // EndAndExpand pushes the icon and time row to the bottom of the 220-high card,
            // however much room the text above takes.
            stack.Children.Add(new StackLayout
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Image { Source = "icon_time.png", HeightRequest = 15 },
                    timeLabel
                }
            });

            Content = stack;
        }
    }
}
