// Stand-in for WinRT's Windows.Graphics.Imaging, which Linux can't have: only the members that
// Program.cs calls, decoding, scaling and encoding through SkiaSharp. Colour management is not
// applied. Windows builds use the real WinRT.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Rgba8 }

    public enum BitmapAlphaMode { Premultiplied }

    public enum BitmapInterpolationMode { Fant }

    public enum ExifOrientationMode { RespectExifOrientation }

    public enum ColorManagementMode { ColorManageToSRgb }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    public sealed class PixelDataProvider
    {
        private readonly byte[] pixels;

        internal PixelDataProvider(byte[] pixels) => this.pixels = pixels;

        public byte[] DetachPixelData() => pixels;
    }

    public sealed class SoftwareBitmap
    {
        internal readonly SKBitmap Bitmap;

        internal SoftwareBitmap(SKBitmap bitmap) => Bitmap = bitmap;
    }

    public sealed class BitmapDecoder
    {
        // The decoded pixels, already turned as the image's EXIF orientation says.
        private readonly SKBitmap decoded;

        private BitmapDecoder(SKBitmap decoded) => this.decoded = decoded;

        public uint OrientedPixelWidth => (uint)decoded.Width;
        public uint OrientedPixelHeight => (uint)decoded.Height;

        // Decodes the stream from its current position; like WinRT, throws when it holds no image.
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            using (var data = SKData.CreateCopy(stream.ReadRest()))
            using (var codec = SKCodec.Create(data))
            {
                if (codec == null) throw new InvalidDataException("no decoder for this image");
                return Task.FromResult(new BitmapDecoder(Upright(SKBitmap.Decode(codec), codec.EncodedOrigin)));
            }
        }

        // Redraws the stored pixels as the EXIF orientation says, as WinRT does before any transform.
        private static SKBitmap Upright(SKBitmap stored, SKEncodedOrigin origin)
        {
            if (origin == SKEncodedOrigin.TopLeft) return stored;
            int w = stored.Width, h = stored.Height;
            bool turned = origin >= SKEncodedOrigin.LeftTop;
            var upright = new SKBitmap(new SKImageInfo(turned ? h : w, turned ? w : h, stored.ColorType, stored.AlphaType));
            using (var canvas = new SKCanvas(upright))
            {
                // Where stored pixel (x, y) lands: x' = a x + b y + c, y' = d x + e y + f.
                canvas.SetMatrix(origin switch
                {
                    SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                    SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                    SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                    SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                    SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
                    SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
                    _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
                });
                canvas.DrawBitmap(stored, 0, 0, SKSamplingOptions.Default);
            }
            stored.Dispose();
            return upright;
        }

        // RGBA bytes, premultiplied, scaled to the transform's size (the only format the callers ask for).
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            using (var scaled = new SKBitmap(Rgba((int)transform.ScaledWidth, (int)transform.ScaledHeight)))
            {
                // Linear filtering across mipmaps averages the source area as Fant does.
                decoded.ScalePixels(scaled, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                return Task.FromResult(new PixelDataProvider(scaled.Bytes));
            }
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
        {
            var copy = new SKBitmap(Rgba(decoded.Width, decoded.Height));
            decoded.CopyTo(copy, copy.ColorType);
            return Task.FromResult(new SoftwareBitmap(copy));
        }

        internal static SKImageInfo Rgba(int width, int height) =>
            new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
    }

    public sealed class BitmapEncoder
    {
        public static Guid JpegEncoderId { get; } = new Guid("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");

        private readonly InMemoryRandomAccessStream target;
        private SKBitmap frame;

        private BitmapEncoder(InMemoryRandomAccessStream target) => this.target = target;

        // JPEG is the only encoder that the callers ask for.
        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, InMemoryRandomAccessStream stream) =>
            Task.FromResult(new BitmapEncoder(stream));

        public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height,
            double dpiX, double dpiY, byte[] pixels)
        {
            frame = new SKBitmap(BitmapDecoder.Rgba((int)width, (int)height));
            pixels.CopyTo(frame.GetPixelSpan());
        }

        public void SetSoftwareBitmap(SoftwareBitmap bitmap) => frame = bitmap.Bitmap;

        // Writes the JPEG into the stream at its current position.
        public Task FlushAsync()
        {
            using (var jpeg = frame.Encode(SKEncodedImageFormat.Jpeg, 90))
            {
                jpeg.SaveTo(target.Data);
            }
            return Task.CompletedTask;
        }
    }
}
