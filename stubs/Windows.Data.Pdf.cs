// Stand-in for WinRT's Windows.Data.Pdf (and the Size it hands out), which Linux can't have: only
// the members that Program.cs calls, loading and rendering through PDFtoImage (PDFium). Windows
// builds use the real WinRT.
using System;
using System.Threading.Tasks;
using PDFtoImage;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly byte[] pdf;

        private PdfDocument(byte[] pdf)
        {
            this.pdf = pdf;
            // PDFium reads the page count here, and throws when the bytes are not a PDF.
            PageCount = (uint)Conversion.GetPageCount(pdf);
        }

        public uint PageCount { get; }

        public static Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream inputStream) =>
            Task.FromResult(new PdfDocument(inputStream.ReadRest()));

        public PdfPage GetPage(uint pageIndex) => new PdfPage(pdf, (int)pageIndex);
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly byte[] pdf;
        private readonly int index;

        internal PdfPage(byte[] pdf, int index)
        {
            this.pdf = pdf;
            this.index = index;
            var points = Conversion.GetPageSize(pdf, index);
            Size = new Windows.Foundation.Size { Width = points.Width, Height = points.Height };
        }

        // The page's size in points.
        public Windows.Foundation.Size Size { get; }

        // Renders the page on white at the options' size and writes it into the stream as PNG.
        public Task RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            var size = new RenderOptions { Width = (int)options.DestinationWidth, Height = (int)options.DestinationHeight };
            using (var bitmap = Conversion.ToImage(pdf, index, options: size))
            using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                png.SaveTo(outputStream.Data);
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
