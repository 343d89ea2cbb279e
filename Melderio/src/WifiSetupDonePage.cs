/*
 * Shows a confirmation screen with a heading, a message, a large success icon and a dark Next
 * button that pushes NameYourMelderioPage onto the navigation stack. The whole layout is built
 * once in the constructor and placed in a scroll view, so it can scroll when it is taller than the
 * screen. The button is laid out with EndAndExpand and a large top margin, which separates it from
 * the icon above it.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class WifiSetupDonePage : ContentPage
    {

        public WifiSetupDonePage()
        {
            ScrollView scrollView = new ScrollView();
            scrollView.Content = new StackLayout
            {
                Margin = new Thickness(20, 20),
                Children =
                {
                    new Label
                    {
                        Text = AppResources.WeFoundYourMelderio,
                        Margin = new Thickness(30, 10),
                        FontSize = MelderioFont.Large,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = MelderioColor.DarkGrey,
                    },

                    new Label
                    {
                        Text = AppResources.YourMelderioIsConnectedToYourNetwork,
                        Margin = new Thickness(40, 0, 40, 40),
                        TextColor = MelderioColor.CoolGrey,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = MelderioFont.Medium
                    },

                    new Image
                    {
                        Source = "icon_success_large.png",
                        WidthRequest = 80
                    },

                    new MelderioButton
                    {
                        Margin = new Thickness(10, 40, 10, 10),
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        Command = new Command(() => {
                            // Each tap pushes a new NameYourMelderioPage; the task from PushAsync
                            // is not awaited, so the command returns before navigation finishes.
                            Navigation.PushAsync(new NameYourMelderioPage());
                        }),
                        Text = AppResources.NextText,
                        Theme = MelderioButton.ButtonTheme.Dark
                    }
                }
            };

            Content = scrollView;
        }
    }
}
