/*
 * A tab page that lists recipes four at a time, loads more when the user scrolls to the bottom,
 * and opens a recipe on tap. Its title is compared with localized names to choose the following or
 * popular feed and, on iOS, the tab icon. Loading runs on a background task. It calls
 * MelderioCloud.GetRecipes with its last argument true, then calls again with false once the
 * refresh interval has passed, the second result replacing the first. The results are appended on
 * the main thread. A loading flag allows one fetch at a time, and the recipes list is kept in step
 * with the layout's children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;
using System.Linq;

using Xamarin.Forms;

namespace Melderio
{
    public class RecipePickerPage : ContentPage
    {
        /// <summary>
        /// Meat and Cut come from the request; they are passed to the cloud and cache as names,
        /// null when unset.
        /// </summary>
        Meat Meat = null;
        Cut Cut = null;

        /// <summary>
        /// Set and cleared on the main thread, it makes scroll events during a fetch start no
        /// second load.
        /// </summary>
        bool loading = false;
        List<RecipeListElement> recipes = new List<RecipeListElement>();
        StackLayout recipeList = new StackLayout() { Spacing = 0 };

        MelderioUser User;
        MelderioSession Session;
        PickerRequest Request;

        /// <summary>
        /// Starting at MinValue means the first load always makes the second cloud call.
        /// </summary>
        DateTime lastRefresh = DateTime.MinValue;

        public RecipePickerPage(string title, PickerRequest request)
        {
            Request = request;

            User = request.User;
            Title = title;
            Session = request.Session;
            Meat = request.Meat;
            Cut = request.Cut;

            //Tabbed Recipe Names
            bool following = Title.Equals(AppResources.Following);
            bool popular = Title.Equals(AppResources.PopularText);

            // The tab icon is set only on iOS; other platforms keep none.
            if (Device.RuntimePlatform.Equals("iOS"))
            {
                //Tabbed Recipe Icons
                if (following)
                {
                    Icon = "icon_people.png";
                }
                else if (popular)
                {
                    Icon = "icon_favorite.png";
                }
                else
                {
                    Icon = "icon_profile.png";
                }
            }

            Padding = new Thickness(0);

            App currentApp = (App)Application.Current;
            // The add button appears only for a registered signed-in user.
            if (currentApp.User != null && currentApp.User.IsRegistered) {
                ToolbarItems.Add(new ToolbarItem
                {
                    Order = ToolbarItemOrder.Primary,
                    Text = AppResources.Refresh,
                    Icon = "icon_add.png",
                    Command = new Command(() => {
                        clearCache();
                        // Without both a meat and a cut, the user is sent to pick a meat first.
                        // The new request sets only PickForRecipe and a NumberToPop one higher
                        // than this page's.
                        if (Meat == null || Cut == null)
                        {
                            Navigation.PushAsync(new MeatPickerPage { 
                                Request = new PickerRequest {
                                    PickForRecipe = true,
                                    NumberToPop = Request.NumberToPop + 1
                                }
                            });
                        }
                        else
                        {
                            PickerRequest newRequest = Request.Clone();
                            newRequest.NumberToPop += 1;
                            Navigation.PushAsync(new EditRecipePage(newRequest));
                        }
                    })
                });
            }

            // Deletions can come from any App sender. List changes run on the main thread because
            // they touch the layout. The subscription is keyed to this page, so a closed page is
            // not kept alive by it.
            MessagingCenter.Subscribe<App, MelderioRecipe>(this, "RecipeDeleted", (arg1, recipe) => {
                Device.BeginInvokeOnMainThread(()=>{
                    Log.WriteLine("removing recipe " + recipe.ID);
                    // Find returns null when no row matches; Remove(null) then returns false, so
                    // the layout is left untouched, while the cache is still cleared.
                    var element = recipes.Find((RecipeListElement obj)=>{return obj.Recipe.ID.Equals(recipe.ID);});
                    if (recipes.Remove(element))
                        recipeList.Children.Remove(element);
                    clearCache();
                });
            }, null);

            var scrollView = new ScrollView
            {
                Content = recipeList
            };
            scrollView.Scrolled += (sender, e) => {
                // The bottom is reached when ScrollY is at least the content height minus the
                // visible height; repeated events there are dropped by the loading flag.
                if(scrollView.ScrollY >= scrollView.ContentSize.Height - scrollView.Height) { 
                    loadRecipes(false);
                }
            };

            Content = scrollView;
        }

        private void clearCache(){
            MelderioCache.ClearRecipeFeed(Meat?.Name, Cut?.Name);
        }

        protected override void OnAppearing()
        {
            // Only an empty list loads on appearing, so returning to the page keeps the rows
            // already shown.
            if (recipes.Count == 0)
            {
                loadRecipes(false);
            }
        }

        private void addRecipe(MelderioRecipe r)
        {
            var element = new RecipeListElement
            {
                Recipe = r
            };

            // Each row's tap captures its own recipe and opens RecipePage with a copy of the
            // request that carries it.
            element.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    PickerRequest newRequest = Request.Clone();
                    newRequest.Recipe = r;
                    newRequest.NumberToPop += 1;
                    await Navigation.PushAsync(new RecipePage(newRequest));
                })
            });

            // Rows are kept in both lists in the same order; deletion finds a row through recipes
            // and removes it from the layout.
            recipes.Add(element);
            recipeList.Children.Add(element);
        }

        private void loadRecipes(Boolean refreshList)
        {
            App currentApp = (App)Application.Current;

            if (loading)
                return;

            loading = true;
            // Each fetch starts after the rows already shown, so pages are requested at offsets 0,
            // 4, 8 and so on.
            int skip = recipes.Count;
            int limit = 4;

            Log.WriteLine(string.Format("loadRecipes count {0}", recipes.Count));
            // The returned task is not awaited, so errors are handled only by the try blocks
            // inside.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    Boolean following = Title.Equals(AppResources.Following);
                    Boolean popular = Title.Equals(AppResources.PopularText);
                    // The signed-in user's UID is used unless the request named a User.
                    String uid = currentApp.User?.UID;
                    int refreshFeedSeconds = 30;
                    if (User != null)
                    {
                        uid = User.UID;
                    }
                    if (popular)
                    {
                        // The popular feed refreshes from the cloud at most every 5 minutes, other
                        // feeds every 30 seconds.
                        refreshFeedSeconds = 300;
                    }

                    MelderioRecipe[] newRecipes = await MelderioCloud.GetRecipes(uid, Meat?.Name, Cut?.Name, skip, limit, following, popular, true);

                    try
                    {
                        // If the second call throws, the first result is kept; lastRefresh is
                        // already updated, so no retry happens until the interval passes again.
                        if (lastRefresh + TimeSpan.FromSeconds(refreshFeedSeconds) < DateTime.Now)
                        {
                            lastRefresh = DateTime.Now;
                            newRecipes = await MelderioCloud.GetRecipes(uid, Meat?.Name, Cut?.Name, skip, limit, following, popular, false);
                        }
                    }
                    catch (Exception)
                    {
                        Log.WriteLine("failed to get recipes from cloud");
                    }

                    Device.BeginInvokeOnMainThread(()=>
                    {
                        try
                        {
                            foreach (MelderioRecipe r in newRecipes)
                            {
                                this.addRecipe(r);
                            }
                        }
                        catch(Exception ex)
                        {
                            // An error while adding is logged, and loading is still cleared below
                            // so later scrolls can fetch again.
                            Log.WriteLine(string.Format("failed to add recipes {0}", ex.Message));
                        }

                        loading = false;
                        // This logs skip, the row count from before this load.
                        Log.WriteLine(string.Format("loadRecipes finished count {0}", skip));
                    });
                }
                catch (Exception ex)
                {
                    Log.WriteLine(string.Format("failed to get recipes {0}", ex));
                    // If the first call fails, clearing loading on the main thread lets a later
                    // scroll or appearance retry.
                    Device.BeginInvokeOnMainThread(()=>
                    {
                        loading = false;
                    });
                }
            });
        }
    }
}
