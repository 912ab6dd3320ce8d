using System;
using System.Globalization;

namespace QuameTec.Infrastructure.Offline.Playback
{
    public struct RangeResult
    {
        public bool    IsPartial    { get; set; }
        public bool    IsSatisfiable { get; set; }
        public long    Start        { get; set; }
        public long    End          { get; set; }
    }

    public static class HttpRange
    {
        /// <summary>
        /// Reduces a Range header to a single byte span. Malformed or non-bytes headers fall back
        /// to the whole resource with IsPartial false. A well-formed range past the end is reported
        /// as unsatisfiable.
        /// </summary>
        public static RangeResult Parse(string header, long totalLength)
        {
            // Whole-resource default; with totalLength 0, End is -1.
            var whole = new RangeResult { IsPartial = false, IsSatisfiable = true, Start = 0, End = totalLength - 1 };

            if (string.IsNullOrWhiteSpace(header)) return whole;

            var eq = header.IndexOf('=');
            if (eq < 0) return whole;

            if (!string.Equals(header.Substring(0, eq).Trim(), "bytes", StringComparison.OrdinalIgnoreCase))
                return whole;

            var rangeSpec = header.Substring(eq + 1);
            var comma = rangeSpec.IndexOf(',');
            // Only the first range of a list is honoured, so "bytes=0-9,20-29" yields 0-9.
            if (comma >= 0) rangeSpec = rangeSpec.Substring(0, comma);

            var dash = rangeSpec.IndexOf('-');
            if (dash < 0) return whole;

            var startText = rangeSpec.Substring(0, dash).Trim();
            var endText   = rangeSpec.Substring(dash + 1).Trim();

            var unsatisfiable = new RangeResult { IsPartial = true, IsSatisfiable = false };

            long start, end;

            if (startText.Length == 0)
            {
                // Suffix range: last N bytes.
                long suffix;
                if (!TryParse(endText, out suffix)) return whole;
                if (suffix == 0 || totalLength <= 0) return unsatisfiable;

                // A suffix longer than the resource starts at 0: with totalLength 100,
                // "bytes=-500" gives 0-99, while "bytes=-10" gives 90-99.
                start = Math.Max(0, totalLength - suffix);
                end   = totalLength - 1;
            }
            else
            {
                if (!TryParse(startText, out start)) return whole; // non-numeric -> ignore header

                if (endText.Length == 0)
                {
                    end = totalLength - 1; // open-ended
                }
                else
                {
                    if (!TryParse(endText, out end)) return whole;
                    // A reversed range such as "bytes=9-5" counts as malformed, so the full body
                    // is served.
                    if (end < start) return whole;
                }

                // With totalLength 100, "bytes=100-" lands here as unsatisfiable.
                if (start >= totalLength) return unsatisfiable;
            }

            // Clamp the end to the final byte.
            if (end > totalLength - 1) end = totalLength - 1;

            // The end was clamped just above, so "bytes=90-200" with length 100 returns 90-99.
            return new RangeResult { IsPartial = true, IsSatisfiable = true, Start = start, End = end };
        }

        private static bool TryParse(string text, out long value)
        {
            // NumberStyles.None rejects signs, whitespace and separators, so "+5" or "1,000" makes
            // the header ignored.
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
