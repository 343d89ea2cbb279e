/*
 * A rounded-border control whose only content is a centred label: Text reads and writes the label,
 * while TextColor and FontSize are set-only and pass straight through to it.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class RoundedTextButton : RoundedBorderControl
    {
        private readonly Label label;
        public Color TextColor { set => label.TextColor = value; }
        public double FontSize { set => label.FontSize = value; }
        public string Text
        {
            get => label.Text;
            set => label.Text = value;
        }

        public RoundedTextButton()
        {
            label = new Label
            {
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            InnerContent = label;
        }
    }
}
