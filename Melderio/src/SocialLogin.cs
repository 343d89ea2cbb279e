/*
 * Declares button and page types for Facebook and Google sign-in with empty constructors; the
 * Google page holds a signup flag and a button.
 */
using Xamarin.Forms;

namespace Melderio
{
	public class FacebookLoginButton : Button
	{
		public FacebookLoginButton()
		{
		}
	}

	public class GoogleLoginButton : Button
	{
		public GoogleLoginButton()
		{
		}
	}

	public class GoogleSignInPage : ContentPage
	{
		public bool Signup { get; set; }

		public GoogleLoginButton googleLoginButton { get; set; }

		public GoogleSignInPage()
		{
		}
	}
}
