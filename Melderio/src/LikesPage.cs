/*
 * Shows the profiles of the users who liked a session, as rows in a scroll view. Each time the
 * page appears it shows a spinner, fetches the users one by one in the background, and then
 * replaces the page content on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
    public class LikesPage : ContentPage
    {
        MelderioSession Session { get; set; }

        readonly ActivityIndicator loadingIndicator = new ActivityIndicator { IsRunning = true, Color = Color.Gray };

        public LikesPage(MelderioSession session)
        {
            Session = session;
            this.Title = AppResources.Likes;
            ToolbarItems.Add(new ToolbarItem { Order = ToolbarItemOrder.Primary, Text = AppResources.SearchText, Command = new Command(async () => await Navigation.PushAsync(new SearchPage(true, false))), Icon = "icon_search.png" });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var app = (App)Application.Current;

            Content = new StackLayout { Margin = new Thickness(20), Children = { loadingIndicator } };
            // With no likes the page goes blank; the fetch below then yields an empty list, or
            // fails and is logged when Likes is null, and an empty scroll view follows.
            if (Session.Likes == null || Session.Likes.Length == 0) {
                Content = null;
            }
            Task.Factory.StartNew(async () => {
                var users = new List<MelderioUser>();
                try {
                    // Sequential fetches; one failure ends the loop, but the users already fetched
                    // are still shown.
                    foreach (var uid in Session.Likes) {
                        users.Add(await MelderioCloud.GetUser(uid, true));
                    }
                } catch (Exception) {
                    Log.WriteLine("failed to get users");
                }
                Device.BeginInvokeOnMainThread(() => {
                    var stack = new StackLayout() { Margin = new Thickness(20) };
                    foreach (var user in users) {
                        stack.Children.Add(new UserRow(user));
                    }
                    var scroller = new ScrollView { VerticalOptions = LayoutOptions.StartAndExpand, Content = stack };
                    Content = scroller;
                });
            });
        }
    }
}
