/*
 * Builds a form page for creating or editing a MelderioRecipe taken from a PickerRequest, and
 * saves it through MelderioCloud. The constructor copies the request's recipe, meat and cut into
 * fields, fills the controls from an existing recipe, and wires the save and add-picture buttons.
 * saveRecipe copies the controls into the recipe, then either creates it in the cloud or edits it,
 * and leaves recipeUpdated hooked to RecipeChanged on whichever instance it ends with.
 * recipeUpdated and addPicture keep the horizontal thumbnail strip in step with recipe.Pictures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace Melderio
{
    public class EditRecipePage : ContentPage
    {
        /// <summary>
        /// Null on a new-recipe page until a first save succeeds; saveRecipe then replaces it with
        /// the instance NewRecipe returns, and the Completed handlers check it for null before
        /// writing.
        /// </summary>
        private MelderioRecipe recipe;
        /// <summary>
        /// Meat and cut come from the request and are not changed here; saveRecipe refuses to save
        /// while either is null.
        /// </summary>
        private Meat meat;
        private Cut cut;
        private PickerRequest Request;

        /// <summary>
        /// On save this one slider's value goes to both MinCookingTemp and MaxCookingTemp.
        /// </summary>
        private TemperatureSlider cookSlider;
        private TemperatureSlider goalSlider;
        private readonly Entry titleEntry;
        private readonly ExpandableEditor ingredientsEntry;
        private readonly ExpandableEditor instructionsEntry;
        private readonly Entry estimatedTimeEntry;
        private readonly Entry sourceEntry;
        private readonly RoundedTextButton goalTempButton;
        private readonly RoundedTextButton cookingTempRangeButton;
        /// <summary>
        /// The add-picture command puts this spinner into imageLayout before an upload, and
        /// addPicture takes it out each time it adds a new thumbnail.
        /// </summary>
        private readonly ActivityIndicator imageLoadingIndicator;
        private readonly RoundedIconButton addPictureButton;
        private readonly StackLayout imageLayout;
        
        void addPicture(string fileOrUrl)
        {
            // Skips sources the strip already shows, so the constructor and recipeUpdated can pass
            // the whole picture list every time.
            if (ImageUtil.ContainsImage(imageLayout, fileOrUrl))
            {
                return;
            }

            // Each thumbnail is a 32-unit cached image with a placeholder icon while it loads.
            var image = new CachedImage()
            {
                DownsampleToViewSize = true,
                HeightRequest = 32,
                WidthRequest = 32,
                Aspect = Aspect.AspectFill,
                Source = fileOrUrl,
                CacheDuration = TimeSpan.FromDays(30),
                LoadingPlaceholder = "icon_photo.png",
                GestureRecognizers = {
                        new TapGestureRecognizer
                        {
                            // The lambda reads the recipe field when tapped, not when built, so
                            // after a first save it passes the cloud-returned instance's Own and
                            // RemovePicture to the viewer.
                            Command = new Command(()=>{
                                Navigation.PushModalAsync(new ImageViewerPage(fileOrUrl, recipe.Own, new ImageDeleteHandler(recipe.RemovePicture)), false);
                            })
                        }
                    }
            };


            Log.WriteLine($"adding image {fileOrUrl}");
            imageLayout.Children.Add(image);
            // Remove does nothing when the spinner is not in the strip, so thumbnails added from
            // the constructor are unaffected.
            imageLayout.Children.Remove(imageLoadingIndicator);
        }

        /// <summary>
        /// Returns false without saving when meat or cut is missing; the caller then shows the
        /// missing-info alert and re-enables the save button. A page opened with no recipe gets a
        /// fresh MelderioRecipe here, which is created in the cloud rather than edited.
        /// </summary>
        async Task<bool> saveRecipe()
        {
            // newRecipe is decided before the meat/cut check but only stored in recipe after it,
            // so a rejected save leaves recipe null.
            App app = (App)Application.Current;
            MelderioRecipe newRecipe = (recipe == null) ? (new MelderioRecipe()) : null;

            if (meat == null || cut == null) //can't continue
            {
                Log.WriteLine("invalid meat/cut");
                return false;
            }

            if (recipe != null)
            {
                // Unhooks the handler from the current instance; the edit branch below hooks it
                // again, and a first save hooks the object NewRecipe returns.
                recipe.RecipeChanged -= recipeUpdated;
            }

            if (newRecipe != null)
            {
                recipe = newRecipe;
            }
            // A null title falls back to the cut's name, and null text fields become empty
            // strings; Public is always set true here.
            recipe.Title = titleEntry.Text ?? cut.Name;
            recipe.Ingredients = ingredientsEntry.Text ?? "";
            recipe.Instructions = instructionsEntry.Text ?? "";
            recipe.EstimatedTime = estimatedTimeEntry.Text ?? "";
            recipe.Source = sourceEntry.Text ?? "";
            recipe.Public = true;
            recipe.UserID = app.User.UID;
            recipe.Meat = meat.Name;
            recipe.Cut = cut.Name;
            // Both ends of the range take the single slider value, e.g. a slider at 160 stores 160
            // as both minimum and maximum.
            recipe.MinCookingTemp = cookSlider.Value;
            recipe.MaxCookingTemp = cookSlider.Value;
            recipe.FinalTemp = goalSlider.Value;
            // Writes the title back so the entry shows the cut-name fallback when its text was
            // null.
            titleEntry.Text = recipe.Title;

            try
            {
                if (newRecipe != null)
                {
                    // The handler is hooked to the object NewRecipe returns, which becomes recipe
                    // from here on, not to the local newRecipe.
                    recipe = await MelderioCloud.NewRecipe(recipe, app.User);
                    recipe.RecipeChanged += recipeUpdated;
                }
                else
                {
                    // Hooked before EditRecipe, so any RecipeChanged raised during the edit call
                    // already reaches recipeUpdated.
                    recipe.RecipeChanged += recipeUpdated;
                    await MelderioCloud.EditRecipe(recipe, app.User);
                }
            }
            catch (Exception ex)
            {
                // Any cloud failure is logged and reported as false, leaving the page open; a
                // failed first save drops the unsaved new instance, so a retry creates it again.
                Log.WriteLine($"new/edit recipe failed {ex.Message}");
                if (newRecipe != null)
                {
                    recipe = null;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ignores its argument and reads the recipe field: first adds thumbnails for every listed
        /// picture (existing ones are skipped), then passes the same list to
        /// ImageUtil.RemoveMissing; nothing happens when Pictures is null.
        /// </summary>
        void recipeUpdated(MelderioRecipe r)
        {
            if (recipe.Pictures != null)
            {
                foreach (var picture in recipe.Pictures)
                {
                    addPicture(picture); //no effect if already exists
                }
                ImageUtil.RemoveMissing(imageLayout, recipe.Pictures);
            }
        }

        /// <summary>
        /// Controls are built first; recipe, meat and cut are read from the request before the
        /// sliders, because the sliders' start values depend on recipe.
        /// </summary>
        public EditRecipePage(PickerRequest request)
        {
            titleEntry = new Entry
            {
                Margin = new Thickness(30, 20, 20, 0),
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Placeholder = AppResources.RecipeTitleEntryPlaceholder,
                PlaceholderColor = Color.Gray
            };
                
            

            ingredientsEntry = new ExpandableEditor
            {
                Margin = new Thickness(30, 20, 20, 0),
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            

            instructionsEntry = new ExpandableEditor
            {
                Margin = new Thickness(30, 20, 20, 0),
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            

            estimatedTimeEntry = new Entry
            {
                Margin = new Thickness(30, 20, 20, 0),
                Placeholder = AppResources.EstimatedTimeEntryPlaceholder,
                PlaceholderColor = Color.Gray
            };

            sourceEntry = new Entry
            {
                Margin = new Thickness(30, 20, 20, 0),
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                Placeholder = AppResources.SourceEntryPlaceholder,
                PlaceholderColor = Color.Gray
            };

            goalTempButton = new RoundedTextButton
            {
                TextColor = Color.White,
                FillColor = MelderioColor.DarkGrey,
                WidthRequest = 50,
                HorizontalOptions = LayoutOptions.End,
                FontSize = MelderioFont.Medium
            };

            cookingTempRangeButton = new RoundedTextButton
            {
                TextColor = Color.White,
                WidthRequest = 50,
                FillColor = MelderioColor.DarkGrey,
                FontSize = MelderioFont.Medium,
                HorizontalOptions = LayoutOptions.End
            };

            imageLoadingIndicator = new ActivityIndicator
            {
                Color = Color.Gray,
                IsRunning = true,
                HeightRequest = 32,
                WidthRequest = 32
            };

            addPictureButton = new RoundedIconButton
            {
                Icon = "icon_add_picture.png",
                FillColor = MelderioColor.LightGrey,
            };

            imageLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            Request = request;
            recipe = request.Recipe;
            meat = request.Meat;
            cut = request.Cut;
            Title = (recipe != null) ? recipe.Title : AppResources.NewRecipe;
            // Hooking RecipeChanged here makes thumbnails follow picture changes on an existing
            // recipe; saveRecipe unhooks and rehooks it on each save.
            if (recipe != null)
            {
                recipe.RecipeChanged += recipeUpdated;
            }

            
            MelderioButton saveButton = new MelderioButton
            {
                Margin = new Thickness(30, 20),
                Text = AppResources.SaveButtonText,
                Theme = MelderioButton.ButtonTheme.Dark
            };

            // Start values come from the recipe when one exists and from the given defaults
            // otherwise; when editing, the cook slider is later reset from MinCookingTemp in this
            // constructor.
            cookSlider = new TemperatureSlider(MelderioValue.ToCelsius(550), MelderioValue.ToCelsius(32),
                (recipe != null) ? recipe.CookingTemp : MelderioValue.ToCelsius(325), AppResources.CookTemperature, false, false);

            goalSlider = new TemperatureSlider(MelderioValue.ToCelsius(220), MelderioValue.ToCelsius(32),
                (recipe != null) ? recipe.FinalTemp : MelderioValue.ToCelsius(165), AppResources.DoneTemperature, false, false);

            addPictureButton.Command = new Command(async () =>
            {
                // A page with no recipe is saved first, so the picture has a recipe to belong to
                // and a filename from NextPictureFilename.
                if (recipe == null)
                {
                    await saveRecipe();
                }

                // Any result other than the two option texts, including null or the cancel text,
                // leaves file null, and nothing is uploaded.
                string result = await DisplayActionSheet(AppResources.AddPicture, AppResources.Cancel, null,
                AppResources.TakePicture, AppResources.SelectFromGallery);
                
                // Picking and uploading run on the main thread inside a try, so any exception from
                // the picker or the upload is only logged.
                Device.BeginInvokeOnMainThread(async () => {
                    try
                    {
                        string file = null;
                        if (result != null && result.Equals(AppResources.TakePicture))
                        {
                            file = await ImageUtil.TakeOrPick(recipe.NextPictureFilename(), true);
                        }
                        else if (result != null && result.Equals(AppResources.SelectFromGallery))
                        {
                            file = await ImageUtil.TakeOrPick(recipe.NextPictureFilename(), false);
                        }

                        if (file != null && recipe != null)
                        {
                            // The check keeps a single spinner in the strip even when uploads
                            // overlap.
                            if (!imageLayout.Children.Contains(imageLoadingIndicator))
                            {
                                imageLayout.Children.Add(imageLoadingIndicator);
                            }
                            // This handler adds no thumbnail itself; thumbnails appear through
                            // addPicture calls from recipeUpdated.
                            await recipe.AddPicture(file);
                            // The local file is deleted only after AddPicture completes; if
                            // AddPicture throws, the catch runs and the file stays.
                            System.IO.File.Delete(file);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine($"failed to add recipe picture {e.Message}");
                    }
                });
                
            });

            saveButton.Clicked += async (object sender, EventArgs e) =>
            {
                // Disabled to block repeated taps while saving; it is re-enabled only on failure,
                // since success navigates away.
                saveButton.IsEnabled = false;
                if (await saveRecipe())
                {
                    // The shared request gets NumberToPop raised by one and the saved recipe
                    // before it is handed to RecipePage.
                    request.NumberToPop++;
                    request.Recipe = recipe;
                    await Navigation.PushAsync(new RecipePage(request));
                }
                else
                {
                    // Every false from saveRecipe shows the missing-info alert, including a cloud
                    // failure, not only a missing meat or cut.
                    await DisplayAlert(AppResources.Error, AppResources.MissingInfoRecipe, AppResources.Cancel);
                    saveButton.IsEnabled = true;
                }
            };

            // An existing recipe fills the controls; the cook slider reads MinCookingTemp, which
            // saveRecipe writes together with MaxCookingTemp.
            if (recipe != null)
            {
                titleEntry.Text = recipe.Title;
                ingredientsEntry.Text = recipe.Ingredients;
                instructionsEntry.Text = recipe.Instructions;
                cookSlider.Value = recipe.MinCookingTemp;
                goalSlider.Value = recipe.FinalTemp;
                estimatedTimeEntry.Text = recipe.EstimatedTime;
                sourceEntry.Text = recipe.Source;

                if (recipe.Pictures != null)
                {
                    foreach (var picture in recipe.Pictures)
                    {
                        addPicture(picture); //no effect if already exists
                    }
                }
            }

            // Each Completed handler writes its control's text into recipe at once without saving
            // to the cloud; with no recipe yet, the text stays in the control until saveRecipe
            // reads it.
            titleEntry.Completed += (object sender, EventArgs e) =>
            {
                if (recipe != null)
                {
                    recipe.Title = titleEntry.Text;
                }
            };

            ingredientsEntry.Completed += (object sender, EventArgs e) =>
            {
                if (recipe != null)
                {
                    recipe.Ingredients = ingredientsEntry.Text;
                }
            };


            instructionsEntry.Completed += (object sender, EventArgs e) =>
            {
                if (recipe != null)
                {
                    recipe.Instructions = instructionsEntry.Text;
                }
            };

            estimatedTimeEntry.Completed += (object sender, EventArgs e) =>
            {
                if (recipe != null)
                {
                    recipe.EstimatedTime = estimatedTimeEntry.Text;
                }
            };

            sourceEntry.Completed += (object sender, EventArgs e) =>
            {
                if (recipe != null)
                {
                    recipe.Source = sourceEntry.Text;
                }
            };
            // Top to bottom the page holds the title, a row with the add button and thumbnail
            // strip, ingredients, instructions, estimated time, both sliders, source and the save
            // button, all inside a ScrollView.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        new Label {
                            Margin = new Thickness(30, 20, 20, 0),
                            Text = AppResources.EnterTitleLabel,
                            TextColor = MelderioColor.DarkGrey,
                            FontSize = MelderioFont.Small,
                        },
                        titleEntry,
                        new StackLayout
                        {
                            Margin = new Thickness(30, 20, 20, 20),
                            Orientation = StackOrientation.Horizontal,
                            Children = {
                                addPictureButton,
                                imageLayout,
                            }
                        },
                        new SettingDividerLarge(),
                        new Label {
                            Margin = new Thickness(30, 20, 20, 0),
                            Text = AppResources.Ingredients,
                            TextColor = MelderioColor.DarkGrey,
                            FontSize = MelderioFont.Small,
                        },
                        ingredientsEntry,
                        new Label {
                            Margin = new Thickness(30, 20, 20, 0),
                            Text = AppResources.Instructions,
                            TextColor = MelderioColor.DarkGrey,
                            FontSize = MelderioFont.Small,
                        },
                        instructionsEntry,
                        new Label {
                            Margin = new Thickness(30, 20, 20, 0),
                            Text = AppResources.EstimatedTime,
                            TextColor = MelderioColor.DarkGrey,
                            FontSize = MelderioFont.Small,
                        },
                        estimatedTimeEntry,
                        new SettingDividerLarge(),
                        cookSlider,
                        new SettingDividerSmall(),
                        goalSlider,
                        new Label {
                            Margin = new Thickness(30, 20, 20, 0),
                            Text = AppResources.Source,
                            TextColor = MelderioColor.DarkGrey,
                            FontSize = MelderioFont.Small,
                        },
                        sourceEntry,
                        saveButton
                    }
                }
            };
        }
    }
}
