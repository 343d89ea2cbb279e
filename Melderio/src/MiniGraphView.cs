/*
 * Draws a small sparkline for one sensor on a SkiaSharp canvas. Setting Sensor raises a property
 * change, and that change asks for a repaint. Each paint draws a dashed grey line along the top
 * and shrinks the drawing area. It then lets ProbeGraph turn the sensor data into a filled path in
 * the sensor's color. A ringed status dot marks the last point.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Melderio
{
    public class MiniGraphView : SKCanvasView
    {

        MelderioSensor sensor;
        public MelderioSensor Sensor
        {
            get => sensor;
            set
            {
                sensor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Every property change, not only Sensor, triggers a repaint. Exceptions from
        /// InvalidateSurface are swallowed, as the existing note explains.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            try
            {
                InvalidateSurface();
            }
            catch
            {
                // Happens early on, until page has been constructed
            }
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            base.OnPaintSurface(e);

            var canvas = e.Surface.Canvas;
            SKRectI info = e.Info.Rect;

            canvas.Clear();

            // Draw horizontal lines across
            var greyPaint = new SKPaint
            {
                Style = SKPaintStyle.StrokeAndFill,
                Color = Color.Gray.ToSKColor(),
                StrokeWidth = 1
            };
            // Draws 15-pixel dashes every 30 pixels. Width 100 gives 100 / 30 = 3 dashes, at 0–15,
            // 30–45 and 60–75.
            for (int n = 0; n < info.Width / 30; n++)
            {
                canvas.DrawLine(n * 30, info.Top, n * 30 + 15, info.Top, greyPaint);
            }

            // Move in a little bit top and bottom so there's some padding signal
            info.Top += 3;
            info.Bottom -= 3;

            // Shrink horizontally by what the status circle takes up.
            const int statusPaintRadius = 3;
            const int strokeWeight = 2;
            // Each side is inset by 3 + 2 = 5 pixels, so a dot drawn at the last point stays
            // inside the view.
            info.Right -= statusPaintRadius + strokeWeight;
            info.Left += statusPaintRadius + strokeWeight;

            // The dashes are already drawn at this point, so a missing or empty sensor still shows
            // the top line.
            if (Sensor == null || Sensor.Data == null || Sensor.Data.Length == 0)
            {
                return;
            }
            var linePaint = new SKPaint
            {
                Color = Sensor.Color.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            // The path and the status dot both use the shrunk rectangle. MainPoints is read as one
            // row per point, with x in column 0 and y in column 1.
            var probe = new ProbeGraph(Sensor, null, info);

            var path = probe.BuildPath(info, probe.MainPoints);
            if (path != null)
            {
                canvas.DrawPath(path, linePaint);
            }

            // Draw the status circle at the last point
            var x = probe.MainPoints[probe.MainPoints.GetLength(0) - 1, 0];
            var y = probe.MainPoints[probe.MainPoints.GetLength(0) - 1, 1];
            int r = statusPaintRadius + strokeWeight;
            canvas.DrawCircle((float)(x - statusPaintRadius), (float)y, r * 2, linePaint);
            r = statusPaintRadius;
            linePaint.Color = Color.White.ToSKColor();
            canvas.DrawCircle((float)(x - statusPaintRadius), (float)y, r * 2, linePaint);

            canvas.Flush();
        }
    }
}
