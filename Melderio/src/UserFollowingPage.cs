/*
 * Shows a spinner, then fetches each listed user one at a time on a background task. Back on the
 * main thread, it replaces the spinner with a scrolling column of UserRow views. The public
 * constructor passes the user's Following ids. The protected one accepts any title and id list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Lists the users the given user follows.
    /// </summary>
    public class UserFollowingPage : ContentPage
    {
        public UserFollowingPage(MelderioUser user) : this(AppResources.Following, user.Following)
        {
        }

        /// <summary>
        /// Looks up each of the given users, then shows a row for each.
        /// </summary>
        protected UserFollowingPage(string title, string[] uids)
        {
            Title = title;
            Content = new ActivityIndicator { IsRunning = true, Color = Color.Gray, Margin = new Thickness(20) };
            Task.Factory.StartNew(async () => {
                var users = new List<MelderioUser>();
                try {
                    // A null id list yields an empty column rather than an exception.
                    foreach (var uid in uids ?? new string[0]) {
                        users.Add(await MelderioCloud.GetUser(uid, true));
                    }
                } catch (Exception) {
                    Log.WriteLine("failed to get users");
                }
                Device.BeginInvokeOnMainThread(() => {
                    var stack = new StackLayout() { Margin = new Thickness(20) };
                    foreach (var u in users) {
                        stack.Children.Add(new UserRow(u));
                    }
                    Content = new ScrollView { VerticalOptions = LayoutOptions.StartAndExpand, Content = stack };
                });
            });
        }
    }
}
