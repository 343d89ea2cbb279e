/*
 * Empty page that only keeps the constructor's signup flag in the public Signup field.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class GoogleAuthenticationPage : ContentPage
    {
        public bool Signup;
        public GoogleAuthenticationPage(bool signup)
        {
            Signup = signup;
        }
    }
}
