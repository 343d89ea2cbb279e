/*
 * Builds a vertical editor for one probe's alarms: a goal slider for the main sensor, lower and
 * upper air-temperature sliders, a stall switch, a recipe button and a tappable name label. Every
 * slider move, switch toggle or confirmed rename calls save. save writes all current control
 * values into the sensors, refreshes the session cache, then sends the sensors to the cloud,
 * logging rather than throwing on failure. Assigning Probe refreshes the controls from the
 * sensors. The two air sliders push back against each other so a change cannot cross the opposite
 * limit.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using FFImageLoading.Forms;
using Melderio;
using MonkeyCache.LiteDB;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Melderio
{
	public class ProbeEditView : StackLayout
	{
		MelderioProbe probe;

		MelderioSession Session { get; set; }

		TemperatureSlider goalSlider;
		TemperatureSlider underSlider;
		TemperatureSlider overSlider;
		readonly Switch stallSwitch;
		readonly Label nameLabel;
		readonly RoundedTextButton recipeButton;

		public MelderioProbe Probe
		{
			get
			{
				return this.probe;
			}

			// The constructor assigns Probe before any slider exists, so on that first call
			// updateProbe can only refresh the name label.
			set
			{
				this.probe = value;
				this.updateProbe();
			}
		}

		/// <summary>
		/// Writes every control at once rather than only the one that changed, so each event sends
		/// a full copy of both sensors.
		/// </summary>
		async Task save()
		{
			try
			{
				// Update the sensor temperature/probe goal
				this.Probe.Main.SetGoal(goalSlider.Value);
				this.Probe.Main.StallAlert = stallSwitch.IsToggled;

				// Sync local values with the new server dict values
				this.Probe.Main.SyncUserSettings();

				// Update the air sensor limits
				if (this.Probe.Air != null)
				{
					this.Probe.Air.UnderAlertC = underSlider.Value;
					this.Probe.Air.UnderAlertNotified = 0;
					
					this.Probe.Air.OverAlertC = overSlider.Value;
					this.Probe.Air.OverAlertNotified = 0;
					
					// Sync local values with the new serevr dict values
					this.Probe.Air.SyncUserSettings();
				}

				// Synchronize the cached value so other screens will refresh immediately
				Session.Cache();

				// Send updated values to the cloud
				await MelderioCloud.EditSensor(Session.SessionID, this.Probe.Main);
				if (this.Probe.Air != null)
				{
					await MelderioCloud.EditSensor(Session.SessionID, this.Probe.Air);
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine($"edit sensor failed {ex.Message}");
			}
		}

		void updateProbe()
		{
			// update properties
			if (goalSlider != null)
			{
                // Null checks are needed because this runs from the setter during construction,
                // before the sliders are created.
                goalSlider.Value = this.Probe.Main.GoalC;
            }

			if (overSlider != null)
			{
                // Without an air sensor both air sliders fall back to 0.
                overSlider.Value = this.Probe.Air != null ? this.Probe.Air.OverAlertC : 0;
            }

			if (underSlider != null)
			{
                underSlider.Value = this.Probe.Air != null ? this.Probe.Air.UnderAlertC : 0;
            }

			// update name
			nameLabel.Text = probe.Main.Name ?? probe.Title;
		}

		public ProbeEditView(MelderioSession session, MelderioProbe p)
		{
			// Slider bounds are written as 32, 550 and 220 and converted through ToCelsius, so the
			// sliders work in Celsius values.
			double lowWallBoundAirC = MelderioValue.ToCelsius(32);
			double upperWallBoundAirC = MelderioValue.ToCelsius(550);
			double maxAllowedMeatTempC = MelderioValue.ToCelsius(220);

			stallSwitch = new Switch
			{
				Margin = new Thickness(30, 0, 20, 20),
				HorizontalOptions = LayoutOptions.End
			};

			nameLabel = new Label
			{
				Margin = new Thickness(30, 0, 20, 20),
				HorizontalOptions = LayoutOptions.End
			};

			recipeButton = new RoundedTextButton
			{
				Margin = new Thickness(30, 20, 20, 20),
				TextColor = Color.White,
				FillColor = Melderio.MelderioColor.DarkGrey,
				HorizontalOptions = LayoutOptions.End,
				FontSize = Melderio.MelderioFont.Medium,
				Text = Melderio.AppResources.SetupFromRecipe
			};

			this.BackgroundColor = Color.White;
			this.Probe = p;
			this.Session = session;

			// add views          
			this.Children.Add(new Label()
			{
				Text = AppResources.Alarms,
				TextColor = Color.Black,
				HorizontalTextAlignment = TextAlignment.Center,
				FontAttributes = FontAttributes.Bold,
				Margin = new Thickness(20)
			});

			// Setup the desired temperature
			goalSlider = new TemperatureSlider(maxAllowedMeatTempC, MelderioValue.ToCelsius(32), this.Probe.Main.GoalC, Melderio.AppResources.DoneTemperature, true, false);
			// Handlers are attached only after the slider is built with its initial value.
			goalSlider.ValueChanged += async (object sender, ValueChangedEventArgs e) =>
			{
				await save();
			};
			this.Children.Add(goalSlider);
			this.Children.Add(new SettingDividerSmall());

			// Setup the high/low alarm on the ambient temperature
			if (probe.Air != null && probe.Air.OverAlertC <= 0)
			{
				probe.Air.OverAlertC = upperWallBoundAirC;
			}

			underSlider = new TemperatureSlider(upperWallBoundAirC, lowWallBoundAirC, probe.Air != null ? probe.Air.UnderAlertC : 0, Melderio.AppResources.LowerAirTemp, true, false);
			overSlider = new TemperatureSlider(upperWallBoundAirC, lowWallBoundAirC, probe.Air != null ? probe.Air.OverAlertC : 0, Melderio.AppResources.UpperAirTemp, false, true);

			underSlider.ValueChanged += async (object sender, ValueChangedEventArgs e) =>
			{
				// Example: with the upper limit at 120, dragging the lower slider to 130 snaps it
				// back to 120 before saving; assigning Value may raise this handler again.
				if (e.NewValue > overSlider.Value)
				{
					underSlider.Value = overSlider.Value;
				}
				await save();
			};
			overSlider.ValueChanged += async (object sender, ValueChangedEventArgs e) =>
			{
				// Mirror of the lower-slider clamp: an upper value below the lower one is raised
				// to match it.
				if (e.NewValue < underSlider.Value)
				{
					overSlider.Value = underSlider.Value;
				}
				await save();
			};

			this.Children.Add(underSlider);
			this.Children.Add(new SettingDividerSmall());
			this.Children.Add(overSlider);
			this.Children.Add(new SettingDividerSmall());

			// Setup stall allert
			this.Children.Add(new Label
			{
				TextColor = Melderio.MelderioColor.DarkGrey,
				Margin = new Thickness(30, 20, 20, 0),
				HorizontalOptions = LayoutOptions.Start,
				Text = AppResources.Stall,
				FontSize = Melderio.MelderioFont.Small
			});
			// Set before Toggled is subscribed, so loading the current state does not trigger a
			// save.
			stallSwitch.IsToggled = this.Probe.Main.StallAlert;
			stallSwitch.Toggled += async (object sender, ToggledEventArgs e) =>
			{
				await save();
			};
			this.Children.Add(stallSwitch);
			this.Children.Add(new SettingDividerSmall());

			// Setup select a recipe
			this.Children.Add(recipeButton);
			recipeButton.Command = new Command(() =>
			{
				// The picker page receives this same probe object, so the changes it makes apply
				// to the sensors shown here.
				Navigation.PushAsync(new MeatPickerPage()
				{
					Request = new PickerRequest()
					{
						Probe = probe,
						ShowQuickstart = false,
						NumberToPop = 1
					}
				});
			});
			this.Children.Add(new SettingDividerSmall());

			// Setup the name entry field
			this.Children.Add(new Label
			{
				TextColor = Melderio.MelderioColor.DarkGrey,
				Margin = new Thickness(30, 20, 20, 0),
				HorizontalOptions = LayoutOptions.Start,
				Text = AppResources.EnterNameLabel,
				FontSize = Melderio.MelderioFont.Small,
			});

			// Update the name entry field	
			nameLabel.Text = probe.Main.Name ?? probe.Title;
			this.Children.Add(nameLabel);

			nameLabel.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(async () =>
				{
					// The prompt is prefilled with the current name; cancelling leaves the name
					// and the sensors untouched.
					var nameEntry = await UserDialogs.Instance.PromptAsync(AppResources.EnterNameLabel, null, null, null, probe.Main.Name);
					if (nameEntry.Ok)
					{
						probe.Main.Name = nameEntry.Text;
						// The label is set directly because save does not refresh it.
						nameLabel.Text = nameEntry.Text;
						await save();
					}
				})
			});

			this.VerticalOptions = LayoutOptions.StartAndExpand;
		}
	}
}
