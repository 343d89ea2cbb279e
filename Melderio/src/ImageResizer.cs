using System;
using System.Threading.Tasks;
using Android.Graphics;
using System.IO;

namespace Melderio
{
    public static class ImageResizer
    {
        /// <summary>
        /// Runs synchronously despite the async signature, so the returned task is already complete
        /// when the caller gets it.
        /// </summary>
        public static async Task<byte[]> ResizeImage(Byte[] imageData, int longEdge)
        {
            return ResizeImageAndroid(imageData, longEdge);
        }

        /// <summary>
        /// Returns a power of two; for a 4000x3000 image and 1000x1000 requested, halves are
        /// 2000x1500, giving 2 because 1500/2 &lt; 1000.
        /// </summary>
        public static int calculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image
            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;

            // Images already within the requested size keep a sample size of 1 and are decoded at
            // full resolution.
            if (height > reqHeight || width > reqWidth) {
                int halfWidth = width / 2;
                int halfHeight = height / 2;

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ((halfHeight / inSampleSize) >= reqHeight
                        && (halfWidth / inSampleSize) >= reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return inSampleSize;
        }

        public static byte[] ResizeImageAndroid(byte[] imageData, int longEdge)
        {
            // Get the dimensions of the original bitmap
            BitmapFactory.Options options = new BitmapFactory.Options();
            // First pass reads only the dimensions into options, so no pixel memory is allocated.
            options.InJustDecodeBounds = true;
            BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);

            // Calculate inSampleSize
            options.InSampleSize = calculateInSampleSize(options, longEdge, longEdge);

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            // The long edge is only approximated: sampling stops at powers of two, so the result
            // can be up to twice longEdge.
            Bitmap resizedBitmap = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);
            using (MemoryStream ms = new MemoryStream()) {
                // Output is always JPEG at quality 92, whatever the input format.
                resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 92, ms);
                return ms.ToArray();
            }
        }
    }
}
