/*
 * Shows a paged, pull-to-refresh list of sessions whose feed is chosen by comparing the page title
 * with the Following and New resource strings; a passed user narrows it to that user's sessions.
 * loadSessions fetches six sessions at a time off the main thread, then adds their elements on the
 * main thread one after another. The loading flag allows only one load at a time. Scrolling to the
 * bottom appends the next page, while pull-to-refresh or the Refresh menu entry clears the feed
 * cache and rebuilds the list. A SessionDeleted message removes the matching element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;
using Xamarin.Forms;

namespace Melderio
{

    public class FeedPage : ContentPage
    {
        /// <summary>
        /// Mirrors the elements in sessionList in the same order; its count is the skip offset for
        /// the next page, so both collections are always changed together.
        /// </summary>
        List<SessionListElement> sessions = new List<SessionListElement>();

        /// <summary>
        /// When set, sessions are fetched for this user's UID and notifications are not refreshed.
        /// </summary>
        MelderioUser User;
        /// <summary>
        /// True from the start of loadSessions until the main-thread step that adds its elements
        /// has finished, on success or failure.
        /// </summary>
        bool loading;
        DateTime lastRefresh = DateTime.MinValue;
        /// <summary>
        /// Shown in the action sheet's notifications entry; recomputed by updateNotificationIcon.
        /// </summary>
        int unreadNotifications = 0;

        private readonly StackLayout sessionList = new StackLayout
        {
            Spacing = 0
        };

        private readonly Refractored.XamForms.PullToRefresh.PullToRefreshLayout refreshView = new Refractored.XamForms.PullToRefresh.PullToRefreshLayout()
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            RefreshColor = Color.FromHex("#3498db")
        };
        private readonly ScrollView scrollView = new ScrollView();


        public FeedPage(string title, MelderioUser user = null)
        {
            User = user;
            Title = title;

            // The variant comes from the localized title; loadSessions repeats the same
            // comparison.
            bool following = Title.Equals(AppResources.Following);
            bool isNew = Title.Equals(AppResources.New);

            // Tab icons are set only on iOS.
            if (Device.RuntimePlatform.Equals("iOS"))
            {
                if (following)
                    Icon = (FileImageSource)ImageSource.FromFile("icon_people.png");
                else if (isNew)
                    Icon = (FileImageSource)ImageSource.FromFile("icon_favorite.png");
                else
                    Icon = (FileImageSource)ImageSource.FromFile("icon_profile.png");
            }


            ToolbarItems.Add(new ToolbarItem
            {
                Order = ToolbarItemOrder.Primary,
                Text = AppResources.More,
                Icon = (FileImageSource)ImageSource.FromFile("icon_more.png"),
                Command = new Command(async () =>
                {
                    // The entry text includes the count, so the chosen answer is matched against
                    // this same string rather than the bare resource.
                    string notificationText = String.Format("{0} ({1})", AppResources.Notifications, unreadNotifications);

                    var answer = await DisplayActionSheet(
                        AppResources.Actions,
                        AppResources.Cancel,
                        null,
                        AppResources.AddManualSession,
                        AppResources.SearchText,
                        notificationText,
                        AppResources.Refresh);
                    if (answer == null)
                        return;

                    if (answer.Equals(AppResources.AddManualSession))
                    {
                        await Navigation.PushAsync(new SessionEditPage(null, false));
                    }
                    else if (answer.Equals(AppResources.SearchText))
                    {
                        await Navigation.PushAsync(new SearchPage(true, true));
                    }
                    else if (answer.Equals(notificationText))
                    {
                        await Navigation.PushAsync(new NotificationsPage());
                    }
                    else if (answer.Equals(AppResources.Refresh))
                    {
                        // Same path as pull-to-refresh: the feed cache is cleared, then the list
                        // is rebuilt from the start.
                        clearCache();
                        loadSessions(true);
                    }

                })
            });


            // Keyed to this page, so a closed page is not kept alive by the subscription.
            MessagingCenter.Subscribe<App, MelderioSession>(this, "SessionDeleted", (arg1, session) =>
            {

                // The list and layout children are changed on the main thread; if no element has
                // that SessionID, nothing is removed but the cache is still cleared.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Log.WriteLine("removing session " + session.SessionID);
                    var element = sessions.Find(c => c.Session.SessionID.Equals(session.SessionID));
                    if (element != null)
                    {
                        sessions.Remove(element);
                        sessionList.Children.Remove(element);
                    }

                    clearCache();

                });

            });

            scrollView.Content = sessionList;
            scrollView.Scrolled += (object sender, ScrolledEventArgs e) =>
            {
                // Fires within one pixel of the bottom, e.g. content 2000 and view 800 high
                // triggers at ScrollY 1199 or more; the loading check avoids a call per scroll
                // event while a page loads.
                if (scrollView.ScrollY >= scrollView.ContentSize.Height - scrollView.Height - 1 && !loading)
                {
                    loadSessions(false);
                }
            };

            refreshView.Content = scrollView;
            refreshView.RefreshCommand = new Command(() =>
            {
                Log.WriteLine("pulled to refresh");
                clearCache();
                loadSessions(true);
            });
            Content = refreshView;
        }

        void clearCache()
        {
            MelderioCache.ClearFeed();
        }

        /// <summary>
        /// Counts notifications whose Read is false, e.g. three with one read gives 2; the count
        /// stays 0 when there is no user or notification list.
        /// </summary>
        void updateNotificationIcon()
        {
            App app = (App)Xamarin.Forms.Application.Current;
            unreadNotifications = 0;
            if (app.User?.Notifications != null)
            {
                unreadNotifications = app.User.Notifications.Sum(arg => arg.Read ? 0 : 1);

            }
        }


        /// <summary>
        /// refreshList true empties the list and starts at offset zero; false appends the next page
        /// after what is already shown.
        /// </summary>
        void loadSessions(bool refreshList)
        {

            App app = (App)Xamarin.Forms.Application.Current;

            // A call made while a load runs is dropped, not queued.
            if (loading)
                return;
            loading = true;

            if (refreshList)
            {
                refreshView.IsRefreshing = true;
                sessions.Clear();
                sessionList.Children.Clear();
            }
            // The next page starts after the shown elements, e.g. skip 12 after two pages of six.
            int skip = sessions.Count;
            int limit = 6;

            Log.WriteLine(String.Format("loadSessions count {0}", sessions.Count));

            // Started without awaiting; all failures are caught inside, and every path resets
            // loading on the main thread.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    bool following = Title.Equals(AppResources.Following);
                    bool isNew = Title.Equals(AppResources.New);

                    string userId = app.User?.UID;
                    // Notifications are refreshed only on a full refresh of the signed-in user's
                    // feeds.
                    bool updateNotifications = refreshList;
                    bool forUser = false;

                    MelderioSession[] newSessions = null;

                    // A page user replaces the signed-in user's UID and switches the fetch to that
                    // user.
                    if (User != null)
                    {
                        forUser = true;
                        updateNotifications = false;
                        userId = User.UID;
                    }

                    try
                    {
                        newSessions = await MelderioCloud.GetSessions(userId, false, skip, limit, following, isNew, forUser, false);

                        if (updateNotifications)
                            await app.User.GetNotifications(false);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(String.Format("failed to get sessions {0}", e.Message));
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            updateNotificationIcon();

                            // If the fetch failed, newSessions is still null, so this loop throws
                            // into the catch below and the flags are still reset.
                            foreach (MelderioSession s in newSessions)
                            {

                                // Starts at zero with a maximum of one, so the wait below blocks
                                // until FinishedLoading releases it once.
                                SemaphoreSlim signal = new SemaphoreSlim(0, 1);

                                SessionListElement sessionEl = new SessionListElement
                                {
                                    Session = s,
                                    IsVisible = false
                                };


                                // A single tap loads the session's values before opening its
                                // detail page.
                                sessionEl.GestureRecognizers.Add(new TapGestureRecognizer
                                {
                                    NumberOfTapsRequired = 1,
                                    Command = new Command(async () =>
                                    {
                                        await s.GetValues(true);
                                        await Navigation.PushAsync(new SessionDetailPage(s));
                                    })
                                });


                                // A double tap toggles the session as a favorite through the
                                // element.
                                sessionEl.GestureRecognizers.Add(new TapGestureRecognizer
                                {
                                    NumberOfTapsRequired = 2,
                                    Command = new Command(async () =>
                                    {
                                        await sessionEl.HandleFavorite();
                                    })
                                });

                                // Added hidden, so it appears only once its content has finished
                                // loading.
                                sessionList.Children.Add(sessionEl);
                                sessions.Add(sessionEl);

                                sessionEl.FinishedLoading += () =>
                                {
                                    sessionEl.IsVisible = true;
                                    signal.Release();
                                };

                                // Awaiting here adds elements one at a time in order; each waits
                                // at most five seconds, so a page of six can keep loading true for
                                // up to thirty seconds.
                                bool loaded = await signal.WaitAsync(TimeSpan.FromSeconds(5));

                                // On timeout the element is shown anyway.
                                if (!loaded)
                                    sessionEl.IsVisible = true;

                            }


                        }
                        catch (Exception e)
                        {

                            Log.WriteLine(String.Format("failed to add sessions {0}", e.Message));
                        }

                        // Reached after success or failure, so the spinner always stops and later
                        // loads are allowed.
                        if (refreshView.IsRefreshing)
                            refreshView.IsRefreshing = false;
                        loading = false;

                        // Logs skip, the count before this page was added.
                        Log.WriteLine(String.Format("loadSessions finished count {0}", skip));

                    });
                }
                catch (Exception e)
                {
                    Log.WriteLine(String.Format("failed to get sessions {0}", e.Message));

                    // Covers failures outside the inner handlers, resetting the same state on the
                    // main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (refreshView.IsRefreshing)
                            refreshView.IsRefreshing = false;
                        loading = false;
                    });

                }
                });


        }

        protected override void OnAppearing()
        {
            // With an empty list, appending is the same as a fresh load at offset zero; the
            // spinner is started by hand because only refreshList sets it.
            if (sessions.Count == 0)
            {
                refreshView.IsRefreshing = true;
                loadSessions(false);
            }

            // Recomputed on every appearance so the menu shows the current unread count.
            updateNotificationIcon();
        }

        public void TabTapped()
        {
            // Scrolls back to the top with animation; reached through FeedsTabbedPage.TabTapped.
            scrollView.ScrollToAsync(0, 0, true);
        }

    }
}
