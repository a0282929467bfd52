// Stand-in for Android.Graphics (Mono.Android): bitmaps decoded, turned, scaled and encoded by
// SkiaSharp, with Android's answers where the two differ (DecodeByteArray gives null for bytes
// that are no image; CreateBitmap sizes its result to the transformed source).
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        internal Bitmap(SKBitmap pixels) => Pixels = pixels;

        internal SKBitmap Pixels { get; }

        public int Width => Pixels.Width;
        public int Height => Pixels.Height;

        public void Recycle() => Pixels.Dispose();

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var data = Pixels.Encode(format.Format, quality);
            if (data == null)
                return false;
            data.SaveTo(stream);
            return true;
        }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var bounds = m.Value.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height), source.Pixels.ColorType, source.Pixels.AlphaType);
            using var canvas = new SKCanvas(result);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.Concat(m.Value);
            using var image = SKImage.FromBitmap(source.Pixels);
            canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), Sampling(filter));
            return new Bitmap(result);
        }

        public static Bitmap CreateScaledBitmap(Bitmap source, int dstWidth, int dstHeight, bool filter) =>
            new(source.Pixels.Resize(new SKImageInfo(dstWidth, dstHeight, source.Pixels.ColorType, source.Pixels.AlphaType), Sampling(filter)));

        static SKSamplingOptions Sampling(bool filter) => filter ? new SKSamplingOptions(SKFilterMode.Linear) : SKSamplingOptions.Default;

        public sealed class Config
        {
            Config(SKColorType colorType) => ColorType = colorType;

            internal SKColorType ColorType { get; }

            /// <summary>
            /// Only RGB_565 is offered here, out of Android's several configurations.
            /// </summary>
            public static readonly Config Rgb565 = new(SKColorType.Rgb565);
        }

        public sealed class CompressFormat
        {
            CompressFormat(SKEncodedImageFormat format) => Format = format;

            internal SKEncodedImageFormat Format { get; }

            public static readonly CompressFormat Jpeg = new(SKEncodedImageFormat.Jpeg);
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public Bitmap.Config? InPreferredConfig { get; set; }
            /// <summary>
            /// Never read here: DecodeByteArray gives the same bitmap either way, where Android
            /// gives an immutable bitmap unless this is true.
            /// </summary>
            public bool InMutable { get; set; }
        }

        /// <summary>Null when the bytes are no image, as on Android.</summary>
        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length, Options? opts)
        {
            using var codec = SKCodec.Create(new SKMemoryStream(data.AsSpan(offset, length).ToArray()));
            if (codec == null)
                return null;
            var colorType = opts?.InPreferredConfig?.ColorType ?? SKColorType.Rgba8888;
            var alphaType = colorType == SKColorType.Rgb565 ? SKAlphaType.Opaque : SKAlphaType.Premul;
            var pixels = SKBitmap.Decode(codec, codec.Info.WithColorType(colorType).WithAlphaType(alphaType));
            return pixels == null ? null : new Bitmap(pixels);
        }
    }

    public class Matrix
    {
        internal SKMatrix Value { get; private set; } = SKMatrix.Identity;

        public bool PostRotate(float degrees)
        {
            Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }
    }
}
