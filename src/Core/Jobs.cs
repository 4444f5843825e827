using System;
using System.Threading;
using System.Windows.Media.Imaging;

namespace PhotoSizer.Core
{
    /// <summary>The editor shows one chip a value, in this order, after "Auto".</summary>
    public enum OutFormat { Jpeg, Png, Webp }

    public enum ResizeKind { None, Pixels, Percent }

    /// <summary>Target: done as asked. Closest: the size could not be reached even at the
    /// smallest size tried. BelowMin: even the largest result under the target is under the
    /// minimum.</summary>
    public enum Outcome { Target, Closest, BelowMin }

    /// <summary>What one Compress asks for. The editor and crop screen change one instance.</summary>
    public sealed class JobSpec
    {
        public bool TargetMode = true;
        public int MaxKb = 100;
        public int? MinKb;
        public int Quality = 80;
        public ResizeKind Resize = ResizeKind.None;
        public int? Width, Height;
        public double? Percent;
        public bool LockRatio = true;
        /// <summary>null = Auto.</summary>
        public OutFormat? Format;
        public int Turns;
        public CropRect? Crop;

        // Every field is a value, so a member-wise copy is a full copy.
        public JobSpec Clone() => (JobSpec)MemberwiseClone();
    }

    public sealed class JobResult
    {
        public SourceInfo Source;
        public byte[] Data;
        public long Bytes;
        public Dim Size;
        public OutFormat Format;
        public string Name;
        public Outcome Outcome;
        public bool Downscaled;
        public int SavedPercent;
        /// <summary>Set by RunView once saved.</summary>
        public string SavedPath;
    }

    /// <summary>Crop edges as fractions 0..1 of the turned photo.</summary>
    public readonly struct CropRect
    {
        /// <summary>Smallest side a dragged corner leaves.</summary>
        const double MinSide = 0.02;

        public readonly double L, T, R, B;

        public CropRect(double l, double t, double r, double b)
        {
            L = l; T = t; R = r; B = b;
        }

        public double W => R - L;
        public double H => B - T;

        public static CropRect Full => new CropRect(0, 0, 1, 1);

        public bool IsFull => L < 0.001 && T < 0.001 && R > 0.999 && B > 0.999;

        /// <summary>
        /// k is the box's fractional width over its fractional height. The box is as large as
        /// fits, centred: k = 2 gives (0, 0.25, 1, 0.75).
        /// </summary>
        public static CropRect Centered(double k)
        {
            double w = k >= 1 ? 1 : k, h = k >= 1 ? 1 / k : 1;
            return new CropRect((1 - w) / 2, (1 - h) / 2, (1 + w) / 2, (1 + h) / 2);
        }

        /// <summary>Same size, shifted, held inside the photo.</summary>
        public CropRect Move(double dx, double dy)
        {
            dx = Math.Max(-L, Math.Min(dx, 1 - R));
            dy = Math.Max(-T, Math.Min(dy, 1 - B));
            return new CropRect(L + dx, T + dy, R + dx, B + dy);
        }

        /// <summary>
        /// The opposite corner stays put. With k the box keeps W/H = k, shrinking both sides
        /// when the photo's edge is in the way.
        /// </summary>
        public CropRect DragCorner(double dx, double dy, bool right, bool bottom, double? k)
        {
            double fx = right ? L : R, fy = bottom ? T : B;
            // Room from the fixed corner to the photo's edge on the dragged side.
            double roomW = right ? 1 - fx : fx, roomH = bottom ? 1 - fy : fy;
            double w = Math.Max(MinSide, Math.Min(roomW, right ? R + dx - fx : fx - (L + dx)));
            double h = Math.Max(MinSide, Math.Min(roomH, bottom ? B + dy - fy : fy - (T + dy)));
            if (k is double ratio)
            {
                w = Math.Max(w, h * ratio);
                h = w / ratio;
                if (w > roomW) { w = roomW; h = w / ratio; }
                if (h > roomH) { h = roomH; w = h * ratio; }
            }
            return new CropRect(right ? fx : fx - w, bottom ? fy : fy - h, right ? fx + w : fx, bottom ? fy + h : fy);
        }
    }

