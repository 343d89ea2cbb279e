using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Lists the users who follow the given user.
    /// </summary>
    public class UserFollowersPage : ContentPage
    {
        public UserFollowersPage(MelderioUser user)
        {
            Title = AppResources.Followers;
            Content = new ActivityIndicator { IsRunning = true, Color = Color.Gray, Margin = new Thickness(20) };
            Task.Factory.StartNew(async () => {
                var users = new List<MelderioUser>();
                try {
                    foreach (var uid in user.Followers ?? new string[0]) {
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
