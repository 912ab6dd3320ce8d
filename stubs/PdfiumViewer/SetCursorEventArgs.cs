// Stand-in for the PdfiumViewer package, which is not served: the arguments of PdfRenderer.SetCursor.
using System;
using System.Windows.Forms;

namespace PdfiumViewer
{
    /// <summary>
    /// Raised when the mouse is over the pages; <see cref="Cursor"/> holds the cursor the renderer
    /// would show, and a handler may replace it.
    /// </summary>
    public class SetCursorEventArgs : EventArgs
    {
        public Cursor Cursor { get; set; }
    }
}
