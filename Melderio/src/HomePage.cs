/*
 * Builds the app's master-detail shell: a side menu plus a detail area that is replaced with a new
 * navigation page on every navigation. Menu taps, the profile picture, the back button and the
 * constructor all go through NavigateTo. NavigateTo either runs the active-session check or hands
 * a page type to activatePage. Once the new stack exists, handleActivationType may load a session
 * or recipe named by type and id and push its pages on top. The menu header tracks the app user
 * through the UserChanged message.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace Melderio
{
	public class HomePage : MasterDetailPage
	{
		/// <summary>
		/// This is true only when the last navigation took the Now Cooking path. The back-button
		/// handler uses it to decide whether to return there.
		/// </summary>
		private bool atRoot = true;
		private readonly MelderioMenuPage menuPage = new MelderioMenuPage();

		public HomePage(string type = null, string id = null)
		{
			var app = (App)Xamarin.Forms.Application.Current;
			Master= menuPage;
			Detail = new LoadingPage (); 
			Type initialPage = typeof(NowCookingPage);

			NavigateTo (initialPage, type, id);

			menuPage.Menu.ItemTapped += (sender, e) => NavigateTo (e.Item as MelderioMenuItem);

			if (app.User != null) {
				if (app.User.Picture != null) {
					menuPage.Profile.Source = app.User.Picture;
				}
				menuPage.User.Text = app.User.Name;
			}
			// The outer test chooses which update to queue. The inner test repeats it because the
			// user may have changed before the queued action runs on the main thread.
			MessagingCenter.Subscribe<App> (this, "UserChanged", (obj) => {
				if(app.User != null)
				{
					Device.BeginInvokeOnMainThread (() => {
						if (app.User != null) {
							if (app.User.Picture != null) {
								menuPage.Profile.Source = app.User.Picture;
								try
								{
									menuPage.Profile.ReloadImage(); // bug in forms cachedimage doesn't reload source when set directly
								}
								catch(Exception)
								{
									Log.WriteLine("failed to reload image");
								}
							}
							menuPage.User.Text = app.User.Name;
							menuPage.Location.Text = app.User.Location;
						}
					});
				} else 
				{
					Device.BeginInvokeOnMainThread (() => {
						// A signed-out user resets the header to the placeholder and blank text.
						menuPage.Profile.Source = "icon_person_large.png";
						menuPage.User.Text = "";
						menuPage.Location.Text = "";
					});
				}
			});

			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += (sender, e) => {
				// Index 2 is the Profile entry in MenuListData's order, so tapping the picture
				// acts like choosing Profile from the menu.
				menuPage.Menu.SelectedItem = menuPage.Menu.Data[2];
				NavigateTo(menuPage.Menu.Data[2]);
				this.IsPresented = false;
			};
			menuPage.Profile.GestureRecognizers.Add(tapGestureRecognizer);
		}

		private void checkForActiveSession(string type = null, string id = null)
		{
			activatePage (typeof (LoadingPage));
			var app = (App) Xamarin.Forms.Application.Current;
			Task.Factory.StartNew (async () => {
			await app.UpdateActiveSessions ();
			// A session counts as configured when it has a cut or is a quickstart. When none
			// match, FirstOrDefault yields a default pair whose Value is null.
			MelderioSession configuredSession = app.ActiveSessions.FirstOrDefault(s => s.Value.Cut != null || s.Value.Quickstart).Value;		
			Device.BeginInvokeOnMainThread (() => {
				// With no configured session, the watcher is told to stop and the picker page is
				// shown instead of Now Cooking.
				if (app.ActiveSessions.Count == 0 || configuredSession == null) {
					MessagingCenter.Send (app, "WatcherStopMessage");
					activatePage (typeof (MeatPickerPage), type, id);
				} else {
					activatePage (typeof (NowCookingPage), type, id);
				}
			});
			});
		} 	

		private void handleActivationType(string type, string id) 
		{
			// Each branch fetches its item off the main thread, logs the error and gives up on any
			// failure, then pushes its pages on the main thread.
			if (type == "comment" && id != null) {
				Task.Factory.StartNew (async () => {
					MelderioSession session = null;
					try {
						session = await MelderioCloud.GetSession (id);
						await session.GetValues (true);
					} catch (Exception ex) {
						Log.WriteLine (String.Format ("failed to get session {0}", ex.Message));
						return;
					}
					if (session != null) {
						Device.BeginInvokeOnMainThread (async () => {
							var commentPage = new CommentPage<MelderioSession>(session);
							await Detail.Navigation.PushAsync(commentPage);
							// The session page is inserted beneath the comment page, so Back from
							// the comments lands on the session rather than on the root.
							Detail.Navigation.InsertPageBefore(new SessionDetailPage(session), commentPage);
						});
					}
				});
			}

			if (type == "recipeComment" && id != null) {
				Task.Factory.StartNew (async () => {
					MelderioRecipe recipe = null;
					try {
						recipe = await MelderioCloud.GetRecipe (id);
					} catch (Exception ex) {
						Log.WriteLine (String.Format ("failed to get recipe {0}", ex.Message));
						return;
					}
					if (recipe != null) {
						Device.BeginInvokeOnMainThread (async () => {
							var commentPage = new CommentPage<MelderioRecipe>(recipe);
							await Detail.Navigation.PushAsync(commentPage);
							var recipeRequest = new PickerRequest {
								Recipe = recipe,
							};
							Detail.Navigation.InsertPageBefore(new RecipePage(recipeRequest), commentPage);
						});
					}
				});
			}

			if (type == "like" && id != null) {
				Task.Factory.StartNew (async () => {
					MelderioSession session = null;
					try {
						session = await MelderioCloud.GetSession (id);
						await session.GetValues (true);
					} catch (Exception ex) {
						Log.WriteLine (String.Format ("failed to get session {0}", ex.Message));
						return;
					}
					if (session != null) {
						Device.BeginInvokeOnMainThread (async () => {
							var commentPage = new CommentPage<MelderioSession>(session);
							await Detail.Navigation.PushAsync(new SessionDetailPage(session));
						});
					}
				});
			}

			if (type == "recipeLike" && id != null) {
				Task.Factory.StartNew (async () => {
					MelderioRecipe recipe = null;
					try {
						recipe = await MelderioCloud.GetRecipe (id);
					} catch (Exception ex) {
						Log.WriteLine (String.Format ("failed to get recipe {0}", ex.Message));
						return;
					}
					if (recipe != null) {
						Device.BeginInvokeOnMainThread (async () => {
							var commentPage = new CommentPage<MelderioRecipe>(recipe);
							var recipeRequest = new PickerRequest {
								Recipe = recipe,
							};
							await Detail.Navigation.PushAsync(new RecipePage(recipeRequest));
						});
					}
				});
			}
		}

		private void activatePage(Type page, string type = null, string id = null)
		{
			try
			{
				Device.BeginInvokeOnMainThread (() => {
					// The page type needs a public parameterless constructor, because
					// CreateInstance is called without arguments.
					var pageInstance = (Page)Activator.CreateInstance(page);
					Detail = new NavigationPage(pageInstance) { BarTextColor = Color.Black, BarBackgroundColor = Color.White };
					var app = (App) Xamarin.Forms.Application.Current;
					// The app holds the navigation of the current detail stack, so it has to be
					// refreshed every time Detail is replaced.
					app.Navigation = Detail.Navigation;
					// This runs after the new stack exists, so any pages for the activation are
					// pushed on top of its fresh root.
					this.handleActivationType(type, id);
				});
			}
			catch (Exception ex)
			{
				Log.WriteLine(String.Format("failed to create page {0} {1}", ex.Message, ex));
			}
		}

		public void NavigateTo(Type page, string type = null, string id = null)
		{
			IsPresented = false;
			// Now Cooking is not shown directly; the session check chooses between it and the
			// picker page.
			if (page == typeof(NowCookingPage)) {
				atRoot = true;
				this.checkForActiveSession (type, id);
				return;
			}
			atRoot = false;

			// redirect to registration page if directing to authenticated page while not registered
			if( page == typeof(ProfilePage) || page == typeof(FeedsTabbedPage)) {
				var appUser = MelderioUser.GetAppUser ();
				if (appUser == null || (appUser != null && !appUser.IsRegistered)) {
					page = typeof (SignInWelcomePage); 
				}
			}

			activatePage (page, type, id);
		}

		private void NavigateTo(MelderioMenuItem menu)
		{
			NavigateTo (menu.TargetType);
		}

		public void ReloadSelected() 
		{
			// Navigates again to the selected menu entry, which rebuilds its page from scratch.
			if (this.menuPage.Menu.SelectedItem != null) {
				NavigateTo ((MelderioMenuItem)this.menuPage.Menu.SelectedItem);
			}
		}

		public void SyncUpdateBadge(bool updatePending) 
		{
			// Sets the badge on the Settings row through its notifying property, so the bound cell
			// updates.
			this.menuPage.Menu.Data.SettingsMenuItem.UpdatePending = updatePending;
		}

		protected override bool OnBackButtonPressed()
		{
			var detailPage = (NavigationPage)Detail;
			// Back is intercepted only when the menu is hidden, the current section is not Now
			// Cooking and nothing has been pushed onto its stack. In that case it goes to the
			// first menu entry and reports the press as handled, instead of running the default
			// handling.
			if (!this.IsPresented && !atRoot && detailPage.Navigation.NavigationStack.Count <= 1) {
				this.menuPage.Menu.SelectedItem = this.menuPage.Menu.Data [0];
				NavigateTo (this.menuPage.Menu.Data [0]);
				return true;
			}
			return base.OnBackButtonPressed();
		}
	}
}
