/*
 * Builds a vertical recipe setup panel. It holds a cook-temperature slider, then either a doneness
 * slider (with a friendly doneness label and a tap-to-type value button) or a plain
 * goal-temperature slider, and finally an estimated-time row or a weight-based cook-time section.
 * Which of these appear depends on the cut, which is looked up from the recipe's meat and cut
 * names. Callers read the chosen values back through Weight, GoalTemp, CookingTemp and
 * EstimatedTime. When the recipe passed in is null, no children are added and both temperature
 * sliders stay null.
 */
using Acr.UserDialogs;
using Xamarin.Forms;

namespace Melderio
{
	public class RecipeSetupLayout : StackLayout
	{
		readonly Slider weightSlider;
		readonly Slider donenessSlider;

		/// <summary>
		/// These are null until the constructor builds them; goalSlider stays null whenever the cut
		/// uses a doneness range.
		/// </summary>
		TemperatureSlider goalSlider;
		TemperatureSlider cookSlider;

		readonly Label estimatedLabel;
		readonly Label weightEstimatedCookLabel;
		readonly Label donenessFriendlyLabel;

		readonly RoundedTextButton donenessValueButton;
		readonly RoundedTextButton weightValue;

		MelderioRecipe recipe;
		public MelderioRecipe Recipe
		{
			get
			{
				return recipe;
			}
			// During construction this runs before either temperature slider exists, so only the
			// estimated label is filled then; later assignments also push FinalTemp and
			// CookingTemp into whichever sliders were built.
			set
			{
				recipe = value;
				estimatedLabel.Text = recipe.EstimatedTime;

				if (goalSlider != null)
				{
					goalSlider.Value = recipe.FinalTemp;
				}

				if (cookSlider != null)
				{
					cookSlider.Value = recipe.CookingTemp;
				}
			}
		}

		public double Weight
		{
			get
			{
				return weightSlider.Value;
			}
		}

		public double GoalTemp
		{
			get
			{
				// The cut is looked up again from the names on every read; cuts with a doneness
				// range keep the goal in donenessSlider, and all other cases fall back to
				// goalSlider.
				if(Recipe != null && Recipe.Meat != null && Recipe.Cut != null)
				{
					var meat = Meat.FromName(Recipe.Meat);
					var cut = Cut.FromName(meat, Recipe.Cut);

					if(cut != null && cut.DonenessRange)
					{
						return donenessSlider.Value;
					}
				}

				return goalSlider.Value;
			}
		}

		public double CookingTemp
		{
			get
			{
				return cookSlider.Value;
			}
		}

		public string EstimatedTime
		{
			get
			{
				return estimatedLabel.Text;
			}
		}

		public RecipeSetupLayout(MelderioRecipe r, double initialWeight = 5)
		{
			// The range is 1 to 20 with a default of 5; the raw value is in pounds, and it is
			// shown as kilograms via ToKg when the units are not imperial.
			weightSlider = new Slider(1, 20, 5)
			{
				ThumbColor = MelderioColor.AccentGreen,
				MinimumTrackColor = MelderioColor.AccentGreen,
				MaximumTrackColor = MelderioColor.AccentGreen
			};

			donenessSlider = new Slider
			{
				ThumbColor = MelderioColor.AccentGreen,
				MinimumTrackColor = MelderioColor.AccentGreen,
				MaximumTrackColor = MelderioColor.AccentGreen
			};

			estimatedLabel = new Label
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				FontAttributes = FontAttributes.Bold,
				TextColor = MelderioColor.DarkGrey,
				FontSize = MelderioFont.Medium,
			};

			weightEstimatedCookLabel = new Label
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				FontAttributes = FontAttributes.Bold,
				TextColor = MelderioColor.DarkGrey,
				FontSize = MelderioFont.Medium,
			};

