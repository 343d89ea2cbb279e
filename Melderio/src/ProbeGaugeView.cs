/*
 * Draws a probe gauge: a large ring whose coloured arc shows a temperature as a share of the
 * probe's goal, flanked by two smaller discs for air temperature and elapsed time, over a white
 * lower half. The constructor builds each disc as a Grid that stacks an SKCanvasView under a
 * RelativeLayout holding a value label and a caption label, then places the discs with constraints
 * relative to this layout. Update fills the labels, shows or fades the air disc, and invalidates
 * the canvases so their PaintSurface handlers redraw. While Touching, the labels take the caller's
 * MainTemp, AirTemp and Time; otherwise they read Probe. Probe must be set before the ring paints
 * or before Update runs without Touching, because both read it without a null check.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Melderio
{
    public class ProbeGaugeView : RelativeLayout
    {
        /// <summary>
        /// When set and not Touching, the ring and main label use Probe.MaxValue instead of
        /// Probe.LastValue, and the air disc is hidden.
        /// </summary>
        public bool ShowMax { get; set; }
        /// <summary>
        /// MainTemp, AirTemp and Time are read only while Touching, so the caller fills them before
        /// calling Update.
        /// </summary>
        public double MainTemp;
        public double AirTemp;
        public string Time;

        /// <summary>
        /// Flipped by a tap on the main ring. When set and not Touching, the label shows Probe.Goal
        /// and the ring is drawn full.
        /// </summary>
        bool showGoalTemp;
        /// <summary>
        /// Selects the caller-supplied fields over Probe, both in Update and in the ring's arc.
        /// </summary>
        public bool Touching;

        MelderioProbe probe;

        public MelderioProbe Probe
        {
            set
            {
                probe = value;
            }
            get
            {
                return probe;
            }
        }

        readonly Label tempLabel;
        readonly Label airTempLabel;
        readonly Label timeLabel;
        readonly Label tempBubbleLabel;
        readonly Label airTempBubbleLabel;
        readonly Label timeBubbleLabel;
        readonly SKCanvasView mainTempCircle;
        readonly SKCanvasView airTempCircle;
        readonly Grid airTempCircleGrid;
        readonly SKCanvasView timeCircle;

        /// <summary>
        /// Because this is async void and awaits fade animations, callers cannot wait for it. A
        /// later call can start while an earlier one is still fading, and each branch checks
        /// IsVisible at the moment it runs.
        /// </summary>
        public async void Update()
        {

            // While Touching, all three labels come from the caller's fields and the air disc is
            // always shown, whatever ShowMax is.
            if (Touching)
            {
                tempLabel.Text = MelderioValue.Formatted(MainTemp);
                tempBubbleLabel.Text = AppResources.Actual.ToUpperInvariant();

                try
                {
                    airTempLabel.Text = MelderioValue.Formatted(AirTemp);
                    airTempCircle.InvalidateSurface();

                    timeLabel.Text = Time;
                    timeCircle.InvalidateSurface();
                }
                catch
                {

                }

                // IsVisible is set before fading in so the animation can be seen.
                if (!airTempCircleGrid.IsVisible)
                {
                    airTempCircleGrid.IsVisible = true;
                    await airTempCircleGrid.FadeTo(1);
                }
            }
            else
            {
                // The main label picks, in order: the goal when showGoalTemp is set, else the
                // maximum when ShowMax is set, else the last reading.
                if (!showGoalTemp)
                {
                    tempLabel.Text = MelderioValue.Formatted(ShowMax ? Probe.MaxValue : Probe.LastValue);

                    if (ShowMax)
                    {
                        tempBubbleLabel.Text = AppResources.Max.ToUpperInvariant();
                    }
                    else
                    {
                        tempBubbleLabel.Text = AppResources.Actual.ToUpperInvariant();
                    }
                }
                else
                {
                    tempLabel.Text = MelderioValue.Formatted(Probe.Goal);
                    tempBubbleLabel.Text = AppResources.GoalText.ToUpperInvariant();
                }

                if (!ShowMax)
                {
                    // The disc is made visible first and then faded to full opacity. This undoes
                    // an earlier fade to 0 made while ShowMax was on.
                    if (!airTempCircleGrid.IsVisible)
                    {
                        airTempCircleGrid.IsVisible = true;
                        await airTempCircleGrid.FadeTo(1);

                    }

                    // Reads the latest air sample, or "--°" while the probe has no air reading.
                    airTempLabel.Text = Probe.Air?.Last != null ? MelderioValue.Formatted(Probe.Air.Last.Value) : "--°";
                }
                // With ShowMax, the air disc fades out first and is hidden only after its opacity
                // reaches 0, so the max view shows only the ring and the time disc.
                if (airTempCircleGrid.IsVisible && ShowMax)
                {
                    await airTempCircleGrid.FadeTo(0);
                    airTempCircleGrid.IsVisible = false;

                }

                // Elapsed time always comes from Probe.Main here, whatever ShowMax or the goal
                // toggle is.
                timeLabel.Text = Probe.Main.ElapsedTime();
            }
            try
            {
                // This queues MainTempCircle_PaintSurface, which reads the same Touching, ShowMax
                // and showGoalTemp state to size the arc.
                mainTempCircle.InvalidateSurface();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Draws the ring in three passes: the coloured arc clockwise from the top, then the rest
        /// of the circle in a dark colour starting where the arc ends, then a white disc filling
        /// the inside.
        /// </summary>
        void MainTempCircle_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;

            SKRectI rect = e.Info.Rect;

            canvas.Clear();
            // The 10 px inset keeps the 16 px stroke inside the canvas, since the stroke straddles
            // the path by 8 px on each side.
            rect.Inflate(-10, -10);
            var strokeWidth = 16;
            var paint = new SKPaint
            {
                IsAntialias = true,
                Color = Probe.Color.ToSKColor(),
                StrokeWidth = strokeWidth,
                Style = SKPaintStyle.Stroke

            };

            // A full coloured ring is drawn when the reading is at or above the goal, or while the
            // goal itself is shown. While Touching, the arc follows the caller's MainTemp.
            var sweepAngle = 360;
            var shownTemp = Touching ? MainTemp : ShowMax ? Probe.MaxValue : Probe.LastValue;

            // Worked example: Goal 90 and shownTemp 45 give 45 / 90 * 360 = 180 degrees. The
            // coloured arc then covers the right half, and the dark remainder starts at 90 degrees
            // for the other 180.
            if (Probe.Goal > shownTemp && (Touching || !showGoalTemp))
            {
                //scaling the circle slice to current temp
                sweepAngle = (int)(((float)(shownTemp / Probe.Goal)) * 360);
            }

            //draw current temp slice
            SKPath path = new SKPath();
            path.AddArc(rect, -90, sweepAngle);
            canvas.DrawPath(path, paint);

            // remainingAngle is 0 when the ring is full.
            int remainingAngle = 360 - sweepAngle;

            //draw remaining temp slice
            paint = new SKPaint
            {
                Color = Color.FromHex("#292929").ToSKColor(),
                StrokeWidth = strokeWidth,
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };

            path = new SKPath();
            path.AddArc(rect, sweepAngle - 90, remainingAngle);
            canvas.DrawPath(path, paint);

            //fill in circle
            rect.Inflate(-strokeWidth / 2, -strokeWidth / 2);
            SKPoint center = new SKPoint(rect.MidX, rect.MidY);
            canvas.DrawCircle(center, rect.Width / 2, new SKPaint
            {
                Color = Color.White.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            });


            canvas.Flush();
        }

        /// <summary>
        /// Shared by the air and time discs. It draws a translucent grey disc at full size, then a
        /// white disc whose radius is 10 smaller, leaving a 10 px grey rim. Width alone sets both
        /// radii, which relies on the square 65 by 65 constraint.
        /// </summary>
        void DetailCircle_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            var info = e.Info;

            SKRectI rect = info.Rect;
            SKPoint center = new SKPoint(rect.MidX, rect.MidY);

            canvas.Clear();
            var paint = new SKPaint
            {
                Color = Color.FromRgba(0.3, 0.3, 0.3, 0.7).ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };

            canvas.DrawCircle(center, info.Width / 2, paint);

            rect.Inflate(-10, -10);

            paint.Color = Color.White.ToSKColor();

            canvas.DrawCircle(center, rect.Width / 2, paint);
            canvas.Flush();
        }


        /// <summary>
        /// Fills the whole canvas white. Because the layout places it over its lower half, its top
        /// edge runs through the centre of the main ring.
        /// </summary>
        void WhiteRect_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            var info = e.Info;

            var paint = new SKPaint
            {
                Color = Color.White.ToSKColor(),
                Style = SKPaintStyle.Fill
            };

            canvas.Clear();

            canvas.DrawRect(info.Rect, paint);

            canvas.Flush();
        }

        public ProbeGaugeView()
        {
            tempLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = 32,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("454545"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            airTempLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("454545"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            timeLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("454545"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            //bubble labels
            tempBubbleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Start,
                FontSize = 12,
                TextColor = Color.FromHex("454545"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            airTempBubbleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Start,
                Text = AppResources.Air.ToUpperInvariant(),
                FontSize = 8,
                TextColor = Color.FromHex("454545"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            timeBubbleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Start,
                Text = AppResources.Time.ToUpperInvariant(),
                FontSize = 8,
                TextColor = Color.FromHex("454545"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            mainTempCircle = new SKCanvasView();
            airTempCircle = new SKCanvasView();
            airTempCircleGrid = new Grid();
            timeCircle = new SKCanvasView();

            mainTempCircle.PaintSurface += MainTempCircle_PaintSurface;

            /*Main temp circle start*/
            var mainTempCircleGrid = new Grid();
            RelativeLayout labelLayout = new RelativeLayout();

            // A tap anywhere on the ring flips between the goal and the current reading, and the
            // view refreshes at once.
            mainTempCircleGrid.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    showGoalTemp = !showGoalTemp;
                    Update();
                })
            });

            // Both children go in cell 0,0, so the labels overlay the drawn ring.
            mainTempCircleGrid.Children.Add(mainTempCircle, 0, 0);
            mainTempCircleGrid.Children.Add(labelLayout, 0, 0);

            labelLayout.Children.Add(tempLabel,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((arg) => arg.Width),
                Constraint.RelativeToParent((arg) => arg.Height));

            labelLayout.Children.Add(
                        tempBubbleLabel,
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((arg) =>
                        {
                            // The caption sits in the bottom 30% of its disc. For the 128-high
                            // ring it starts at 89.6 and is 38.4 high.
                            return arg.Height - ((arg.Height) * 0.3);
                        }),
                        Constraint.RelativeToParent((arg) => arg.Width),
                        Constraint.RelativeToParent((arg) => arg.Height * 0.3)
                        );
            /*Main temp circle end*/

            /*Air temp circle start*/
            airTempCircle.PaintSurface += DetailCircle_PaintSurface;

            // Starts hidden. Update shows it when Touching, or when ShowMax is off.
            airTempCircleGrid.IsVisible = false;

            RelativeLayout airTempLayout = new RelativeLayout();

            airTempCircleGrid.Children.Add(airTempCircle);
            airTempCircleGrid.Children.Add(airTempLayout, 0, 0);

            airTempLayout.Children.Add(airTempLabel,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((arg) => arg.Width),
                Constraint.RelativeToParent((arg) => arg.Height));

            airTempLayout.Children.Add(
                        airTempBubbleLabel,
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((arg) =>
                        {
                            return arg.Height - ((arg.Height) * 0.3);
                        }),
                        Constraint.RelativeToParent((arg) => arg.Width),
                        Constraint.RelativeToParent((arg) => arg.Height * 0.3)
                        );
            /*Air temp circle end*/

            /*Time circle start*/
            timeCircle.PaintSurface += DetailCircle_PaintSurface;

            var timeCircleGrid = new Grid();
            RelativeLayout timeLabelLayout = new RelativeLayout();

            timeCircleGrid.Children.Add(timeCircle, 0, 0);
            timeCircleGrid.Children.Add(timeLabelLayout, 0, 0);

            timeLabelLayout.Children.Add(timeLabel,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((arg) => arg.Width),
                Constraint.RelativeToParent((arg) => arg.Height));

            timeLabelLayout.Children.Add(
                        timeBubbleLabel,
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((arg) =>
                        {
                            return arg.Height - ((arg.Height) * 0.3);
                        }),
                        Constraint.RelativeToParent((arg) => arg.Width),
                        Constraint.RelativeToParent((arg) => arg.Height * 0.3)
                        );

            /*Time circle end*/

            //middle line
            var whiteRect = new SKCanvasView();
            whiteRect.PaintSurface += WhiteRect_PaintSurface;

            // The white canvas spans the full width and the lower half of the height.
            Children.Add(
            whiteRect,
            Constraint.Constant(0),
            Constraint.RelativeToParent((arg) =>
            {
                return arg.Height / 2;
            }),
            Constraint.RelativeToParent((arg) => arg.Width),
            Constraint.RelativeToParent((arg) =>
            {
                return arg.Height / 2;
            })
            );

            // The 128 square ring is centred on the layout's midpoint. For a 400 by 300 layout,
            // its origin is (136, 86).
            Children.Add(
                        mainTempCircleGrid,
                        Constraint.RelativeToParent((arg) =>
                        {
                            return arg.Width / 2 - 64;
                        }),
                        Constraint.RelativeToParent((arg) =>
                        {
                            return arg.Height * 0.5 - 64;
                        }),
                        Constraint.Constant(128),
                        Constraint.Constant(128)
                        );

            // The 65 square discs sit 80 to either side of the centre and lower down. At 400 by
            // 300, the air disc starts at (248, 148), so it overlaps the white lower half.
            Children.Add(
                        airTempCircleGrid,
                        Constraint.RelativeToParent((arg) =>
                        {
                            return arg.Width / 2 - 32 + 80;
                        }),
                        Constraint.RelativeToParent((arg) =>
                        {
                            return arg.Height * 0.6 - 32;
                        }),
                        Constraint.Constant(65),
                        Constraint.Constant(65)
                        );
            // Mirror of the air disc on the left: at 400 by 300 it starts at (88, 148).
            Children.Add(
            timeCircleGrid,
            Constraint.RelativeToParent((arg) =>
            {
                return arg.Width / 2 - 32 - 80;
            }),
            Constraint.RelativeToParent((arg) =>
            {
                return arg.Height * 0.6 - 32;
            }),
            Constraint.Constant(65),
            Constraint.Constant(65));
        }
    }
}
