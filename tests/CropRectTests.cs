/*
 * Checks CropRect geometry: centred boxes, corner drags with and without a fixed ratio, clamped
 * moves and the IsFull tolerance. Near compares each edge to six decimal places.
 */
using PhotoSizer.Core;
using Xunit;

namespace PhotoSizer.Tests
{
    public class CropRectTests
    {
        static void Near(double l, double t, double r, double b, CropRect c)
        {
            Assert.Equal(l, c.L, 6);
            Assert.Equal(t, c.T, 6);
            Assert.Equal(r, c.R, 6);
            Assert.Equal(b, c.B, 6);
        }

        [Fact]
        public void CenteredFillsTheLongerSide()
        {
            Near(0, 0.25, 1, 0.75, CropRect.Centered(2));
            Near(0.25, 0, 0.75, 1, CropRect.Centered(0.5));
        }

        [Fact]
        public void DraggingWithAnAspectKeepsTheShapeInsideThePhoto()
        {
            // A 3:1 box on a 1200×800 photo: k = 2.
            CropRect start = CropRect.Centered(2);
            // With the corner fixed at (0, 0.25), w = 0.8 and h = 0.3. The ratio lifts h to 0.4,
            // giving bottom 0.65.
            Near(0, 0.25, 0.8, 0.65, start.DragCorner(-0.2, -0.2, true, true, 2));

            // Here w = 1, h = 0.75, then 1.5 by ratio; the width is capped back to 1, so h = 0.5.
            CropRect past = start.DragCorner(0.5, 0.5, true, true, 2);
            Assert.Equal(2, past.W / past.H, 6);
            Assert.True(past.R <= 1 && past.B <= 1);
        }

        [Fact]
        public void FreeCornerStopsAtTheMinimumSidePastTheOppositeCorner()
        {
            // The raw width 0.6 − 0.9 − 0.2 is negative, so MinSide 0.02 takes over and R becomes
            // 0.22.
            CropRect c = new CropRect(0.2, 0.2, 0.6, 0.6).DragCorner(-0.9, 0, true, false, null);
            Near(0.2, 0.2, 0.22, 0.6, c);
        }

        [Fact]
        public void MoveStopsAtTheEdgeWithTheSizeUnchanged()
        {
            // dx is capped at 1 − 0.6 = 0.4 and dy at −0.2.
            Near(0.6, 0, 1, 0.5, new CropRect(0.2, 0.2, 0.6, 0.7).Move(0.7, -0.5));
        }

        [Fact]
        public void IsFullOnlyWithinAThousandth()
        {
            Assert.True(CropRect.Full.IsFull);
            Assert.True(new CropRect(0.0005, 0, 1, 0.9995).IsFull);
            Assert.False(new CropRect(0.01, 0, 1, 1).IsFull);
        }
    }
}
