/*
 * Draws a horizontal pill-shaped progress bar with SkiaSharp: a full-width rounded track in
 * BackgroundColor, overlaid by a rounded fill whose width is Progress times the view's width.
 * Changing any of the three bindable properties invalidates the surface so OnPaintSurface redraws.
 */
using System;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace Melderio
{
	public class ProgressBar : SKCanvasView
	{
		public ProgressBar ()
		{
			// The inherited view background is made transparent; the track colour comes from the
			// BackgroundColor declared below, which hides the inherited property.
			base.BackgroundColor = Color.Transparent;
		}

		public static BindableProperty BackgroundColorProperty = BindableProperty.Create("BackgroundColor", typeof(Color), typeof(ProgressBar), Color.Transparent, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) =>
		{
			(bindable as ProgressBar).InvalidateSurface();
		});

		public Color BackgroundColor
		{
			get
			{
				return (Color)GetValue(BackgroundColorProperty);
			}
			set
			{
				SetValue(BackgroundColorProperty, value);
			}
		}

		public static BindableProperty ProgressColorProperty = BindableProperty.Create("ProgressColor", typeof(Color), typeof(ProgressBar), Color.DarkGray, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) =>
		{
			(bindable as ProgressBar).InvalidateSurface();
		});

		public Color ProgressColor
		{
			get
			{
				return (Color)GetValue(ProgressColorProperty);
			}
			set
			{
				SetValue(ProgressColorProperty, value);
			}
		}

		/// <summary>
		/// Progress is a fraction of the width: 0 draws no fill and 1 fills the whole track; values
		/// outside that range are not clamped.
		/// </summary>
		public static BindableProperty ProgressProperty = BindableProperty.Create("Progress", typeof(double), typeof(ProgressBar), 0.0, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) =>
		{
			try
			{
				(bindable as ProgressBar).InvalidateSurface();
			}
			catch (Exception)
			{
			}
		});

		public double Progress
		{
			get
			{
				return (double)GetValue(ProgressProperty);
			}
			set
			{
				SetValue(ProgressProperty, value);
			}
		}

		protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
			base.OnPaintSurface(e);

			var canvas = e.Surface.Canvas;

			canvas.Clear();

			using var bgPaint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = BackgroundColor.ToSKColor()
			};
			using var progressPaint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = ProgressColor.ToSKColor()
			};

			var bounds = e.Info.Rect;

			var height = bounds.Height;
			// A corner radius of half the height makes both ends fully round; a 20-pixel-high bar
			// gets radius 10.
			var halfHeight = height / 2;

			using var path = new SKPath();

			path.AddRoundedRect(bounds, halfHeight, halfHeight);

			canvas.DrawPath(path, bgPaint);

			// Example: width 200 and Progress 0.35 move Right to Left + 70; the int cast truncates
			// any fraction.
			bounds.Right = (int)(bounds.Left + bounds.Width * Progress);

			// The path is reset so the track shape is not drawn again with the progress paint.
			path.Reset();
			path.AddRoundedRect(bounds, halfHeight, halfHeight);

			canvas.DrawPath(path, progressPaint);

			canvas.Flush();
		}
	}
}
