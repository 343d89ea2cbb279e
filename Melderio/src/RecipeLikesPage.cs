/*
 * Lists the users who liked a recipe. Each time the page appears it shows a spinner, fetches every
 * liking user by ID off the UI thread, then replaces the spinner with a scrollable column of
 * UserRow views.
 */
using System;
using System.Collections.Generic;
using Melderio;
using Xamarin.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
namespace Melderio
{
	public class RecipeLikesPage:ContentPage
	{
		MelderioRecipe Recipe { get; set; }
		readonly ActivityIndicator loadingIndicator = new ActivityIndicator { IsRunning = true, Color=Color.White };
		public RecipeLikesPage (MelderioRecipe recipe)
		{
			Recipe = recipe;
			Title = AppResources.Likes;
			ToolbarItems.Add (new ToolbarItem () {
				Text = AppResources.SearchText,
				Command = new Command (async () => { await Navigation.PushAsync (new SearchPage (true,false)); }),
				Icon = "icon_search.png",
				Order= ToolbarItemOrder.Primary
			});
		}

		protected override void OnAppearing (){
			base.OnAppearing ();
			var app = (App)Xamarin.Forms.Application.Current;
			Content = new StackLayout { 
				Children ={
					loadingIndicator
				}
			};

			// With no likes the spinner is cleared at once; the task below still runs and ends
			// with an empty list.
			if((Recipe.Likes == null) || (Recipe.Likes.Length==0)){
				Content=null;
			}
			Task.Factory.StartNew (async () => {
				var users = new List<MelderioUser>();
				// One failed lookup ends the loop, and the users fetched before it are still
				// shown.
				try{
					foreach(var userId in Recipe.Likes) {
						users.Add (await MelderioCloud.GetUser (userId,true));
					}
				}catch(Exception){
					Log.WriteLine ("failed to get users");
				}

				// Content may only be changed on the main thread.
				Device.BeginInvokeOnMainThread (() => {       
					var stack = new StackLayout{Margin = new Thickness (20)};
					foreach(var user in users){
						stack.Children.Add (new UserRow(user));
					}
					Content = new ScrollView { 
						VerticalOptions = LayoutOptions.StartAndExpand,
						Content = stack
					};
				});
			});
		}
	}
}
