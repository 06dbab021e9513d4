/*
 * Tests that run single ImageProcessing steps on small synthetic Emgu CV images and compare
 * sampled pixels with hand-worked values. Each test builds an input, runs one step inside nested
 * using blocks, and reads pixels through Data[row, column, channel], where channels are in B, G, R
 * order. Most inputs are uniform, so one sampled pixel stands for the whole image. The inline data
 * rows carry the worked numbers. The first class covers the brightness-panel steps; the second
 * covers contrast, levels, colour maps, CLAHE and resize.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    /// <summary>Brightness panel steps (DESIGN "How a snapshot is applied": BrightnessClass).</summary>
    public class BrightnessTests
    {
        [Theory]
        [InlineData(100, 20, 113)]    // +0.2 * 255 * 0.25 = 12.75
        public void AdjustBrightness_ShiftsByAQuarterOfTheRange(byte input, int level, byte expected)
        {
            // The image is uniform, so pixel (row 2, column 1) stands for every pixel. 100 + 12.75
            // = 112.75 is expected as 113, so the shift is rounded, not truncated.
            using (var img = Img.Bgr(4, 4, input, input, input))
            using (var r = ImageProcessing.AdjustBrightness(img, level))
            {
                Assert.Equal(new byte[] { expected, expected, expected }, new[] { r.Data[2, 1, 0], r.Data[2, 1, 1], r.Data[2, 1, 2] });
            }
        }

        [Fact]
        public void EqualiseHistogram_StretchesANarrowRangeOverTheFullScale()
        {
            // Column x holds 100 + x, so the input spans only 100..115 across 16 columns.
            using (var img = Img.Bgr(16, 8, (x, y) => 100 + x))
            using (var r = ImageProcessing.EqualiseHistogram(img))
            {
                // The darkest column must drop below 20 and the brightest reach 255. The loop then
                // requires every column to be strictly brighter than the one before, so no two
                // input levels are merged.
                Assert.True(r.Data[0, 0, 0] < 20, "darkest " + r.Data[0, 0, 0]);
                Assert.Equal(255, r.Data[0, 15, 1]);
                for (int x = 1; x < 16; x++)
                {
                    Assert.True(r.Data[3, x, 2] > r.Data[3, x - 1, 2]);
                }
            }
        }

        [Theory]
        [InlineData(0.5)]   // panel default
        public void NormalizePreserveBlackAndColor_StretchesNonBlackAndKeepsHue(double clipPercent)
        {
            // Column 0 black; elsewhere B = V/2, G = R = V with V from 40 to 200.
            using (var img = new Image<Bgr, byte>(17, 4))
            {
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 1; x < 17; x++)
                    {
                        // Integer division gives v = 40 at x = 1, 200 at x = 16, and 40 + 9*160/15
                        // = 136 at the middle column x = 10, whose blue is then 68.
                        int v = 40 + (x - 1) * 160 / 15;
                        img.Data[y, x, 0] = (byte)(v / 2);
                        img.Data[y, x, 1] = (byte)v;
                        img.Data[y, x, 2] = (byte)v;
                    }
                }
                using (var r = ImageProcessing.NormalizePreserveBlackAndColor(img, clipPercent))
                {
                    // The non-black range 40..200 must be stretched to about 0..255. Blue over
                    // green at column 10 must stay near the input ratio 68/136 = 0.5, so the
                    // colour is scaled, not shifted per channel.
                    Assert.True(r.Data[1, 1, 1] <= 5, "lowest non-black " + r.Data[1, 1, 1]);
                    Assert.True(r.Data[1, 16, 1] >= 250, "highest " + r.Data[1, 16, 1]);
                    // Mid column: stretched above its input, blue still about half of green.
                    Assert.True(r.Data[1, 10, 1] > img.Data[1, 10, 1]);
                    Assert.InRange(r.Data[1, 10, 0] / (double)r.Data[1, 10, 1], 0.47, 0.53);
                }
            }
        }

        [Fact]
        public void NormalizeToOutputRange_MapsNonBlackGrayRangeOntoPanelRange()
        {
            // RangeMin 100 (panel default 0), which would lift black; RangeMax 200; columns 0 (black), 50, 100, 150.
            using (var img = Img.Bgr(4, 3, (x, y) => x * 50))
            using (var r = ImageProcessing.NormalizeToOutputRangePreserveBlackAndColor(img, 100, 200))
            {
                // Column 0 stays 0 even though RangeMin is 100. The non-black grays 50, 100 and
                // 150 map linearly onto 100, 150 and 200. The one-level tolerance below each
                // target allows rounding down.
                Assert.Equal(0, r.Data[1, 0, 0]);
                Assert.InRange(r.Data[1, 1, 1], 99, 100);
                Assert.InRange(r.Data[1, 2, 1], 149, 150);
                Assert.InRange(r.Data[1, 3, 2], 199, 200);
            }
        }

        [Theory]
        [InlineData(100, 0.5, 141)]
        [InlineData(200, 1.0, 255)]
        public void ApplyExposureEv_MultipliesByTwoToTheEv(byte input, double ev, byte expected)
        {
            // 100 * 2^0.5 = 141.4 gives 141. 200 * 2^1 = 400 saturates at 255.
            using (var img = Img.Bgr(5, 3, input, input, input))
            using (var r = ImageProcessing.ApplyExposureEvPreserveBlack(img, ev))
            {
                Assert.Equal(new byte[] { expected, expected, expected }, new[] { r.Data[2, 4, 0], r.Data[2, 4, 1], r.Data[2, 4, 2] });
            }
        }

        [Theory]
        [InlineData(255, 0, 0, 29)]    // 0.114 * 255
        public void ToGrayBgr_WritesBt601GrayIntoAllChannels(byte b, byte g, byte r, byte gray)
        {
            // Only blue is set, so the gray value is the blue weight alone: 0.114 * 255 = 29.07,
            // giving 29 in all three channels.
            using (var img = Img.Bgr(3, 3, b, g, r))
            using (var o = ImageProcessing.ToGrayBgr(img))
            {
                Assert.Equal(new[] { gray, gray, gray }, new[] { o.Data[1, 1, 0], o.Data[1, 1, 1], o.Data[1, 1, 2] });
            }
        }

        [Fact]
        public void InvalidInputs_AreRejected()
        {
            using (var img = Img.Bgr(2, 2, 1, 1, 1))
            {
                // The type arguments are given explicitly because a bare null leaves nothing to
                // infer the generic types from.
                Assert.Throws<ArgumentNullException>(() => ImageProcessing.AdjustBrightness<Bgr, byte>(null, 10));
                // Level 101 for brightness and -101 for contrast fall outside the accepted range
                // and throw.
                Assert.Throws<ArgumentOutOfRangeException>(() => ImageProcessing.AdjustBrightness(img, 101));
                Assert.Throws<ArgumentNullException>(() => ImageProcessing.NormalizePreserveBlackAndColor(null));
                Assert.Throws<ArgumentOutOfRangeException>(() => ImageProcessing.AdjustContrast_(img, -101));
                // These three steps answer null input with a null result instead of throwing,
                // unlike the calls above.
                Assert.Null(ImageProcessing.ApplyExposureEvPreserveBlack(null, 1));
                Assert.Null(ImageProcessing.NormalizeToOutputRangePreserveBlackAndColor(null, 0, 200));
                Assert.Null(ImageProcessing.ToGrayBgr(null));
            }
        }
    }

    /// <summary>Contrast, levels, colour map / invert, CLAHE and resize steps.</summary>
    public class ContrastLevelsLutTests
    {
        [Theory]
        [InlineData(50, 100, 77)]     // c = e^0.6: 100c + 128(1 - c)
        [InlineData(-100, 30, 128)]   // c pinned to 0: flat mid gray
        public void AdjustContrast_ScalesAroundMidGray(int level, byte input, byte expected)
        {
            // Level 50: c = e^0.6 ≈ 1.822, so 100*1.822 + 128*(1 - 1.822) = 182.2 - 105.2 ≈ 77. At
            // level -100, c is 0 and every input becomes 128.
            using (var img = Img.Bgr(4, 4, input, input, input))
            using (var r = ImageProcessing.AdjustContrast_(img, level))
            {
                Assert.Equal(new[] { expected, expected, expected }, new[] { r.Data[1, 2, 0], r.Data[1, 2, 1], r.Data[1, 2, 2] });
            }
        }

        [Theory]
        [InlineData(50, 200, 1.0, 125, 127)]   // (125-50)/150*255
        [InlineData(50, 200, 2.0, 40, 0)]      // below black stays black at any gamma
        [InlineData(0, 255, 2.0, 64, 127)]     // gamma 2 brightens: sqrt(64/255)*255
        public void AdjustLevels_MapsBlackWhiteAndMidtoneGamma(int black, int white, double mid, byte input, byte expected)
        {
            // The exact results are (125 - 50)/150 * 255 = 127.5 and sqrt(64/255) * 255 ≈ 127.75.
            // Both are expected as 127. Input 40 lies below black point 50 and gives 0 even with
            // gamma 2.
            using (var img = Img.Bgr(3, 2, input, input, input))
            using (var r = ImageProcessing.AdjustLevels(img, black, white, mid))
            {
                Assert.Equal(new[] { expected, expected, expected }, new[] { r.Data[1, 1, 0], r.Data[1, 1, 1], r.Data[1, 1, 2] });
            }
        }

        [Fact]
        public void AdjustLevels_NeutralSettingsKeepEachChannel()
        {
            // Neutral settings (0, 255, 1.0) must keep three different channel values, so each
            // channel is mapped on its own without mixing.
            using (var img = Img.Bgr(3, 2, 10, 120, 240))
            using (var r = ImageProcessing.AdjustLevels(img, 0, 255, 1.0))
            {
                Assert.Equal(new byte[] { 10, 120, 240 }, new[] { r.Data[0, 2, 0], r.Data[0, 2, 1], r.Data[0, 2, 2] });
            }
        }

        [Fact]
        public void AdjustLut_InvertWithoutColourMap()
        {
            // Inverting with map "None" gives 255 - v per channel: 0, 100, 255 become 255, 155, 0.
            using (var img = Img.Bgr(3, 3, 0, 100, 255))
            using (var r = ImageProcessing.AdjustLUT(img, true, "None"))
            {
                Assert.Equal(new byte[] { 255, 155, 0 }, new[] { r.Data[2, 2, 0], r.Data[2, 2, 1], r.Data[2, 2, 2] });
            }
        }

        [Theory]
        [InlineData("")]       // panel default before a map is picked
        public void AdjustLut_NoMapNoInvert_LeavesPixels(string map)
        {
            // The empty map name is what the panel holds before a map is picked. With no inversion
            // it must leave every channel as it was.
            using (var img = Img.Bgr(3, 3, 10, 100, 200))
            using (var r = ImageProcessing.AdjustLUT(img, false, map))
            {
                Assert.Equal(new byte[] { 10, 100, 200 }, new[] { r.Data[1, 1, 0], r.Data[1, 1, 1], r.Data[1, 1, 2] });
            }
        }

        [Fact]
        public void AdjustLut_JetMapsDarkToBlueAndBrightToRed()
        {
            // A 2x1 image: column 0 is black and column 1 is white.
            using (var img = Img.Bgr(2, 1, (x, y) => x * 255))
            using (var r = ImageProcessing.AdjustLUT(img, false, "Jet"))
            {
                Assert.True(r.Data[0, 0, 0] > 100 && r.Data[0, 0, 2] == 0, "dark pixel should be blue");
                Assert.True(r.Data[0, 1, 2] > 100 && r.Data[0, 1, 0] == 0, "bright pixel should be red");
            }
        }

        [Fact]
        public void ApplyClahe_PanelDefaults_RaiseLocalContrast()
        {
            // Panel defaults: clip 2, 8 tiles. A low-contrast pattern 100..115.
            using (var img = Img.Bgr(64, 64, (x, y) => 100 + ((x * 7 + y * 3) % 16)))
            using (var r = ImageProcessing.ApplyCLAHE(img, true, 2.0, 8))
            using (var off = ImageProcessing.ApplyCLAHE(img, false, 2.0, 8))
            {
                // With CLAHE enabled, the spread of pixel values must more than double.
                Assert.True(Img.Std(r) > 2 * Img.Std(img), "std " + Img.Std(r) + " vs " + Img.Std(img));
                // With CLAHE disabled, the result is the input instance itself, not a copy.
                Assert.Same(img, off);
            }
        }

        [Theory]
        [InlineData(true, 50, 20, 10)]
        [InlineData(false, 50, 40, 20)]
        public void AdjustResize_ScalesBySizePercent(bool on, double percent, int w, int h)
        {
            // A 40x20 uniform image scaled by 50% becomes 20x10 when resizing is on and stays
            // 40x20 when off. The uniform colour must come through interpolation unchanged at the
            // centre pixel.
            using (var img = Img.Bgr(40, 20, 30, 60, 90))
            {
                var r = ImageProcessing.AdjustResize(img, on, percent);
                Assert.Equal(new[] { w, h }, new[] { r.Width, r.Height });
                Assert.Equal(new byte[] { 30, 60, 90 }, new[] { r.Data[h / 2, w / 2, 0], r.Data[h / 2, w / 2, 1], r.Data[h / 2, w / 2, 2] });
            }
        }
    }
}
