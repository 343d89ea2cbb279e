/*
 * Takes a photo with the camera or picks one from the gallery and copies it to a temporary JPEG
 * file. It also keeps a StackLayout of CachedImage children in step with a list of picture paths
 * or URLs. TakeOrPick returns the temp path for the caller to use as a picture source.
 * RemoveMissing drops images whose source is no longer listed, and ContainsImage tells whether a
 * source is already shown; both match the FileImageSource file or UriImageSource URI text exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SkiaSharp;
using Xamarin.Forms;

using Image =  Xamarin.Forms.Image;
namespace Melderio
{
	public static class ImageUtil
	{
		/// <summary>
		/// Returns null when the media plugin reports the chosen action as unsupported or no file
		/// comes back, for example when the user cancels; take selects the camera, otherwise the
		/// gallery.
		/// </summary>
		public static async Task<string> TakeOrPick(string filename, bool take = true){
			// Initialize must finish before the availability flags below are read.
			await CrossMedia.Current.Initialize ();
			MediaFile file = null;
			if (take) {
				if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported) {
					return null;
				}
				file = await CrossMedia.Current.TakePhotoAsync (new Plugin.Media.Abstractions.StoreCameraMediaOptions {
					Directory = "Melderio",
					Name = filename+".jpg",
					SaveToAlbum = true,
					PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
					CompressionQuality=90
				});
			}else{
				if (!CrossMedia.Current.IsPickPhotoSupported) {
					return null;
				}
				file = await CrossMedia.Current.PickPhotoAsync (new Plugin.Media.Abstractions.PickMediaOptions {
					PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
					CompressionQuality=90
				});
			}
			if (file != null) {
				var stream=file.GetStreamWithImageRotatedForExternalStorage ();
				// The temp name gets .jpg appended, so the copy lands in a new file beside the one
				// GetTempFileName itself creates.
				var path = string.Format ("{0}.jpg", Path.GetTempFileName ());
				var output = File.Create (path);
				stream.CopyTo (output);
				output.Close ();
				stream.Close ();
				return path;
			}
			return null;
		}

		/// <summary>
		/// Removes images whose file or URL is not in pictures. Children that are not CachedImage,
		/// such as the upload spinner, and images with other source types are kept.
		/// </summary>
		public static void RemoveMissing(StackLayout layout, string[] pictures){
			// Removal is deferred to a second loop because changing Children while enumerating it
			// would break the enumeration.
			var deleteImages = new System.Collections.Generic.List<CachedImage> ();
			foreach(var image in layout.Children.OfType<CachedImage>()){
				string url=null;
				if(image.Source is FileImageSource){
					url = ((FileImageSource)image.Source).File;
				}
				if(image.Source is UriImageSource){
					url = ((UriImageSource)image.Source).Uri.ToString();
				}
				if (url != null) {
					var included = false;
					// Matching is exact and case-sensitive: with pictures {"a.jpg"}, an image
					// showing "a.jpg" stays and one showing "b.jpg" is removed.
					foreach(var picture in pictures){
						if (picture.Equals (url)) {
							included = true;
						}
					}
					if(!included){
						deleteImages.Add (image);
					}
				}
			}
			foreach(var m in deleteImages){
				layout.Children.Remove (m);
			}
		}

		/// <summary>
		/// Skips children that are not exactly CachedImage.
		/// </summary>
		public static bool ContainsImage(StackLayout layout, string url){
			foreach(var m in layout.Children){
				if(m.GetType().Equals(typeof(CachedImage))){
					CachedImage image = (CachedImage)m;
					if(image.Source is FileImageSource && ((FileImageSource)image.Source).File.Equals(url)){
						return true;
					}
					if(image.Source is UriImageSource && ((UriImageSource)image.Source).Uri.ToString().Equals(url)){
						return true;
					}
				}
			}
			return false;
		}
	}
}
