using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QuameTec.Application.DTOs;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace QuameTec.Infrastructure.Offline.Usage
{
    /// <summary>
    /// Generates the home screen usage report as a single PDF with:
    ///   - The QuameTec logo at the top (loaded from the embedded logo PNG).
    ///   - "USAGE REPORT" centered, underlined title, followed by a
    ///     "Report Generated: " line with the date and time.
    ///   - An "Application Information" section rendered as a bordered 2-column table
    ///     (label / value) with a thin black border around every cell so each row reads
    ///     as a card.
    ///   - A "Usage Summary" section rendered as a bordered 4-column table with the
    ///     first usage timestamp, total sessions, last usage timestamp, total learning
    ///     time, content started count, and content completed count. A status line
    ///     follows, with the status value drawn in a matching color (green=Active,
    ///     orange=Low Usage, red=Inactive, gray=anything else).
    ///   - A "Content Usage" table with the columns Standard, Subject, Content,
    ///     Sessions, Time Spent, and Completed.
    ///
    /// The Devanagari content values cannot be rendered with PDFsharp's built-in
    /// text output (it treats strings as Latin-1, which emits one "char not defined
    /// in font encoding" warning per glyph and ruins the rendering). Every Devanagari
    /// cell is therefore rasterised through System.Windows.Forms.TextRenderer in
    /// memory and embedded as a PNG image, which preserves conjuncts, halant reorder,
    /// and complex shaping. Non-Devanagari (Latin / digits) cells continue to use the
    /// vector XFont API.
    /// </summary>
    public static class UsageReportPdfGenerator
    {
        // ------------------------------------------------------------------
        // Layout constants
        // ------------------------------------------------------------------
        private const double PageMargin = 40;
        /// <summary>
        /// Vertical step unit for the whole layout; section gaps are multiples of it (1.4x after a
        /// heading, 1.5x for a minimum row height).
        /// </summary>
        private const double LineHeight = 16;
        private const double CellPadding = 4;

        // ------------------------------------------------------------------
        // Border colors
        // ------------------------------------------------------------------
        private static readonly XColor BorderColor = XColor.FromArgb(0, 0, 0);

        // ------------------------------------------------------------------
        // Status colors
        // ------------------------------------------------------------------
        private static readonly XColor StatusActiveColor      = XColor.FromArgb(56, 118, 29);  // #38761D (green)
        /// <summary>
        /// Only the exact strings "Active", "Low Usage" and "Inactive" get a status colour; any
        /// other value, null included, falls back to gray.
        /// </summary>
        private static readonly XColor StatusLowUsageColor    = XColor.FromArgb(180, 95, 6);   // #B45F06 (orange)
        private static readonly XColor StatusInactiveColor    = XColor.FromArgb(204, 0, 0);    // #CC0000 (red)
        private static readonly XColor StatusNeverUsedColor   = XColor.FromArgb(102, 102, 102); // #666666 (gray)

        // ------------------------------------------------------------------
        // Font used for Devanagari rendering. We rasterise the string through
        // TextRenderer at a fixed DPI so the conjunct shaping is applied by GDI's
        // text shaper rather than by PDFsharp (which has no shaper).
        // ------------------------------------------------------------------
        private const string DevanagariFontFamily = "Mangal";
        /// <summary>
        /// Raster resolution for Devanagari images. Point sizes become pixels by sizePt * 200 / 72,
        /// so a 10 pt value is drawn with a font about 27.8 px high.
        /// </summary>
        private const int DevanagariRasterDpi = 200;

        // ------------------------------------------------------------------
        // Generate
        // ------------------------------------------------------------------
        public static void Generate(string filePath,
                                    UsageReportDto report,
                                    string userName,
                                    string schoolOrVillage,
                                    string licenseOrUserId,
                                    string deviceId)
        {
            // The path is checked before any drawing so a blank target fails fast instead of after
            // the whole document is built.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath");
            // A null report draws the same layout filled with the DTO's defaults, so every section
            // still appears.
            if (report == null) report = new UsageReportDto();

            var doc = new PdfDocument();
            doc.Info.Title = "QuameTec Usage Report";

            // PDFsharp 6.2 finds Arial and the other Windows fonts only when this is set before its first font.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            var titleFont      = new XFont("Arial", 14, XFontStyleEx.Bold);
            var subtitleFont   = new XFont("Arial", 11, XFontStyleEx.Regular);
            var sectionFont    = new XFont("Arial", 14, XFontStyleEx.Bold);
            var labelFont      = new XFont("Arial", 10, XFontStyleEx.Regular);
            var valueFont      = new XFont("Arial", 10, XFontStyleEx.Regular);
            var statusFont     = new XFont("Arial", 14, XFontStyleEx.Bold);
            var tableHeaderFnt = new XFont("Arial", 9, XFontStyleEx.Bold);
            var tableCellFont  = new XFont("Arial", 9, XFontStyleEx.Regular);
            var noDataFont     = new XFont("Arial", 10, XFontStyleEx.Italic);

            // The rasterised PNG streams are kept on a list until the document has
            // been written to disk and are disposed afterwards.
            var imageStreams = new List<MemoryStream>();

            // The finally block releases the image streams only after Save, because PDFsharp reads
            // the image data during Save.
            try
            {
                var page = doc.AddPage();
                var gfx = XGraphics.FromPdfPage(page);

                double contentWidth = page.Width - PageMargin * 2;
                double y = PageMargin;

                // --- Logo image at the top, centered horizontally ---
                var logoImage = TryLoadLogo();
                if (logoImage != null)
                {
                    double logoTargetWidth = 160;
                    // Keeps the logo's aspect ratio at a fixed 160 pt width: a 400x100 px image
                    // becomes 160x40 pt.
                    double logoTargetHeight = logoTargetWidth * logoImage.PixelHeight / logoImage.PixelWidth;
                    gfx.DrawImage(logoImage, (page.Width - logoTargetWidth) / 2, y, logoTargetWidth, logoTargetHeight);
                    y += logoTargetHeight + 6;
                }

                // --- Centered title with underline ---
                const string titleText = "USAGE REPORT";
                var titleSize = gfx.MeasureString(titleText, titleFont);
                double titleX = (page.Width - titleSize.Width) / 2;
                gfx.DrawString(titleText, titleFont, XBrushes.Black,
                    new XPoint(titleX, y + titleSize.Height));
                // The underline sits 2 pt below the baseline and spans exactly the measured title
                // width.
                gfx.DrawLine(XPens.Black, titleX, y + titleSize.Height + 2, titleX + titleSize.Width, y + titleSize.Height + 2);
                y += titleSize.Height + LineHeight;

                // --- Report generated stamp ---
                gfx.DrawString("Report Generated: " + DateTime.Now.ToString("dd MMM yyyy, HH:mm"),
                    subtitleFont, XBrushes.Black,
                    new XPoint(PageMargin, y));
                y += LineHeight * 1.5;

                // --- Application Information ---
                gfx.DrawString("Application Information", sectionFont, XBrushes.Black,
                    new XPoint(PageMargin, y));
                y += LineHeight * 1.4;
                y = DrawLabelValueTable(gfx, labelFont, valueFont, contentWidth,
                    new[] {
                        new System.Collections.Generic.KeyValuePair<string, string>("User Name:", userName),
                        new System.Collections.Generic.KeyValuePair<string, string>("School / Village:", schoolOrVillage),
                        new System.Collections.Generic.KeyValuePair<string, string>("License / User ID:", licenseOrUserId),
                        new System.Collections.Generic.KeyValuePair<string, string>("Device Identifier:", deviceId),
                        new System.Collections.Generic.KeyValuePair<string, string>("App Version:", report.AppVersion)
                    },
                    PageMargin, y, imageStreams);
                y += LineHeight * 1.6;

                // --- Usage Summary ---
                gfx.DrawString("Usage Summary", sectionFont, XBrushes.Black,
                    new XPoint(PageMargin, y));
                y += LineHeight * 1.4;
                y = DrawUsageSummaryTable(gfx, labelFont, valueFont, contentWidth, PageMargin, y,
                    "First Used:", FormatDate(report.FirstLaunchUtc),
                    "Total Sessions:", report.TotalSessions.ToString(),
                    "Last Used:", FormatDate(report.LastUsedUtc),
                    "Total Learning Time:", FormatDuration(report.TotalLearningTimeSeconds),
                    "Content Started:", report.ContentStartedCount.ToString(),
                    "Content Completed:", report.ContentCompletedCount.ToString());
                y += LineHeight * 0.6;

                // A null status draws no value text and takes the gray fallback colour.
                string statusValue = report.UsageStatus ?? string.Empty;
                XColor statusColor = StatusBrushColor(statusValue);
                string statusLabel = "Usage Summary : ";
                gfx.DrawString(statusLabel, statusFont, XBrushes.Black,
                    new XPoint(PageMargin, y + statusFont.Height));
                // The value is placed right after the measured label so the two strings read as
                // one line in different colours.
                double labelWidth = gfx.MeasureString(statusLabel, statusFont).Width;
                gfx.DrawString(statusValue, statusFont, new XSolidBrush(statusColor),
                    new XPoint(PageMargin + labelWidth, y + statusFont.Height));
                y += statusFont.Height + LineHeight;

                // --- Content Usage table ---
                gfx.DrawString("Content Usage:", sectionFont, XBrushes.Black,
                    new XPoint(PageMargin, y));
                y += LineHeight * 1.4;

                string[] headers = { "Std.", "Subject", "Content", "Sessions", "Time Spent", "Completed" };
                // Fractions add up to 1.0 so the row spans exactly contentWidth; headers and
                // widths must keep the same length and order.
                double[] widths  = { 0.08,   0.18,      0.32,      0.10,        0.16,         0.16 };
                y = DrawBorderedTableRow(gfx, tableHeaderFnt, headers, widths, PageMargin,
                                         contentWidth, y, imageStreams, isHeaderRow: true);

                // Only the header row is drawn when there is no data, so the table still shows its
                // columns.
                if (report.ContentUsage == null || report.ContentUsage.Count == 0)
                {
                    gfx.DrawString("No content usage recorded yet.", noDataFont, XBrushes.Gray,
                        new XPoint(PageMargin, y + LineHeight));
                    y += LineHeight * 2;
                }
                else
                {
                    foreach (var row in report.ContentUsage)
                    {
                        // Starts a new page when fewer than two line heights remain above the
                        // bottom margin. The header row is drawn again there so each page's table
                        // has its columns.
                        if (y > page.Height - PageMargin - LineHeight * 2)
                        {
                            page = doc.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            y = PageMargin;
                            // y is reset to the top margin first so the repeated header starts at
                            // the top of the new page.
                            y = DrawBorderedTableRow(gfx, tableHeaderFnt, headers, widths, PageMargin,
                                                     contentWidth, y, imageStreams, isHeaderRow: true);
                        }
                        // A null text field shows a dash so the cell is never blank; numbers and
                        // the Yes/No flag always have a value.
                        string[] cells = new[] {
                            row.Standard ?? "—",
                            row.Subject  ?? "—",
                            row.Title    ?? "—",
                            row.Sessions.ToString(),
                            FormatDuration(row.TimeSpentSeconds),
                            row.Completed ? "Yes" : "No"
                        };
                        y = DrawBorderedTableRow(gfx, tableCellFont, cells, widths, PageMargin,
                                                 contentWidth, y, imageStreams, isHeaderRow: false);
                    }
                }

                doc.Save(filePath);
            }
            finally
            {
                foreach (var stream in imageStreams)
                {
                    stream.Dispose();
                }
            }
        }

        // ------------------------------------------------------------------
        // Logo
        // ------------------------------------------------------------------
        private static XImage TryLoadLogo()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(
                    "QuameTec.Infrastructure.Offline.Usage.Assets.usage_report_logo.png"))
                {
                    // A missing resource gives null, so the report is drawn without a logo rather
                    // than failing.
                    if (stream == null) return null;
                    // The image keeps reading its source after creation, so it gets its own
                    // in-memory copy that outlives the resource stream.
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    buffer.Position = 0;
                    return XImage.FromStream(buffer);
                }
            }
            catch (Exception)
            {
                // Any load failure also drops the logo; the rest of the report does not depend on
                // it.
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Table helpers (2 columns: label / value)
        //
        // Each row is framed in a thin black border so the table reads as a card.
        // Non-Devanagari rows are drawn with the vector XFont API (crisp at any
        // zoom). Rows whose value contains Devanagari are rasterised via TextRenderer
        // at 200 dpi so conjunct shaping (ा/ि/ी/ो/ै/े, ्र, ् halant reorder) is
        // applied - PDFsharp would otherwise paint only Latin-1 base characters.
        // ------------------------------------------------------------------
        private static double DrawLabelValueTable(
            XGraphics gfx,
            XFont labelFont,
            XFont valueFont,
            double contentWidth,
            KeyValuePair<string, string>[] rows,
            double left,
            double y,
            List<MemoryStream> imageStreams)
        {
            // Label column takes 35% of the width and the value column the rest; padding is
            // removed from both sides of the value cell.
            double labelWidth = contentWidth * 0.35;
            double valueWidth = contentWidth - labelWidth;
            double valueInnerWidth = valueWidth - CellPadding * 2;

            foreach (var row in rows)
            {
                // Blank or null values show a dash so every row has visible content.
                string value = string.IsNullOrWhiteSpace(row.Value) ? "—" : row.Value;
                double rowTop = y;

                if (ContainsDevanagari(value))
                {
                    double imgW, imgH;
                    XImage img = RenderDevanagariLine(value, valueFont.Size, false, valueInnerWidth, imageStreams, out imgW, out imgH);
                    // A row is never shorter than 1.5 line heights, and grows to fit the image
                    // plus padding on top and bottom.
                    double rowHeight = Math.Max(LineHeight * 1.5, imgH + CellPadding * 2);
                    gfx.DrawRectangle(new XPen(BorderColor), left, rowTop, labelWidth, rowHeight);
                    gfx.DrawRectangle(new XPen(BorderColor), left + labelWidth, rowTop, valueWidth, rowHeight);
                    // The label baseline sits 3 pt above the bottom padding, matching the
                    // plain-text rows.
                    gfx.DrawString(row.Key, labelFont, XBrushes.Black, new XPoint(left + CellPadding, rowTop + rowHeight - CellPadding - 3));
                    if (img != null)
                    {
                        // The image is centred vertically, so a short rasterised line does not sit
                        // against the top border.
                        gfx.DrawImage(img, left + labelWidth + CellPadding, rowTop + (rowHeight - imgH) / 2, imgW, imgH);
                    }
                    y = rowTop + rowHeight;
                    continue;
                }

                var wrapped = WrapPlainText(gfx, valueFont, value, valueInnerWidth);
                int lineCount = wrapped.Count;
                int fontHeight = valueFont.Height;
                // Row height grows with the number of wrapped lines: 3 lines of a 10 pt font
                // (height about 12) give max(24, 36 + 8) = 44.
                double rowHeightPlain = Math.Max(LineHeight * 1.5, lineCount * fontHeight + CellPadding * 2);

                gfx.DrawRectangle(new XPen(BorderColor), left, rowTop, labelWidth, rowHeightPlain);
                gfx.DrawRectangle(new XPen(BorderColor), left + labelWidth, rowTop, valueWidth, rowHeightPlain);

                // The label is shifted up by one font height per extra wrapped line so it lines up
                // with the first value line instead of the last.
                gfx.DrawString(row.Key, labelFont, XBrushes.Black,
                    new XPoint(left + CellPadding, rowTop + rowHeightPlain - CellPadding - 3 - (lineCount - 1) * fontHeight));

                for (int i = 0; i < lineCount; i++)
                {
                    gfx.DrawString(wrapped[i], valueFont, XBrushes.Black,
                        new XPoint(left + labelWidth + CellPadding, rowTop + CellPadding + fontHeight * (i + 1) - 3));
                }

                y = rowTop + rowHeightPlain;
            }
            return y;
        }

        /// <summary>
        /// Breaks only at single spaces. A single word wider than maxWidth is kept whole on its own
        /// line, because the first word of a line is always accepted.
        /// </summary>
        private static List<string> WrapPlainText(XGraphics gfx, XFont font, string text, double maxWidth)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                lines.Add(string.Empty);
                return lines;
            }

            // Consecutive spaces give empty words, and those are measured and joined like any
            // other word.
            string[] words = text.Split(' ');
            string current = string.Empty;
            foreach (var word in words)
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                var size = gfx.MeasureString(candidate, font);
                if (size.Width <= maxWidth || current.Length == 0)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = word;
                }
            }
            if (current.Length > 0) lines.Add(current);
            // Ensures at least one line so the caller's row height and label offset never work
            // from a zero count.
            if (lines.Count == 0) lines.Add(string.Empty);
            return lines;
        }

        // ------------------------------------------------------------------
        // Bordered summary table
        //
        // 3 rows × 4 cells. Each row: [Label1][Value1][Label2][Value2]. The
        // labels and values arrive as separate parameters so the call site can
        // pre-compute formatted dates, durations, and counts. First used date
        // goes in the top-left cell, total sessions in the top-right, last used
        // in the middle-left, total learning time in the middle-right, started
        // in the bottom-left, and completed in the bottom-right.
        // ------------------------------------------------------------------
        private static double DrawUsageSummaryTable(
            XGraphics gfx,
            XFont labelFont,
            XFont valueFont,
            double contentWidth,
            double left,
            double y,
            string label1, string value1,
            string label2, string value2,
            string label3, string value3,
            string label4, string value4,
            string label5, string value5,
            string label6, string value6)
        {
            // Four equal columns; labels sit in even columns and values in odd ones.
            double cellWidth = contentWidth / 4.0;
            // Rows have a fixed height and no wrapping, so long values can overflow their cell.
            double rowHeight = LineHeight * 1.5;

            string[][] pairsRows = new[] {
                new[] { label1, value1, label2, value2 },
                new[] { label3, value3, label4, value4 },
                new[] { label5, value5, label6, value6 }
            };

            foreach (var pairs in pairsRows)
            {
                double cellLeft = left;
                for (int col = 0; col < 4; col++)
                {
                    gfx.DrawRectangle(new XPen(BorderColor), cellLeft, y, cellWidth, rowHeight);
                    var fnt = (col % 2 == 0) ? labelFont : valueFont;
                    string text = string.IsNullOrWhiteSpace(pairs[col]) ? "—" : pairs[col];
                    gfx.DrawString(text, fnt, XBrushes.Black,
                        new XPoint(cellLeft + CellPadding, y + rowHeight - CellPadding - 3));
                    cellLeft += cellWidth;
                }
                y += rowHeight;
            }
            return y;
        }

        // ------------------------------------------------------------------
        // Bordered content-usage row
        //
        // Two render paths are chosen per cell:
        //   * If the cell contains Devanagari codepoints, rasterise through
        //     TextRenderer so halant reorder + ra-subscripts + vowel-sign ordering
        //     all produce correct glyphs. Vector text would emit one
        //     "char not defined in font encoding" per codepoint.
        //   * Otherwise use the vector XFont renderer for crisp scaling.
        // All cells get a thin black border so content rows mirror the
        // label/value card style in the summary table.
        // ------------------------------------------------------------------
        private static double DrawBorderedTableRow(
            XGraphics gfx,
            XFont font,
            IList<string> cells,
            IList<double> columnWidthFractions,
            double left,
            double totalWidth,
            double y,
            List<MemoryStream> imageStreams,
            bool isHeaderRow)
        {
            double rowHeight = LineHeight * 1.5;
            double cellLeft = left;
            for (int i = 0; i < cells.Count; i++)
            {
                // Cell width comes from the column fraction, e.g. 0.32 of a 515 pt content width
                // is about 164.8 pt.
                double cellWidth = totalWidth * columnWidthFractions[i];
                double innerWidth = cellWidth - CellPadding * 2;

                gfx.DrawRectangle(new XPen(BorderColor), cellLeft, y, cellWidth, rowHeight);

                // Only the Content column of data rows is left-aligned; header cells and every
                // other column are centred.
                bool leftAlign = !isHeaderRow && (i == 2);
                if (ContainsDevanagari(cells[i]))
                {
                    double imgW, imgH;
                    XImage img = RenderDevanagariLine(cells[i], font.Size, font.Bold, innerWidth, imageStreams, out imgW, out imgH);
                    if (img != null)
                    {
                        // The image is already cropped to innerWidth, so placing it at the padding
                        // keeps it inside the border.
                        double drawX = leftAlign ? cellLeft + CellPadding : cellLeft + (cellWidth - imgW) / 2;
                        gfx.DrawImage(img, drawX, y + (rowHeight - imgH) / 2, imgW, imgH);
                    }
                }
                else
                {
                    // Plain text is shortened with an ellipsis to fit on a single line, because
                    // the row height is fixed.
                    string clipped = Truncate(cells[i], font, gfx, innerWidth);
                    if (leftAlign)
                    {
                        gfx.DrawString(clipped, font, XBrushes.Black,
                            new XRect(cellLeft + CellPadding, y, cellWidth - CellPadding, rowHeight),
                            XStringFormats.CenterLeft);
                    }
                    else
                    {
                        gfx.DrawString(clipped, font, XBrushes.Black,
                            new XRect(cellLeft, y, cellWidth, rowHeight),
                            XStringFormats.Center);
                    }
                }
                cellLeft += cellWidth;
            }
            return y + rowHeight;
        }

        // ------------------------------------------------------------------
        // Text helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Detects codepoints inside the Devanagari Unicode block (0900-097F).
        /// </summary>
        private static bool ContainsDevanagari(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                // Checks UTF-16 code units one by one; the Devanagari block lies entirely within
                // the BMP, so surrogate pairs cannot match.
                if (c >= 0x0900 && c <= 0x097F) return true;
            }
            return false;
        }

        /// <summary>
        /// Renders a single-line Devanagari string into a tightly-cropped white-background
        /// PNG via TextRenderer (which uses GDI's text shaper). The returned stream is
        /// kept alive by the caller until the PDF has been saved.
        /// </summary>
        private static XImage RenderDevanagariLine(string text, double sizePt, bool bold,
                                                    double maxWidthPt,
                                                    List<MemoryStream> imageStreams,
                                                    out double widthPt,
                                                    out double heightPt)
        {
            widthPt = 0;
            heightPt = 0;
            if (string.IsNullOrEmpty(text)) return null;

            try
            {
                float em = (float)(sizePt * DevanagariRasterDpi / 72.0);
                // Clamped to at least 1 px so a cell narrower than its padding still yields a
                // positive target width.
                int maxWidthPx = (int)Math.Max(1, maxWidthPt * DevanagariRasterDpi / 72.0);

                var style = bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
                // NoPadding keeps GDI's usual side padding out of the image, so the measured size
                // is the drawn text size and the image crops tightly.
                var tf = TextFormatFlags.NoClipping | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

                using (var gdiFont = new Font(DevanagariFontFamily, em, style, GraphicsUnit.Pixel))
                {
                    string clipped = text;
                    var size = TextRenderer.MeasureText(clipped, gdiFont, System.Drawing.Size.Empty, tf);
                    if (size.Width > maxWidthPx)
                    {
                        // Removes one char at a time and retries with "..." until it fits. Cutting
                        // by char can split a conjunct; if nothing fits, the last state is used,
                        // even if it is still too wide.
                        while (clipped.Length > 1)
                        {
                            clipped = clipped.Substring(0, clipped.Length - 1);
                            string withEllipsis = clipped.TrimEnd() + "...";
                            size = TextRenderer.MeasureText(withEllipsis, gdiFont, System.Drawing.Size.Empty, tf);
                            if (size.Width <= maxWidthPx)
                            {
                                clipped = withEllipsis;
                                break;
                            }
                        }
                        // Measures again so the bitmap is sized to the final string, with or
                        // without the ellipsis.
                        size = TextRenderer.MeasureText(clipped, gdiFont, System.Drawing.Size.Empty, tf);
                    }

                    int widthPx = Math.Max(1, size.Width);
                    int heightPx = Math.Max(1, size.Height);

                    using (var bmp = new Bitmap(widthPx, heightPx, PixelFormat.Format32bppArgb))
                    {
                        // Setting the DPI makes the image's physical size match widthPt and
                        // heightPt below.
                        bmp.SetResolution(DevanagariRasterDpi, DevanagariRasterDpi);
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(System.Drawing.Color.White);
                            TextRenderer.DrawText(g, clipped, gdiFont, new Point(0, 0),
                                System.Drawing.Color.Black, System.Drawing.Color.White, tf);
                        }

                        var stream = new MemoryStream();
                        bmp.Save(stream, ImageFormat.Png);
                        stream.Position = 0;
                        // The stream goes on the shared list and is not disposed here, because
                        // XImage keeps reading it until the document is saved.
                        imageStreams.Add(stream);

                        // Converts pixels back to points: 100 px at 200 dpi is 36 pt.
                        widthPt = widthPx * 72.0 / DevanagariRasterDpi;
                        heightPt = heightPx * 72.0 / DevanagariRasterDpi;

                        return XImage.FromStream(stream);
                    }
                }
            }
            catch (Exception)
            {
                // On any GDI failure the cell is left empty instead of aborting the report; the
                // border is still drawn.
                return null;
            }
        }

        private static string Truncate(string text, XFont font, XGraphics gfx, double maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (gfx.MeasureString(text, font).Width <= maxWidth) return text;
            string clipped = text;
            // Stops at one character, so a very narrow cell can still get one char plus "..."
            // wider than maxWidth.
            while (clipped.Length > 1 && gfx.MeasureString(clipped + "...", font).Width > maxWidth)
            {
                clipped = clipped.Substring(0, clipped.Length - 1);
            }
            return clipped + "...";
        }

        private static string FormatDate(DateTime? utc)
        {
            if (!utc.HasValue) return "Never";
            // The stored value is converted to the machine's local time and shown as a date only.
            return utc.Value.ToLocalTime().ToString("dd MMM yyyy");
        }

        private static string FormatDuration(long totalSeconds)
        {
            // Zero or negative durations read "0 min".
            if (totalSeconds <= 0) return "0 min";
            var ts = TimeSpan.FromSeconds(totalSeconds);
            if (ts.TotalHours >= 1)
                return string.Format("{0}h {1}m", (int)ts.TotalHours, ts.Minutes);
            // Partial minutes round up: 61 s shows "2 min" and 59 s "1 min". From one hour on,
            // seconds are dropped: 3725 s shows "1h 2m".
            return string.Format("{0} min", ts.Minutes + (ts.Seconds > 0 ? 1 : 0));
        }

        private static XColor StatusBrushColor(string status)
        {
            switch (status)
            {
                case "Active":      return StatusActiveColor;
                case "Low Usage":   return StatusLowUsageColor;
                case "Inactive":    return StatusInactiveColor;
                default:            return StatusNeverUsedColor;
            }
        }
    }
}
