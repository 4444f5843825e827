/*
 * Text and sizing helpers for the resizer: readable byte and target sizes, output format
 * extensions and labels, the automatic format choice, sanitised output file names, resize
 * dimensions with a side cap, and the percentage saved. Dim is an immutable width/height pair with
 * value equality.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoSizer.Core
{
    public readonly struct Dim : IEquatable<Dim>
    {
        public Dim(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public override string ToString() => $"{Width} × {Height}";

        public bool Equals(Dim other) => Width == other.Width && Height == other.Height;

        public override bool Equals(object obj) => obj is Dim d && Equals(d);

        public override int GetHashCode() => Width * 397 ^ Height;
    }

    public static class Formats
    {
        public const int Kb = 1024;
        public const int Mb = 1024 * 1024;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ===== Sizes ============================================================

        public static string Bytes(long bytes)
        {
            // Negative sizes show as a dash. Sizes below 1024 are shown in whole bytes, below 1
            // MiB as KB with one decimal, and otherwise as MB with two decimals, trimmed: 1536
            // gives "1.5 KB" and 1048576 gives "1 MB".
            if (bytes < 0) return "—";
            if (bytes < Kb) return $"{bytes} B";
            if (bytes < Mb) return Trim((bytes / (double)Kb).ToString("0.0", Inv)) + " KB";
            return Trim((bytes / (double)Mb).ToString("0.00", Inv)) + " MB";
        }

        /// <summary>
        /// Strips zeros only after a decimal point, so "100" stays "100", "2.50" becomes "2.5" and
        /// "3.00" becomes "3".
        /// </summary>
        static string Trim(string s) => s.Contains(".") ? s.TrimEnd('0').TrimEnd('.') : s;

        /// <summary>
        /// Values below 1024 KB print as KB; larger ones are shown in MB, so 1536 gives "1.5 MB".
        /// </summary>
        public static string Target(int kb) => kb < Kb ? $"{kb} KB" : Trim((kb / (double)Kb).ToString("0.00", Inv)) + " MB";

        // ===== Formats ==========================================================

        public static string Ext(this OutFormat f) => f switch
        {
            OutFormat.Png => "png",
            OutFormat.Jpeg => "jpg",
            _ => "webp",
        };

        /// <summary>
        /// Any value other than Png and Jpeg falls to WebP, as in Ext.
        /// </summary>
        public static string Label(this OutFormat f) => f switch
        {
            OutFormat.Png => "PNG",
            OutFormat.Jpeg => "JPG",
            _ => "WebP",
        };

        public static bool Lossless(this OutFormat f) => f == OutFormat.Png;

        /// <summary>Auto keeps the source's own encoding (a WebP stays WebP, a
        /// PNG stays PNG outside target mode).</summary>
        public static OutFormat Auto(string sourceExt, bool targetMode)
        {
            // Matches substrings case-insensitively, so ".PNG" matches too. In target mode PNG
            // becomes JPEG, and anything unrecognised is JPEG.
            string e = sourceExt.ToLowerInvariant();
            if (e.Contains("webp")) return OutFormat.Webp;
            if (e.Contains("png") && !targetMode) return OutFormat.Png;
            return OutFormat.Jpeg;
        }

        public static string OutputName(string sourceName, string label, OutFormat format)
        {
            string stem = sourceName;
            // dot > 0 keeps a name such as ".hidden" whole instead of leaving an empty stem.
            int dot = stem.LastIndexOf('.');
            if (dot > 0) stem = stem.Substring(0, dot);
            // Characters not allowed in Windows file names, and control characters, become
            // underscores; an empty stem falls back to "photo" and long stems are cut to 60
            // characters.
            stem = Regex.Replace(stem, @"[\\/:*?""<>|\x00-\x1f]", "_").Trim();
            if (stem.Length == 0) stem = "photo";
            if (stem.Length > 60) stem = stem.Substring(0, 60);
            // The label keeps only ASCII letters, digits, '.', 'x' and '-': "Beach.png" with label
            // "800 KB" becomes "Beach_800KB.jpg" for JPEG.
            string tag = Regex.Replace(label, @"[^A-Za-z0-9x.\-]", "");
            return tag.Length > 0 ? $"{stem}_{tag}.{format.Ext()}" : $"{stem}.{format.Ext()}";
        }

        // ===== Resize ===========================================================

        public static Dim Resize(int srcW, int srcH, int? width = null, int? height = null,
                                 double? percent = null, bool lockRatio = true, int maxSide = 12000)
        {
            // Priority runs as follows: a positive percent, then width and height together when
            // the ratio is unlocked, then width alone with the height derived from the source
            // ratio, then height alone. With nothing usable, the source size is kept.
            double w = srcW, h = srcH;
            if (percent is { } p && p > 0) { w = srcW * p / 100; h = srcH * p / 100; }
            else if (width > 0 && height > 0 && !lockRatio) { w = width.Value; h = height.Value; }
            else if (width > 0) { w = width.Value; h = srcH * w / srcW; }
            else if (height > 0) { h = height.Value; w = srcW * h / srcH; }

            // The longer side is then capped at maxSide, scaling both sides: 30000×15000 becomes
            // 12000×6000. Results are rounded and never below 1.
            double k = Math.Max(w, h) / maxSide;
            if (k > 1) { w /= k; h /= k; }
            return new Dim((int)Math.Max(1, Math.Round(w)), (int)Math.Max(1, Math.Round(h)));
        }

        /// <summary>
        /// Whole percent saved, rounded down; 0 when the result is not smaller or the original is
        /// empty. Going from 1000 to 333 bytes gives 66.
        /// </summary>
        public static int SavedPercent(long original, long result)
            => original > 0 && result < original ? (int)Math.Floor((original - result) * 100.0 / original) : 0;
    }
}
