/*
 * Builds the step that asks the user to switch the device on. It shows a title, an instruction,
 * and device images with a press-here arrow overlay. A tappable troubleshooting hint opens an
 * alert, and a Next button pushes WifiSettingsPage. All the layout is created in the constructor,
 * inside a ScrollView so it stays reachable on short screens.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class TurnOnMelderioPage : ContentPage
    {
        public TurnOnMelderioPage()
        {
            var nextBtn = new MelderioButton()
            {
                Text = AppResources.NextText.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Dark,
                Margin = new Thickness(30, 0, 30, 20),
                VerticalOptions = LayoutOptions.End,
            };

            // Next is not gated on anything; the push always happens, and it is not awaited.
            nextBtn.Command = new Command(() =>
            {
                Navigation.PushAsync(new WifiSettingsPage());
            });

            // A RelativeLayout lets the arrow and caption sit at a computed position, not in
            // normal stack flow.
            var powerbutton = new RelativeLayout()
            {
                HorizontalOptions = LayoutOptions.Center
            };

            powerbutton.Children.Add(
                new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Image()
                        {
                            HeightRequest = 50,
                            Source = "icon_down_arrow.png"
                        },
                        new Label()
                        { 
                            Text = AppResources.PressToTurnOn, 
                            FontSize = MelderioFont.Tiny, 
                            TextColor = MelderioColor.DarkGrey,
                            VerticalOptions = LayoutOptions.Center
                        }
                    }
                },
            Constraint.RelativeToParent((arg) =>
            {
                // The left edge sits just left of the parent's horizontal middle: a parent 300
                // wide gives x = 300 / 2 - 2 = 148.
                return arg.Width / 2 - 2;
            }),
            null, null,
            Constraint.Constant(50));

            // EndAndExpand takes up the spare height, which pushes this hint and the Next button
            // toward the bottom of the page.
            var light_didnt_light_up_label = new Label()
            {
                FontSize = MelderioFont.Tiny,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = AppResources.LightRingDidNotLightUp,
                TextColor = MelderioColor.CoolGrey,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(10),
            };

            light_didnt_light_up_label.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // The alert is not awaited and has a single OK button, so tapping does nothing
                    // more than show the battery hint.
                    DisplayAlert(AppResources.Troubleshooting, AppResources.CheckMelderioBattery, AppResources.OK);
                }),
            });



            Content = new ScrollView
            {
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label() 
                        { 
                            Text = AppResources.TurnOnYourMelderio, 
                            TextColor = MelderioColor.DarkGrey, 
                            HorizontalTextAlignment = TextAlignment.Center, 
                            FontSize = MelderioFont.Large, 
                            Margin = new Thickness(30,10,30,10) 
                        },
                        new Label() 
                        { 
                            Text = AppResources.PowerOnYourMelderio,
                            TextColor = MelderioColor.CoolGrey, 
                            HorizontalTextAlignment = TextAlignment.Center, 
                            FontSize = MelderioFont.Medium, 
                            Margin = new Thickness(40, 0, 40, 40) 
                        },

                        new Image() { Source = "icon_melderio.png", WidthRequest = 120 },
                        powerbutton,
                        new Image() { Source = "icon_melderio_bottom.png", WidthRequest = 120 },
                        light_didnt_light_up_label,
                        nextBtn,

                    }
                }
            };
        }
    }
}
