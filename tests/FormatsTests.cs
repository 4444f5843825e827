/*
 * Pins the text and numbers Formats produces: byte counts in binary units, output file names,
 * resize precedence and limits, the saved percentage, and the Auto format choice.
 */
using PhotoSizer.Core;
using Xunit;

namespace PhotoSizer.Tests
{
    public class FormatsTests
    {
        [Fact]
        public void SizesReadInBinaryUnitsWithTrailingZerosTrimmed()
        {
            Assert.Equal("—", Formats.Bytes(-1));
            Assert.Equal("1023 B", Formats.Bytes(1023));
            Assert.Equal("1.5 KB", Formats.Bytes(1536));
            Assert.Equal("100 KB", Formats.Bytes(100 * 1024));
            // 1,048,575 bytes is one short of 1 MB, so it stays in KB and shows as 1024.
            Assert.Equal("1024 KB", Formats.Bytes(1024 * 1024 - 1));
            Assert.Equal("2.5 MB", Formats.Bytes(5 * 1024 * 1024 / 2));
            Assert.Equal("500 KB", Formats.Target(500));
            Assert.Equal("1.5 MB", Formats.Target(1536));
        }

        [Fact]
        public void OutputNameDropsTheLastExtensionAndUnsafeCharacters()
        {
            Assert.Equal("IMG 1_800x600.jpg", Formats.OutputName("IMG 1.HEIC", "800x600", OutFormat.Jpeg));
            Assert.Equal("a.b_10x10.png", Formats.OutputName("a.b.c", "10x10", OutFormat.Png));
            // Each of ':', '?' and '*' becomes '_', and an empty size text adds nothing after the
            // final '_'.
            Assert.Equal("a_b_c_.webp", Formats.OutputName("a:b?c*.jpg", "", OutFormat.Webp));
            // A name that is blank once its extension is gone becomes "photo".
            Assert.Equal("photo_5x5.jpg", Formats.OutputName("  .jpg", "5x5", OutFormat.Jpeg));
            // The size text is filtered too: spaces, '×' and '!' are removed, leaving "12x3".
            Assert.Equal("p_12x3.jpg", Formats.OutputName("p.png", "1 2×x3!", OutFormat.Jpeg));
        }

        [Fact]
        public void ResizeTakesPercentThenBothSidesThenWidthThenHeight()
        {
            Assert.Equal(new Dim(2000, 1500), Formats.Resize(4000, 3000, 100, 100, 50, false));
            Assert.Equal(new Dim(100, 100), Formats.Resize(4000, 3000, 100, 100, null, false));
            Assert.Equal(new Dim(1000, 750), Formats.Resize(4000, 3000, 1000, 100, null, true));
            Assert.Equal(new Dim(400, 300), Formats.Resize(4000, 3000, null, 300));
            Assert.Equal(new Dim(4000, 3000), Formats.Resize(4000, 3000));
            // Both cases hold the longer side to 12000 with the ratio kept: 400% of 4000 would be
            // 16000.
            Assert.Equal(new Dim(12000, 6000), Formats.Resize(24000, 12000));
            Assert.Equal(new Dim(12000, 9000), Formats.Resize(4000, 3000, percent: 400));
        }

        [Fact]
        public void SavedPercentRoundsDownAndIsZeroWhenNotSmaller()
        {
            // 333 of 1000 saves 66.7%, rounded down to 66.
            Assert.Equal(66, Formats.SavedPercent(1000, 333));
            Assert.Equal(0, Formats.SavedPercent(1000, 1200));
            Assert.Equal(0, Formats.SavedPercent(0, 0));
        }

        [Fact]
        public void AutoKeepsWebpAndPngOnlyOutsideTargetMode()
        {
            // Webp stays Webp even in target mode, while png becomes Jpeg there.
            Assert.Equal(OutFormat.Webp, Formats.Auto("webp", true));
            Assert.Equal(OutFormat.Png, Formats.Auto("png", false));
            Assert.Equal(OutFormat.Jpeg, Formats.Auto("png", true));
            Assert.Equal(OutFormat.Jpeg, Formats.Auto("gif", false));
        }
    }
}
