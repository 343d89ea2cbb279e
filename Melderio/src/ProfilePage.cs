/*
 * Shows a user's profile: picture, name, location, counts of recipes, followers and following, a
 * follow toggle, and a two-column grid of cards for recent cook sessions or recipes that have
 * pictures. The constructor builds the whole layout once and wires taps to navigation, but touches
 * no data. OnAppearing reloads the user and pictures from MelderioCloud on a background task, then
 * marshals to the main thread: displayProfile fills the header and updateGrid rebuilds the cards.
 * The fields User, picSessions, picRecipes and recentSelected are shared between the background
 * loaders and these main-thread methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;

namespace Melderio {
	public class ProfilePage: ContentPage {
		/// <summary>
		/// The profile being shown. Null means the signed-in app user. OnAppearing replaces it with
		/// a freshly fetched copy, and logout clears it.
		/// </summary>
		MelderioUser User;
        /// <summary>
        /// Holds only sessions with at least one picture. It stays null until the first load
        /// finishes, and updateGrid treats null as no cards.
        /// </summary>
        IEnumerable<MelderioSession> picSessions;
        IEnumerable<MelderioRecipe> picRecipes;

		/// <summary>
		/// True shows the sessions tab and false the recipes tab. It also decides where the More
		/// button navigates.
		/// </summary>
		bool recentSelected = true;

		/// <summary>
		/// Hidden until OnAppearing starts a load. It is hidden again once the grid is built.
		/// </summary>
		readonly ActivityIndicator loadingIndicator = new ActivityIndicator {
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(20.0),
			Color = MelderioColor.DarkGrey,
			IsVisible = false,
			IsRunning = true
		};

        /// <summary>
        /// updateGrid shows this whenever the grid ends up empty.
        /// </summary>
        readonly Label noneLabel = new Label {
            Text = AppResources.NoneFound,
			HorizontalTextAlignment = TextAlignment.Center,
            FontSize = MelderioFont.Small,
            TextColor = MelderioColor.CoolGrey,
            IsVisible = false
        };

		/// <summary>
		/// The placeholder icon appears both while the image loads and when it fails. The circle
		/// transformation crops the image to a round avatar.
		/// </summary>
		readonly CachedImage profileImage = new CachedImage {
			Margin = new Thickness(0.0, 20.0, 0.0, 10.0),
			HeightRequest = 100.0,
			WidthRequest = 100.0,
			LoadingPlaceholder = "icon_person_large.png",
			ErrorPlaceholder = "icon_person_large.png",
			Transformations = {
				new CircleTransformation()
			},
			Aspect = Aspect.AspectFit,
			HorizontalOptions = LayoutOptions.Center,
			CacheDuration = TimeSpan.FromDays(30)
		};

        readonly Label nameLabel = new Label {
			Margin = new Thickness(0.0, 0.0, 0.0, 5.0),
			HorizontalOptions = LayoutOptions.Center,
            FontSize = MelderioFont.Large,
            TextColor = Color.Black
        };

		readonly Label locationLabel = new Label {
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0),
			HorizontalOptions = LayoutOptions.Center,
            FontSize = MelderioFont.Tiny,
            TextColor = MelderioColor.CoolGrey
        };

		readonly Label recipeCount = new Label {
			HorizontalTextAlignment = TextAlignment.Center,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			FontAttributes = FontAttributes.Bold,
			FontSize = MelderioFont.Medium
		};

		readonly Label followingCount = new Label {
			HorizontalTextAlignment = TextAlignment.Center,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			FontAttributes = FontAttributes.Bold,
			FontSize = MelderioFont.Medium
		};

		readonly Label followerCount = new Label {
			HorizontalTextAlignment = TextAlignment.Center,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			FontAttributes = FontAttributes.Bold,
			FontSize = MelderioFont.Medium,
			TextColor = MelderioColor.DarkGrey
		};

		/// <summary>
		/// Stays hidden until displayProfile finds a signed-in user who is viewing someone else's
		/// profile.
		/// </summary>
		readonly Button followUserButton = new Button {
			BackgroundColor = Color.White,
			FontSize = MelderioFont.Small,
			TextColor = MelderioColor.DarkGrey,
			BorderColor = MelderioColor.DarkGrey,
			BorderWidth = 1,
			CornerRadius = 5,
			Margin = new Thickness(10.0),
			HeightRequest = 25.0,
			WidthRequest = 80.0,
			HorizontalOptions = LayoutOptions.Center,
			IsVisible = false
		};

		readonly Label recentTabLabel = new Label {
			HorizontalTextAlignment = TextAlignment.Center,
			Text = AppResources.Recent.ToUpper(),
			TextColor = MelderioColor.DarkGrey,
			FontSize = MelderioFont.Medium
		};

		/// <summary>
		/// Starts visible to match recentSelected being true initially.
		/// </summary>
		readonly BoxView recentTabHighlight = new BoxView {
			HorizontalOptions = LayoutOptions.Center,
			BackgroundColor = MelderioColor.AccentGreen,
			WidthRequest = 70.0,
			HeightRequest = 4.0
		};

		readonly Label recipeTabLabel = new Label {
			HorizontalTextAlignment = TextAlignment.Center,
			Text = AppResources.Recipes.ToUpper(),
			TextColor = MelderioColor.CoolGrey,
			FontSize = MelderioFont.Medium
		};

		readonly BoxView recipeTabHighlight = new BoxView {
			HorizontalOptions = LayoutOptions.Center,
			BackgroundColor = MelderioColor.AccentGreen,
			WidthRequest = 70.0,
			HeightRequest = 4.0,
			IsVisible = false
        };

		/// <summary>
		/// updateGrid places cards here two per row, in row-major order.
		/// </summary>
		readonly Grid cardGrid = new Grid {
			Margin = new Thickness(10.0, 10.0),
			RowSpacing = 5.0,
			ColumnSpacing = 5.0,
			ColumnDefinitions =
			{
				new ColumnDefinition(),
				new ColumnDefinition()
			},
			RowDefinitions =
			{
				new RowDefinition(),
				new RowDefinition()
			}
		};

		/// <summary>
		/// With no user given, the page shows the signed-in app user.
		/// </summary>
		public ProfilePage():this(null) {}

		/// <summary>
		/// If neither the argument nor the app has a user, this returns before any toolbar item or
		/// Content is set, and the page stays blank.
		/// </summary>
		public ProfilePage(MelderioUser u) {
			Title = AppResources.Profile;

			User = u;

			var app = (App)Application.Current;

			if (User == null) {
				User = app.User;
			}

			if (User == null) {
				return;
			}

			// Equals on UID decides own profile. Only then does an Edit item appear. The app.User
			// null check must come first.
			if (app.User != null && User.UID.Equals(app.User.UID)) {
				ToolbarItems.Add (new ToolbarItem {
					Order = ToolbarItemOrder.Secondary,
					Text = AppResources.Edit,
					Command = new Command (async () => await this.Navigation.PushAsync (new EditProfilePage ())),
					Icon = "icon_edit.png"
				});
			}

			ToolbarItems.Add (new ToolbarItem {
				Order = ToolbarItemOrder.Secondary,
				Text = AppResources.SearchText,
				Command = new Command (async () => await this.Navigation.PushAsync (new SearchPage (true, false))),
				Icon = "icon_search.png"
			});
            
			// When App sends "UserChanged", the header labels refresh on the main thread. The grid
			// is not rebuilt.
			MessagingCenter.Subscribe<App>(this, "UserChanged", obj => {
				Device.BeginInvokeOnMainThread(displayProfile);
			});

            if (app.User != null && User.UID.Equals(app.User.UID)) {
                profileImage.GestureRecognizers.Add(new TapGestureRecognizer {
                    Command = new Command(async () => await Navigation.PushAsync(new EditProfilePage()))
                });
            }

			var recipeStack = new StackLayout {
				Children = {
					recipeCount,
					new Label {
						HorizontalTextAlignment = TextAlignment.Center,
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						Text = AppResources.Recipes.ToUpper(),
						TextColor = MelderioColor.CoolGrey,
						FontSize = MelderioFont.Small
					}
				},
				GestureRecognizers = {
					new TapGestureRecognizer {
                        // The lambda reads the User field at tap time, so it sees the copy
                        // refreshed by OnAppearing, not the constructor's value.
                        Command = new Command(async () => await this.Navigation.PushAsync(new RecipePickerPage (User.Name, new PickerRequest { User = User })))
					}
				}
			};

			var followingStack = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = {
					followingCount,
					new Label {
						HorizontalTextAlignment = TextAlignment.Center,
                		Text = AppResources.Following.ToUpper(),
						TextColor = MelderioColor.CoolGrey,
						FontSize = MelderioFont.Small
					}
				},
				GestureRecognizers = {
					new TapGestureRecognizer {
						Command = new Command(async () => await Navigation.PushAsync(new UserFollowingPage(User)))
					}
				}
			};

			var followerStack = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = {
					followerCount,
					new Label {
						HorizontalTextAlignment = TextAlignment.Center,
                		Text = AppResources.Followers.ToUpper(),
						TextColor = MelderioColor.CoolGrey,
						FontSize = MelderioFont.Small
					}
				},
				GestureRecognizers = {
					new TapGestureRecognizer {
						Command = new Command(async () => await Navigation.PushAsync(new UserFollowersPage(User)))
					}
				}
			};

            // Does nothing when signed out. The button is disabled across the await so repeated
            // taps cannot start a second request. The label flips only when the call returns true,
            // but the counts are redrawn either way.
            followUserButton.Command = new Command(async () => {
                if (app.User == null) {
                    return;
                }

                followUserButton.IsEnabled = false;

				// Membership of User.UID in the signed-in user's Following array decides between
				// unfollow and follow. A null array counts as not following.
				if (app.User.Following != null && app.User.Following.Contains(User.UID)) {
					if (await app.User.UnfollowUser(User)) {
						followUserButton.Text = AppResources.Follow.ToUpper();
					}
				} else {
					if (await app.User.FollowUser(User)) {
						followUserButton.Text = AppResources.Unfollow.ToUpper();
					}
				}
    
                updateCounts();

                followUserButton.IsEnabled = true;
            });

			// Opens the full feed on the sessions tab or the full recipe list on the recipes tab.
			var moreButton = new MelderioButton {
				Margin = new Thickness(20.0, 5.0),
				Text = AppResources.More.ToUpper(),
				Command = new Command(async () => {
                    if (recentSelected) {
                        await Navigation.PushAsync(new FeedPage(User.Name, User));
                    } else {
                        await Navigation.PushAsync(new RecipePickerPage(User.Name, new PickerRequest { User = User }));
                    }
				}),
				Theme = MelderioButton.ButtonTheme.Light
			};

			var recentTabStack = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { recentTabLabel, recentTabHighlight },
				GestureRecognizers = {
					new TapGestureRecognizer {
						// Switching tabs only rebuilds the grid from data already loaded, with no
						// new fetch.
						Command = new Command(() => {
							recentSelected = true;
							updateGrid();
						})
					}
				}
			};

			var recipeTabStack = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { recipeTabLabel, recipeTabHighlight },
				GestureRecognizers = {
					new TapGestureRecognizer {
						Command = new Command(() => {
							recentSelected = false;
							updateGrid();
						})
					}
				}
			};

			var logoutButton = new MelderioButton {
				Margin = new Thickness(20.0, 5.0),
				Text = AppResources.Logout,
				Command = new Command(async () => {
					// Clears the app-wide user first, then this page's User so displayProfile and
					// OnAppearing stop at their null checks, then asks the app to reload.
					await MelderioUser.SetAppUser (null);
					User = null;
					app.ReloadSelected ();
				}),
				Theme = MelderioButton.ButtonTheme.Dark,
				IsVisible = app.User != null && User.UID.Equals(app.User.UID)
			};

			// Columns are recipes, followers, then following. This differs from the order the
			// stacks are declared in.
			var controlGrid = new Grid {
				Margin = new Thickness(20.0),
				ColumnDefinitions = {
					new ColumnDefinition (),
					new ColumnDefinition (),
					new ColumnDefinition ()
				},
				Children = {
					{ recipeStack, 0, 0 },
					{ followerStack, 1, 0 },
					{ followingStack, 2, 0 }
				}
			};

			var tabGrid = new Grid {
				Margin = new Thickness(20.0, 20.0, 20.0, 10.0),
				ColumnDefinitions = {
					new ColumnDefinition (),
					new ColumnDefinition ()
				},
				Children = {
					{ recentTabStack, 0, 0 },
					{ recipeTabStack, 1, 0 }
				}
			};

            Content = new ScrollView {
                Content = new StackLayout {
                    Spacing = 0,
                    Children = {
                        profileImage,
                        nameLabel,
                        locationLabel,
                        followUserButton,
						controlGrid,
						new BoxView {
							Color = MelderioColor.LightGrey,
							HeightRequest = 3.0
						},
						tabGrid,
						loadingIndicator,
						noneLabel,
                        cardGrid,
                        moreButton,
                        logoutButton
                    }
                }
            };
		}

		/// <summary>
		/// Restyles both tabs, then rebuilds every card from picSessions or picRecipes. It touches
		/// views, so callers run it on the main thread.
		/// </summary>
		void updateGrid() {
			if (recentSelected) {
				recipeTabLabel.TextColor = MelderioColor.CoolGrey;
				recipeTabHighlight.IsVisible = false;

				recentTabHighlight.IsVisible = true;
				recentTabLabel.TextColor = MelderioColor.DarkGrey;
			} else {
				recentTabHighlight.IsVisible = false;
				recentTabLabel.TextColor = MelderioColor.CoolGrey;

				recipeTabLabel.TextColor = MelderioColor.DarkGrey;
				recipeTabHighlight.IsVisible = true;
			}

			// Clearing first keeps cards from stacking up when tabs switch or the page reappears.
			cardGrid.Children.Clear();
			var c = 0;
			var r = 0;

			if (recentSelected) {
				if (picSessions != null) {
					foreach (var s in picSessions) {
						// The loaders keep only entries with a non-empty Pictures array, so this
						// always yields a path.
						var path = s.Pictures.FirstOrDefault();
						var desc = s.Recipe?.Instructions;
						var time = s.Recipe?.EstimatedTime;

						// The description falls back from the recipe's instructions to the
						// session's notes. The time falls back from the recipe's estimate to the
						// session date as a short date string in the current culture.
						if (desc == null) {
							desc = s.Notes;
						}

						if (time == null) {
							time = s.Date.ToShortDateString();
						}

						var card = new RecipeCard(path, s.Meat, s.Cut, s.Title, desc, time) {
							GestureRecognizers = {
								new TapGestureRecognizer {
									Command = new Command(async () => {
										// s.GetValues(true) is awaited before the detail page is
										// pushed. A tap therefore waits for that call to finish.
										await s.GetValues(true);
										await Navigation.PushAsync(new SessionDetailPage(s));
									})
								}
							}
						};

						// The column wraps after two. For example, five cards land at (0,0),
						// (1,0), (0,1), (1,1) and (0,2).
						cardGrid.Children.Add(card, c, r);

						c++;

						if (c >= 2) {
							r++;
							c = 0;
						}
					}
				}
			} else {
				if (picRecipes != null) {
					foreach (var re in picRecipes) {
						var card = new RecipeCard(re.Pictures.FirstOrDefault(), re.Meat, re.Cut, re.Title, re.Instructions, re.EstimatedTime) {
							GestureRecognizers = {
								new TapGestureRecognizer {
									// Opens the recipe page for this card's recipe. Each iteration
									// captures its own re.
									Command = new Command(() => Navigation.PushAsync(new RecipePage(new PickerRequest { Recipe = re })))
								}
							}
						};

						cardGrid.Children.Add(card, c, r);

						c++;

						if (c >= 2) {
							r++;
							c = 0;
						}
					}
				}
			}

            // This also covers null data and loads that found no pictures.
            noneLabel.IsVisible = !cardGrid.Children.Any();
		}

		/// <summary>
		/// Missing Following or Followers arrays show as 0. RecipeCount comes from whatever
		/// OnAppearing stored.
		/// </summary>
		void updateCounts() {
			if (User != null) {
				recipeCount.Text = $"{User.RecipeCount}";
				followingCount.Text = $"{User.Following?.Length ?? 0}";
				followerCount.Text = $"{User.Followers?.Length ?? 0}";
			}
		}

		/// <summary>
		/// Fills the header from User. The follow button is labelled and shown only when someone is
		/// signed in, and stays hidden on one's own profile.
		/// </summary>
		void displayProfile() {
			var app = (App)Application.Current;

			if (User == null) {
				return;
			}

            // Hidden here; updateGrid shows it again if the grid is empty.
            noneLabel.IsVisible = false;

            // A user with no picture gets the same icon as the placeholders.
            profileImage.Source = User.Picture ?? "icon_person_large.png";

            nameLabel.Text = User.Name;

            locationLabel.Text = User.Location;

			updateCounts();

			if (app.User != null) {
				if (app.User.Following != null && app.User.Following.Contains(User.UID)) {
					followUserButton.Text = AppResources.Unfollow.ToUpper();
				} else {
					followUserButton.Text = AppResources.Follow.ToUpper();
				}

				followUserButton.IsVisible = !app.User.UID.Equals(User.UID);
			}
		}

		/// <summary>
		/// Pages through sessions four at a time and keeps only those with pictures. It stops at
		/// three or more pictured sessions, an empty page, or ten queries, so at most 40 sessions
		/// are scanned.
		/// </summary>
		async Task populateRecentCooksImages() {
			var pictures = 0;
			var skip = 0;

			// Reset to an empty list so reappearing does not append to earlier results.
			picSessions = new List<MelderioSession>();

			var queries = 0;

			// Trace: pages with 1, 0 and 2 pictured sessions give totals 1, 1 and 3, so it stops
			// after three queries. One page can hold up to four, so the result may exceed three.
			while (pictures < 3 && queries < 10) {
				var results = await MelderioCloud.GetSessions(User.UID, false, skip, 4, false, false, true, false);

				queries++;

				if (results.Count() == 0) {
					break;
				}

				var p = results.Where(arg => arg.Pictures != null && arg.Pictures.Length != 0);

				// Skip advances by the whole page, not just the pictured items, so no session is
				// fetched twice.
				skip += results.Count();
				pictures += p.Count();

				// Concat stays lazy. picSessions becomes a chain of deferred filters over each
				// page, re-evaluated every time updateGrid enumerates it.
				picSessions = picSessions.Concat(p);
			}
		}

		/// <summary>
		/// Same paging rules as the session loader, applied to the user's recipes with no meat or
		/// cut filter.
		/// </summary>
		async Task populateRecentRecipeImages() {
			var pictures = 0;
			var skip = 0;

			picRecipes = new List<MelderioRecipe>();

			var queries = 0;

			while (pictures < 3 && queries < 10) {
				var results = await MelderioCloud.GetRecipes(User.UID, null, null, skip, 4, false, false, false);

				queries++;

				if (results.Count() == 0) {
					break;
				}

				var p = results.Where(arg => arg.Pictures != null && arg.Pictures.Length != 0);

				skip += results.Count();
				pictures += p.Count();

				picRecipes = picRecipes.Concat(p);
			}
		}

		/// <summary>
		/// Runs on every appearance, so each visit refetches. The background task is started but
		/// not awaited, so this method returns right away.
		/// </summary>
		protected override void OnAppearing() {
			var app = (App)Application.Current;
            
			base.OnAppearing();

			if (User == null) {
				User = app.User;
			}

			if (User == null) {
				return;
			}

			loadingIndicator.IsVisible = true;

			Task.Factory.StartNew(async () => {
				try {
					// Replaces User with the server copy. The recipe count is fetched separately
					// and stored on it before the header is drawn.
					User = await MelderioCloud.GetUser(User.UID, false);
					var c = await MelderioCloud.GetRecipeCount(User.UID, null, null);

					User.RecipeCount = c;

					Device.BeginInvokeOnMainThread(displayProfile);
				} catch (Exception e) {
					// If GetUser throws, User keeps its previous value and loading goes on to the
					// pictures.
					Log.WriteLine($"failed to get user {e.Message}");
				}

				// Sessions load before recipes; the grid is built once both finish or one fails,
				// with what was found, and the spinner hides then.
				try {
					await populateRecentCooksImages();
					await populateRecentRecipeImages();
				} catch (Exception e) {
					Log.WriteLine($"failed to get pictures {e.Message}");
				}

                // Runs whether the loads succeeded or failed, so the spinner never stays up.
                Device.BeginInvokeOnMainThread (() => {
    				loadingIndicator.IsVisible = false;

					updateGrid();
                });
			});
		}
	}
}
