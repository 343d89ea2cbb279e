/*
 * Restyles the Android tab strip of two Forms tabbed pages with a white background, gray
 * unselected and black selected tab text, and a black selection indicator. The styling is
 * reapplied each time the rendered view becomes visible, after the base handling has run. The
 * feeds renderer also keeps a reference to its FeedsTabbedPage and forwards a tap on the already
 * selected tab to that page's TabTapped.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Views;
using Melderio;
using Melderio.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using Color = Android.Graphics.Color;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(RecipesTabbedPage), typeof(ExtendedTabbedPageRenderer))]
[assembly: ExportRenderer(typeof(FeedsTabbedPage), typeof(FeedsTabbedPageRenderer))]
namespace Melderio.Droid
{
	public class ExtendedTabbedPageRenderer : TabbedPageRenderer
	{
		protected override void OnVisibilityChanged(View changedView, [GeneratedEnum] ViewStates visibility)
		{
            base.OnVisibilityChanged(changedView, visibility);

            if (visibility == ViewStates.Visible)
            {
                // Finds the tab strip by its sliding_tabs resource id within the view whose
                // visibility changed.
                var tabLayout = changedView.FindViewById<TabLayout>(Resource.Id.sliding_tabs);
                tabLayout.SetBackgroundColor(Color.White);
                tabLayout.SetTabTextColors((int)Color.Gray, (int)Color.Black);
                tabLayout.SetSelectedTabIndicatorColor((int)Color.Black);
            }
        }
    }

	public class FeedsTabbedPageRenderer : TabbedPageRenderer, TabLayout.IOnTabSelectedListener
    {
		FeedsTabbedPage _page;

        protected override void OnVisibilityChanged(View changedView, [GeneratedEnum] ViewStates visibility)
		{
            base.OnVisibilityChanged(changedView, visibility);
            
            if (visibility == ViewStates.Visible)
            {
                var tabLayout = changedView.FindViewById<TabLayout>(Resource.Id.sliding_tabs);
                tabLayout.SetBackgroundColor(Color.White);
                tabLayout.SetTabTextColors((int)Color.Gray, (int)Color.Black);
                tabLayout.SetSelectedTabIndicatorColor((int)Color.Black);
			}
		}

		public FeedsTabbedPageRenderer(Android.Content.Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
			base.OnElementChanged(e);
			// When the renderer is detached, NewElement is null, so the old page is kept instead
			// and the reselect callback still has a page to call.
			if (e.NewElement != null)
			{
			   _page = (FeedsTabbedPage)e.NewElement;
            }
            else
			{
			   _page = (FeedsTabbedPage)e.OldElement;
			}
        }
        
        /// <summary>
        /// A tap on the tab that is already selected calls TabTapped on the page stored by
        /// OnElementChanged.
        /// </summary>
        void TabLayout.IOnTabSelectedListener.OnTabReselected(TabLayout.Tab tab)
        {
            _page.TabTapped();
        }
    }
}
