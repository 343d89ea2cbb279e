/*
 * Builds a setup screen for the meat in a PickerRequest: a header image from the meat's
 * background, then one tappable row per cut, each followed by an indented one-unit divider, all
 * inside a scroll view. Tapping a row stores that cut on the shared request and pushes the recipe
 * editor or the quickstart page, chosen by PickForRecipe, handing the same request on.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
	public class CutPickerPage : ContentPage
	{
		private readonly FFImageLoading.Forms.CachedImage bgImage;

        PickerRequest Request;

		public CutPickerPage(PickerRequest request)
		{
			bgImage = new FFImageLoading.Forms.CachedImage {
				CacheDuration = TimeSpan.FromDays(30),
				Aspect = Aspect.AspectFill,
				HeightRequest = 170.0
			};

			Request = request;
            Title = AppResources.Setup;
            bgImage.Source = Request.Meat.Background;
            StackLayout st = new StackLayout {Spacing = 0.0		};
			st.Children.Add(bgImage);

			foreach(var c in Request.Meat.Cuts)
			{
				var row = new SelectorRow{Label = c.Name};

				row.Tapped += async delegate
				{
					Request.Cut = c;
					// Raised once per page pushed from here, before the push, so the request
					// carries how many pages this flow has stacked.
					++Request.NumberToPop;
					if (Request.PickForRecipe)
					{
						await Navigation.PushAsync(new EditRecipePage(Request));
					}
					else
					{
						await Navigation.PushAsync(new CutQuickstartPage(Request));
					}
				};

				st.Children.Add(row);
				st.Children.Add(new BoxView{
					BackgroundColor = MelderioColor.LightGrey,
					HeightRequest = 1.0,
					Margin = new Thickness(35,0,0,0)
				});
			}

			Content = new ScrollView { Content = st };
		}
	}
}
