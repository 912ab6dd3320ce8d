/*
 * Builds a minimal one-page PDF as ASCII text, opens it with PdfDocument.Load and calls the
 * internal RenderPage through reflection at 2 pixels per point. It then checks the bitmap's size
 * and one pixel in each half of the page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using PdfiumViewer;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// Exam papers: ShellWindow loads the downloaded bytes with PdfDocument.Load and PdfRenderer draws each page
    /// through PdfDocument.RenderPage (internal, reached by reflection: the WinForms control can't run here).
    /// </summary>
    public class ExamPaperPdfTests
    {
        /// <summary>A one-page PDF, 200 x 100 points, its left half filled black.</summary>
        private static byte[] OnePagePdf()
        {
            // Sets the fill colour to black (rg), adds a 100 x 100 rectangle at the origin (re)
            // and fills it (f); with the 200 x 100 MediaBox this covers exactly the left half.
            const string content = "0 0 0 rg 0 0 100 100 re f";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // The offset is taken before the object is written because the xref table needs
                // each object's starting position; ASCII makes the character count equal the byte
                // count.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Five entries: the free object 0 followed by the four objects, whose numbers match i
            // + 1 in the loop above.
            pdf.Append("xref\n0 5\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        [Fact]
        public void ExamPaperLoadsAndItsFirstPageRenders()
        {
            var renderPage = typeof(PdfDocument).GetMethod("RenderPage", BindingFlags.Instance | BindingFlags.NonPublic);
            using (var document = PdfDocument.Load(new MemoryStream(OnePagePdf())))
            using (var page = (Bitmap)renderPage.Invoke(document, new object[] { 0, 2.0 }))
            {
                // 200 x 100 points at 2 pixels per point gives 400 x 200 pixels.
                Assert.Equal(new Size(400, 200), page.Size);
                // Pixel x 100 is 50 points in, inside the black rectangle; the rectangle spans the
                // full page height, so the flipped PDF y axis does not matter here.
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(100, 100).ToArgb());
                // Pixel x 300 is 150 points in, outside the rectangle, so it shows the white
                // background that RenderPage lays under the page.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(300, 100).ToArgb());
            }
        }
    }
}
