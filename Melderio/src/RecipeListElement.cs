/*
 * Renders one recipe as a feed card: an author header, the first picture, like and comment icons,
 * a like count, a comment link and the estimated time. Assigning Recipe fills every view through
 * recipeChanged, which also subscribes to the recipe's RecipeChanged event so later changes
 * refresh the card. Tapping the like icon toggles the current user's like through handleFavorite.
 * Tapping the count opens RecipeLikesPage, and the comment icon or link opens a CommentPage, each
 * given the Recipe current at tap time.
 */
using System;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Melderio;
using Xamarin.Forms;
namespace Melderio
{
	public class RecipeListElement:StackLayout
	{
		/// <summary>
		/// Backing field; set it only through Recipe so the views are refreshed.
		/// </summary>
		MelderioRecipe recipe;
		public MelderioRecipe Recipe {
			get {
				return recipe;
			} 
			set {
				recipe = value;
				recipeChanged (recipe);
			}
		}
		readonly Label titleLabel;
		readonly Label userNameLabel;
		readonly Label estimatedTimeLabel;
		readonly Label favoriteLink;
		readonly Label commentLink;

		readonly ProfileBubble profileImage;
		/// <summary>
		/// Hidden until the recipe has at least one picture; loaded at up to 400 device-independent
		/// pixels high and kept in cache for 30 days.
		/// </summary>
		readonly CachedImage firstPicture;

		readonly StackLayout recipeActionLayout;
		readonly CachedImage favoriteButton;
		readonly CachedImage commentButton;

		// Initializes a new instance of the <see cref="Melderio.RecipeListElement"/> class.
		public RecipeListElement ()
		{
			titleLabel = new Label { 
				HorizontalOptions = LayoutOptions.Start, 
				VerticalOptions = LayoutOptions.Start, 
				TextColor = Color.Black, 
				FontSize = 14,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			userNameLabel = new Label { 
				HorizontalOptions = LayoutOptions.StartAndExpand, 
				VerticalOptions = LayoutOptions.End,
				FontAttributes = FontAttributes.Bold,
				TextColor = Color.Black,   
				FontSize = 12,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			estimatedTimeLabel = new Label {
				Margin = new Thickness(15,2.5,15,10),
				HorizontalOptions = LayoutOptions.Start,
				TextColor = Color.DarkGray,
				FontSize = 12
			};

			favoriteLink = new Label {
				Margin = new Thickness(15,0,15,2.5),
				HorizontalOptions = LayoutOptions.Start,
				TextColor = Color.Black,
				FontAttributes = FontAttributes.Bold,
				FontSize = 14
			};
			commentLink = new Label {
				Margin = new Thickness(15,2.5,15,2.5),
				HorizontalOptions = LayoutOptions.Start,
				TextColor = Color.DarkGray,
				FontSize = 14
			};

			profileImage = new ProfileBubble {
				Margin = new Thickness(0,0,10,10)
			};

			firstPicture = new CachedImage { 
				IsVisible=false,
				LoadingPlaceholder = "image_placeholder.jpg", 
				ErrorPlaceholder = "image_placeholder.jpg", 
				Aspect = Aspect.AspectFill,
				HorizontalOptions=LayoutOptions.FillAndExpand,
				CacheDuration = TimeSpan.FromDays(30),
				BitmapOptimizations = true,
				DownsampleHeight = 400,
				DownsampleUseDipUnits = true
			};

			recipeActionLayout = new StackLayout {
				BackgroundColor = Color.White,
				HorizontalOptions=LayoutOptions.Start,
				Orientation=StackOrientation.Horizontal,
				Spacing = 0,
				Margin = new Thickness(15,0)
			};

			favoriteButton = new CachedImage { Source= "icon_favorite.png" , HeightRequest = 26, WidthRequest = 26, Margin = new Thickness(0,10,7.5,10)};
			commentButton = new CachedImage { Source = "icon_comment.png", HeightRequest = 26, WidthRequest = 26, Margin = new Thickness(7.5,10,7.5,10)};


			// The tap commands below capture app and read Recipe when tapped, so they follow
			// whatever recipe the card shows then.
			var app = (App)Application.Current;

			// Child order sets the card's top-to-bottom layout: a header row with the profile
			// bubble beside the name and title, then the picture, action icons, like count,
			// comment link and time.
			Children.Add (new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Spacing = 0,
				Padding = new Thickness(10,10,10,0),
				Children = { 
					profileImage,
					new StackLayout { 
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Spacing = 0,
						Children ={
							userNameLabel,
							titleLabel
						}
					}
				}
			});
			Children.Add (firstPicture);
			Children.Add (recipeActionLayout);
			Children.Add (favoriteLink);
			Children.Add (commentLink);
			Children.Add (estimatedTimeLabel);
			Margin = new Thickness(0,0,0,10);
			BackgroundColor = Color.White;
			HorizontalOptions = LayoutOptions.FillAndExpand; 
			Spacing = 0;

			favoriteButton.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = new Command(async () => await handleFavorite())
			});

			// The favorite icon is added before the comment icon, which fixes their left-to-right
			// order.
			recipeActionLayout.Children.Add (favoriteButton);

