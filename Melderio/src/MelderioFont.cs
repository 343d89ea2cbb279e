/*
 * Font sizes that are larger on tablets and smaller on every other idiom, read from Device.Idiom
 * on each access.
 */
using Xamarin.Forms;

namespace Melderio
{
    public static class MelderioFont
    {
        public static int Tiny => Device.Idiom == TargetIdiom.Tablet ? 12 : 10;
        public static int Small => Device.Idiom == TargetIdiom.Tablet ? 15 : 12;
        public static int Medium => Device.Idiom == TargetIdiom.Tablet ? 25 : 15;
        public static int Large => Device.Idiom == TargetIdiom.Tablet ? 35 : 25;
        public static int ExtraLarge => Device.Idiom == TargetIdiom.Tablet ? 40 : 30;
    }
}
