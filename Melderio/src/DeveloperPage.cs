/*
 * Shows the entries from Log.DebugLog in a list, and each pull-down refresh reloads them by
 * calling Log.DebugLog again.
 */
using Acr.UserDialogs;
using Plugin.Settings.Abstractions;
using Refractored.XamForms.PullToRefresh;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Melderio
{
    public class DeveloperPage : ContentPage
    {
        public DeveloperPage()
        {
            var list = new ListView
            {
                HasUnevenRows = true,
                IsPullToRefreshEnabled = true,
                ItemsSource = Log.DebugLog()
            };

            // EndRefresh is needed here, or the list would stay in its refreshing state after the
            // reload.
            list.Refreshing += (sender, e) => { list.ItemsSource = Log.DebugLog(); list.EndRefresh(); };

            Content = list;
        }
    }
}
