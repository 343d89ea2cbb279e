/*
 * Renders the shared GoogleLoginButton as a wide, light Google SignInButton on Android, and runs
 * the element's Command on each click with the renderer as the parameter.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Melderio.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Widget;
using Plugin.Settings;
using Plugin.Connectivity;
using Android.App;
using Android.Gms.Common;

[assembly: ExportRenderer(typeof(Melderio.GoogleLoginButton), typeof(GoogleLoginButtonRenderer))]
namespace Melderio.Droid
{
    public class GoogleLoginButtonRenderer : ViewRenderer<Xamarin.Forms.Button, SignInButton>
    {

        protected override SignInButton CreateNativeControl()
        {
            var signInButton = new SignInButton(Xamarin.Forms.Forms.Context);
            signInButton.SetStyle(SignInButton.SizeWide, SignInButton.ColorLight);
            //set click event
            signInButton.Click += OnSignInButtonClick;
            return signInButton;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            // The native button is created only while no control exists, so later element changes
            // keep the existing control and its click handler.
            if (Control == null)
                SetNativeControl(CreateNativeControl());
        }


        private void OnSignInButtonClick(object sender, EventArgs e)
        {
            // When Command is null, a click does nothing.
            if (Element.Command != null)
            {
                Element.Command.Execute(this);
            }


        }
    }
}
