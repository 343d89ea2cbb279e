/*
 * Turns the readings of a main sensor and an optional air sensor into screen coordinates inside an
 * SKRect, and builds filled, smoothed SkiaSharp paths from them. The constructor collects raw
 * timestamp/value pairs while tracking one X and Y range shared by both sensors. It then widens
 * that range to take in each sensor's Goal and scales both point sets into the rect. The lookup
 * methods map a screen X back to an interpolated value, an elapsed time or a screen Y, so callers
 * must pass X in that same scaled space.
 */
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace Melderio
{
    public class ProbeGraph
    {
        private MelderioSensor Main;
        private MelderioSensor Air;

        /// <summary>
        /// Each row is one reading, with X in column 0 and Y in column 1. After construction both
        /// columns hold screen coordinates.
        /// </summary>
        public double[,] MainPoints { get; set; }
        public double[,] AirPoints { get; set; }

        /// <summary>
        /// The bounds are shared by both sensors, so the two curves line up on the same axes.
        /// </summary>
        public double minX { get; set; }
        public double maxX { get; set; }

        public double minY { get; set; }
        public double maxY { get; set; }

        public ProbeGraph(MelderioSensor main, MelderioSensor air, SKRect rect)
        {
            // Each bound starts at the opposite extreme, so the first reading replaces it.
            minX = double.MaxValue;
            maxX = double.MinValue;

            minY = double.MaxValue;
            maxY = double.MinValue;

            Main = main;
            Air = air;

            MainPoints = UpdatePoints(main);

            if (air != null) {
                AirPoints = UpdatePoints(air);
            }

            // Lowers the bottom bound by 10 units so the lowest reading sits above the rect's
            // bottom edge. Example: readings from 20 to 60 give minY 10 and maxY 60, before the
            // goals are applied.
            minY -= 10;

            // Goals can only raise the top bound, so a goal above every reading still fits inside
            // the graph.
            if (main.Goal > maxY) {
                maxY = main.Goal;
            }

            if ((air != null) && (air.Goal > maxY)) {
                maxY = air.Goal;
            }

            // Scaling must wait until every bound is final, because both point sets use the same
            // min and max.
            MainPoints = ScalePoints(MainPoints, rect);

            if (air != null)
            {
                AirPoints = ScalePoints(AirPoints, rect);
            }
        }

        /// <summary>
        /// Copies each reading's Timestamp and Value and widens the shared bounds as it goes. A
        /// null Data gives an empty array.
        /// </summary>
        private double[,] UpdatePoints(MelderioSensor sensor)
        {
            var count = sensor.Data != null ? sensor.Data.Length : 0;
            var points = new double[count, 2];

            for (var i = 0; i < count; i++) { 
                points[i, 0] = sensor.Data[i].Timestamp;
                points[i, 1] = sensor.Data[i].Value;

                if (points[i, 0] < minX) {
                    minX = points[i, 0];
                }

                if (points[i, 0] > maxX) {
                    maxX = points[i, 0];
                }

                if (points[i, 1] < minY) {
                    minY = points[i, 1];
                }

                if (points[i, 1] > maxY) {
                    maxY = points[i, 1];
                }
            }

            return points;
        }

        /// <summary>
        /// Scales the points in place. For example, with minX=0, maxX=10 and a rect from 0 to 100
        /// wide, x=5 becomes 50; points that all share one x sit at the left edge. y is flipped so
        /// that higher values are drawn higher on screen.
        /// </summary>
        private double[,] ScalePoints(double[,] Points, SKRect rect)
        {
            for(var i = 0; i < Points.GetLength(0); i++)
            {
                var valueX = Points[i, 0];
                var valueY = Points[i, 1];

                valueX = (((valueX - minX) / Math.Max(maxX - minX, 1)) * (rect.Right - rect.Left)) + rect.Left;
                // Y needs no guard against a zero span: once any reading exists, the 10-unit drop
                // of minY keeps maxY - minY at 10 or more.
                valueY = (((valueY - minY) / (maxY - minY)) * (rect.Bottom - rect.Top)) + rect.Top;
                // Example with Top 0, Bottom 100, minY 10 and maxY 60: a reading of 35 scales to
                // 50 and stays at 50 after the flip, while 60 scales to 100 and flips to 0.
                valueY = rect.Bottom - valueY + rect.Top;

                Points[i, 0] = valueX;
                Points[i, 1] = valueY;
            }

            return Points;
        }

        /// <summary>
        /// Mirrors A through B and returns 2B - A. Example: A (2,4) around B (3,3) gives (4,2).
        /// </summary>
        public SKPoint ReflectedAround(SKPoint A, SKPoint B)
        {
            var difference = A - B;
            return B - difference;
        }

        /// <summary>
        /// Builds a closed area: from the rect's bottom-left corner up to the first point, along
        /// cubic curves through the points, down to the bottom below the last point, and back along
        /// the bottom. Returns null when there are no points or the array does not have two
        /// columns.
        /// </summary>
        public SKPath BuildPath(SKRect rect, double[,] pts)
        {
            if (pts.GetLength(0) == 0 || pts.GetLength(1) != 2)
                return null;

            var curve = new SKPath();

            // controlPoint holds the first control point for the next inner segment.
            SKPoint point = new SKPoint((float)pts[0, 0], (float)pts[0, 1]), controlPoint = point;

            curve.MoveTo(rect.Left, rect.Bottom);
            curve.LineTo(point);

            SKPoint prePoint;
            int i = 0;
            var ptsLen = pts.GetLength(0);

            for (i = 1; i < ptsLen; ++i)
            {
                prePoint = point;
                point = new SKPoint((float)pts[i, 0], (float)pts[i, 1]);
                var mid = new SKPoint((point.X + prePoint.X) / 2, (point.Y + prePoint.Y) / 2);

                // The first and last segments run all the way to the point itself. Inner segments
                // stop at the midpoint between neighbours. The next control point is prePoint
                // reflected around that midpoint, so adjoining curves share a tangent there.
                if (i == 1 || i == ptsLen - 1)
                {
                    curve.CubicTo(prePoint, mid, point);

                    controlPoint = point;
                }
                else
                {
                    curve.CubicTo(controlPoint, prePoint, mid);

                    controlPoint = ReflectedAround(prePoint, mid);
                }
            }

            // Dropping to the bottom below the last point and running back along the bottom closes
            // the shape so it can be filled.
            curve.LineTo(point.X, rect.Bottom);
            curve.LineTo(rect.Left, rect.Bottom);

            return curve;
        }

        /// <summary>
        /// Evaluates a quadratic Bézier with control p2 at parameter p, using two rounds of linear
        /// interpolation. p = 0 gives p1 and p = 1 gives p3.
        /// </summary>
        private SKPoint getPointOnQuad(
            SKPoint p1,
            SKPoint p2,
            SKPoint p3,
            double p)
        {
            double i1 = (p2.X - p1.X) * p + p1.X;
            double i2 = (p2.Y - p1.Y) * p + p1.Y;

            double i3 = (p3.X - p2.X) * p + p2.X;
            double i4 = (p3.Y - p2.Y) * p + p2.Y;

            return new SKPoint((float)((i3 - i1) * p + i1),(float)((i4 - i2) * p + i2));
        }

        /// <summary>
        /// Takes the first scaled point at or right of scaledX (skipping index 0) and blends the
        /// raw Values of that point and the one before it. The control point is their midpoint, so
        /// the quadratic comes out as plain linear interpolation. Example: values 20 and 30 at
        /// ratio 0.25 give 22.5. Returns 0 when data is missing or scaledX lies right of the last
        /// point.
        /// </summary>
        private double LookupTemp(double[,] Points, MelderioSensor sensor, double scaledX)
        {
            if (sensor?.Data == null || Points == null)
            {
                return 0;
            }

            for (var i = 0; i < sensor.Data.Length && i < Points.GetLength(0); i++) {
                // Example: neighbours at x 40 and 60 with scaledX 45 give ratio 1 - 15/20 = 0.25.
                if (Points[i, 0] >= scaledX && i > 0) {
                    var x0 = Points[i, 0];
                    var y0 = sensor.Data[i].Value;

                    var ratio = 1.0 - ((Points[i, 0] - scaledX) / (Points[i, 0] - Points[i - 1, 0]));

                    var x1 = Points[i - 1, 0];
                    var y1 = sensor.Data[i - 1].Value;

                    var x3 = (x0 + x1) / 2;
                    var y3 = (y0 + y1) / 2;

                    var point = getPointOnQuad(new SKPoint((float) x1, (float) y1), new SKPoint((float) x3, (float) y3), new SKPoint((float) x0, (float) y0), ratio);

                    return point.Y;
                }
            }

            return 0;
        }

        public double LookupMainTemp(double scaledX)
        {
            return LookupTemp(MainPoints, Main, scaledX);
        }

        public double LookupAirTemp(double scaledX)
        {
            return LookupTemp(AirPoints, Air, scaledX);
        }

        /// <summary>
        /// Gives the time elapsed since the first main reading at scaledX, as hh:mm:ss, treating
        /// Timestamps as milliseconds. Example: readings at 0, 60000 and 120000, with scaledX
        /// halfway between the last two, give 60000 + 30000 ms, shown as 00:01:30.
        /// </summary>
        public string LookupTime(double scaledX) {
            if (Main.Data != null && MainPoints != null) {
                for (var i = 0; i < Main.Data.Length && i < MainPoints.Length; i++) {
                    if (MainPoints[i, 0] >= scaledX && i > 0) {
                        var ratio = 1.0 - ((MainPoints[i, 0] - scaledX) / (MainPoints[i, 0] - MainPoints[i - 1, 0]));

                        var timeRange = Main.Data[i].Timestamp - Main.Data[i - 1].Timestamp;
                        var timeOffset = Main.Data[i - 1].Timestamp - Main.Data[0].Timestamp;
                        var elapsed = TimeSpan.FromMilliseconds((timeRange * ratio) + timeOffset);

                        return $"{elapsed.Hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
                    }
                }
            }

            return "00:00:00";
        }

        /// <summary>
        /// Works like LookupTemp but blends the scaled Y column, so it returns the curve's screen Y
        /// at scaledX, or 0 when nothing matches.
        /// </summary>
        private double LookupY(MelderioValue[] data, double[,] points, double scaledX)
        {
            if (data == null || points == null)
            {
                return 0;
            }

            for (var i = 0; i < data.Length && i < points.Length; i++)
            {
                if (points[i, 0] >= scaledX && i > 0)
                {
                    var x0 = points[i, 0];
                    var y0 = points[i, 1];

                    var ratio = 1.0 - ((points[i, 0] - scaledX) / (points[i, 0] - points[i - 1, 0]));

                    var x1 = points[i - 1, 0];
                    var y1 = points[i - 1, 1];

                    var x3 = (x0 + x1) / 2;
                    var y3 = (y0 + y1) / 2;

                    var point = getPointOnQuad(new SKPoint((float)x1, (float)y1), new SKPoint((float)x3, (float)y3), new SKPoint((float)x0, (float)y0), ratio);

                    return point.Y;
                }
            }

            return 0;
        }

        public double LookupYMain(double scaledX) {
            return LookupY(Main.Data, MainPoints, scaledX);
        }

        /// <summary>
        /// Air may be null; the ?. then passes a null Data, and the result is 0.
        /// </summary>
        public double LookupYAir(double scaledX) {
            return LookupY(Air?.Data, AirPoints, scaledX);
        }
    }
}
