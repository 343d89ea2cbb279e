/*
 * Draws one menu row from a bound MelderioMenuItem: a thin highlight strip, the icon, the title
 * and an update badge at the far end.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
	public class MelderioMenuListElement: ViewCell
	{
		private readonly Image icon;
		private readonly Label label;
		private readonly BoxView selectedHighlight;
		private readonly Image updateBadge;

		/// <summary>
		/// The row reads as selected whenever the strip has any colour other than transparent.
		/// Writing the property sets the strip directly, and the HighlightColor binding can later
		/// overwrite it.
		/// </summary>
		public Boolean Selected{
			get {
				return !selectedHighlight.Color.Equals (Color.Transparent);
			}
			set {
				selectedHighlight.Color = value ? MelderioColor.AccentGreen : Color.Transparent;
			}
		}

		public MelderioMenuListElement()
		{
			label = new Label { 
				TextColor = MelderioColor.DarkGrey,
				FontSize = MelderioFont.Medium,
				VerticalTextAlignment = TextAlignment.Center,
			};
			selectedHighlight = new BoxView {
				Color = Color.Transparent,
				WidthRequest = 4,
			};			
			icon = new Image {
				Aspect = Aspect.AspectFit,
				WidthRequest = 25,
				HeightRequest = 25,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(15,15,30,15)
			};
			// The badge is hidden by default; its visibility is bound to the item's UpdatePending
			// flag.
			updateBadge = new Image {
				Aspect = Aspect.AspectFit,
				WidthRequest = 25,
				HeightRequest = 25,
				Source = "icon_update.png",
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Margin = new Thickness(15,15,15,15),
				IsVisible = false
			};
			
			// Zero spacing keeps the 4-unit strip flush with the row's left edge, while the icon's
			// margins provide the gaps.
			var stackLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Spacing = 0,
				Children = {selectedHighlight, icon, label, updateBadge},
			};

			// Bindings resolve against the MelderioMenuItem set as BindingContext, so the property
			// names must match its members.
			View = stackLayout;

			View.SetBinding (StackLayout.BackgroundColorProperty, "BackgroundColor");
			icon.SetBinding (Image.SourceProperty, "Icon");
			label.SetBinding (Label.TextProperty, "Title");
			selectedHighlight.SetBinding (BoxView.ColorProperty, "HighlightColor");
			updateBadge.SetBinding (Image.IsVisibleProperty, "UpdatePending");
		}
	}
}
