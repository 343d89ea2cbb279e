/*
 * Pairs a main sensor with an optional air sensor under one session and exposes the main sensor's
 * display values. UpdateFromRecipe copies the recipe's title and final temperature to the main
 * sensor, and sets air alerts one AirAlertWindow below and above the cooking temperature. It then
 * caches the session and sends each sensor to the cloud, logging any exception instead of
 * rethrowing it.
 */
using System;
using System.Threading.Tasks;
using Melderio;
using Newtonsoft.Json;
using SkiaSharp;
using Xamarin.Forms;

namespace Melderio
{
	public class MelderioProbe
	{
		public MelderioSensor Main;
		public MelderioSensor Air;
		public MelderioSession Session;

		public Color Color
		{
			get { return this.Main.Color; }
		}

		public double Goal
		{
			get
			{
				return this.Main.Goal;
			}
		}

		public double LastValue
		{
			get
			{
				return this.Main.Last.Value;
			}
		}

		public double MaxValue
		{
			get
			{
				return this.Main.Max;
			}
		}

		public string Logo
		{
			get
			{
				return this.Main.Logo;
			}
		}

		public string Title
		{
			get
			{
				return this.Main.Title;
			}
		}

		public async Task UpdateFromRecipe(MelderioRecipe recipe)
		{
			try
			{
				this.Main.Name = recipe.Title;
				this.Main.SetGoal(recipe.FinalTemp);

				this.Main.SyncUserSettings();

				if (this.Air != null)
				{
					this.Air.UnderAlertC = recipe.CookingTemp - MelderioSensor.AirAlertWindow;
					this.Air.UnderAlertNotified = 0;
					this.Air.OverAlertC = recipe.CookingTemp + MelderioSensor.AirAlertWindow;
					this.Air.OverAlertNotified = 0;
					this.Air.SyncUserSettings();
				}

				// Caching runs before the cloud calls, so the local copy keeps the new values even
				// if an upload then fails.
				Session.Cache();

				await MelderioCloud.EditSensor(Session.SessionID, this.Main);
				if (this.Air != null)
				{
					await MelderioCloud.EditSensor(Session.SessionID, this.Air);
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine($"edit sensor failed {ex.Message}");
			}
		}
	}	
}
