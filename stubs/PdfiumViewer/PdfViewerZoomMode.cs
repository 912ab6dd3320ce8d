// Stand-in for the PdfiumViewer package, which is not served: the zoom mode ShellWindow sets.
namespace PdfiumViewer
{
    /// <summary>How <see cref="PdfRenderer"/> sizes the pages.</summary>
    public enum PdfViewerZoomMode
    {
        /// <summary>The widest page fills the control's width; the pages scroll vertically.</summary>
        FitWidth
    }
}