			favoriteLink.GestureRecognizers.Add (new TapGestureRecognizer () { Command=new Command(async () => await app.Navigation.PushAsync(new RecipeLikesPage(Recipe))) });
			commentButton.GestureRecognizers.Add (new TapGestureRecognizer () { Command=new Command(async () => await app.Navigation.PushAsync(new CommentPage<MelderioRecipe>(Recipe))) });
			commentLink.GestureRecognizers.Add (new TapGestureRecognizer () { Command=new Command(async () => await app.Navigation.PushAsync(new CommentPage<MelderioRecipe>(Recipe))) });
			recipeActionLayout.Children.Add (commentButton);

		}

		/// <summary>
		/// Updates the count label and icon before calling the recipe to add or remove the like, so
		/// the card reacts at once; any exception, including one from that call, is only logged.
		/// Example: if Likes holds two IDs including the current user's, the label becomes 1 with
		/// the singular Like text and the icon turns to the outline image.
		/// </summary>
		public async Task handleFavorite(){
			var app = (App)Xamarin.Forms.Application.Current;
			if (Recipe == null) {
				return;
			}
			// A missing list is treated as empty so the membership test and Length below work.
			if (Recipe.Likes == null) {
				Recipe.Likes = new string[]{};
			}

			try{
				int likes;
				// toggle favorite
				if (Array.Exists (Recipe.Likes, element => element == app.User.UID)) {
					likes = Recipe.Likes.Length - 1;
					favoriteLink.Text = string.Format ("{0} {1}", likes, (likes == 1) ? AppResources.Like : AppResources.Likes);
					await favoriteButton.FadeTo (0.5, 100); favoriteButton.Source = "icon_favorite.png"; await favoriteButton.FadeTo (1, 100);
					await Recipe.RemoveLike ();
				} else {
					likes = Recipe.Likes.Length + 1;
					favoriteLink.Text = string.Format ("{0} {1}", likes, (likes == 1) ? AppResources.Like : AppResources.Likes);
					await favoriteButton.FadeTo (0.5, 100); favoriteButton.Source = "icon_favorited.png"; await favoriteButton.FadeTo (1, 100);
					await Recipe.AddLike ();
				}
			}catch(Exception e){
				Log.WriteLine (string.Format("failed to favorite {0}",e));
			}
		}

		void recipeChanged(MelderioRecipe r){
			if (Recipe == null) {
				return;
			}
			// Unsubscribing first keeps a single subscription, since this handler runs again each
			// time the event fires or Recipe is set.
			Recipe.RecipeChanged -= recipeChanged;
			Recipe.RecipeChanged += recipeChanged;
			titleLabel.Text = Recipe.Title;
			estimatedTimeLabel.Text = Recipe.EstimatedTime;

			// Author-dependent views start hidden so a reused card does not show the previous
			// recipe's author while the lookup runs.
			userNameLabel.IsVisible = false;
			profileImage.IsVisible = false;
			favoriteButton.IsVisible = false;
			commentButton.IsVisible = false;
			firstPicture.IsVisible = false;

			// The lookup runs off the UI thread and nothing awaits it; if the user is not found,
			// the like and comment buttons stay hidden, and a card given another recipe meanwhile
			// ignores it.
			var shown = Recipe;
			if (Recipe.UserID != null) {Task.Factory.StartNew(async () => {
					var user = await MelderioCloud.GetUser(shown.UserID, true);
					if (user != null) {
						Device.BeginInvokeOnMainThread(() => {       
							if (shown != Recipe) {
								return;
							}
							if (!string.IsNullOrEmpty (user.Name)) {
								userNameLabel.Text = user.Name;
								userNameLabel.IsVisible = true;
							}

							if (!string.IsNullOrEmpty (user.Picture)) {
								profileImage.User = user;
								profileImage.IsVisible = true;
							}

							favoriteButton.IsVisible = true;
							commentButton.IsVisible = true;
						});
					}
					return;
				});
			}

			// Only the first picture is shown; with none, it stays hidden from the reset above.
			if ((Recipe?.Pictures!=null) && (Recipe?.Pictures.Length>0)) {
					firstPicture.Source = Recipe.Pictures [0];
					firstPicture.IsVisible = true;
			}

			updateComments ();
			updateFavorites ();
		}
			
		/// <summary>
		/// Example: three comments give the View text, 3 and the Comments text; zero comments or a
		/// null list give the AddComment text.
		/// </summary>
		void updateComments(){
			int comments=0;
			if(Recipe?.Comments!=null){
				comments=Recipe.Comments.Length;
			}
			if (comments > 0) {
				commentLink.Text = string.Format ("{0} {1} {2}",AppResources.View,comments,AppResources.Comments);
			}else{
				commentLink.Text = string.Format ("{0}",AppResources.AddComment);
			}
		}

		/// <summary>
		/// With no signed-in user the count stays 0 and the icon is left as it was, even if the
		/// recipe has likes; one like gives the singular Like text.
		/// </summary>
		void updateFavorites(){
			int likes=0;
			var app = (App)Application.Current;
			if((Recipe?.Likes!=null)&&(app.User!=null)){
				likes = Recipe.Likes.Length;
				if (Array.Exists (Recipe.Likes, element => element == app.User.UID)) {
					// I like this
					favoriteButton.Source = "icon_favorited.png";
				}else{
					// I don't like this... yet!
					favoriteButton.Source = "icon_favorite.png";
				}
			} 
			favoriteLink.Text = string.Format ("{0} {1}",likes, (likes == 1) ? AppResources.Like : AppResources.Likes);
		}
	}
}
