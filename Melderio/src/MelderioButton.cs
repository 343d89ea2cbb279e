/*
 * A themed button: the constructor fixes border width, font size and corner radius, and setting
 * Theme picks a coordinated background, border and text color.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class MelderioButton : Button
	{
		public enum ButtonTheme { Light, Dark, Outline };

		/// <summary>
		/// Write-only, so a theme can be applied but not read back.
		/// </summary>
		public ButtonTheme Theme
		{
			set
			{
				switch (value)
				{
					case ButtonTheme.Light:
						BackgroundColor = Color.White;
						BorderColor = MelderioColor.CoolGrey;
						TextColor = MelderioColor.DarkGrey;
                        HeightRequest = 50;
						break;
					case ButtonTheme.Dark:
						BackgroundColor = MelderioColor.DarkGrey;
						BorderColor = MelderioColor.DarkGrey;
						TextColor = Color.White;
                        HeightRequest = 50;
						break;
					// Outline leaves HeightRequest unchanged, while Light and Dark set it to 50.
					case ButtonTheme.Outline:
						BackgroundColor = Color.Transparent;
						BorderColor = Color.White;
						TextColor = Color.White;
						break;
					default:
						break;
				}
			}
		}

		public MelderioButton()
		{
			BorderWidth = 1;

			FontSize = MelderioFont.Medium;

			CornerRadius = 5;
		}
	}
}
