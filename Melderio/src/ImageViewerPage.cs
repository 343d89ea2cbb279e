/*
 * Shows one image full screen on a black background as a modal page, closed by tapping the image.
 * When deletion is enabled, a button in the top-right corner asks for confirmation. On
 * confirmation it drops the image from the loader's cache, awaits the caller's delete handler and
 * then closes the page. The image source is cleared when the page disappears.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class ImageViewerPage : ContentPage
    {
        /// <summary>
        /// Fits the whole image inside the page without cropping, and keeps it cached for thirty
        /// days.
        /// </summary>
        private readonly FFImageLoading.Forms.CachedImage image = new FFImageLoading.Forms.CachedImage()
        {
            Aspect = Aspect.AspectFit,
            CacheDuration = TimeSpan.FromDays(30),
        };

        private readonly RelativeLayout layout = new RelativeLayout();

        public ImageViewerPage(string url, bool deleteEnabled, ImageDeleteHandler deleteHandler)
        {
            var app = (App)Application.Current;
            
            BackgroundColor = Color.Black;
            image.Source = url;
            // A tap anywhere on the image closes the modal page without animation.
            image.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await Navigation.PopModalAsync(false)),
            });
            
            // Pinned at the origin and sized to the parent's width and height, so the image covers
            // the whole layout.
            layout.Children.Add(image,
                                 Constraint.Constant(0),
                                 Constraint.Constant(0),
                                 Constraint.RelativeToParent((arg) => arg.Width ),
                                 Constraint.RelativeToParent((arg) => arg.Height));

            if (deleteEnabled)
            {
                var deleteButton = new RoundedIconButton
                {
                    Icon = "icon_delete_white.png",
                    FillColor = Color.Transparent,
                };

                deleteButton.Command = new Command(async () =>
                {
                    var choice = await DisplayActionSheet(AppResources.ConfirmDelete, AppResources.Cancel, null, AppResources.Delete);
                    // The action sheet returns null when dismissed, so the null check comes before
                    // comparing with the Delete label.
                    if (choice != null && choice.Equals(AppResources.Delete))
                    {
                        // The cache entry is dropped before the handler runs and before the page
                        // closes, so the same URL is not shown from cache afterwards.
                        await FFImageLoading.ImageService.Instance.InvalidateCacheEntryAsync(url, FFImageLoading.Cache.CacheType.All);
                        if (deleteHandler != null)
                        {
                            await deleteHandler(url);
                        }
                        await Navigation.PopModalAsync(false);
                    }
                });
                
                // Sits 40 units in from the right edge and 40 down from the top. Width and height
                // are null, so the button keeps its own size.
                layout.Children.Add(deleteButton,
                                     Constraint.RelativeToParent((arg) => arg.Width - 40),
                                     Constraint.Constant(40),
                                     null,
                                     null);
            }

            Content = layout;
        }

        protected override void OnDisappearing()
        {
            // Clearing the source when the page goes away lets the loader release the displayed
            // image.
            image.Source = null;
            base.OnDisappearing();
        }
    }
}
