/*
 * Shrinks a photo's bytes into a portrait JPEG no larger than 800 pixels on either side.
 * ProcessImage decodes the bytes, turns landscape images by -90 degrees, scales them down and
 * compresses them at quality 85. Each step recycles the bitmap it replaces. On empty input, an
 * undecodable image or any exception, the original bytes come back unchanged.
 */
using Android.Graphics;
using System.IO;

namespace Tempores.Android.Services
{
    public class ImageProcessingService
    {
        private const int MAX_SIZE = 800;
        private const int JPEG_QUALITY = 85;

        public byte[] ProcessImage(byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length == 0)
                return imageBytes;

            try
            {
                var bitmap = DecodeBitmap(imageBytes);
                if (bitmap == null)
                    return imageBytes;

                // A square image is not rotated. Rotating by -90 swaps width and height, so
                // 4000x3000 becomes 3000x4000.
                if (bitmap.Width > bitmap.Height)
                    bitmap = RotateBitmap(bitmap, -90);

                // Continuing that example, scale is min(800/3000, 800/4000) = 0.2, giving 600x800.
                bitmap = ResizeBitmap(bitmap, MAX_SIZE);

                var resultBytes = CompressBitmap(bitmap);
                bitmap.Recycle();

                return resultBytes;
            }
            catch (System.Exception)
            {
                return imageBytes; // Graceful fallback
            }
        }

        private Bitmap? DecodeBitmap(byte[] imageBytes)
        {
            // Rgb565 stores two bytes per pixel instead of four, halving decode memory at the cost
            // of alpha and some color depth.
            var options = new BitmapFactory.Options
            {
                InPreferredConfig = Bitmap.Config.Rgb565,
                InMutable = true
            };
            return BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length, options);
        }

        private Bitmap RotateBitmap(Bitmap bitmap, int degrees)
        {
            try
            {
                var matrix = new Matrix();
                matrix.PostRotate(degrees);
                var rotatedBitmap = Bitmap.CreateBitmap(
                    bitmap, 0, 0,
                    bitmap.Width, bitmap.Height,
                    matrix, true);

                // CreateBitmap can return the source itself when the result would be unchanged, so
                // the source is recycled only when a new bitmap was made.
                if (rotatedBitmap != bitmap)
                    bitmap.Recycle();

                return rotatedBitmap;
            }
            catch (System.Exception)
            {
                return bitmap; // Return original if rotation fails
            }
        }

        private Bitmap ResizeBitmap(Bitmap bitmap, int maxSize)
        {
            if (bitmap.Width <= maxSize && bitmap.Height <= maxSize)
                return bitmap;

            float scale = System.Math.Min(
                maxSize / (float)bitmap.Width,
                maxSize / (float)bitmap.Height);

            // The cast truncates toward zero, so a side can come out one pixel short of the exact
            // product.
            int newWidth = (int)(bitmap.Width * scale);
            int newHeight = (int)(bitmap.Height * scale);

            var resizedBitmap = Bitmap.CreateScaledBitmap(bitmap, newWidth, newHeight, true);

            if (resizedBitmap != bitmap)
                bitmap.Recycle();

            return resizedBitmap;
        }

        private byte[] CompressBitmap(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, JPEG_QUALITY, stream);
                return stream.ToArray();
            }
        }
    }
}
