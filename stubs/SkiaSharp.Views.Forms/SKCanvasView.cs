// Stands in for SkiaSharp.Views.Forms: SKCanvasView is a plain Forms view; whoever shows it (the
// phone stand-in) paints it through ISKCanvasViewController with a surface of its own.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public interface ISKCanvasViewController
    {
        void OnPaintSurface(SKPaintSurfaceEventArgs e);
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public enum SKTouchAction { Pressed, Moved, Released, Cancelled }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchAction ActionType { get; set; }
        public SKPoint Location { get; set; }
        public bool Handled { get; set; }
    }

    public class SKCanvasView : View, ISKCanvasViewController
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        // Nothing touches the view here, so Touch is never raised.
#pragma warning disable CS0067
        public event EventHandler<SKTouchEventArgs> Touch;
#pragma warning restore CS0067

        public bool EnableTouchEvents { get; set; }

        // No-op: there is no screen to redraw; each paint is asked for through ISKCanvasViewController.
        public void InvalidateSurface()
        {
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        void ISKCanvasViewController.OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            OnPaintSurface(e);
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color)
        {
            return new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
        }
    }
}
