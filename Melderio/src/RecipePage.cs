/*
 * Shows one recipe and turns it into cook settings. The constructor resolves the meat and cut,
 * builds the layout and wires the start button, the owner's menu and the like and comment taps.
 * OnAppearing refreshes the texts, counts, pictures and author each time the page shows. On start,
 * the handler either sends the recipe to a probe, or creates or updates a session and then copies
 * recipe details into it and saves it. Pictures go through addPicture, which skips ones already
 * shown, and recipeUpdated repeats that whenever the recipe raises RecipeChanged.
 */
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using FFImageLoading.Forms;
using System.Linq;

namespace Melderio
{
    public class RecipePage : ContentPage
    {
        /// <summary>
        /// Taken from the request and read again by every handler at the time it runs, so changes
        /// to the recipe object show up on the next refresh.
        /// </summary>
        public MelderioRecipe Recipe;
        /// <summary>
        /// Carries the session or probe being set up and how many pages to pop; the start handler
        /// writes Session and PickForNewSession back into it.
        /// </summary>
        PickerRequest Request;
        private readonly Image bgImage = new Image() { Aspect = Aspect.AspectFill };
        /// <summary>
        /// Its source is switched between icon_favorite.png and icon_favorited.png by
        /// updateFavorites and handleFavorite to show whether the current user likes the recipe.
        /// </summary>
        private readonly CachedImage favoriteButton = new CachedImage() { Source = "icon_favorite.png", BackgroundColor = Color.White, HeightRequest = 26, WidthRequest = 26, Margin = new Thickness(0, 10, 7.5, 10) };
        private readonly CachedImage commentButton = new CachedImage() { BackgroundColor = Color.White, Source = "icon_comment.png", HeightRequest = 26, WidthRequest = 26, Margin = new Thickness(7.5, 10, 7.5, 10) };

        private readonly Label favoriteLink = new Label() { Margin = new Thickness(15, 0, 15, 2.5), HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, FontSize = 14 };
        private readonly Label commentLink = new Label() { Margin = new Thickness(15, 2.5, 15, 2.5), HorizontalOptions = LayoutOptions.Start, TextColor = Color.DarkGray, FontSize = 14 };

        /// <summary>
        /// Holds the favorite and comment buttons side by side; the constructor sets it visible
        /// when the recipe has both an ID and a UserID.
        /// </summary>
        private readonly StackLayout recipeActionLayout = new StackLayout() { BackgroundColor = Color.White, HorizontalOptions = LayoutOptions.Start, Orientation = StackOrientation.Horizontal, Spacing = 0, Margin = new Thickness(15, 0) };

