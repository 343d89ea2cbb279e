/*
 * Builds a setup screen for one cut of meat: a background image, the cut's name, a recipe editor
 * seeded with the cut's default recipe, and two buttons. The start button does one of three
 * things: it applies the recipe to an existing probe, starts a new cloud session, or edits the
 * sensors of an existing session. After a session is started or edited, the cut, meat, weight and
 * recipe are stored on it. The recipes button pushes a tabbed picker that shares the same
 * PickerRequest, so changes made there reach this page through the request and its cut.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using FFImageLoading.Forms;

namespace Melderio
{
    public class CutQuickstartPage : ContentPage
    {
        readonly CachedImage bgImage = new CachedImage { 
            CacheDuration = TimeSpan.FromDays(30), 
            Aspect = Aspect.AspectFill,
            HeightRequest = 170 
        };
        readonly Label titleLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = MelderioColor.DarkGrey,
            FontSize = MelderioFont.Medium,
            Margin = new Thickness(10)
        };
        readonly MelderioButton startButton;
        readonly MelderioButton recipesButton;

        Meat meat;
        Cut cut;
        RecipeSetupLayout recipeSetupLayout;
        PickerRequest Request;

        public CutQuickstartPage(PickerRequest request)
        {
            Request = request;
            meat = request.Meat;
            cut = request.Cut;

            // The default recipe is stamped with the cut and meat names so it carries them when it
            // is handed to the layout, a probe or the session.
            cut.DefaultRecipe.Cut = cut.Name;
            cut.DefaultRecipe.Meat = meat.Name;

            Title = AppResources.Setup;

            if (meat != null)
            {
                bgImage.Source = meat.Background;
            }

            recipeSetupLayout = new RecipeSetupLayout(cut.DefaultRecipe, 5);

            startButton = new MelderioButton
            {
                Margin = new Thickness(30, 20, 30, 5),
                Theme = MelderioButton.ButtonTheme.Dark,
                Text = AppResources.StartSession.ToUpperInvariant()
            };
            recipesButton = new MelderioButton
            {
                Margin = new Thickness(30, 5, 30, 20),
                Theme = MelderioButton.ButtonTheme.Light,
                Text = AppResources.Recipes.ToUpperInvariant()
            };
            titleLabel.Text = cut.Name.ToUpper();
            // Raising NumberToPop before pushing means the count later passed to PopTo also covers
            // the recipes page sitting above this one.
            recipesButton.Clicked += async (object sender, EventArgs e) =>
            {
                request.NumberToPop++;
                await Navigation.PushAsync(new RecipesTabbedPage(Request));
            };
            // When a session or probe already exists, the same button saves the edit rather than
            // starting anything.
            if (Request.Session != null || Request.Probe != null)
            {
                startButton.Text = AppResources.SaveButtonText.ToUpperInvariant();
            }
            startButton.Clicked += startSession;

            var contentLayout = new StackLayout { Spacing = 0 };
            contentLayout.Children.Add(bgImage);
            contentLayout.Children.Add(new SettingDividerLarge());
            contentLayout.Children.Add(titleLabel);
            contentLayout.Children.Add(new SettingDividerLarge());
            contentLayout.Children.Add(recipeSetupLayout);
            contentLayout.Children.Add(new SettingDividerLarge());
            contentLayout.Children.Add(startButton);
            contentLayout.Children.Add(recipesButton);


            var scrollLayout = new ScrollView();
            scrollLayout.Content = contentLayout;
            Content = scrollLayout;
        }

        /// <summary>
        /// Reloads from the cut on every appearance, so a default recipe changed while another page
        /// was on top is shown here.
        /// </summary>
        protected override void OnAppearing()
        {
            titleLabel.Text = cut.Name.ToUpper();
            recipeSetupLayout.Recipe = cut.DefaultRecipe;
        }

        async void startSession(object sender, EventArgs e)
        {
            App app = (App)Application.Current;
            var goalTemp = recipeSetupLayout.GoalTemp;
            // The air alert range is centered on the cooking temperature, so a cooking temperature
            // of 225 with a window of 25 gives a range of 200 to 250.
            var minTemp = recipeSetupLayout.CookingTemp - MelderioSensor.AirAlertWindow; // 25f
            var maxTemp = recipeSetupLayout.CookingTemp + MelderioSensor.AirAlertWindow; // 25f
            MelderioSensor[] sensors = MelderioSensor.SensorTemplate(goalTemp, minTemp, maxTemp, cut.StallAlert);
            // The button is disabled while the awaits run, so repeated taps cannot start a second
            // session.
            startButton.IsEnabled = false;
            startButton.Text = AppResources.StartingSession;

            // A probe takes priority. It only gets the recipe, and the page pops back without
            // touching any session.
            if (Request.Probe != null)
            {
                await Request.Probe.UpdateFromRecipe(Request.Cut.DefaultRecipe);
                await FormsHelpers.PopTo(this, Request.NumberToPop);
                return;
            }
            else if (Request.Session == null)
            {
                MelderioSession session = await MelderioSession.StartNew(sensors);
                Request.Session = session;
                // PickForNewSession is true only when a session was actually created. On failure,
                // the button is restored and the user stays on this page.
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
                // Edit sensors
                foreach (var sensor in sensors)
                {
                    // Local sensors are matched by ID. A template sensor with no local match is
                    // still sent to the cloud.
                    var currentSensor = Request.Session.Sensors.FirstOrDefault(arg => arg.ID == sensor.ID);
                    if (currentSensor != null)
                    {
                        currentSensor.UpdateAlerts(sensor);
                    }
                    // Each sensor has its own try, so one failed edit is logged and the rest are
                    // still sent.
                    try
                    {
                        await MelderioCloud.EditSensor(Request.Session.SessionID, sensor);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine($"failed to edit sensors {ex.Message}");
                    }
                }
            }

            // Request.Session is set here in both remaining branches: either newly created or
            // already present.
            Request.Session.Title = cut.Name;
            Request.Session.Meat = meat.Name;
            Request.Session.Cut = cut.Name;
            Request.Session.Weight = recipeSetupLayout.Weight;
            Request.Session.Recipe = cut.DefaultRecipe;
            // The session is public only when a user exists and has opted into public sessions by
            // default.
            Request.Session.Public = app.User != null && app.User.PublicByDefault;
            try
            {
                await MelderioCloud.EditSession(Request.Session);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"failed to edit session {ex.Message}");
            }
            // A newly created session leads to the now-cooking page, while an edit pops back by
            // the counted number of pages.
            if (Request.PickForNewSession)
            {
                app.NavigateTo(typeof(NowCookingPage));
            }
            else
            {
                await FormsHelpers.PopTo(this, Request.NumberToPop);
            }

        }
    }
}
