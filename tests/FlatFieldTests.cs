using System;
using System.Drawing;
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
        [InlineData(FlatMode.LoadedFlat, true, 1.0)]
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
        public void AverageImages_GivesThePixelwiseMeanOfTheFiles()
        {
            // The flat estimate (Create Estimate) and the stack mode's illumination average files.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "avg-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                var paths = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    paths[i] = System.IO.Path.Combine(dir, i + ".png");
                    using (var img = Img.Gray(16, 8, (x, y) => 100 + 10 * i + x))
                        img.Save(paths[i]);
                }
                using (var avg = FlatFieldCorrection.AverageImages(paths))
                {
                    Assert.Equal(new Size(16, 8), avg.Size);
                    Assert.Equal(110, avg.Data[3, 0, 0]);
                    Assert.Equal(125, avg.Data[3, 15, 0]);
                }
            }
            finally
            {
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ApplyFlatFieldByMode_WithRoi_CorrectsOnlyTheRectangle()
        {
            var p = new ImageProcessing.FlatFieldParams { Mode = FlatMode.PerSliceEstimate, Strength = 1.0 };
            using (var input = Shaded())
            using (var r = ImageProcessing.ApplyFlatFieldByMode(input, null, p, null, out Image<Gray, byte> preview, new Rectangle(64, 0, 64, 64)))
            using (preview)
            {
                Assert.Equal(input.Size, r.Size);
                Assert.Equal(new Size(64, 64), preview.Size);
                for (int x = 0; x < 64; x++) Assert.Equal(input.Data[30, x, 0], r.Data[30, x, 0]);
                Assert.True(r.Data[30, 120, 0] > input.Data[30, 120, 0] + 5, "dark right side lifted");
            }
        }

        [Theory]
        [InlineData(0.0, 1.0, 120, 40)]    // 3-argument form: (x / illum) * mean illum, no cap
        [InlineData(0.0, 0.5, 90, 50)]     // half-way blend with the input
        [InlineData(1.6, 1.0, 96, 40)]     // gain capped at 1.6 (and floored at 1/1.6)
        [InlineData(1.2, 1.0, 72, 50)]
        public void FlatCorrect_GrayByte_DividesByIlluminationTimesItsMean(double maxGain, double strength, byte left, byte right)
        {
            using (var input = Img.Gray(2, 1, (x, y) => 60))
            using (var illum = Img.Gray(2, 1, (x, y) => x == 0 ? 50 : 150))
            using (var r = maxGain > 0
                ? ImageProcessing.FlatCorrect_GrayByte(input, illum, strength, maxGain)
                : ImageProcessing.FlatCorrect_GrayByte(input, illum, strength))
            {
                Assert.Equal(new[] { left, right }, new[] { r.Data[0, 0, 0], r.Data[0, 1, 0] });
            }
        }

        [Fact]
        public void FlatFieldCorrection_DividesByTheFlat()
        {
            // Input three times the flat: the ratio is 3 everywhere.
            using (var flat = Img.Gray(32, 8, (x, y) => 40 + x))
            using (var input = Img.Gray(32, 8, (x, y) => 3 * (40 + x)))
            using (var r = FlatFieldCorrection.ApplyFlatFieldCorrection(input, flat))
            {
                Assert.True(Img.ColumnMeanStd(input) > 20);
                Assert.Equal(Img.MinMax(r), (3.0, 3.0));
            }
        }

        [Theory]
        [InlineData(0.0, 1.0)]
        [InlineData(0.6, 0.55)]   // ShadingIntensityClass default strength
        [InlineData(1.0, 0.25)]
        public void CorrectShadingMonoFloat_FlattensByStrength(double strength, double maxRatio)
        {
            // Gray float as the shading step makes it; default kernel 151.
            using (var g = Img.Float(256, 96, (x, y) => 180 * Shade(x, 256)))
            using (var r = ImageProcessing.CorrectShadingMonoFloat(g, 151, strength))
            {
                double before = Img.ColumnMeanStd(g), after = Img.ColumnMeanStd(r);
                Assert.True(after <= maxRatio * before + 1e-3, "column-mean std " + after + " vs " + before);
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
                Assert.Throws<ArgumentException>(() => ImageProcessing.FlatCorrect_GrayByte(a, small, 1.0));
                Assert.Throws<ArgumentException>(() => ImageProcessing.ApplyFlatFieldByMode(a, small, p2, null, out prev));
                Assert.Throws<ArgumentNullException>(() => ImageProcessing.FlatCorrect_GrayByte(a, null, 1.0));
                Assert.Throws<ArgumentNullException>(() => FlatFieldCorrection.ApplyFlatFieldCorrection(null, a));
                Assert.Throws<ArgumentNullException>(() => FlatFieldCorrection.ApplyFlatFieldCorrection(a, null));
                Assert.Throws<ArgumentException>(() => FlatFieldCorrection.ApplyFlatFieldCorrection(a, small));
                Assert.Null(ImageProcessing.CorrectShadingMonoFloat(null, 151, 0.6));
                Assert.Null(ImageProcessing.NormalizeMonoFloatByPercentiles(null, 1.0, 99.8, 0.7, 1.3));
            }
        }
    }
}
