/*
 * Placeholder page showing a running white activity indicator over a wood background image.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class LoadingPage : ContentPage
	{
		public LoadingPage()
		{
            BackgroundImage = "wood_bkd.png";
            var sl = new StackLayout();
            sl.Children.Add(new ActivityIndicator { IsRunning = true, Color = Color.White });
            Content = sl;
		}
	}
}
