/*
 * Hosts three FeedPage tabs titled Following, You and New, and passes a tab tap on to the page
 * currently shown.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class FeedsTabbedPage : TabbedPage
    {
        /// <summary>
        /// The cast holds because the constructor adds only FeedPage children.
        /// </summary>
        public void TabTapped()
        {
            ((FeedPage)CurrentPage).TabTapped();
        }

        public FeedsTabbedPage()
        {
            BarTextColor = Color.Black;
            BarBackgroundColor = Color.White;
            Title = AppResources.TheFeed;
            Children.Add(new FeedPage(AppResources.Following, null));
            Children.Add(new FeedPage(AppResources.You, null));
            Children.Add(new FeedPage(AppResources.New, null));
        }

    }
}
