/*
 * Tabbed recipe picker titled with the requested cut's name, holding three RecipePickerPage tabs
 * under different labels, all sharing one PickerRequest.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class RecipesTabbedPage : TabbedPage
	{
		public RecipesTabbedPage(PickerRequest request)
		{
            BarTextColor = Color.Black;
            BarBackgroundColor = Color.White;
            Title = $"{request.Cut.Name} {AppResources.Recipes}";
            Children.Add(new RecipePickerPage(AppResources.PopularText, request));
            Children.Add(new RecipePickerPage(AppResources.Following, request));
            Children.Add(new RecipePickerPage(AppResources.You, request));
        }
	}
}
