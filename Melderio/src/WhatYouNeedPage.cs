/*
 * Builds a static setup screen. A centered title and note come first, then the device icon and the
 * phone icon joined by a plus sign. A Next button at the foot pushes the power-on page. Everything
 * sits in one vertical StackLayout inside a ScrollView, so the button stays reachable when the
 * content is taller than the screen.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// First step of device setup, before the power-on page.
    /// </summary>
    public class WhatYouNeedPage : ContentPage
    {
        public WhatYouNeedPage()
        {
            // The text is upper-cased at run time with the current culture. EndAndExpand gives the
            // button the leftover height of the stack and places it at the end, so it sits at the
            // bottom when the content is shorter than the view.
            var nextBtn = new MelderioButton()
            {
                Text = AppResources.NextText.ToUpper(),
                Theme = MelderioButton.ButtonTheme.Dark,
                Margin = new Thickness(30, 0, 30, 20),
                VerticalOptions = LayoutOptions.EndAndExpand,
            };

            // Each tap pushes a new TurnOnMelderioPage onto this page's navigation stack. The
            // returned task is not awaited.
            nextBtn.Command = new Command(() =>
            {
                Navigation.PushAsync(new TurnOnMelderioPage());
            });

            Content = new ScrollView
            {
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label()
                        {
                            Text = AppResources.WhatYouNeed,
                            TextColor = MelderioColor.DarkGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Large,
                            Margin = new Thickness(30,10,30,10)
                        },
                        new Label()
                        {
                            Text = AppResources.AllYouNeed,
                            TextColor = MelderioColor.CoolGrey,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Medium,
                            Margin = new Thickness(40, 0, 40, 40)
                        },

                        new Image() {
                            WidthRequest = 80,
                            Source = "icon_melderio.png",
                        },
                        new Label()
                        {
                            Text = "＋",
                            Margin = new Thickness(20),
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = MelderioFont.Large,
                            TextColor = MelderioColor.DarkGrey,
                        },
                        new Image() {
                            WidthRequest = 80,
                            Source = "icon_phone.png",
                        }, 

                        nextBtn,

                    }
                }
            };
        }
    }
}
