/*
 * A 32-point circular avatar that shows a MelderioUser's picture and pushes that user's
 * ProfilePage when tapped. Setting User changes the image source. The tap command reads the user
 * field at tap time, so it uses whichever user was set last.
 */
using System;
using System.Collections.Generic;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;

namespace Melderio
{
    public class ProfileBubble : CachedImage
    {
        MelderioUser user;

        public ProfileBubble()
        {
            HorizontalOptions = LayoutOptions.Start;
            VerticalOptions = LayoutOptions.Start;
            HeightRequest = 32;
            WidthRequest = 32;
            Aspect = Aspect.AspectFill;

            DownsampleToViewSize = true;
            // The same person icon appears while the picture loads and when loading fails.
            LoadingPlaceholder = "icon_person.png";
            ErrorPlaceholder = "icon_person.png";
            Transformations = new List<FFImageLoading.Work.ITransformation> { new CircleTransformation() };
            CacheDuration = TimeSpan.FromDays(30);

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => 
                {
                    try
                    {
                        // Pushes onto the App's Navigation rather than this view's own; any
                        // failure is only logged.
                        await ((App)Xamarin.Forms.Application.Current).Navigation.PushAsync(new ProfilePage(user));
                    }
                    catch (Exception ex) {
                        Log.WriteLine($"failed to get user {ex.Message}");
                    }
                })
            });
        }

        public MelderioUser User
        {
            get
            {
                return user;
            }

            set
            {
                user = value;

                // Setting null leaves Source unchanged. A user without a Picture falls back to the
                // person icon.
                if (user != null)
                {
                    Source = user.Picture ?? "icon_person.png";
                }
            }
        }
    }
}
