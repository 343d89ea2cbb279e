/*
 * Decides debug access from the current App user: true only when an email is present and either
 * equals one fixed address or ends in one fixed domain suffix.
 */
using System;
using Melderio;

namespace Melderio
{
    public class Dev
    {
        public static bool DebugEnabled
        {
            get
            {
                var app = (App)Xamarin.Forms.Application.Current;
                return app.User != null &&
                       app.User.Email != null &&
                       (app.User.Email.Equals("dev.user@mail.example") || app.User.Email.EndsWith("@vendor.example", StringComparison.Ordinal));
            }
        }
    }
}
