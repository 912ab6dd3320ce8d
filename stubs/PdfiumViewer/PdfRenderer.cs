// Stand-in for the PdfiumViewer package, which is not served: the WinForms control that shows a PdfDocument.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PdfiumViewer
{
    /// <summary>
    /// Shows the pages of a <see cref="PdfDocument"/> one under another, fitted to the control's
    /// width, with a vertical scroll bar. Pages are rendered when first seen and kept until the
    /// width, the zoom mode or the document changes.
    /// </summary>
    public class PdfRenderer : Panel
    {
        private const int PageGap = 8;
        private const int WM_SETCURSOR = 0x0020;
        private const int HTCLIENT = 1;

        private PdfDocument _document;
        private PdfViewerZoomMode _zoomMode = PdfViewerZoomMode.FitWidth;
        private double _scale;
        private Rectangle[] _pageBounds = new Rectangle[0];
        private Bitmap[] _pages = new Bitmap[0];

        /// <summary>Asks which cursor to show over the pages.</summary>
        public event EventHandler<SetCursorEventArgs> SetCursor;

        public PdfRenderer()
        {
            AutoScroll = true;
            DoubleBuffered = true;
            BackColor = Color.Gray;
        }

        public PdfViewerZoomMode ZoomMode
        {
            get { return _zoomMode; }
            set
            {
                // This stub stores the mode but never reads it, because UpdateLayout always fits
                // the widest page to the client width. PdfiumViewer's own renderer also sizes
                // pages by height or by best fit for its other zoom modes, which this stub does
                // not define.
                _zoomMode = value;
                UpdateLayout();
            }
        }

        public void Load(PdfDocument document)
        {
            _document = document;
            AutoScrollPosition = Point.Empty;
            UpdateLayout();
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            UpdateLayout();
        }

        /// <summary>FitWidth: the widest page fills the client width less the margins.</summary>
        private void UpdateLayout()
        {
            ClearPages();
            if (_document == null || _document.PageCount == 0)
            {
                _pageBounds = new Rectangle[0];
                AutoScrollMinSize = Size.Empty;
                Invalidate();
                return;
            }

            float widest = 1;
            for (int i = 0; i < _document.PageCount; i++) widest = Math.Max(widest, _document.GetPageSize(i).Width);
            int available = Math.Max(1, ClientSize.Width - 2 * PageGap);
            _scale = available / (double)widest;

            _pageBounds = new Rectangle[_document.PageCount];
            _pages = new Bitmap[_document.PageCount];
            int top = PageGap;
            for (int i = 0; i < _pageBounds.Length; i++)
            {
                SizeF size = _document.GetPageSize(i);
                int width = Math.Max(1, (int)(size.Width * _scale));
                int height = Math.Max(1, (int)(size.Height * _scale));
                _pageBounds[i] = new Rectangle(PageGap + (available - width) / 2, top, width, height);
                top += height + PageGap;
            }
            AutoScrollMinSize = new Size(0, top);
            Invalidate();
        }

        private void ClearPages()
        {
            foreach (Bitmap page in _pages)
            {
                if (page != null) page.Dispose();
            }
            _pages = new Bitmap[0];
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;

            Point offset = AutoScrollPosition;
            for (int i = 0; i < _pageBounds.Length; i++)
            {
                Rectangle bounds = _pageBounds[i];
                bounds.Offset(offset);
                if (!bounds.IntersectsWith(e.ClipRectangle)) continue;
                if (_pages[i] == null) _pages[i] = _document.RenderPage(i, _scale);
                e.Graphics.DrawImage(_pages[i], bounds);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SETCURSOR && (m.LParam.ToInt64() & 0xFFFF) == HTCLIENT)
            {
                var args = new SetCursorEventArgs { Cursor = Cursor };
                var handler = SetCursor;
                if (handler != null) handler(this, args);
                if (args.Cursor != null)
                {
                    Cursor.Current = args.Cursor;
                    m.Result = (IntPtr)1;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ClearPages();
            base.Dispose(disposing);
        }
    }
}
