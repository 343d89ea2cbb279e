// Stands in for Xam.Plugin.Media (Plugin.Media): the phone's camera and gallery. The phone
// stand-in (stubs/Phone) sets CrossMedia.Current; the default has no camera and no gallery.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Medium }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public bool SaveToAlbum { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; }
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; }
    }

    // A photo the phone took or picked, as an image file.
    public class MediaFile
    {
        readonly string path;

        public MediaFile(string path)
        {
            this.path = path;
        }

        // The file is taken as it stands: the phone stand-in gives photos already upright.
        public Stream GetStreamWithImageRotatedForExternalStorage()
        {
            return File.OpenRead(path);
        }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; set; } = new NoMedia();

        class NoMedia : IMedia
        {
            public Task<bool> Initialize() => Task.FromResult(true);
            public bool IsCameraAvailable => false;
            public bool IsTakePhotoSupported => false;
            public bool IsPickPhotoSupported => false;
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Task.FromResult<MediaFile>(null);
            public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Task.FromResult<MediaFile>(null);
        }
    }
}