			donenessFriendlyLabel = new Label
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				TextColor = MelderioColor.AccentGreen,
				FontSize = MelderioFont.Small,
			};

			donenessValueButton = new RoundedTextButton
			{
				HorizontalOptions = LayoutOptions.End,
				FillColor = MelderioColor.DarkGrey,
				TextColor = Color.White,
				FontSize = MelderioFont.Medium,
				WidthRequest = 50
			};

			weightValue = new RoundedTextButton
			{
				HorizontalOptions = LayoutOptions.End,
				FillColor = MelderioColor.DarkGrey,
				TextColor = Color.White,
				FontSize = MelderioFont.Small,
				WidthRequest = 50
			};

			// All layout work happens only for a non-null recipe, so a null recipe leaves the
			// panel empty.
			if (r != null)
			{
				Recipe = r;

				var meat = Meat.FromName(Recipe.Meat);
				var cut = Cut.FromName(meat, Recipe.Cut);

				var estimatedlayout = new StackLayout
				{
					Margin = new Thickness(30, 20, 20, 20),
					Orientation = StackOrientation.Horizontal,
					Children =
					{
						new Label{HorizontalOptions = LayoutOptions.Start,Text = AppResources.EstimatedTime,FontSize = MelderioFont.Small,TextColor = MelderioColor.DarkGrey},
						estimatedLabel,

					}
				};

				weightSlider.Value = initialWeight;
				weightSlider.HorizontalOptions = LayoutOptions.FillAndExpand;
				if (Settings.Units == Settings.UnitsValue.Imperial)
				{
					weightValue.Text = string.Format("{0:F1} lbs", initialWeight);
				}
				else
				{
					weightValue.Text = string.Format("{0:F1} kgs", MelderioValue.ToKg(initialWeight));
				}
				// Labels refresh only when the cut has a per-pound rate, which is also the only
				// case where the weight section is visible.
				weightSlider.ValueChanged += (sender, e) =>
				{
					if (cut.HoursPerPound > 0)
					{
						if (Settings.Units == Settings.UnitsValue.Imperial)
						{
							weightValue.Text = e.NewValue.ToString("F1") + " lbs";
						}
						else
						{
							weightValue.Text = MelderioValue.ToKg(e.NewValue).ToString("F1") + " kgs";
						}
						// For example, 4 lbs at 1.5 hours per pound shows "6.0 hrs".
						weightEstimatedCookLabel.Text = (e.NewValue * cut.HoursPerPound).ToString("F1") + " hrs";
					}
				};

				var weightLayout = new StackLayout
				{
					Spacing = 0,
					Children =
					{
						new Label
						{
							Margin = new Thickness(30,20,20,0),
							HorizontalOptions = LayoutOptions.Start,
							Text = AppResources.Weight,
							TextColor = MelderioColor.DarkGrey,
							FontSize = MelderioFont.Small,
						},
						new StackLayout
						{
							Margin = new Thickness(30,0,20,20),
							Orientation = StackOrientation.Horizontal,
							Children =
							{

								weightSlider,
								weightValue
							}
						},
						new SettingDividerSmall(),
						new StackLayout
						{
							Margin = new Thickness(30,20,20,20),
							Orientation = StackOrientation.Horizontal,
							Children =
							{
								new Label{HorizontalOptions = LayoutOptions.Start,Text = AppResources.EstimatedCookTime,TextColor = MelderioColor.DarkGrey, FontSize = MelderioFont.Small},
								weightEstimatedCookLabel,
							}
						}
					},
					IsVisible = false
				};

				// A per-pound rate swaps the fixed estimated-time row for the weight section,
				// seeding its cook time from the initial weight.
				if (cut != null && cut.HoursPerPound > 0)
				{
					weightLayout.IsVisible = true;
					estimatedlayout.IsVisible = false;
					weightEstimatedCookLabel.Text = (initialWeight * cut.HoursPerPound).ToString("F1") + " hrs";
				}

				// The bounds are 550 and 32 converted with ToCelsius, so the slider works on the
				// same scale as Recipe.CookingTemp.
				cookSlider = new TemperatureSlider(MelderioValue.ToCelsius(550), MelderioValue.ToCelsius(32), Recipe.CookingTemp, AppResources.CookTemperature, false, false);

				Children.Add(cookSlider);
				Children.Add(new SettingDividerSmall());

				if (cut != null && cut.DonenessRange)
				{
					donenessFriendlyLabel.Text = Cut.DonenessFromTemp(Recipe.FinalTemp);
					donenessValueButton.Text = MelderioValue.Formatted(MelderioValue.Convert(Recipe.FinalTemp), true);

					// Maximum is set before Minimum because the default Maximum is 1, and a Slider
					// throws when Minimum exceeds Maximum. Value is assigned last so it is not
					// clamped into the old range.
					donenessSlider.Maximum = MelderioValue.ToCelsius(165);
					donenessSlider.Minimum = MelderioValue.ToCelsius(80);
					donenessSlider.Value = Recipe.FinalTemp;
					donenessSlider.HorizontalOptions = LayoutOptions.FillAndExpand;

					// Keeps the friendly label and the value button in step with every slider
					// move.
					donenessSlider.ValueChanged += (sender, e) =>
					{
						donenessFriendlyLabel.Text = Cut.DonenessFromTemp(e.NewValue);
						donenessValueButton.Text = MelderioValue.Formatted(MelderioValue.Convert(e.NewValue), true);
					};

					Children.Add(new StackLayout
					{
						Margin = new Thickness(30, 20, 20, 0),
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							new Label{HorizontalOptions = LayoutOptions.Start,Text = AppResources.DoneTemperature,TextColor = MelderioColor.DarkGrey, FontSize = MelderioFont.Small},
							donenessFriendlyLabel,
						}
					});

					Children.Add(new StackLayout { 
						Spacing = 0,
						Orientation = StackOrientation.Horizontal, 
						Margin = new Thickness(30,0,20,20),
						Children = 
						{
							donenessSlider,
							donenessValueButton
						}
					});

					// Prompts with the current value in display units. A cancelled prompt or
					// non-numeric text changes nothing; otherwise the number is converted back
					// with ConvertToC and set on the slider, whose ValueChanged handler then
					// refreshes both labels.
					donenessValueButton.Command = new Command(async () =>
					{
						var input = await UserDialogs.Instance.PromptAsync(AppResources.EnterTemperature, null, null, null, MelderioValue.Formatted(MelderioValue.Convert(donenessSlider.Value), true), InputType.Number);
						if (input.Ok)
						{
							if (double.TryParse(input.Text, out double value))
							{
								donenessSlider.Value = MelderioValue.ConvertToC(value);
							}
						}
					});
				}
				else
				{
					// Cuts without a doneness range get a simple goal slider whose bounds are 220
					// and 32 converted with ToCelsius.
					goalSlider = new TemperatureSlider(MelderioValue.ToCelsius(220), MelderioValue.ToCelsius(32), Recipe.FinalTemp, AppResources.DoneTemperature, false, false);
					Children.Add(goalSlider);
				}
				// Both bottom sections are always added; visibility, set above, decides which one
				// shows.
				Children.Add(new SettingDividerLarge());
				Children.Add(estimatedlayout);
				Children.Add(weightLayout);


			}
		}
	}
}