        private readonly ProfileBubble profileImage = new ProfileBubble() { Margin = new Thickness(0, 0, 10, 10) };
        private readonly Label titleLabel = new Label()
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            TextColor = Color.Black,
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap
        };
        private readonly Label userNameLabel = new Label()
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.End,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.Black,
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        };

        private readonly Label instructionsLabel = new Label() { Margin = new Thickness(20) };
        private readonly Label ingredientsLabel = new Label() { Margin = new Thickness(20) };
        private readonly Label sourceLabel = new Label() { Margin = new Thickness(20) };
        /// <summary>
        /// Holds one CachedImage per recipe picture; addPicture scans these children to avoid
        /// adding the same path twice.
        /// </summary>
        private readonly StackLayout imageLayout = new StackLayout() { Margin = new Thickness(0, 20, 0, 20) };

        /// <summary>
        /// Supplies the goal temperature, cooking temperature and weight that the start handler
        /// reads when the button is pressed.
        /// </summary>
        RecipeSetupLayout recipeSetupLayout;
        /// <summary>
        /// The request must carry a recipe, because its Meat and Cut are read at once.
        /// </summary>
        public RecipePage(PickerRequest request)
        {
            Request = request;
            Recipe = request.Recipe;
            // Either lookup may give null, for names the app does not know; the code guards with
            // null checks and ?. wherever these are used.
            Meat meat = Meat.FromName(Recipe.Meat);
            Cut cut = Cut.FromName(meat, Recipe.Cut);

            Title = AppResources.Setup;
            var app = (App)Xamarin.Forms.Application.Current;

            if (meat != null)
                bgImage.Source = meat.Background;

            // Keeps the picture list in step with later recipe changes without waiting for the
            // page to reappear.
            Recipe.RecipeChanged += recipeUpdated;

            recipeSetupLayout = new RecipeSetupLayout(Recipe, 5);
            MelderioButton startButton = new MelderioButton()
            {
                Margin = new Thickness(30, 10),
                Text = AppResources.StartSession.ToUpperInvariant(),
                Theme = MelderioButton.ButtonTheme.Dark
            };
            // When an existing session or a probe is being configured, the button saves settings
            // instead of starting a new session.
            if (Request.Session != null || Request.Probe != null)
            {
                startButton.Text = AppResources.SaveButtonText.ToUpperInvariant();
            }
            // Only the recipe's owner gets the menu with Edit and Delete.
            if (Recipe.Own)
            {
                ToolbarItems.Add(new ToolbarItem()
                {
                    Order = ToolbarItemOrder.Primary,
                    Text = AppResources.More,
                    Icon = "icon_more.png",
                    Command = new Command(async () => {
                        var action = await DisplayActionSheet(AppResources.Actions, AppResources.Cancel, null, AppResources.Edit, AppResources.Delete);
                        // DisplayActionSheet gives null when the sheet is dismissed without a
                        // choice.
                        if (action == null)
                            return;
                        if (action.Equals(AppResources.Edit))
                        {
                            // The clone is edited, so this page's own request is left unchanged.
                            // NumberToPop is raised by one to count this page, which sits below
                            // the edit page, and the clone is given the meat and cut resolved
                            // here.
                            var PReq = Request.Clone();
                            PReq.NumberToPop++;
                            PReq.Meat = meat;
                            PReq.Cut = cut;
                            await Navigation.PushAsync(new EditRecipePage(PReq));
                        }
                        else if (action.Equals(AppResources.Delete))
                        {
                            try
                            {
                                // A second sheet asks for confirmation; only an explicit Delete
                                // goes on.
                                action = await DisplayActionSheet(AppResources.ConfirmDelete, AppResources.Cancel, null, AppResources.Delete);
                                if (action != null && action.Equals(AppResources.Delete))
                                {
                                    // The message goes out before the cloud call, so listeners
                                    // drop the recipe even if the deletion then throws. A failure
                                    // is only logged, and the page is not popped.
                                    MessagingCenter.Send(app, "RecipeDeleted", Recipe);
                                    await MelderioCloud.DeleteRecipe(Recipe.ID, app.User);
                                    await Navigation.PopAsync();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.WriteLine(string.Format("failed to delete recipe {0}", e.Message));
                            }
                        }
                    })
                });
            }


            startButton.Clicked += async (sender, e) =>
            {
                var GoalTemp = recipeSetupLayout.GoalTemp;
                // The air alerts bracket the cooking temperature. With a cooking temperature of
                // 225 and a window of 25, the low alert is 200 and the high alert is 250.
                var LowAlertTemp = recipeSetupLayout.CookingTemp - MelderioSensor.AirAlertWindow;
                var HighAlertTemp = recipeSetupLayout.CookingTemp + MelderioSensor.AirAlertWindow;
                // The stall alert is requested only when the cut is known and flags it.
                MelderioSensor[] Sensors = MelderioSensor.SensorTemplate(GoalTemp, LowAlertTemp, HighAlertTemp, cut != null && cut.StallAlert);
                //disable start button
                startButton.IsEnabled = false;
                startButton.Text = AppResources.StartingSession;

                //if this is cooking off a probe, send it the settings and get out
                if (Request.Probe != null)
                {
                    // The probe path skips all session handling; the button stays disabled because
                    // the page is popped right away.
                    await Request.Probe.UpdateFromRecipe(Recipe);
                    await FormsHelpers.PopTo(this, Request.NumberToPop);
                    return;
                }

                //no session, make one
                if (Request.Session == null)
                {
                    // StartNew gives null on failure. PickForNewSession is set true only when a
                    // session came back; otherwise the button is restored and a network error is
                    // shown.
                    MelderioSession session = await MelderioSession.StartNew(Sensors);
                    Request.Session = session;
                    Request.PickForNewSession = Request.Session != null;
                    if (session == null)
                    {
                        startButton.IsEnabled = true;
                        startButton.Text = AppResources.StartSession.ToUpperInvariant();
                        await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                        return;
                    }
                }
                else
                {
                    //update the matching local sensors with the new alerts and send each sensor to the session
                    foreach (MelderioSensor s in Sensors)
                    {
                        // Sensors are matched to the local session by ID. A template sensor with
                        // no local match is still sent to the cloud.
                        var LocalSensor = Request.Session.Sensors.FirstOrDefault(arg => arg.ID == s.ID);
                        if (LocalSensor != null)
                            LocalSensor.UpdateAlerts(s);
                        // Each sensor is sent in its own try, so one failed edit does not stop the
                        // rest.
                        try
                        {
                            await MelderioCloud.EditSensor(Request.Session.SessionID, s);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine(string.Format("failed to edit sensors {0}", ex.Message));
                        }
                    }
                }
                // This step runs for both a new and an existing session.
                Request.Session.Title = Recipe.Title;
                // The meat and cut are resolved once, from the recipe as it was when the page was
                // built, not from any later edit; names this app does not know are kept as the
                // recipe gives them.
                Request.Session.Meat = meat?.Name ?? Recipe.Meat;
                Request.Session.Cut = cut?.Name ?? Recipe.Cut;
                // The weight comes from the setup layout as it stands at the moment of pressing,
                // like the temperatures above.
                Request.Session.Weight = recipeSetupLayout.Weight;
                Request.Session.Recipe = Recipe;
                // A session is made public only when a user is signed in and has PublicByDefault
                // set.
                Request.Session.Public = app.User != null && app.User.PublicByDefault;

                try
                {
                    // A failed save is only logged, and navigation still goes ahead below.
                    await MelderioCloud.EditSession(Request.Session);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(string.Format("failed to edit session {0}", ex.Message));
                }

                // A freshly created session leads to the now-cooking screen; otherwise NumberToPop
                // pages are popped back off the stack.
                if (Request.PickForNewSession)
                    app.NavigateTo(typeof(NowCookingPage));
                else
                    await FormsHelpers.PopTo(this, Request.NumberToPop);
            };

            ScrollView sv = new ScrollView();
            StackLayout layout = new StackLayout() { Spacing = 0 };
            // Taps on the favorite icon toggle the like; taps on the like count open the list of
            // likes, and both comment views open the comment page.
            favoriteButton.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(async () => { await handleFavorite(); }) });
            recipeActionLayout.Children.Add(favoriteButton);
            favoriteLink.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(async () => { await app.Navigation.PushAsync(new RecipeLikesPage(Recipe)); }) });
            commentButton.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(async () => { await app.Navigation.PushAsync(new CommentPage<MelderioRecipe>(Recipe)); }) });
            commentLink.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(async () => { await app.Navigation.PushAsync(new CommentPage<MelderioRecipe>(Recipe)); }) });
            recipeActionLayout.Children.Add(commentButton);
            sv.Content = layout;
            if (Recipe.ID != null && Recipe.UserID != null)
            {
                recipeActionLayout.IsVisible = true;
            }

            layout.Children.Add(bgImage);
            // Order on screen: background image, author row with title, action row, like and
            // comment links, the setup controls, then the start button.
            layout.Children.Add(new StackLayout { BackgroundColor = Color.White, Children = { new SettingDividerLarge(), new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = new Thickness(10, 10, 10, 0), Spacing = 0, Children = { profileImage, new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Children = { userNameLabel, titleLabel } } } }, new SettingDividerSmall(), recipeActionLayout, favoriteLink, commentLink, new SettingDividerLarge(), recipeSetupLayout, startButton } });
            titleLabel.Text = Recipe.Title;

            layout.Children.Add(imageLayout);
            // The ingredients, instructions and source sections are added only if their text is
            // non-blank when the page is built. Their labels are filled in later by OnAppearing.
            if (!string.IsNullOrWhiteSpace(Recipe.Ingredients))
            {
                layout.Children.Add(new Label { Margin = new Thickness(20, 0), Text = AppResources.Ingredients, TextColor = Color.Gray });
                layout.Children.Add(ingredientsLabel);
            }
            if (!string.IsNullOrWhiteSpace(Recipe.Instructions))
            {
                layout.Children.Add(new Label { Margin = new Thickness(20, 0), Text = AppResources.Instructions, TextColor = Color.Gray });
                layout.Children.Add(instructionsLabel);
            }
            if (!string.IsNullOrWhiteSpace(Recipe.Source))
            {
                layout.Children.Add(new Label { Margin = new Thickness(20, 0), Text = AppResources.Source, TextColor = Color.Gray });
                layout.Children.Add(sourceLabel);
                // The label text is checked when it is tapped, and it is opened only if it forms a
                // well-formed absolute URI.
                sourceLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { if (Uri.IsWellFormedUriString(sourceLabel.Text, UriKind.Absolute)) Device.OpenUri(new Uri(sourceLabel.Text)); }) });
            }

            Content = sv;
        }

        protected override void OnAppearing()
        {
            Meat.FromName(Recipe.Meat);
            titleLabel.Text = Recipe.Title;
            instructionsLabel.Text = Recipe.Instructions;
            ingredientsLabel.Text = Recipe.Ingredients;
            sourceLabel.Text = Recipe.Source;
            // A source that parses as an absolute URI is colored as a link; any other text stays
            // black.
            if (Uri.IsWellFormedUriString(Recipe.Source, UriKind.Absolute))
            {
                sourceLabel.TextColor = Color.FromHex("42a4f4");
            }
            else
            {
                sourceLabel.TextColor = Color.Black;
            }
            // Hands the current recipe back to the setup controls on each appearance.
            recipeSetupLayout.Recipe = Recipe;
            updateComments();
            updateFavorites();
            // addPicture skips paths already shown, so repeated appearances do not duplicate
            // images.
            if (Recipe?.Pictures != null)
            {
                foreach (string p in Recipe.Pictures)
                {
                    addPicture(p);
                }
            }

            ImageUtil.RemoveMissing(imageLayout, Recipe.Pictures);

            // The author is fetched off the UI thread and the labels are set back on the main
            // thread. A null user leaves the labels as they are, and errors are only logged.
            Task.Factory.StartNew(async () => {
                try
                {
                    var User = await MelderioCloud.GetUser(Recipe.UserID, true);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (User != null)
                        {
                            profileImage.User = User;
                            userNameLabel.Text = User.Name;
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.WriteLine(string.Format("failed to get user {0}", e.Message));
                }
            });
        }

        private void updateComments()
        {
            int comments = 0;
            if (Recipe?.Comments != null)
                comments = Recipe.Comments.Length;
            // With 3 comments the link reads View, 3 and Comments joined by spaces; with none it
            // offers to add a comment.
            if (comments > 0)
                commentLink.Text = string.Format("{0} {1} {2}", AppResources.View, comments, AppResources.Comments);
            else
                commentLink.Text = string.Format("{0}", AppResources.AddComment);
        }

        private void updateFavorites()
        {
            int Favorites = 0;
            var app = (App)Xamarin.Forms.Application.Current;
            // Without a signed-in user the count stays 0 and the icon is left unchanged.
            if (Recipe?.Likes != null && app.User != null)
            {
                Favorites = Recipe.Likes.Length;
                if (Recipe.Likes.Contains(app.User.UID))
                {
                    favoriteButton.Source = "icon_favorited.png";
                }
                else
                {
                    favoriteButton.Source = "icon_favorite.png";
                }
            }
            // The singular word is used only when the count is exactly 1; 0 and 2 both take the
            // plural.
            favoriteLink.Text = string.Format("{0} {1}", Favorites, Favorites == 1 ? AppResources.Like : AppResources.Likes);
        }

        /// <summary>
        /// Updates the label and icon at once, before the cloud call, so the tap responds right
        /// away. Any exception, from the animation or from the like call, is only logged.
        /// </summary>
        public async Task handleFavorite()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            if (Recipe == null)
            {
                return;
            }

            if (Recipe.Likes == null)
            {
                // An empty array lets Contains and Length work for a recipe that has never been
                // liked.
                Recipe.Likes = new string[] { };
            }
            try
            {
                if (Recipe.Likes.Contains(app.User.UID))
                {
                    // The count shown drops by one, so 3 likes including this user displays as 2.
                    var likes = Recipe.Likes.Length - 1;
                    favoriteLink.Text = string.Format("{0} {1}", likes, likes == 1 ? AppResources.Like : AppResources.Likes);
                    // The icon fades to half opacity, swaps its image, then fades back in, taking
                    // 100 ms each way.
                    await favoriteButton.FadeTo(0.5, 100);
                    favoriteButton.Source = "icon_favorite.png";
                    await favoriteButton.FadeTo(1, 100);
                    await Recipe.RemoveLike();
                }
                else
                {
                    var likes = Recipe.Likes.Length + 1;
                    favoriteLink.Text = string.Format("{0} {1}", likes, likes == 1 ? AppResources.Like : AppResources.Likes);
                    await favoriteButton.FadeTo(0.5, 100);
                    favoriteButton.Source = "icon_favorited.png";
                    await favoriteButton.FadeTo(1, 100);
                    await Recipe.AddLike();
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("failed to favorite {0}", e));
            }
        }

        /// <summary>
        /// Compares p with the file name or URI string of each existing image; a match means the
        /// picture is already shown.
        /// </summary>
        private void addPicture(string p)
        {
            bool Found = false;
            foreach (var child in imageLayout.Children)
            {
                if (child is CachedImage)
                {
                    var ci = child as CachedImage;
                    if (ci.Source is FileImageSource && ((FileImageSource)ci.Source).File.Equals(p))
                        Found = true;
                    else if (ci.Source is UriImageSource && ((UriImageSource)ci.Source).Uri.ToString().Equals(p))
                        Found = true;
                }
            }

            if (Found)
                return;

            var image = new CachedImage() { Source = p, Aspect = Aspect.AspectFit };
            imageLayout.Children.Add(image);
            image.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // The viewer receives the ownership flag and the recipe's RemovePicture, so an
                    // owner can delete a picture from there.
                    Navigation.PushModalAsync(new ImageViewerPage(p, Recipe.Own, Recipe.RemovePicture), false);
                })
            });

        }

        /// <summary>
        /// Only pictures are synced here; a null picture list leaves the images as they are.
        /// </summary>
        private void recipeUpdated(MelderioRecipe recipe)
        {
            if (recipe.Pictures != null)
            {
                foreach (var p in recipe.Pictures)
                {
                    addPicture(p);
                }
                ImageUtil.RemoveMissing(imageLayout, recipe.Pictures);
            }
        }
    }
}
