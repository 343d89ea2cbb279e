// Stands in for Xamarin.FFImageLoading, .Forms and .Transformations: CachedImage is a plain Forms
// view holding what the app sets on it; no image is loaded, drawn or cached here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using FFImageLoading.Cache;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Cache
{
    public enum CacheType { All }
}

namespace FFImageLoading.Work
{
    public interface ITransformation
    {
    }
}

namespace FFImageLoading.Transformations
{
    public class CircleTransformation : ITransformation
    {
    }

    public class RoundedTransformation : ITransformation
    {
        public RoundedTransformation(double radius, double cropWidthRatio)
        {
        }
    }
}

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        // No-ops: the image cache these clear does not exist here.
        public Task InvalidateCacheEntryAsync(string key, CacheType cacheType) => Task.CompletedTask;

        public void InvalidateMemoryCache()
        {
        }

        public Task InvalidateDiskCacheAsync() => Task.CompletedTask;
    }
}

namespace FFImageLoading.Forms
{
    public class CachedImage : View
    {
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
        public ImageSource LoadingPlaceholder { get; set; }
        public ImageSource ErrorPlaceholder { get; set; }
        public List<ITransformation> Transformations { get; set; } = new List<ITransformation>();
        public TimeSpan? CacheDuration { get; set; }
        public bool DownsampleToViewSize { get; set; }
        public double DownsampleHeight { get; set; }
        public bool DownsampleUseDipUnits { get; set; }
        public bool? FadeAnimationEnabled { get; set; }
        public bool? BitmapOptimizations { get; set; }
        // Run by whoever loads the image (on a phone, its renderer) when loading ends.
        public ICommand FinishCommand { get; set; }

        // No-op: nothing loads images here.
        public void ReloadImage()
        {
        }
    }
}
