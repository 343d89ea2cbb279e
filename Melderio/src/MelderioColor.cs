/*
 * Holds the app's shared palette as static colors parsed once from hex strings, used for text and
 * buttons.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class MelderioColor
    {
        public static Color LightGrey = Color.FromHex("#dfe4ea");
        public static Color CoolGrey = Color.FromHex("#939fa6");
        public static Color DarkGrey = Color.FromHex("#434343");
        public static Color Red = Color.FromHex("#c01c22");
        public static Color AccentGreen = Color.FromHex("#00c853");
    }
}
