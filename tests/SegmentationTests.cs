using System;
using Emgu.CV;
using Emgu.CV.Structure;
using ImageProcessingPipeline.Controls;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    /// <summary>Threshold step: ApplySegmentation with a ThresholdClass as the panel builds it.</summary>
    public class SegmentationTests
    {
        /// <summary>The panel's defaults once "Enable thresholding" is ticked (sliders: 128..255, blend 1, morph k 3 x1).</summary>
        private static ThresholdClass Panel()
        {
            // The band 128..255 takes the square (gray 141) and rejects the background (gray 50).
            return new ThresholdClass
            {
                UseThresholding = true, LowerThreshold = 128, UpperThreshold = 255, OtsuBlend = 1,
                PreBlurKsize = 3, MorphKsize = 3, MorphIterations = 1, OutputMode = SegmentationOutputMode.BinaryMask
            };
        }

        /// <summary>32x32 of gray 50 with a 12x12 square (10..21) of Bgr(200,150,100), gray 141.</summary>
        private static Image<Bgr, byte> Square()
        {
            var img = Img.Bgr(32, 32, 50, 50, 50);
            for (int y = 10; y < 22; y++)
            {
                for (int x = 10; x < 22; x++)
                {
                    img.Data[y, x, 0] = 200; img.Data[y, x, 1] = 150; img.Data[y, x, 2] = 100;
                }
            }
            return img;
        }

        private static void Paint(Image<Bgr, byte> img, int x0, int y0, int w, int h, byte v)
        {
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    for (int c = 0; c < 3; c++) img.Data[y, x, c] = v;
        }

        /// <summary>
        /// Without invert the mask is 255 inside the square. Invert swaps the two sides. Multiply
        /// keeps the original colour where the mask is set and gives 0 elsewhere.
        /// </summary>
        [Theory]
        [InlineData(false, SegmentationOutputMode.BinaryMask, new byte[] { 255, 255, 255 }, 0)]
        [InlineData(true, SegmentationOutputMode.BinaryMask, new byte[] { 0, 0, 0 }, 255)]
        [InlineData(false, SegmentationOutputMode.MultiplyMaskWithImage, new byte[] { 200, 150, 100 }, 0)]
        public void FixedBand_OutputModesAndInvert(bool invert, SegmentationOutputMode mode, byte[] inside, byte outside)
        {
            var p = Panel();
            p.Invert = invert;
            p.OutputMode = mode;
            using (var img = Square())
            using (var r = ImageProcessing.ApplySegmentation(img, p))
            {
                // (15,15) is inside the square and (2,2) is background. Data is indexed [y, x,
                // channel].
                Assert.Equal(inside, new[] { r.Data[15, 15, 0], r.Data[15, 15, 1], r.Data[15, 15, 2] });
                Assert.Equal(new[] { outside, outside, outside }, new[] { r.Data[2, 2, 0], r.Data[2, 2, 1], r.Data[2, 2, 2] });
            }
        }

        [Theory]
        [InlineData(1.0, 255)]   // Otsu mask only
        [InlineData(0.6, 255)]   // Otsu side carries more than half
        [InlineData(0.0, 0)]     // fixed mask only
        public void Otsu_BlendsWithTheFixedBand(double blend, byte inside)
        {
            // Both levels lie below the fixed band 128..255; only Otsu separates them.
            var p = Panel();
            // With levels 80 and 120 neither side reaches 128, so the fixed mask alone is empty.
            p.UseOtsu = true;
            p.OtsuBlend = blend;
            using (var img = Img.Bgr(32, 32, 80, 80, 80))
            {
                // A 12x12 square of 120 on a background of 80.
                Paint(img, 10, 10, 12, 12, 120);
                using (var r = ImageProcessing.ApplySegmentation(img, p))
                {
                    Assert.Equal(inside, r.Data[15, 15, 0]);
                    Assert.Equal(0, r.Data[2, 2, 0]);
                }
            }
        }

        [Theory]
        [InlineData(false, false, 255, 0)]
        [InlineData(true, false, 0, 0)]      // open removes a one-pixel speck
        [InlineData(false, true, 255, 255)]  // close seals a one-pixel crack
        public void Morphology_OpenRemovesSpecksCloseSealsCracks(bool open, bool close, byte speck, byte crack)
        {
            var p = Panel();
            p.MorphOpen = open;
            p.MorphClose = close;
            using (var img = Square())
            {
                // The speck is a single 200 pixel at (3,3), inside the band. The crack is the
                // column x = 15 at 50, splitting the square from row 10 to row 21.
                Paint(img, 3, 3, 1, 1, 200);
                Paint(img, 15, 10, 1, 12, 50);
                using (var r = ImageProcessing.ApplySegmentation(img, p))
                {
                    Assert.Equal(speck, r.Data[3, 3, 0]);
                    Assert.Equal(crack, r.Data[15, 15, 0]);
                    // (12,13) is square interior two pixels from the crack, so a 3x3 open or close
                    // never changes it.
                    Assert.Equal(255, r.Data[13, 12, 0]);
                }
            }
        }

        [Theory]
        [InlineData(false, 20, 255, 255)]
        [InlineData(true, 20, 255, 0)]    // 4 px blob < 20, 144 px square kept
        public void RemoveSmallObjects_DropsComponentsBelowMinArea(bool on, int minArea, byte square, byte blob)
        {
            var p = Panel();
            p.RemoveSmallObjects = on;
            p.MinArea = minArea;
            using (var img = Square())
            {
                // A 2x2 blob at 26..27 is 4 px, set apart from the square.
                Paint(img, 26, 26, 2, 2, 200);
                using (var r = ImageProcessing.ApplySegmentation(img, p))
                {
                    Assert.Equal(square, r.Data[15, 15, 0]);
                    Assert.Equal(blob, r.Data[27, 27, 0]);
                }
            }
        }

        [Theory]
        [InlineData(false, 0, false)]
        [InlineData(true, 255, false)]
        [InlineData(true, 255, true)]    // an object on the top-left corner pixel
        public void FillHoles_FillsEnclosedBackgroundOnly(bool fill, byte hole, bool cornerObject)
        {
            var p = Panel();
            p.FillHoles = fill;
            using (var img = Square())
            {
                // The 4x4 hole at 14..17 has gray 50, so it falls outside the band and is enclosed
                // by the square.
                Paint(img, 14, 14, 4, 4, 50);
                // This puts foreground on the top-left pixel. The outer background checked below
                // must still stay 0.
                if (cornerObject) Paint(img, 0, 0, 4, 4, 200);
                using (var r = ImageProcessing.ApplySegmentation(img, p))
                {
                    Assert.Equal(hole, r.Data[15, 15, 0]);
                    // Open background at (28,2) and the far corner (31,31) must never be filled.
                    Assert.Equal(0, r.Data[2, 28, 0]);
                    Assert.Equal(0, r.Data[31, 31, 0]);
                }
            }
        }

        [Fact]
        public void PreBlur_SmoothsASpeckBelowTheBand()
        {
            var p = Panel();
            p.PreBlur = true;
            p.PreBlurKsize = 5;
            using (var img = Square())
            {
                // A 5x5 blur spreads the lone 200 among 50s so it no longer reaches 128. As a box
                // average it would be 50 + 150/25 = 56. The square's centre stays 141.
                Paint(img, 3, 3, 1, 1, 200);
                using (var r = ImageProcessing.ApplySegmentation(img, p))
                {
                    Assert.Equal(0, r.Data[3, 3, 0]);
                    Assert.Equal(255, r.Data[15, 15, 0]);
                }
            }
        }

        [Fact]
        public void Disabled_ReturnsAnEqualCopy()
        {
            var p = Panel();
            p.UseThresholding = false;
            using (var img = Square())
            using (var r = ImageProcessing.ApplySegmentation(img, p))
            {
                // Disabled, the step returns a new image with equal pixels. A null input gives
                // null.
                Assert.NotSame(img, r);
                Assert.Equal(img.Data, r.Data);
                Assert.Null(ImageProcessing.ApplySegmentation(null, p));
            }
        }
    }

    /// <summary>BG/FG separation step: ApplyBGFGSeparation with a BGFGSeparationClass (defaults: threshold 30, black background).</summary>
    public class BgFgSeparationTests
    {
        /// <summary>64x64 of gray 10 with a 12x12 square (26..37) of Bgr(200,180,160).</summary>
        private static Image<Bgr, byte> Scene(byte bg = 10)
        {
            var img = Img.Bgr(64, 64, bg, bg, bg);
            for (int y = 26; y < 38; y++)
            {
                for (int x = 26; x < 38; x++)
                {
                    img.Data[y, x, 0] = 200; img.Data[y, x, 1] = 180; img.Data[y, x, 2] = 160;
                }
            }
            return img;
        }

        private static byte[] Px(Image<Bgr, byte> img, int x, int y)
        {
            return new[] { img.Data[y, x, 0], img.Data[y, x, 1], img.Data[y, x, 2] };
        }

        /// <summary>
        /// With the default threshold 30 the square (200,180,160) is kept and background 10 is
        /// replaced by 0, or by 255 on white. With the mask inverted the square is blacked out and
        /// the background keeps its 10.
        /// </summary>
        [Theory]
        [InlineData(true, false, new byte[] { 200, 180, 160 }, (byte)0)]
        [InlineData(false, false, new byte[] { 200, 180, 160 }, (byte)255)]  // white background
        [InlineData(true, true, new byte[] { 0, 0, 0 }, (byte)10)]           // inverted mask keeps the background
        public void ManualThreshold_KeepsForegroundAndSetsBackground(bool black, bool invert, byte[] inside, byte outside)
        {
            var p = new BGFGSeparationClass { SetBackgroundToBlack = black, InvertMask = invert };
            using (var img = Scene())
            using (var r = ImageProcessing.ApplyBGFGSeparation(img, p))
            {
                Assert.Equal(inside, Px(r, 31, 31));
                Assert.Equal(new[] { outside, outside, outside }, Px(r, 3, 3));
            }
        }

        [Fact]
        public void Otsu_IgnoresTheManualThreshold()
        {
            // Background 40 lies above the manual threshold 30; Otsu still finds the square.
            using (var img = Scene(40))
            using (var manual = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass()))
            using (var otsu = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass { UseOtsu = true }))
            {
                // At threshold 30, background 40 counts as foreground and keeps its value.
                Assert.Equal(40, manual.Data[3, 3, 0]);
                Assert.Equal(0, otsu.Data[3, 3, 0]);
                Assert.Equal(200, otsu.Data[31, 31, 0]);
            }
        }

        [Fact]
        public void Adaptive_DropsDarkPixelsNextToBrightOnes()
        {
            using (var img = Scene())
            using (var r = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass { UseAdaptive = true }))
            {
                Assert.Equal(200, r.Data[31, 31, 0]);   // above its local mean
                Assert.Equal(0, r.Data[31, 24, 0]);     // dark next to the square
                Assert.Equal(10, r.Data[3, 3, 0]);      // flat far background passes mean - 2
            }
        }

        [Theory]
        [InlineData(false, 0, 3, true)]
        [InlineData(true, 0, 3, false)]   // only the largest component stays
        [InlineData(false, 1, 1, false)]  // opening removes a one-pixel speck
        public void KeepLargestAndOpen_RemoveSmallBlobs(bool keepLargest, int openIters, int blob, bool kept)
        {
            var p = new BGFGSeparationClass { KeepLargestComponent = keepLargest, MorphOpenIterations = openIters };
            using (var img = Scene())
            {
                // A square of side blob at (5,5) with value 200. Side 3 survives by default.
                // Keep-largest drops it for the 144 px square. One opening pass removes the single
                // pixel.
                for (int y = 5; y < 5 + blob; y++)
                    for (int x = 5; x < 5 + blob; x++)
                        img.Data[y, x, 0] = img.Data[y, x, 1] = img.Data[y, x, 2] = 200;
                using (var r = ImageProcessing.ApplyBGFGSeparation(img, p))
                {
                    // The pixel checked is the blob's centre: (6,6) for side 3 and (5,5) for side
                    // 1.
                    Assert.Equal(kept ? 200 : 0, r.Data[5 + blob / 2, 5 + blob / 2, 0]);
                    Assert.Equal(200, r.Data[31, 31, 0]);
                }
            }
        }

        [Fact]
        public void Feather_SoftensTheMaskEdge()
        {
            using (var img = Scene())
            using (var hard = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass()))
            using (var soft = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass { FeatherSigma = 2 }))
            {
                // x = 26 is the square's first column, fully kept with a hard mask.
                Assert.Equal(200, hard.Data[31, 26, 0]);
                Assert.InRange(soft.Data[31, 26, 0], 60, 170);   // edge pixel only partly kept
                Assert.InRange(soft.Data[31, 31, 0], 190, 200);
            }
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(10, 25)]   // 25 + 10 passes the threshold 30
        public void DipFill_AddsPixelsJustBelowTheThreshold(int depth, byte dim)
        {
            using (var img = Scene())
            {
                // An 8x8 patch at 25 sits just under the threshold 30.
                for (int y = 4; y < 12; y++)
                    for (int x = 4; x < 12; x++)
                        img.Data[y, x, 0] = img.Data[y, x, 1] = img.Data[y, x, 2] = 25;
                using (var r = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass { DipFillDepth = depth }))
                {
                    Assert.Equal(dim, r.Data[8, 8, 0]);
                    // Far background at 10 stays below 30 even with the dip fill.
                    Assert.Equal(0, r.Data[60, 60, 0]);
                }
            }
        }

        [Theory]
        [InlineData(0, true, 115, 0)]     // Otsu on the raw ramp: the bright right background passes, the dim left object not
        [InlineData(10, true, 0, 74)]     // illumination divided out first: the reverse
        [InlineData(10, false, 0, 0)]     // subtracted: the dim object stands too little above its background
        public void IlluminationSigma_FlattensAShadingRampBeforeThresholding(int sigma, bool divide, byte rightBackground, byte leftObject)
        {
            // Background ramp 20..120 from left to right with two objects twice as bright as it.
            using (var img = Img.Bgr(96, 48, (x, y) =>
            {
                // The ramp runs from 20 at x = 0 to 120 at x = 95. At x = 90 it is 20 + 100*90/95
                // ≈ 115. The left object at x = 16 is 2 * 36.8 ≈ 74. The right object at x = 76 is
                // 2 * 100 = 200.
                double bg = 20 + 100.0 * x / 95;
                bool obj = y >= 18 && y < 30 && ((x >= 10 && x < 22) || (x >= 70 && x < 82));
                return obj ? bg * 2 : bg;
            }))
            using (var r = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass { UseOtsu = true, IlluminationSigma = sigma, IlluminationUseDivide = divide }))
            {
                // Row 44 lies outside both objects (rows 18..29), so (90,44) is bright background.
                Assert.Equal(rightBackground, r.Data[44, 90, 0]);
                Assert.True(r.Data[24, 76, 0] > 150, "right object " + r.Data[24, 76, 0]);
                Assert.Equal(leftObject, r.Data[24, 16, 0]);
            }
        }

        [Fact]
        public void DisabledOrNull()
        {
            using (var img = Scene())
            using (var r = ImageProcessing.ApplyBGFGSeparation(img, new BGFGSeparationClass { Enable = false }))
            {
                // Disabled, the step returns a new image with equal pixels. A null input gives
                // null.
                Assert.NotSame(img, r);
                Assert.Equal(img.Data, r.Data);
                Assert.Null(ImageProcessing.ApplyBGFGSeparation(null, new BGFGSeparationClass()));
            }
        }
    }
}
