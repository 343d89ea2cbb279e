/*
 * A ContentPage whose only addition is a public CancelsTouchesInView flag, true by default.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class KeyboardResizingAwareContentPage : ContentPage
    {
        public bool CancelsTouchesInView = true;
        public KeyboardResizingAwareContentPage() { }
    }
}
