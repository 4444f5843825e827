/*
 * Reads image files into frozen Bgra32 WPF bitmaps, rotates, crops, scales and flattens them,
 * encodes the result to WebP, PNG or JPEG bytes, and writes those bytes to a new file. WebP input
 * is recognised by its RIFF/WEBP header and is handled by ImageSharp through a WebP-only
 * configuration. Every other format goes through the WPF bitmap decoders. Probe reads only
 * dimensions and kind, and Load decodes the first frame with its orientation applied. Transform,
 * Scale, Preview and Flatten each return a new frozen bitmap, most often by copying through
 * Materialize. Failures surface as EngineException carrying a short code string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;

namespace PhotoSizer.Core
{
    /// <summary>
    /// Result of Probe: the path, file name and byte length, plus the width and height after
    /// orientation is applied and a lower-case kind string such as "jpeg" or "webp".
    /// </summary>
    public sealed class SourceInfo
    {
        public string Path = "", Name = "", Kind = "";
        public long Bytes;
        public int Width, Height;
    }

    /// <summary>
    /// Carries a short code that callers can switch on; when no message is given, the code itself
    /// becomes the exception message.
    /// </summary>
    public sealed class EngineException : Exception
    {
        /// <summary>"unsupported", "heic", "save" or "too_large".</summary>
        public string Code { get; }
        public EngineException(string code, string message = null, Exception inner = null)
            : base(message ?? code, inner) => Code = code;
    }

    /// <summary>Load → correct → resize → encode. Every operation returns a new
    /// decoded bitmap; the original file is never written.</summary>
    public static class Engine
    {
        /// <summary>Images with more pixels are decoded at reduced size.</summary>
        public const long MaxPixels = 60_000_000;
        /// <summary>
        /// ImageSharp configuration that registers only the WebP module, so Identify, Load and
        /// LoadPixelData called with it handle WebP alone.
        /// </summary>
        static readonly Configuration WebpOnly = new(new WebpConfigurationModule());

        /// <summary>
        /// The decoder type takes priority over the extension, so a PNG renamed to .jpg still
        /// reports "png". The normalised extension is used only for decoder types not matched
        /// below, e.g. "photo.HEIF" gives "heic", and a file with no extension gives "image".
        /// </summary>
        static string KindOf(string path, BitmapDecoder decoder)
        {
            string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            if (ext is "jpg" or "jpe" or "jfif") ext = "jpeg";
            if (ext == "heif") ext = "heic";
            if (ext == "tif") ext = "tiff";
            if (decoder is JpegBitmapDecoder) return "jpeg";
            if (decoder is PngBitmapDecoder) return "png";
            if (decoder is BmpBitmapDecoder) return "bmp";
            if (decoder is GifBitmapDecoder) return "gif";
            if (decoder is TiffBitmapDecoder) return "tiff";
            return ext.Length > 0 ? ext : "image";
        }

        /// <summary>
        /// Checks the 12-byte RIFF container header: "RIFF" in bytes 0–3 and "WEBP" in bytes 8–11,
        /// skipping the size field in bytes 4–7. A read of fewer than 12 bytes, or any I/O error,
        /// counts as not WebP.
        /// </summary>
        static bool IsWebp(string path)
        {
            try
            {
                using var f = File.OpenRead(path);
                byte[] h = new byte[12];
                return f.Read(h, 0, 12) == 12 && h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F'
                                              && h[8] == 'W' && h[9] == 'E' && h[10] == 'B' && h[11] == 'P';
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the angle in degrees that is later passed to RotateTransform to show the frame
        /// upright. Each query is tried in turn, the first one present supplies the value, and a
        /// missing value defaults to 1. Only 3, 6 and 8 map to 180, 90 and 270; any other value, or
        /// any metadata error, gives 0.
        /// </summary>
        static int Orientation(BitmapFrame frame)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata md)
                {
                    object v = null;
                    foreach (string q in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}", "/app1/{ushort=0}/{ushort=274}" })
                    {
                        // A query that throws is treated as absent, and the next path is tried.
                        try { if (md.ContainsQuery(q)) { v = md.GetQuery(q); break; } } catch { }
                    }
                    int o = Convert.ToInt32(v ?? 1);
                    switch (o) { case 3: return 180; case 6: return 90; case 8: return 270; }
                }
            }
            catch { }
            return 0;
        }

        static EngineException Unsupported(string path, Exception inner)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // .heic and .heif extensions get the code "heic" and everything else gets
            // "unsupported"; the underlying exception is kept as the inner exception.
            return new EngineException(ext is ".heic" or ".heif" ? "heic" : "unsupported", inner: inner);
        }

        // ===== Probe ============================================================

        public static SourceInfo Probe(string path)
        {
            var fi = new FileInfo(path);
            // A missing file raises "unsupported" before anything is opened.
            if (!fi.Exists) throw new EngineException("unsupported");
            var info = new SourceInfo { Path = path, Name = fi.Name, Bytes = fi.Length };

            // ImageSharp identifies the WebP file without decoding its pixels; no orientation is
            // read on this path, so the stored width and height are reported as they are.
            if (IsWebp(path))
            {
                try
                {
                    IImageInfo m;
                    using (var f = File.OpenRead(path))
                        m = Image.Identify(WebpOnly, f) ?? throw new EngineException("unsupported");
                    info.Width = m.Width; info.Height = m.Height; info.Kind = "webp";
                    return info;
                }
                catch (EngineException) { throw; }
                catch (Exception e) { throw new EngineException("unsupported", inner: e); }
            }

            try
            {
                using var f = File.OpenRead(path);
                // DelayCreation with no caching lets the frame size be read from the header
                // without decoding pixel data.
                var decoder = BitmapDecoder.Create(f, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                                                   BitmapCacheOption.None);
                BitmapFrame frame = decoder.Frames[0];
                int o = Orientation(frame);
                // At 90 or 270 degrees the sides swap, so a 4000×3000 frame whose orientation maps
                // to 90 reports 3000×4000, matching the rotation Load applies.
                info.Width = o % 180 == 0 ? frame.PixelWidth : frame.PixelHeight;
                info.Height = o % 180 == 0 ? frame.PixelHeight : frame.PixelWidth;
                info.Kind = KindOf(path, decoder);
                // A frame with a zero or negative side is rejected as unsupported.
                if (info.Width <= 0 || info.Height <= 0) throw new EngineException("unsupported");
                return info;
            }
            catch (EngineException) { throw; }
            catch (Exception e) { throw Unsupported(path, e); }
        }

        // ===== Load =============================================================

        /// <summary>The bitmap with EXIF rotation already applied and metadata
        /// dropped; very large images are decoded at 1/sample size. The returned
        /// bitmap is frozen.</summary>
        public static BitmapSource Load(string path, out int sample, out bool hasAlpha)
        {
            // sample stays 1 for WebP and for any image at or below MaxPixels.
            sample = 1;
            try
            {
                if (IsWebp(path))
                {
                    // WebP is decoded in full by ImageSharp and is neither downsampled nor
                    // rotated; hasAlpha is reported true without inspecting the pixels.
                    using var img = Image.Load<Bgra32>(WebpOnly, path);
                    // Tightly packed Bgra32 buffer: 4 bytes per pixel, with a stride of width×4.
                    var pixels = new byte[img.Width * img.Height * 4];
                    img.CopyPixelDataTo(pixels);
                    hasAlpha = true;
                    return Freeze(BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Bgra32,
                                                      null, pixels, img.Width * 4));
                }

                using var f = File.OpenRead(path);
                // OnLoad caching reads the whole stream before the using block closes the file, so
                // the frame stays usable after that.
                var decoder = BitmapDecoder.Create(f, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                BitmapFrame frame = decoder.Frames[0];
                int orient = Orientation(frame);

                // Alpha is reported for pixel formats that have an alpha channel, or for palette
                // images of 8 bits or fewer whose palette has any entry below full opacity.
                hasAlpha = frame.Format == PixelFormats.Bgra32
                        || frame.Format == PixelFormats.Pbgra32
                        || frame.Format == PixelFormats.Rgba64
                        || frame.Format == PixelFormats.Prgba64
                        || frame.Format == PixelFormats.Rgba128Float
                        || frame.Format == PixelFormats.Prgba128Float
                        || frame.Palette is not null && frame.Format.BitsPerPixel <= 8 && HasTransparentColour(frame.Palette);

                BitmapSource b = frame;
                // Decode large photos at reduced size rather than materialising all
                // the pixels; every caller immediately scales down anyway.
                long sourcePixels = (long)frame.PixelWidth * frame.PixelHeight;
                while (sourcePixels / ((long)sample * sample) > MaxPixels) sample *= 2;
                // The loop above doubles sample until pixels/sample² fits: a 12000×9000 source
                // (108 MP) stops at sample 2, giving 27 MP, so each side is halved. Scaling comes
                // before the format conversion and rotation, so those steps work on the smaller
                // image.
                if (sample > 1) b = new TransformedBitmap(b, new ScaleTransform(1.0 / sample, 1.0 / sample));

                // Every result is normalised to Bgra32, the format the other Engine methods
                // assume.
                b = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
                if (orient != 0) b = new TransformedBitmap(b, new RotateTransform(orient));

                // Materialize forces the decode to happen now, inside the try, so out-of-memory
                // and decoder errors are mapped to engine codes here rather than surfacing later
                // when the bitmap is used.
                return Materialize(b);
            }
            catch (OutOfMemoryException e) { throw new EngineException("too_large", inner: e); }
            catch (EngineException) { throw; }
            catch (Exception e) { throw Unsupported(path, e); }
        }

        /// <summary>
        /// True when any palette entry is less than fully opaque.
        /// </summary>
        static bool HasTransparentColour(BitmapPalette palette)
        {
            foreach (System.Windows.Media.Color c in palette.Colors)
                if (c.A < 255) return true;
            return false;
        }

        /// <summary>
        /// Freezing makes the bitmap immutable and usable from other threads; a bitmap that is
        /// already frozen or cannot be frozen is returned unchanged.
        /// </summary>
        static BitmapSource Freeze(BitmapSource b)
        {
            if (b.CanFreeze && !b.IsFrozen) b.Freeze();
            return b;
        }

        /// <summary>Copies the pixels into a fresh, frozen bitmap so no later
        /// crop/rotate keeps a reference to the original.</summary>
        public static BitmapSource Materialize(BitmapSource src)
        {
            // Converts only when needed, so the copy below can always assume 4 bytes per pixel.
            if (src.Format != PixelFormats.Bgra32)
                src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            // Rows are tightly packed at width×4 bytes, so a 1000×500 image needs 2,000,000 bytes.
            int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
            var pixels = new byte[stride * h];
            src.CopyPixels(pixels, stride, 0);
            // DPI is fixed at 96 so that the pixel size and the WPF layout size match.
            return Freeze(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride));
        }

        /// <summary>
        /// turns counts quarter turns. Rotation happens before cropping, so the crop's L, T, R and
        /// B are treated as fractions of the rotated image's width and height.
        /// </summary>
        public static BitmapSource Transform(BitmapSource src, int turns, CropRect? crop)
        {
            // Normalises the count into 0..3: -1 becomes 3 and 5 becomes 1.
            turns = ((turns % 4) + 4) % 4;
            BitmapSource b = src;
            if (turns != 0) b = new TransformedBitmap(b, new RotateTransform(90 * turns));
            // A null crop or a full crop is skipped.
            if (crop is { } c && !c.IsFull)
            {
                // Edges are rounded to pixels and clamped so the rectangle is at least 1×1 and
                // stays inside the image: with width 1000 and L = R = 0.2, x is 200 and r is
                // forced up to 201.
                int x = Clamp((int)Math.Round(c.L * b.PixelWidth), 0, b.PixelWidth - 1);
                int y = Clamp((int)Math.Round(c.T * b.PixelHeight), 0, b.PixelHeight - 1);
                int r = Clamp((int)Math.Round(c.R * b.PixelWidth), x + 1, b.PixelWidth);
                int bottom = Clamp((int)Math.Round(c.B * b.PixelHeight), y + 1, b.PixelHeight);
                b = new CroppedBitmap(b, new Int32Rect(x, y, r - x, bottom - y));
            }
            // When nothing changed, the input itself is returned; otherwise the lazy transform
            // chain is copied into a new frozen bitmap.
            return ReferenceEquals(b, src) ? src : Materialize(b);
        }

        /// <summary>
        /// Clamps v into the inclusive range lo..hi.
        /// </summary>
        static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>
        /// Stretches to exactly w×h without keeping the aspect ratio. Sizes below 1 are raised to
        /// 1, and an unchanged size returns the input as it is.
        /// </summary>
        public static BitmapSource Scale(BitmapSource src, int w, int h)
        {
            w = Math.Max(1, w);
            h = Math.Max(1, h);
            if (w == src.PixelWidth && h == src.PixelHeight) return src;
            BitmapSource b = Materialize(new TransformedBitmap(src,
                new ScaleTransform((double)w / src.PixelWidth, (double)h / src.PixelHeight)));
            if (b.PixelWidth == w && b.PixelHeight == h) return b;
            // The transformed size can differ from the requested one; resample
            // to the exact size by nearest neighbour.
            int sw = b.PixelWidth, sh = b.PixelHeight, ss = sw * 4;
            var srcPx = new byte[ss * sh];
            b.CopyPixels(srcPx, ss, 0);
            var outPx = new byte[w * 4 * h];
            for (int y = 0; y < h; y++)
            {
                // Nearest source row, computed in 64-bit and capped at the last row; upscaling 2
                // rows to 3 maps output rows 0, 1 and 2 to source rows 0, 0 and 1.
                int sy = Math.Min(sh - 1, (int)((long)y * sh / h));
                for (int x = 0; x < w; x++)
                {
                    int sx = Math.Min(sw - 1, (int)((long)x * sw / w));
                    // Copies one whole 4-byte BGRA pixel.
                    Buffer.BlockCopy(srcPx, sy * ss + sx * 4, outPx, y * w * 4 + x * 4, 4);
                }
            }
            return Freeze(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32,
                                              null, outPx, w * 4));
        }

        /// <summary>A cheap display-only copy capped at maxDim.</summary>
        public static BitmapSource Preview(BitmapSource src, int maxDim)
        {
            // k shrinks the longer side to maxDim and never exceeds 1: a 4000×3000 image with
            // maxDim 800 gives k = 0.2, so 800×600; images already within the limit are returned
            // unchanged.
            double k = Math.Min(1, (double)maxDim / Math.Max(src.PixelWidth, src.PixelHeight));
            if (k >= 1) return src;
            return Materialize(new TransformedBitmap(src, new ScaleTransform(k, k)));
        }

        /// <summary>Composites onto white, so the result has no transparent
        /// parts.</summary>
        public static BitmapSource Flatten(BitmapSource src)
        {
            int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            (src.Format == PixelFormats.Bgra32 ? src
                : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0)).CopyPixels(px, stride, 0);
            for (int i = 0; i < px.Length; i += 4)
            {
                byte a = px[i + 3];
                // Fully opaque pixels are left untouched. Otherwise each channel becomes (c·a +
                // 255·(255−a))/255, so a value of 100 at alpha 128 becomes (12800 + 32385)/255 =
                // 177, and alpha is set to 255.
                if (a != 255)
                {
                    px[i] = (byte)((px[i] * a + 255 * (255 - a)) / 255);
                    px[i + 1] = (byte)((px[i + 1] * a + 255 * (255 - a)) / 255);
                    px[i + 2] = (byte)((px[i + 2] * a + 255 * (255 - a)) / 255);
                    px[i + 3] = 255;
                }
            }
            return Freeze(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride));
        }

        // ===== Encode ===========================================================

        public static byte[] Encode(BitmapSource bmp, OutFormat format, int quality)
        {
            // Quality outside 1..100 is clamped; the PNG path does not use it.
            quality = Clamp(quality, 1, 100);
            using var ms = new MemoryStream();
            if (format == OutFormat.Webp)
            {
                int w = bmp.PixelWidth, h = bmp.PixelHeight, stride = w * 4;
                var pixels = new byte[stride * h];
                (bmp.Format == PixelFormats.Bgra32 ? bmp
                    : new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0))
                    .CopyPixels(pixels, stride, 0);
                // The pixels are handed to ImageSharp as Bgra32 and are always encoded as lossy
                // WebP at the given quality.
                using var img = Image.LoadPixelData<Bgra32>(WebpOnly, pixels, w, h);
                img.SaveAsWebp(ms, new WebpEncoder { Quality = quality, FileFormat = WebpFileFormatType.Lossy });
                return ms.ToArray();
            }

            BitmapEncoder enc;
            if (format == OutFormat.Png)
            {
                // PNG encodes the bitmap in its current format, alpha included.
                enc = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
            }
            else
            {
                enc = new JpegBitmapEncoder { QualityLevel = quality };
                // JPEG gets 24-bit BGR, so alpha is dropped by the conversion rather than
                // composited; compositing onto white is what Flatten does.
                bmp = new FormatConvertedBitmap(bmp, PixelFormats.Bgr24, null, 0);
            }
            // Exactly one frame is written per file.
            enc.Frames.Add(BitmapFrame.Create(bmp));
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>A downsampled preview straight from encoded file bytes.</summary>
        public static BitmapSource FromBytes(byte[] data, int maxDim)
        {
            // Bytes "RI" at the start and "WE" at offset 8 send the data to ImageSharp; everything
            // else goes to the WPF decoder, which detects the format from the bytes.
            if (data.Length > 12 && data[0] == 'R' && data[1] == 'I' && data[8] == 'W' && data[9] == 'E')
            {
                using var img = Image.Load<Bgra32>(WebpOnly, data);
                var px = new byte[img.Width * img.Height * 4];
                img.CopyPixelDataTo(px);
                return Preview(Freeze(BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Bgra32,
                                               null, px, img.Width * 4)), maxDim);
            }
            using var ms = new MemoryStream(data);
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            // Uses the same fit-inside factor as Preview, applied to the decoded frame before the
            // copy.
            double k = Math.Min(1, (double)maxDim / Math.Max(frame.PixelWidth, frame.PixelHeight));
            BitmapSource b = k < 1 ? new TransformedBitmap(frame, new ScaleTransform(k, k)) : frame;
            return Materialize(b);
        }

        // ===== Thumbnails =======================================================

        public static BitmapSource Thumbnail(string path, int width)
        {
            try
            {
                // A missing file, like any failure below, yields null instead of an exception.
                if (!File.Exists(path)) return null;
                // WebP goes through Load and Preview, which caps the longer side at width. Other
                // files use BitmapImage, which decodes straight to the given pixel width with the
                // height following the aspect ratio, and are frozen before return.
                if (IsWebp(path))
                    return Preview(Load(path, out _, out _), width);
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                b.DecodePixelWidth = width;
                b.UriSource = new Uri(path);
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        // ===== Save =============================================================

        /// <summary>Writes to the supplied, or user's Pictures\PhotoSizer folder,
        /// never overwriting (" (1)", " (2)" …).</summary>
        public static string Save(byte[] data, string name, string folder = null)
        {
            try
            {
                // A null folder falls back to OutputFolder, which is created if it does not exist.
                folder ??= OutputFolder;
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, name);
                // Tries the name itself, then "stem (1).ext", "stem (2).ext" and so on; with
                // photo.jpg and photo (1).jpg already present, photo (2).jpg is written. Any
                // failure, including the write, is reported as "save".
                for (int i = 1; File.Exists(target); i++)
                    target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
                File.WriteAllBytes(target, data);
                return target;
            }
            catch (Exception e) { throw new EngineException("save", inner: e); }
        }

        /// <summary>
        /// Recomputed on every access from the user's Pictures folder.
        /// </summary>
        public static string OutputFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PhotoSizer");

    }
}
