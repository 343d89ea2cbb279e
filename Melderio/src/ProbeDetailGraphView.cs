/*
 * Draws a probe's main and air readings as two filled curves on a Skia canvas, with six time
 * labels underneath and a touch marker. Setting Probe fills the labels from the main reading's
 * elapsed time and asks for a repaint. Each repaint builds a fresh ProbeGraph for the current
 * canvas size and stores it in Graphable. Touch events record the touched point and a touching
 * flag that the paint handler reads to put a ring on each curve at the touched x. The matching
 * begin, move and end events are raised to listeners.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Melderio
{
    public class ProbeDetailGraphView : Grid
    {
        private readonly SKCanvasView graphRect = new SKCanvasView();
        /// <summary>
        /// One label per sixth of the width; the count 6 also sets the tick division in the Probe
        /// setter and the column width in the constructor, so they must change together.
        /// </summary>
        private readonly Label[] timeLabels = new Label[6];
        private MelderioProbe probe;
        /// <summary>
        /// Last touch location, read by the paint handler only while touching is true.
        /// </summary>
        private SKPoint touched;
        private bool touching;

        /// <summary>
        /// Replaced on every paint, so it matches the last canvas size; a value set from outside is
        /// overwritten at the next repaint.
        /// </summary>
        public ProbeGraph Graphable
        {
            get; set;
        }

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
                    // Label i shows i sixths of the total time: for 3 hours each step is 30
                    // minutes, giving 00:00, 00:30 up to 02:30, and the end of the last sixth has
                    // no label.
                    var t = new TimeSpan((totalTime.Ticks / 6) * i);
                    timeLabels[i].Text = $"{t.Hours:00}:{t.Minutes:00}";
                }

                graphRect.InvalidateSurface();
                OnPropertyChanged();
            }
        }

        public event GraphTouchesBeganHandler GraphTouchesBegan;
        public event GraphTouchesMovedHandler GraphTouchesMoved;
        public event GraphTouchesEndedHandler GraphTouchesEnded;

        public ProbeDetailGraphView()
        {
            graphRect.PaintSurface += GraphRect_PaintSurface;
            graphRect.Touch += GraphRect_Touch;
            graphRect.EnableTouchEvents = true;

            var timeRow = new RelativeLayout();

            for (int i = 0; i < timeLabels.Length; i++)
            {
                timeLabels[i] = new Label()
                {
                    FontSize = 10,
                    TextColor = Color.FromHex("#999999"),
                    HorizontalTextAlignment = TextAlignment.Center
                };
                int col = i;
                // Each label takes a column one sixth of the parent width, starting at col sixths;
                // col copies i so each lambda keeps its own index rather than the loop's final
                // value.
                timeRow.Children.Add(timeLabels[col],
                    Constraint.RelativeToParent(arg => arg.Width / 6 * col),
                    Constraint.RelativeToParent(arg => 0),
                    Constraint.RelativeToParent(arg => arg.Width / 6),
                    Constraint.Constant(100));
            }

            Children.Add(timeRow, 0, 0);
            // Both share cell 0,0; the canvas, added last, sits above the labels.
            Children.Add(graphRect, 0, 0);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            // Every property change, including layout ones raised by the base view, leads to a
            // repaint; any exception from the request is swallowed.
            base.OnPropertyChanged(propertyName);

            try
            {
                graphRect.InvalidateSurface();
            }
            catch { }
        }

        private void drawGraph(SKCanvas canvas, SKRect rect, ProbeGraph graphable, double[,] pts, SKColor color)
        {
            // A missing point set or a path that can't be built leaves that series undrawn without
            // an error.
            if (pts == null) return;
            var path = graphable.BuildPath(rect, pts);
            if (path == null) return;
            var paint = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = color,
                IsAntialias = true
            };
            canvas.DrawPath(path, paint);
        }

        private void GraphRect_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            var rect = e.Info.Rect;
            // Rebuilt with the current pixel rect so the curves scale to the surface on every
            // paint.
            Graphable = new ProbeGraph(probe.Main, probe.Air, rect);

            canvas.Clear();
            canvas.DrawRect(rect, new SKPaint()
            {
                Color = Color.White.ToSKColor(),
                Style = SKPaintStyle.Fill
            });

            var paint = new SKPaint()
            {
                Color = Color.FromHex("#d1d1d1").ToSKColor(),
                Style = SKPaintStyle.Stroke
            };

            canvas.DrawLine(new SKPoint(0, 0), new SKPoint(rect.Width, 0), paint);

            // Five vertical lines at 1/6 to 5/6 of the width mark the borders between the six
            // label columns.
            for (int i = 0; i < 5; i++)
            {
                canvas.DrawLine(new SKPoint(rect.Width / 6 * (i + 1), 0), new SKPoint(rect.Width / 6 * (i + 1), rect.Bottom), paint);
            }

            var grey = Color.FromRgba(0.3, 0.3, 0.3, 0.7).ToSKColor();

            // Air is drawn first so the main curve lies over it; both use 70% alpha so overlaps
            // still show the air shape.
            drawGraph(canvas, rect, Graphable, Graphable.AirPoints, grey);
            drawGraph(canvas, rect, Graphable, Graphable.MainPoints, Probe.Color.MultiplyAlpha(0.7).ToSKColor());

            if (touching)
            {
                var point = new SKPoint(touched.X, touched.Y);
                int r = 4;
                int borderWidth = 2;
                // The marker sits on the main curve at the touched x; the touch's own y is not
                // used.
                double y = Graphable.LookupYMain(point.X);

                // Outer disc of radius (4+2)*2 = 12 in the probe colour, then a white disc of
                // radius 4*2 = 8, leaving a 4 pixel coloured ring.
                r += borderWidth;
                canvas.DrawCircle(point.X, (float)y, r * 2, new SKPaint()
                {
                    Color = Probe.Color.ToSKColor(),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                });
                r = r - borderWidth;
                canvas.DrawCircle(point.X, (float)y, r * 2, new SKPaint()
                {
                    Color = Color.White.ToSKColor(),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                });

                // Same ring on the air curve in grey; r is back to 4 after the previous step, so
                // the radii are again 12 and 8.
                y = Graphable.LookupYAir(point.X);
                r += borderWidth;
                canvas.DrawCircle(point.X, (float)y, r * 2, new SKPaint()
                {
                    Color = grey,
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                });
                r = r - borderWidth;
                canvas.DrawCircle(point.X, (float)y, r * 2, new SKPaint()
                {
                    Color = Color.White.ToSKColor(),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                });
            }
            canvas.Flush();
        }

        private void GraphRect_Touch(object sender, SKTouchEventArgs e)
        {
            if (e.ActionType == SKTouchAction.Pressed)
            {
                touched = e.Location;
                touching = true;
                graphRect.InvalidateSurface();
                GraphTouchesBegan?.Invoke(touched);
                // Marking Pressed and Moved as handled keeps the view receiving the rest of the
                // gesture.
                e.Handled = true;
            }
            else if (e.ActionType == SKTouchAction.Moved)
            {
                touched = e.Location;
                touching = true;
                graphRect.InvalidateSurface();
                GraphTouchesMoved?.Invoke(touched);
                e.Handled = true;
            }
            else if (e.ActionType == SKTouchAction.Released || e.ActionType == SKTouchAction.Cancelled)
            {
                // Clearing the flag and repainting removes the markers; the release is not marked
                // handled.
                touching = false;
                graphRect.InvalidateSurface();
                GraphTouchesEnded?.Invoke();
            }

        }
    }
}
