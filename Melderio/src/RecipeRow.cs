/*
 * A horizontal row with a recipe's title; tapping the title pushes a RecipePage for that recipe.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class RecipeRow : StackLayout
    {
        public RecipeRow(MelderioRecipe recipe)
        {
            var title = new Label { Text = recipe.Title, Margin = new Thickness(10, 0), VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand, FontSize = 14 };

            // Only the label takes taps, so taps on the row's empty space do nothing.
            title.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async() => await Navigation.PushAsync(new RecipePage(new PickerRequest { Recipe = recipe }))) });

            HorizontalOptions = LayoutOptions.FillAndExpand;
            Orientation = StackOrientation.Horizontal;

            Children.Add(title);
        }
    }
}
