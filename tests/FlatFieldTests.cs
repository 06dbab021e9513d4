using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;
using FlatMode = ImageProcessingPipeline.ImageProcessing.FlatFieldMode;

namespace ImageProcessingPipeline.Tests
{
    /// <summary>Flat-field jobs and the shading step: an image darkened towards the right comes back flatter.</summary>
    public class FlatFieldTests
    {
        /// <summary>Illumination falling from 1 on the left to 0.5 on the right.</summary>
        private static double Shade(int x, int w)
        {
            return 1.0 - 0.5 * x / (w - 1);
        }

        /// <summary>A 160-gray scene with a few 4x4 spots of 220, under the shading.</summary>
        private static Image<Gray, byte> Shaded(int w = 128, int h = 64)
        {
            return Img.Gray(w, h, (x, y) => ((x % 32 < 4 && y % 16 < 4) ? 220 : 160) * Shade(x, w));
        }

        private static Image<Gray, byte> Flat(int w = 128, int h = 64)
        {
            return Img.Gray(w, h, (x, y) => 200 * Shade(x, w));
        }

        [Theory]
        [InlineData(FlatMode.LoadedFlat, true, 0.6)]     // panel default mode and strength
        [InlineData(FlatMode.LoadedFlat, false, 0.6)]    // no flat loaded: estimated from the slice
        [InlineData(FlatMode.PerSliceEstimate, false, 0.6)]
        [InlineData(FlatMode.StackEstimate, false, 0.6)]
        public void ApplyFlatFieldByMode_FlattensAShadedImage(FlatMode mode, bool loaded, double strength)
        {
            var p = new ImageProcessing.FlatFieldParams { Mode = mode, Strength = strength };
            using (var input = Shaded())
            using (var flat = Flat())
            {
                Image<Gray, byte> preview;
                using (var r = ImageProcessing.ApplyFlatFieldByMode(input, loaded ? flat : null, p, () => flat.Clone(), out preview))
                using (preview)
                {
                    double before = Img.ColumnMeanStd(input), after = Img.ColumnMeanStd(r);
                    Assert.True(after < (1.0 - 0.7 * strength) * before, "column-mean std " + after + " vs " + before);
                    Assert.InRange(Img.Mean(r), 0.85 * Img.Mean(input), 1.15 * Img.Mean(input));
                    // The preview is the illumination used: bright on the left, dark on the right.
                    Assert.Equal(input.Size, preview.Size);
                    Assert.True(preview.Data[32, 10, 0] > preview.Data[32, 117, 0] + 30);
                }
            }
        }

        [Fact]
        public void ApplyFlatFieldCorrection_DividesByTheFlatTimesItsMean()
        {
            using (var input = Shaded())
            using (var flat = Flat())
            using (var r = FlatFieldCorrection.ApplyFlatFieldCorrection(input, flat))
            {
                Assert.True(Img.ColumnMeanStd(r) < 0.3 * Img.ColumnMeanStd(input));
                Assert.InRange(Img.Mean(r), 0.9 * Img.Mean(input), 1.1 * Img.Mean(input));
            }
        }

        [Theory]
        [InlineData(1.2, 1.0, 72, 50)]     // gain capped at 1.2 and floored at 1/1.2
        public void FlatCorrect_GrayByte_DividesByIlluminationTimesItsMean(double maxGain, double strength, byte left, byte right)
        {
            using (var input = Img.Gray(2, 1, (x, y) => 60))
            using (var illum = Img.Gray(2, 1, (x, y) => x == 0 ? 50 : 150))
            using (var r = ImageProcessing.FlatCorrect_GrayByte(input, illum, strength, maxGain))
            {
                Assert.Equal(new[] { left, right }, new[] { r.Data[0, 0, 0], r.Data[0, 1, 0] });
            }
        }

        [Theory]
        [InlineData(0.6, 0.43)]   // ShadingIntensityClass default strength (0.07 at strength 1)
        public void CorrectShadingMonoFloat_FlattensByStrength(double strength, double ratio)
        {
            // Gray float as the shading step makes it; default kernel 151.
            using (var g = Img.Float(256, 96, (x, y) => 180 * Shade(x, 256)))
            using (var r = ImageProcessing.CorrectShadingMonoFloat(g, 151, strength))
            {
                double before = Img.ColumnMeanStd(g), after = Img.ColumnMeanStd(r);
                Assert.InRange(after / before, ratio - 0.05, ratio + 0.05);
                Assert.InRange(Img.Mean(r), 0.9 * Img.Mean(g), 1.1 * Img.Mean(g));
            }
        }

        [Fact]
        public void InvalidInputs_AreRejected()
        {
            var p = new ImageProcessing.FlatFieldParams();
            var p2 = new ImageProcessing.FlatFieldParams { Mode = FlatMode.LoadedFlat };   // flat of another size
            using (var a = Shaded())
            using (var small = Shaded(64, 64))
            {
                Image<Gray, byte> prev;
                Assert.Throws<ArgumentNullException>(() => ImageProcessing.ApplyFlatFieldByMode(null, a, p, null, out prev));
                Assert.Throws<ArgumentNullException>(() => ImageProcessing.ApplyFlatFieldByMode(a, a, null, null, out prev));
                var stack = new ImageProcessing.FlatFieldParams { Mode = FlatMode.StackEstimate };
                Assert.Throws<ArgumentException>(() => ImageProcessing.ApplyFlatFieldByMode(a, null, stack, null, out prev));
                Assert.Throws<InvalidOperationException>(() => ImageProcessing.ApplyFlatFieldByMode(a, null, stack, () => null, out prev));
                Assert.Throws<ArgumentException>(() => ImageProcessing.ApplyFlatFieldByMode(a, small, p2, null, out prev));
                Assert.Null(ImageProcessing.CorrectShadingMonoFloat(null, 151, 0.6));
                Assert.Null(ImageProcessing.NormalizeMonoFloatByPercentiles(null, 1.0, 99.8, 0.7, 1.3));
            }
        }
    }
}
