/*
 * Runs a text search when the search button is pressed and fills a scrolling list with one row per
 * matching user or recipe. Each search replaces the last: doSearch cancels the earlier
 * CancellationTokenSource, clears the list, and starts a background task. That task posts all its
 * UI changes to the main thread and drops them once its token is cancelled. The users and recipes
 * flags given to the constructor are passed to every search to pick which kinds of result to ask
 * for.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Melderio
{
    public class SearchPage : ContentPage
    {
        /// <summary>
        /// One shared indicator instance is added when a search starts and removed by reference
        /// when that search's results are done.
        /// </summary>
        readonly ActivityIndicator loadingIndicator = new ActivityIndicator { IsRunning = true, Color = Color.Gray };

        StackLayout searchResultsLayout;
        /// <summary>
        /// Belongs to the latest search and is replaced on every button press, so older tasks see
        /// their own token as cancelled.
        /// </summary>
        CancellationTokenSource cancelSearch;
        bool users;
        bool recipes;

        public SearchPage(bool users = true, bool recipes = true)
        {
            this.users = users;
            this.recipes = recipes;

            Title = AppResources.SearchText;

            var searchBar = new SearchBar {
                PlaceholderColor = Color.Gray,
                Placeholder = AppResources.SearchText,
            };
            // A search starts only when the search button is pressed, not while text is typed.
            searchBar.SearchButtonPressed += (sender, e) => {
                doSearch(searchBar.Text);
            };

            searchBar.HeightRequest = 65;
            searchBar.TextColor = Color.Black;
            searchBar.BackgroundColor = Color.White;
            //layout

            searchResultsLayout = new StackLayout {
                Padding = new Thickness(10, 10),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10
            };

            var pageLayout = new StackLayout {
                Margin = new Thickness(20),
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    searchBar,
                    new ScrollView {
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        Content = searchResultsLayout,
                    }
                }
            };

            Content = pageLayout;
        }

        void doSearch(string search_str)
        {
            // Cancels the previous search token before a new search starts. A task that has not
            // started yet does not run; one already running adds nothing more to the list.
            if (cancelSearch != null) {
                Log.WriteLine("[search] Stopping");
                cancelSearch.Token.ThrowIfCancellationRequested();
                cancelSearch.Cancel();
                cancelSearch = null;
            }

            cancelSearch = new CancellationTokenSource();

            Device.BeginInvokeOnMainThread(() => {
                searchResultsLayout.Children.Clear();
            });

            // A blank query still clears the list and leaves a fresh token, so nothing is shown
            // and any older search stays cancelled.
            if (string.IsNullOrWhiteSpace(search_str))
                return;

            // Cancel runs on the main thread, so a row checked there never joins a newer search.
            var token = cancelSearch.Token;
            // The cloud calls below don't receive the token, so a cancelled search still finishes
            // its requests; only its UI changes are skipped.
            Task.Factory.StartNew(async () => {
                try {
                    Device.BeginInvokeOnMainThread(() => { if (!token.IsCancellationRequested) searchResultsLayout.Children.Add(loadingIndicator); });
                    var results = await MelderioCloud.Search(Settings.UserID, search_str, users, recipes);
                    var app = (App)Application.Current;

                    foreach (var result in results) {
                        if (result.User != null && !string.IsNullOrWhiteSpace(result.User.Name)) {
                            var name = result.User.Name;

                            if (string.IsNullOrWhiteSpace(name))
                                continue;

                            // Hides the signed-in user from the results; when app.User is null, no
                            // user is skipped.
                            if (result.User.UID.Equals(app.User?.UID))
                                continue;

                            // Each user hit costs one more awaited request, made one after
                            // another, before its row is added.
                            var user = await MelderioCloud.GetUser(result.User.UID, true);

                            Device.BeginInvokeOnMainThread(() => {
                                if (!token.IsCancellationRequested)
                                    searchResultsLayout.Children.Add(new UserRow(user));
                            });
                        }

                        // Checked apart from the user branch, so a result carrying both a user and
                        // a recipe adds two rows.
                        if (result.Recipe != null && !string.IsNullOrWhiteSpace(result.Recipe.Title)) {
                            Device.BeginInvokeOnMainThread(() => {
                                if (!token.IsCancellationRequested)
                                    searchResultsLayout.Children.Add(new RecipeRow(result.Recipe));
                            });
                        }
                    }

                    Device.BeginInvokeOnMainThread(() => { if (!token.IsCancellationRequested) searchResultsLayout.Children.Remove(loadingIndicator); });

                } catch (Exception e) {
                    Log.WriteLine($"Search Failed {e.Message}");
                }
            }, token);
        }
    }
}
