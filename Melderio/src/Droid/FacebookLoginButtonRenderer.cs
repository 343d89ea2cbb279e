/*
 * Renders the shared FacebookLoginButton as the native Facebook LoginButton on Android and asks
 * for the email read permission. FacebookCallback adapts the Java callback interface to three
 * optional .NET delegates. When an element is attached, the renderer builds the button and
 * registers that callback with MainActivity.CallbackManager. A successful login's access token
 * string goes to App.PostSuccessFacebookAction; cancel and error are only written to the console.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Melderio.Droid;
using Xamarin.Facebook.Login.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Widget;
using Plugin.Settings;
using Plugin.Connectivity;
using Android.App;
using Java.Lang;

[assembly: ExportRenderer(typeof(Melderio.FacebookLoginButton), typeof(FacebookLoginButtonRenderer))]
namespace Melderio.Droid
{
    public class FacebookCallback<TResult> : Java.Lang.Object, Xamarin.Facebook.IFacebookCallback
    where TResult : Java.Lang.Object
    {
        public System.Action HandleCancel { get; set; }

        public System.Action<Xamarin.Facebook.FacebookException> HandleError { get; set; }

        public System.Action<TResult> HandleSuccess { get; set; }

        public void OnCancel()
        {
            HandleCancel?.Invoke();
        }

        public void OnError(Xamarin.Facebook.FacebookException error)
        {
            HandleError?.Invoke(error);
        }

        public void OnSuccess(Java.Lang.Object result)
        {
            // JavaCast turns the untyped Java object into the TResult wrapper, so handlers get
            // typed members such as LoginResult.AccessToken.
            HandleSuccess?.Invoke(result.JavaCast<TResult>());
        }
    }

    public class FacebookLoginButtonRenderer : ViewRenderer<Xamarin.Forms.Button, LoginButton>
    {
        private static Activity _activity;

        protected override LoginButton CreateNativeControl()
        {
            return new LoginButton(Context);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            // A null NewElement means the element is being detached, so no button or callback is
            // created.
            if (e.NewElement == null)
            {
                return;
            }

            // The field is static and shared by every renderer instance; it becomes null when
            // Context is not a MainActivity.
            _activity = Context as MainActivity;

            var buttonFb = new LoginButton(Context);
            buttonFb.SetReadPermissions("email");
            buttonFb.SetPadding(20, 40, 15, 40);

            // The SDK tries the installed Facebook app first and falls back to another login path
            // when that app is unavailable.
            buttonFb.LoginBehavior = Xamarin.Facebook.Login.LoginBehavior.NativeWithFallback;

            var loginCallback = new FacebookCallback<Xamarin.Facebook.Login.LoginResult>
            {
                HandleSuccess = loginResult =>
                {
                    App.PostSuccessFacebookAction?.Invoke(loginResult.AccessToken.Token);
                },
                HandleCancel = () =>
                {
                    System.Console.WriteLine("HelloFacebook: Canceled");
                },
                HandleError = (Xamarin.Facebook.FacebookException loginError) =>
                {
                    System.Console.WriteLine("HelloFacebook: Error: {0}", loginError);
                }
            };

            // Login results reach loginCallback only through MainActivity.CallbackManager, so this
            // call ties the button to that shared static manager.
            buttonFb.RegisterCallback(MainActivity.CallbackManager, loginCallback);
            SetNativeControl(buttonFb);
        }
    }
}