    public static class Jobs
    {
        /// <summary>Below this quality the blocks show, and a smaller picture looks better.</summary>
        const int MinQuality = 40;
        /// <summary>Shrinking stops when the longer side would go below this.</summary>
        const int MinSide = 16;

        /// <summary>Load → correct → resize → encode. Runs on a worker thread; Engine's
        /// exceptions pass through.</summary>
        public static JobResult Run(SourceInfo src, JobSpec spec, CancellationToken token)
        {
            BitmapSource bmp = Engine.Transform(Engine.Load(src.Path, out int sample, out bool hasAlpha), spec.Turns, spec.Crop);
            OutFormat format = spec.Format ?? Formats.Auto(src.Kind, spec.TargetMode);
            if (format == OutFormat.Jpeg && hasAlpha) bmp = Engine.Flatten(bmp);

            // Sizes are asked of the full-resolution photo, which Load may have decoded at
            // 1/sample.
            Dim asked = spec.Resize == ResizeKind.None
                ? Formats.Resize(bmp.PixelWidth, bmp.PixelHeight)
                : Formats.Resize(bmp.PixelWidth * sample, bmp.PixelHeight * sample,
                                 spec.Width, spec.Height, spec.Percent, spec.LockRatio);
            BitmapSource scaled = Engine.Scale(bmp, asked.Width, asked.Height);

            if (!spec.TargetMode)
            {
                token.ThrowIfCancellationRequested();
                return Result(src, Engine.Encode(scaled, format, spec.Quality), scaled, format, Outcome.Target, asked);
            }

            long max = spec.MaxKb * (long)Formats.Kb, min = (spec.MinKb ?? 0) * (long)Formats.Kb;
            byte[] best = null;
            BitmapSource bestBmp = null;
            while (true)
            {
                byte[] data = Fit(scaled, format, max, token);
                if (data.Length <= max)
                    return Result(src, data, scaled, format, data.Length < min ? Outcome.BelowMin : Outcome.Target, asked);
                if (best == null || data.Length < best.Length) { best = data; bestBmp = scaled; }

                double f = Math.Min(0.9, Math.Sqrt((double)max / data.Length) * 0.95);
                int w = (int)Math.Round(scaled.PixelWidth * f), h = (int)Math.Round(scaled.PixelHeight * f);
                if (Math.Max(w, h) < MinSide)
                    return Result(src, best, bestBmp, format, Outcome.Closest, asked);
                scaled = Engine.Scale(bmp, w, h);
            }
        }

        /// <summary>
        /// The highest quality from MinQuality to 100 whose encoding fits max, found by
        /// bisection; the MinQuality encoding when none fits. PNG ignores quality: one encode.
        /// </summary>
        static byte[] Fit(BitmapSource bmp, OutFormat format, long max, CancellationToken token)
        {
            byte[] Encode(int q)
            {
                token.ThrowIfCancellationRequested();
                return Engine.Encode(bmp, format, q);
            }

            byte[] top = Encode(100);
            if (format.Lossless() || top.Length <= max) return top;
            byte[] fits = Encode(MinQuality);
            if (fits.Length > max) return fits;
            // lo always fits, hi never does.
            int lo = MinQuality, hi = 100;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                byte[] d = Encode(mid);
                if (d.Length <= max) { lo = mid; fits = d; }
                else hi = mid;
            }
            return fits;
        }

        static JobResult Result(SourceInfo src, byte[] data, BitmapSource bmp, OutFormat format, Outcome outcome, Dim asked)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            return new JobResult
            {
                Source = src, Data = data, Bytes = data.Length, Size = new Dim(w, h), Format = format,
                Name = Formats.OutputName(src.Name, $"{w}x{h}", format), Outcome = outcome,
                Downscaled = w < asked.Width || h < asked.Height,
                SavedPercent = Formats.SavedPercent(src.Bytes, data.Length),
            };
        }
    }
}
