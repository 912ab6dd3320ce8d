/*
 * Builds a one-document PDF usage report from a UsageReportDto and identity strings, then saves it
 * to a path. Generate works down the page with a running y coordinate, and each table helper takes
 * a y and returns the y just below what it drew. Text containing Devanagari goes through
 * RenderDevanagariLine, which draws it to a PNG whose stream is added to a shared list. That list
 * stays open until document.Save has read the images, then Generate disposes it in finally. Only
 * the content-usage loop adds pages, repeating the header row at the top of each one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using QuameTec.Application.DTOs;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace QuameTec.Infrastructure.Offline.Usage
{
    /// <summary>
    /// Generates a professional, white-paper-style PDF usage report for
    /// parents / schools — modelled after a clean A4 report layout:
    /// logo, bordered tables, status colouring, and a content-usage log.
    ///
    /// Text rendering strategy: PdfSharp's embedded OpenType font engine does NOT shape
    /// Devanagari conjuncts / matras / reph, leaving students' usernames and
    /// school names unreadable. To work around this in PdfSharp 1.x, any text containing
    /// Devanagari characters is first rasterized with GDI TextRenderer and the Mangal font
    /// to an in-memory PNG, which is then drawn as an image at exact width.
    /// Purely Latin text still goes through XGraphics.DrawString.
    /// </summary>
    public static class UsageReportPdfGenerator
    {
        /// <summary>
        /// PDF units are points. The margin applies on both sides, so contentWidth is the page
        /// width minus 80.
        /// </summary>
        private const double PageMargin = 40;
        /// <summary>
        /// Base vertical step; the gaps between sections are multiples of it (1.4, 1.6, 0.6, 2).
        /// </summary>
        private const double LineHeight = 16;
        /// <summary>
        /// Inset on each side of a cell, so text gets a cell's width minus 8 points.
        /// </summary>
        private const double CellPadding = 4;

        /// <summary>
        /// Used only for rasterized Devanagari; all other text uses Arial.
        /// </summary>
        private const string DevanagariFontFamily = "Mangal";
        // GDI+ rasterization resolution for Devanagari text, in DPI.
        private const int DevanagariRasterDpi = 200;

        /// <summary>
        /// BorderColor outlines every cell; the four status colours are picked by StatusBrushColor.
        /// </summary>
        private static readonly XColor BorderColor       = XColor.FromArgb( 0,   0,   0);
        private static readonly XColor StatusActiveColor    = XColor.FromArgb(56, 118,  29);
        private static readonly XColor StatusLowUsageColor   = XColor.FromArgb(180, 95,   6);
        private static readonly XColor StatusInactiveColor   = XColor.FromArgb(204,  0,   0);
        private static readonly XColor StatusNeverUsedColor  = XColor.FromArgb(102, 102, 102);

        public static void Generate(
            string filePath,
            UsageReportDto report,
            string userName,
            string schoolOrVillage,
            string licenseOrUserId,
            string deviceId)
        {
            // A null report becomes an empty DTO, so the layout below still runs and shows
            // defaults, dashes or "Never".
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath");

            if (report == null)
                report = new UsageReportDto();

            var document = new PdfDocument();
            document.Info.Title = "QuameTec Usage Report";

            // Several of these are identical (14 pt bold, 10 pt regular) but are kept separate per
            // role.
            var titleFont   = new XFont("Arial", 14, XFontStyle.Bold);
            var labelFont   = new XFont("Arial", 11, XFontStyle.Regular);
            var heading2Font= new XFont("Arial", 14, XFontStyle.Bold);
            var valueFont   = new XFont("Arial", 10, XFontStyle.Regular);
            var tableLabel  = new XFont("Arial", 10, XFontStyle.Regular);
            var tableHeaderFont = new XFont("Arial", 14, XFontStyle.Bold);
            var tableHeadFont   = new XFont("Arial", 9,  XFontStyle.Bold);
            var tableBodyFont   = new XFont("Arial", 9,  XFontStyle.Regular);
            var emptyNoteFont   = new XFont("Arial", 10, XFontStyle.Italic);

            // Holds the PNG streams behind rasterized images; they must stay open until Save below
            // reads them.
            var imageStreams = new List<MemoryStream>();

            try
            {
                var page = document.AddPage();
                var gfx  = XGraphics.FromPdfPage(page);

                // Every table spans this width, starting at xLeft.
                double contentWidth = page.Width - PageMargin * 2;
                double xLeft = PageMargin;
                double yPosition = PageMargin;

                // —— Logo (centered) ———————————————————————————
                var logo = TryLoadLogo();
                if (logo != null)
                {
                    double drawW = 160;
                    // Keeps the logo's aspect ratio at a fixed width of 160 points; a 800×200 px
                    // image draws at 160×40.
                    double drawH = drawW * logo.PixelHeight / logo.PixelWidth;
                    gfx.DrawImage(logo, (page.Width - drawW) / 2, yPosition, drawW, drawH);
                    yPosition += drawH + 6;
                }

                // —— REPORT TITLE (centered, bold, underlined) —————
                var title = "USAGE REPORT";
                var titleSize = gfx.MeasureString(title, titleFont);
                // Centres the title horizontally using its measured width.
                double tx = (page.Width - titleSize.Width) / 2;
                // An XPoint in DrawString is the text baseline, so adding the measured height
                // keeps the title below yPosition. The underline sits 2 points under that
                // baseline.
                gfx.DrawString(title, titleFont, XBrushes.Black, new XPoint(tx, yPosition + titleSize.Height));
                gfx.DrawLine(XPens.Black, tx, yPosition + titleSize.Height + 2, tx + titleSize.Width, yPosition + titleSize.Height + 2);
                yPosition += titleSize.Height + LineHeight;

                // —— Report Generated: ———————————————————————
                gfx.DrawString(
                    "Report Generated: " + System.DateTime.Now.ToString("dd MMM yyyy, HH:mm"),
                    labelFont, XBrushes.Black, new XPoint(xLeft, yPosition));
                // The timestamp uses the local clock, matching FormatDate, which also converts to
                // local time.
                yPosition += LineHeight + 8;

                // —— APPLICATION INFORMATION ——————————————
                gfx.DrawString("Application Information", heading2Font, XBrushes.Black, new XPoint(xLeft, yPosition));
                yPosition += LineHeight * 1.4;

                // Both fonts passed here are Arial 10 regular, so their order has no visible
                // effect. Blank values show as a dash, and Devanagari values are drawn as images.
                yPosition = DrawLabelValueTable(gfx, valueFont, tableLabel, contentWidth, new[] {
                        new KeyValuePair<string, string>("User Name:",         userName),
                        new KeyValuePair<string, string>("School / Village:", schoolOrVillage),
                        new KeyValuePair<string, string>("License / User ID:",  licenseOrUserId),
                        new KeyValuePair<string, string>("Device Identifier:",   deviceId),
                        new KeyValuePair<string, string>("App Version:",       report.AppVersion)
                    }, xLeft, yPosition, imageStreams);

                yPosition += LineHeight * 1.6;

                // —— USAGE SUMMARY ——————————————————————————
                gfx.DrawString("Usage Summary", heading2Font, XBrushes.Black, new XPoint(xLeft, yPosition));
                yPosition += LineHeight * 1.4;

                // Six label/value pairs are laid out two per row in three fixed-height rows.
                yPosition = DrawUsageSummaryTable(gfx, valueFont, tableLabel, contentWidth, xLeft, yPosition,
                    "First Used:",       FormatDate(report.FirstLaunchUtc),
                    "Total Sessions:",    report.TotalSessions.ToString(),
                    "Last Used:",         FormatDate(report.LastUsedUtc),
                    "Total Learning Time:", FormatDuration(report.TotalLearningTimeSeconds),
                    "Content Started:",   report.ContentStartedCount.ToString(),
                    "Content Completed:", report.ContentCompletedCount.ToString());

                yPosition += LineHeight * 0.6;

                // —— Usage Summary : STATUS (standalone inline below table) ——
                var statusLabel = report.UsageStatus;
                // A status other than the three known ones falls back to grey.
                var statusColor = StatusBrushColor(statusLabel);
                var colonLabel  = "Usage Summary : ";
                gfx.DrawString(colonLabel, tableHeaderFont, XBrushes.Black, new XPoint(xLeft, yPosition + tableHeaderFont.Height));
                // The status word is drawn right after the measured width of the prefix, so both
                // read as one line in two colours.
                double colonWidth = gfx.MeasureString(colonLabel, tableHeaderFont).Width;

                gfx.DrawString(statusLabel, tableHeaderFont, new XSolidBrush(statusColor), new XPoint(xLeft + colonWidth, yPosition + tableHeaderFont.Height));

                yPosition += tableHeaderFont.Height + LineHeight;

                // —— Content Usage ————————————————————————
                gfx.DrawString("Content Usage:", heading2Font, XBrushes.Black, new XPoint(xLeft, yPosition));
                yPosition += LineHeight * 1.4;

                // The fractions sum to 1.00 (0.08+0.18+0.32+0.10+0.16+0.16), so the columns fill
                // contentWidth exactly.
                var contentHeader = new[] { "Std.", "Subject", "Content", "Sessions", "Time Spent", "Completed" };
                var colWidths = new[] { 0.08, 0.18, 0.32, 0.10, 0.16, 0.16 };
                yPosition = DrawBorderedTableRow(gfx, tableHeadFont, contentHeader, colWidths, xLeft, contentWidth, yPosition, imageStreams, isHeaderRow: true);

                // Null and empty lists both print the italic note instead of any body rows.
                if (report.ContentUsage == null || report.ContentUsage.Count == 0)
                {
                    gfx.DrawString(
                        "No content usage recorded yet.",
                        emptyNoteFont, XBrushes.Gray,
                        new XPoint(xLeft, yPosition + LineHeight));
                    yPosition += LineHeight * 2;
                }
                else
                {
                    foreach (var item in report.ContentUsage)
                    {
                        // Checked before each row. A new page starts when fewer than 32 points
                        // remain above the bottom margin, which leaves room for one 24-point row.
                        if (yPosition > page.Height - PageMargin - 32)
                        {
                            page = document.AddPage();
                            // Later drawing goes to the new page because gfx is replaced with the
                            // new page's graphics.
                            gfx = XGraphics.FromPdfPage(page);
                            yPosition = PageMargin;

                            // The header row is repeated at the top margin of each new page.
                            yPosition = DrawBorderedTableRow(gfx, tableHeadFont, contentHeader, colWidths, xLeft, contentWidth, yPosition, imageStreams, isHeaderRow: true);
                        }

                        // Null text fields show an em dash. Durations go through FormatDuration,
                        // so 3725 seconds shows as "1h 2m".
                        var rowValues = new[] { item.Standard ?? "—", item.Subject ?? "—", item.Title ?? "—", item.Sessions.ToString(), FormatDuration(item.TimeSpentSeconds), item.Completed ? "Yes" : "No" };

                        yPosition = DrawBorderedTableRow(gfx, tableBodyFont, rowValues, colWidths, xLeft, contentWidth, yPosition, imageStreams, isHeaderRow: false);
                    }
                }

                // Must run before the finally block, because the image streams are read while
                // saving.
                document.Save(filePath);
            }
            finally
            {
                foreach (var stream in imageStreams)
                    stream.Dispose();
            }
        }

        // =====================================================================
        // Logo loading
        // =====================================================================

        private static XImage TryLoadLogo()
        {
            try
            {
                // Looks up the logo by manifest resource name in this assembly.
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(
                    "QuameTec.Infrastructure.Offline.Usage.Assets.usage_report_logo.png"))
                {
                    // A missing resource yields no logo, and Generate then skips it along with its
                    // spacing.
                    if (stream == null) return null;
                    // The image reads its data when the document is saved, so it is given its
                    // own copy that outlives the resource stream.
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    return XImage.FromStream(ms);
                }
            }
            catch (Exception)
            {
                // Any failure while loading leaves the report without a logo instead of stopping
                // it.
                return null;
            }
        }

        // =====================================================================
        // Table drawing — bordered rows
        // =====================================================================

        private static double DrawLabelValueTable(XGraphics gfx, XFont labelFont, XFont valueFont, double contentWidth, KeyValuePair<string, string>[] rows, double left, double y, List<MemoryStream> imageStreams)
        {
            // Labels take 35% of the width and values 65%. Value text may use the value cell minus
            // padding on both sides.
            var labelWidth = contentWidth * 0.35;
            var valueWidth = contentWidth - labelWidth;
            var valueMaxWidth = valueWidth - (CellPadding * 2);

            foreach (var row in rows)
            {
                // A null or whitespace value is shown as a dash, so every row has content.
                var safeText = string.IsNullOrWhiteSpace(row.Value) ? "—" : row.Value;
                double rowTop = y;

                if (ContainsDevanagari(safeText))
                {
                    double imgW, imgH;
                    var img = RenderDevanagariLine(safeText, valueFont.Size, false, valueMaxWidth, imageStreams, out imgW, out imgH);
                    // Rows are at least 24 points tall and grow to fit the image plus padding.
                    double rowH = Math.Max(24, imgH + (CellPadding * 2));

                    gfx.DrawRectangle(new XPen(BorderColor), left, rowTop, labelWidth, rowH);
                    gfx.DrawRectangle(new XPen(BorderColor), left + labelWidth, rowTop, valueWidth, rowH);
                    // The label baseline sits 7 points above the row bottom.
                    gfx.DrawString(row.Key, labelFont, XBrushes.Black, new XPoint(left + CellPadding, rowTop + rowH - CellPadding - 3));

                    // If rasterizing fails, the bordered row and its label are still drawn, with
                    // an empty value cell.
                    if (img != null)
                        gfx.DrawImage(img, left + labelWidth + CellPadding, rowTop + (rowH - imgH) / 2, imgW, imgH);

                    y = rowTop + rowH;
                }
                else
                {
                    var lines = WrapPlainText(gfx, valueFont, safeText, valueMaxWidth);
                    int lineH = valueFont.Height;
                    // Height grows with the wrapped line count. With a line height of 11, three
                    // lines give 3×11+8 = 41 points, above the 24-point minimum.
                    double rowH = Math.Max(24, lines.Count * lineH + (CellPadding * 2));

                    gfx.DrawRectangle(new XPen(BorderColor), left, rowTop, labelWidth, rowH);
                    gfx.DrawRectangle(new XPen(BorderColor), left + labelWidth, rowTop, valueWidth, rowH);
                    // Shifting up by (lines−1)×lineH puts the label beside the first value line.
                    // When the row exceeds 24 points, both baselines land at rowTop + lineH + 1.
                    gfx.DrawString(row.Key, labelFont, XBrushes.Black, new XPoint(left + CellPadding, rowTop + rowH - CellPadding - 3 - (lines.Count - 1) * lineH));

                    for (int i = 0; i < lines.Count; i++)
                    {
                        // Line i's baseline is rowTop + 4 + lineH×(i+1) − 3, so lines stack one
                        // line height apart.
                        gfx.DrawString(lines[i], valueFont, XBrushes.Black, new XPoint(left + labelWidth + CellPadding, rowTop + CellPadding + lineH * (i + 1) - 3));
                    }

                    y = rowTop + rowH;
                }
            }

            return y;
        }

        private static double DrawUsageSummaryTable(
            XGraphics gfx, XFont labelFont, XFont valueFont,
            double contentWidth, double left, double y,
            string l1, string v1, string l2, string v2, string l3, string v3,
            string l4, string v4, string l5, string v5, string l6, string v6)
        {
            // Four equal columns alternating label and value; rows are fixed at 24 points, with no
            // wrapping or truncation.
            double cw = contentWidth / 4;
            double rowH = 24;
            var rows = new[] {
                new[] { l1, v1, l2, v2 },
                new[] { l3, v3, l4, v4 },
                new[] { l5, v5, l6, v6 },
            };

            foreach (var row in rows)
            {
                double x = left;
                for (int i = 0; i < 4; i++)
                {
                    gfx.DrawRectangle(new XPen(BorderColor), x, y, cw, rowH);
                    // Even columns (0, 2) hold labels and odd ones hold values.
                    var font = i % 2 == 0 ? labelFont : valueFont;
                                    // Blank text is shown as a dash.
                                    var drawText = string.IsNullOrWhiteSpace(row[i]) ? "—" : row[i];
                gfx.DrawString(drawText, font, XBrushes.Black,
                                        new XPoint(x + CellPadding, y + rowH - CellPadding - 3));
                    x += cw;
                }
                y += rowH;
            }

            return y;
        }




        private static double DrawBorderedTableRow(XGraphics gfx, XFont font, IList<string> cells, IList<double> columnWidthFractions, double left, double totalWidth, double y, List<MemoryStream> imageStreams, bool isHeaderRow)
        {
            // The row height is fixed, so long text is truncated on one line rather than wrapped.
            double rowH = 24;
            double x = left;

            for (int i = 0; i < cells.Count; i++)
            {
                // Each column's width is its fraction of the total width; cells and fractions are
                // indexed together.
                var colWidth = totalWidth * columnWidthFractions[i];
                double maxCellWidth = colWidth - (CellPadding * 2);
                gfx.DrawRectangle(new XPen(BorderColor), x, y, colWidth, rowH);

                // Align content column (index 2) to the left; others center
                bool isContentUsageCell = !isHeaderRow && i == 2;

                if (ContainsDevanagari(cells[i]))
                {
                    double imgW, imgH;
                    // Bold is passed through, so Devanagari header cells rasterize in bold like
                    // the Arial headers.
                    var img = RenderDevanagariLine(cells[i], font.Size, font.Bold, maxCellWidth, imageStreams, out imgW, out imgH);
                    if (img != null)
                    {
                        // Only the body's content-title column is left-aligned; every other cell
                        // is centred horizontally.
                        double imgX = isContentUsageCell
                            ? x + CellPadding
                            : x + (colWidth - imgW) / 2;
                        // Centred vertically within the 24-point row.
                        gfx.DrawImage(img, imgX, y + (rowH - imgH) / 2, imgW, imgH);
                    }
                }
                else
                {
                    // Latin text is shortened with "..." to fit the cell width minus padding.
                    var text = Truncate(cells[i], font, gfx, maxCellWidth);
                    if (isContentUsageCell)
                    {
                        // The rectangle starts after the left padding, and CenterLeft centres the
                        // text vertically.
                        gfx.DrawString(text, font, XBrushes.Black, new XRect(x + CellPadding, y, colWidth - CellPadding, rowH), XStringFormats.CenterLeft);
                    }
                    else
                    {
                        gfx.DrawString(text, font, XBrushes.Black, new XRect(x, y, colWidth, rowH), XStringFormats.Center);
                    }
                }

                x += colWidth;
            }

            // Returns the top of the next row.
            return y + rowH;
        }


        // =====================================================================
        // Text rendering helpers
        // =====================================================================

        private static List<string> WrapPlainText(XGraphics gfx, XFont font, string text, double maxWidth)
        {
            var lines = new List<string>();
            // Empty text still yields one empty line, so callers always get at least one line.
            if (string.IsNullOrEmpty(text)) { lines.Add(string.Empty); return lines; }
            // Splits on single spaces only, so repeated spaces produce empty words.
            var words   = text.Split(' ');
            var current = string.Empty;
            foreach (var word in words)
            {
                var test = current.Length == 0 ? word : current + " " + word;
                // The first word on a line is always accepted, even when it alone is wider than
                // maxWidth.
                if (gfx.MeasureString(test, font).Width <= maxWidth || current.Length == 0)
                    current = test;
                else { lines.Add(current); current = word; }
            }
            // Adds the last partly filled line.
            if (current.Length > 0) lines.Add(current);
            if (lines.Count == 0)   lines.Add(string.Empty);
            return lines;
        }

        // =====================================================================
        // Devanagari rasterization (Mangal + TextRenderer)
        // =====================================================================

        private static bool ContainsDevanagari(string text)
        {
            // Any single character in U+0900–U+097F sends the whole string, including any Latin in
            // it, to the raster path.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if (c >= '\u0900' && c <= '\u097F') return true; // Devanagari block
            return false;
        }

        /// <summary>
        /// Renders a single Devanagari line to a white-background PNG using GDI
        /// TextRenderer, truncating with "..." when it does not fit.
        /// The backing stream is added to imageStreams; the caller disposes it.
        /// </summary>
        private static XImage RenderDevanagariLine(
            string text,
            double sizePt,
            bool bold,
            double maxWidthPt,
            List<MemoryStream> imageStreams,
            out double widthPt,
            out double heightPt)
        {
            // The out sizes stay zero whenever null is returned.
            widthPt  = 0;
            heightPt = 0;
            if (string.IsNullOrEmpty(text)) return null;

            try
            {
                // Converts points to pixels at 200 DPI: 10 pt × 200 / 72 ≈ 27.8 px. A 100-point
                // limit becomes 277 px.
                float fontPx = (float)(sizePt * DevanagariRasterDpi / 72.0);
                int maxPx    = (int)Math.Max(1, maxWidthPt * DevanagariRasterDpi / 72.0);

                var style = bold ? FontStyle.Bold : FontStyle.Regular;
                // Single-line, unpadded measuring keeps the measured size equal to the drawn
                // bitmap size.
                const System.Windows.Forms.TextFormatFlags flags =
                    System.Windows.Forms.TextFormatFlags.NoClipping |
                    System.Windows.Forms.TextFormatFlags.SingleLine |
                    System.Windows.Forms.TextFormatFlags.NoPadding;

                using (var font = new Font(DevanagariFontFamily, fontPx, style, GraphicsUnit.Pixel))
                {
                    // Truncate str until it fits within maxPx
                    var displayText = text;
                    var textSize = System.Windows.Forms.TextRenderer.MeasureText(
                        displayText, font, Size.Empty, flags);

                    if (textSize.Width > maxPx)
                    {
                        // Drops one character at a time and tries the rest plus "..." until it
                        // fits. If nothing fits, it ends at the first character alone with no
                        // ellipsis.
                        while (displayText.Length > 1)
                        {
                            displayText = displayText.Substring(0, displayText.Length - 1);
                            var candidate = displayText.TrimEnd() + "...";
                            textSize = System.Windows.Forms.TextRenderer.MeasureText(
                                candidate, font, Size.Empty, flags);
                            if (textSize.Width <= maxPx) { displayText = candidate; break; }
                        }
                        // Remeasures so the bitmap matches the final text.
                        textSize = System.Windows.Forms.TextRenderer.MeasureText(
                            displayText, font, Size.Empty, flags);
                    }

                    // Sizes are at least 1 pixel, because a bitmap cannot have a zero dimension.
                    int w = Math.Max(1, textSize.Width);
                    int h = Math.Max(1, textSize.Height);

                    using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        // The draw size is worked out from the pixels below, so the image's DPI
                        // setting does not decide its size on the page.
                        bmp.SetResolution(DevanagariRasterDpi, DevanagariRasterDpi);
                        using (var gdg = Graphics.FromImage(bmp))
                        {
                            // Opaque white background with black text.
                            gdg.Clear(Color.White);
                            System.Windows.Forms.TextRenderer.DrawText(
                                gdg, displayText, font, new Point(0, 0), Color.Black, Color.White, flags);
                        }

                        // Left open and handed to the shared list, because the image is read from
                        // it later at save time.
                        var ms = new MemoryStream();
                        bmp.Save(ms, ImageFormat.Png);
                        ms.Position = 0;
                        imageStreams.Add(ms); // caller owns disposal via list

                        // Back to points: 278 px × 72 / 200 = 100.08 pt.
                        widthPt  = w * 72.0 / DevanagariRasterDpi;
                        heightPt = h * 72.0 / DevanagariRasterDpi;
                        return XImage.FromStream(ms);
                    }
                }
            }
            catch (Exception)
            {
                // On any drawing failure the caller gets null and leaves the cell empty.
                return null;
            }
        }

        // =====================================================================
        // Truncation (Latin only, used for table cells)
        // =====================================================================

        private static string Truncate(string text, XFont font, XGraphics gfx, double maxWidth)
        {
            // Null or empty text gives an empty string.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (gfx.MeasureString(text, font).Width <= maxWidth) return text;
            var value = text;
            // Trims until the text plus "..." fits, stopping at one character even if that still
            // does not fit.
            while (value.Length > 1 && gfx.MeasureString(value + "...", font).Width > maxWidth)
                value = value.Substring(0, value.Length - 1);
            return value + "...";
        }

        // =====================================================================
        // Data formatting helpers
        // =====================================================================

        private static string FormatDate(System.DateTime? utc)
        {
            // Converts to local time; no value is shown as "Never".
            return utc.HasValue ? utc.Value.ToLocalTime().ToString("dd MMM yyyy") : "Never";
        }

        private static string FormatDuration(long totalSeconds)
        {
            // Zero or negative durations show as "0 min".
            if (totalSeconds <= 0) return "0 min";
            var ts = TimeSpan.FromSeconds(totalSeconds);
            // At one hour or more, leftover seconds are dropped, and hours count past 24 (90000 s
            // gives "25h 0m"). Below one hour, partial minutes round up: 90 s gives "2 min" and
            // 3570 s gives "60 min".
            return ts.TotalHours >= 1
                ? string.Format("{0}h {1}m", (int)ts.TotalHours, ts.Minutes)
                : string.Format("{0} min", ts.Minutes + (ts.Seconds > 0 ? 1 : 0));
        }

        private static XColor StatusBrushColor(string status)
        {
            // Matching is exact and case-sensitive. Null and any other text, including "Never
            // Used", get the grey colour.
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
