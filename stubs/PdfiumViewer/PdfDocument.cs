// Stand-in for the PdfiumViewer package, which is not served: a loaded PDF, read with Docnet.Core (pdfium).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    /// <summary>
    /// A PDF held in memory. Page sizes are in points (1/72 inch); pages are rendered at a scale in
    /// pixels per point.
    /// </summary>
    public sealed class PdfDocument : IDisposable
    {
        private readonly byte[] _bytes;
        private readonly SizeF[] _pageSizes;
        private IDocReader _reader;
        private double _readerScale;
        private bool _disposed;

        private PdfDocument(byte[] bytes, SizeF[] pageSizes)
        {
            _bytes = bytes;
            _pageSizes = pageSizes;
        }

        /// <summary>Reads the whole stream and opens it; a stream that is no PDF throws.</summary>
        public static PdfDocument Load(Stream stream)
        {
            byte[] bytes;
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                bytes = copy.ToArray();
            }

            using (IDocReader reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1.0)))
            {
                var sizes = new SizeF[reader.GetPageCount()];
                for (int i = 0; i < sizes.Length; i++)
                {
                    using (IPageReader page = reader.GetPageReader(i))
                    {
                        sizes[i] = new SizeF(page.GetPageWidth(), page.GetPageHeight());
                    }
                }
                return new PdfDocument(bytes, sizes);
            }
        }

        internal int PageCount => _pageSizes.Length;

        internal SizeF GetPageSize(int index) => _pageSizes[index];

        /// <summary>Renders one page on white at <paramref name="scale"/> pixels per point.</summary>
        internal Bitmap RenderPage(int index, double scale)
        {
            if (_disposed) throw new ObjectDisposedException("PdfDocument");
            // One reader per scale: Docnet fixes the scale when the document is opened.
            if (_reader == null || _readerScale != scale)
            {
                if (_reader != null) _reader.Dispose();
                _reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(scale));
                _readerScale = scale;
            }

            using (IPageReader page = _reader.GetPageReader(index))
            {
                int width = page.GetPageWidth();
                int height = page.GetPageHeight();
                byte[] bgra = page.GetImage();

                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                // pdfium leaves the page background transparent.
                var onWhite = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(onWhite))
                {
                    g.Clear(Color.White);
                    g.DrawImageUnscaled(bitmap, 0, 0);
                }
                bitmap.Dispose();
                return onWhite;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_reader != null) _reader.Dispose();
            _reader = null;
        }
    }
}
