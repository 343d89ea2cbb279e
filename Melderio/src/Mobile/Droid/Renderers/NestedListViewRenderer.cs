/*
 * Turns on nested scrolling for every Android ListView, so a list can scroll inside another
 * scrolling view.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(ListView), typeof(Mobile.Droid.Renderers.NestedListViewRenderer))]
namespace Mobile.Droid.Renderers
{
    public class NestedListViewRenderer : ListViewRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                Control.NestedScrollingEnabled = true;
            }
        }
    }
}
