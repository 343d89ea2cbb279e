/*
 * Shows the menu entries as a list that starts with the first entry selected and keeps only the
 * tapped entry highlighted.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class MelderioMenuListView : ListView {
		public MenuListData Data = new MenuListData ();
		public MelderioMenuListView () : base ()
		{
			ItemsSource = Data;
			SelectedItem = Data [0];
			VerticalOptions = LayoutOptions.FillAndExpand;
			BackgroundColor = Color.Transparent;
			SeparatorColor = Color.Transparent;
			SeparatorVisibility = SeparatorVisibility.None;
			DataTemplate template = new DataTemplate (typeof(MelderioMenuListElement));
			RowHeight = 55;

			ItemTemplate = template;
			ItemTapped += delegate(object sender, ItemTappedEventArgs e) {
				// Every row's colours are cleared before the tapped one is marked, so at most one
				// row stays highlighted. The cells follow through their bindings.
				foreach (MelderioMenuItem menuItem in this.Data) {
					menuItem.HighlightColor = Color.Transparent;
					menuItem.BackgroundColor = Color.Transparent;
				}
				(e.Item as MelderioMenuItem).HighlightColor = MelderioColor.AccentGreen;
				(e.Item as MelderioMenuItem).BackgroundColor = MelderioColor.LightGrey;
			};
		} 
	}
}
