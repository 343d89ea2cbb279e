/*
 * Draws a probe's air and main readings as two filled curves on a Skia canvas above a row of six
 * time labels, with no touch handling. Setting Probe fills the labels from the main reading's
 * elapsed time and requests a repaint. The paint handler draws the grid, then, only when a probe
 * is set, builds a ProbeGraph for the current surface size and fills both curves.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using Xamarin.Forms;

namespace Melderio
{
    public class ProbeGraphView : Grid
    {
        private readonly Label[] timeLabels = new Label[6];
        private readonly SKCanvasView graphs = new SKCanvasView();
        /// <summary>
        /// Rebuilt on each paint that has a probe; kept in a field but read only inside that paint.
        /// </summary>
        private ProbeGraph graphable;
        private MelderioProbe probe;

        public MelderioProbe Probe
        {
            get
            {
                return probe;
            }
            set
            {
                probe = value;
                var totalTime = Probe.Main.ElapsedTimeSpan();

                for (int i = 0; i < timeLabels.Length; i++)
                {
                    // Same split as the label columns: i sixths of the total, so 90 minutes gives
                    // 00:00, 00:15 up to 01:15.
                    var t = new TimeSpan((totalTime.Ticks / 6) * i);
                    timeLabels[i].Text = $"{t.Hours:00}:{t.Minutes:00}";
                }

                try
                {
                    graphs.InvalidateSurface();
                }
                catch { }

                OnPropertyChanged();
            }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            try
            {
                graphs.InvalidateSurface();
            }
            catch { }
        }

        private void drawGraph(SKCanvas canvas, SKRect rect, ProbeGraph graphable, double[,] pts, Color color)
        {
            if (pts == null) return;
            // using disposes the path and paint when the method returns; a null path skips
            // drawing.
            using var path = graphable.BuildPath(rect, pts);
            if (path == null) return;
            using var paint = new SKPaint()
            {
                Color = color.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            canvas.DrawPath(path, paint);
        }

        private void Graphs_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            using var paint = new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                Color = Color.FromHex("#d1d1d1").ToSKColor()
            };

            var canvas = e.Surface.Canvas;
            var rect = e.Info.Rect;

            // Clear with no colour leaves the canvas transparent, so the labels under it show
            // through around the curves.
            canvas.Clear();

            canvas.DrawLine(new SKPoint(0, rect.Top), new SKPoint(rect.Width, rect.Top), paint);

            for (int i = 0; i < 5; i++)
            {
                // Five vertical lines at 1/6 to 5/6 of the width separate the six label columns.
                canvas.DrawLine(new SKPoint(rect.Width / 6 * (i + 1), rect.Top), new SKPoint(rect.Width / 6 * (i + 1), rect.Bottom), paint);
            }

            // Without a probe only the grid is drawn, so a paint before Probe is set shows no
            // curves.
            if (probe != null)
            {
                graphable = new ProbeGraph(probe.Main, probe.Air, rect);
                drawGraph(canvas, rect, graphable, graphable.AirPoints, Color.FromRgba(0.3, 0.3, 0.3, 0.7));
                drawGraph(canvas, rect, graphable, graphable.MainPoints, Probe.Color.MultiplyAlpha(0.7));
            }

            canvas.Flush();
        }

        public ProbeGraphView()
        {
            var timeRow = new RelativeLayout();

            for (int i = 0; i < timeLabels.Length; i++)
            {
                timeLabels[i] = new Label()
                {
                    FontSize = 10,
                    TextColor = Color.FromHex("999999"),
                    HorizontalTextAlignment = TextAlignment.Center
                };
                int col = i;
                // Labels sit 5 units below the top of the row, each in a column one sixth of the
                // width wide; col keeps each lambda's own index.
                timeRow.Children.Add(timeLabels[col],
                    Constraint.RelativeToParent(arg => arg.Width / 6 * col),
                    Constraint.Constant(5),
                    Constraint.RelativeToParent(arg => arg.Width / 6),
                    Constraint.Constant(100));
            }

            graphs.PaintSurface += Graphs_PaintSurface;

            // Both go into the grid's first cell; the canvas is added second and so lies above the
            // labels.
            Children.Add(timeRow);
            Children.Add(graphs);
        }
    }
}
