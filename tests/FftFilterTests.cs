/*
 * Tests for FftFilter's spectrum display, mask filtering, preset masks and mask file loading.
 * Waves builds gray images from cosines with whole numbers of cycles across the image, so each
 * wave falls on one discrete Fourier bin. Amplitude measures such a bin directly with a plain
 * double loop. RelativeGains compares output and input amplitudes and divides by the largest gain,
 * because ApplyMask re-stretches its result to the full range. Masks are single-channel 32-bit
 * float Mats of the image size, laid out with the zero frequency at the centre.
 */
using System;
using System.Drawing;
using System.IO;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Image_Pipeline_Creator;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class FftFilterTests
    {
        /// <summary>
        /// 64x48 puts the spectrum centre at column 32, row 24.
        /// </summary>
        private const int W = 64;
        private const int H = 48;

        /// <summary>128 plus cosine waves of (fx cycles across the width, fy cycles down the height, amplitude).</summary>
        private static Image<Gray, byte> Waves(int w, int h, params (int Fx, int Fy, double Amp)[] waves)
        {
            var img = new Image<Gray, byte>(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double v = 128;
                    foreach (var wave in waves)
                    {
                        // Whole cycles across the width and height make each wave wrap seamlessly
                        // at the edges, so its energy does not leak into neighbouring bins.
                        v += wave.Amp * Math.Cos(2 * Math.PI * ((double)wave.Fx * x / w + (double)wave.Fy * y / h));
                    }
                    // The tests keep 128 plus the sum of amplitudes inside 0..255, for example 128
                    // + 30 + 20 + 40 = 218. The cast therefore never wraps.
                    img.Data[y, x, 0] = (byte)Math.Round(v);
                }
            }
            return img;
        }

        /// <summary>Amplitude of one Fourier component of the image.</summary>
        private static double Amplitude(Image<Gray, byte> img, int fx, int fy)
        {
            double re = 0, im = 0;
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    // This correlates the image with the cosine and sine at (fx, fy). The
                    // magnitude of the two sums measures the component regardless of its phase.
                    double a = 2 * Math.PI * ((double)fx * x / img.Width + (double)fy * y / img.Height);
                    re += img.Data[y, x, 0] * Math.Cos(a);
                    im += img.Data[y, x, 0] * Math.Sin(a);
                }
            }
            // A cosine of amplitude A sums to A*W*H/2 in its bin, so dividing by W*H/2 returns A.
            // For example, wave (16, 0, 50) gives 50.
            return 2 * Math.Sqrt(re * re + im * im) / (img.Width * img.Height);
        }

        /// <summary>Gain of each component from input to output, divided by the largest gain (the output is re-stretched).</summary>
        private static double[] RelativeGains(Image<Gray, byte> input, Image<Gray, byte> output, params (int Fx, int Fy)[] freqs)
        {
            var g = new double[freqs.Length];
            double max = 0;
            for (int i = 0; i < freqs.Length; i++)
            {
                // Every frequency passed must be present in the input, since its input amplitude
                // is the divisor.
                g[i] = Amplitude(output, freqs[i].Fx, freqs[i].Fy) / Amplitude(input, freqs[i].Fx, freqs[i].Fy);
                max = Math.Max(max, g[i]);
            }
            for (int i = 0; i < g.Length; i++)
            {
                g[i] /= max;
            }
            return g;
        }

        private static Mat ConstantMask(int w, int h, float value)
        {
            // Mat takes rows then columns. That is why ConstantMask(H, W, ...) in the error test
            // produces a transposed 64-wide, 48-high... rather a 48-wide, 64-high mask that no
            // longer matches the image.
            var mask = new Mat(h, w, DepthType.Cv32F, 1);
            mask.SetTo(new MCvScalar(value));
            return mask;
        }

        [Fact]
        public void SpectrumDisplay_PutsDcAtCentreAndStripePeaksAtTheirFrequency()
        {
            Image<Gray, byte> s = FftFilter.ComputeSpectrumDisplay(Waves(W, H, (16, 0, 50)));

            Assert.Equal(new Size(W, H), s.Size);
            // The zero frequency is the brightest point at the centre. A wave of 16 cycles along x
            // shows as peaks 16 columns either side of the centre on the middle row.
            Assert.Equal(255, s.Data[H / 2, W / 2, 0]);
            byte peak = Math.Min(s.Data[H / 2, W / 2 - 16, 0], s.Data[H / 2, W / 2 + 16, 0]);
            Assert.True(peak > 150, "stripe peak " + peak);
            // A point 8 columns from the centre, and a point 5 rows off the peak, must both be at
            // least 50 levels darker, so the peaks are narrow.
            Assert.True(s.Data[H / 2, W / 2 - 8, 0] < peak - 50);
            Assert.True(s.Data[H / 2 - 5, W / 2 + 16, 0] < peak - 50);
        }

        [Fact]
        public void ApplyMask_AllOnesGivesBackTheImageStretchedToFullRange()
        {
            Image<Gray, byte> input = Waves(W, H, (16, 0, 30), (0, 12, 20), (1, 0, 40));
            double min = 255, max = 0;
            foreach (byte b in input.Data)
            {
                min = Math.Min(min, b);
                max = Math.Max(max, b);
            }

            Image<Gray, byte> r = FftFilter.ApplyMask(input, ConstantMask(W, H, 1f));

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // An all-ones mask returns the image linearly stretched so that its minimum
                    // becomes 0 and its maximum 255, within one level.
                    double expected = (input.Data[y, x, 0] - min) * 255.0 / (max - min);
                    Assert.InRange(r.Data[y, x, 0], expected - 1, expected + 1);
                }
            }
        }

        [Fact]
        public void ApplyMask_AllZeroMaskReturnsTheInputUnchanged()
        {
            Image<Gray, byte> input = Waves(W, H, (16, 0, 30), (1, 0, 40));
            // An all-zero mask returns the input pixels unchanged, not a black or stretched image.
            Image<Gray, byte> r = FftFilter.ApplyMask(input, ConstantMask(W, H, 0f));
            Assert.Equal(input.Data, r.Data);
        }

        [Theory]
        [InlineData(63, 47)]
        public void ApplyMask_CentredLowPassKeepsLowFrequenciesEvenlyAndRemovesStripes(int w, int h)
        {
            // Odd sizes 63x47 put the centre at column 31, row 23. The 9x9 box of ones keeps
            // frequencies within 4 bins of the centre: 1 and 3 along x and 2 along y pass, while
            // 16 along x is cut.
            Image<Gray, byte> input = Waves(w, h, (1, 0, 25), (3, 0, 25), (0, 2, 25), (16, 0, 25));
            var data = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    data[y * w + x] = Math.Abs(x - w / 2) <= 4 && Math.Abs(y - h / 2) <= 4 ? 1f : 0f;
                }
            }
            var mask = new Mat(h, w, DepthType.Cv32F, 1);
            mask.SetTo(data);

            double[] g = RelativeGains(input, FftFilter.ApplyMask(input, mask), (1, 0), (3, 0), (0, 2), (16, 0));

            // The kept waves must pass with equal gain and the stripe must vanish, within 0.05.
            Assert.Equal(new[] { 1.0, 1.0, 1.0, 0.0 }, g, (a, b) => Math.Abs(a - b) < 0.05);
        }

        [Theory]
        [InlineData(FftFilter.FftFilterPreset.RemoveVerticalLines, 0.0, 1.0, 1.0)]
        [InlineData(FftFilter.FftFilterPreset.RemoveHorizontalLines, 1.0, 0.0, 1.0)]
        public void PresetMask_RemovesTheLinesOfItsDirection(FftFilter.FftFilterPreset preset, double vertical, double horizontal, double slow)
        {
            // Vertical lines (16 cycles along x), horizontal lines (12 cycles along y), a slow wave along x.
            Image<Gray, byte> input = Waves(W, H, (16, 0, 30), (0, 12, 30), (1, 0, 30));

            // Vertical lines vary along x, so RemoveVerticalLines must zero the (16, 0) wave. It
            // must keep the horizontal-line wave (0, 12) and the slow wave (1, 0) at equal gain.
            double[] g = RelativeGains(input, FftFilter.ApplyMask(input, FftFilter.CreatePresetMask(input.Size, preset)), (16, 0), (0, 12), (1, 0));

            Assert.Equal(new[] { vertical, horizontal, slow }, g, (a, b) => Math.Abs(a - b) < 0.05);
        }

        [Fact]
        public void LoadMaskFromFile_ResizesAndScalesToUnitRange()
        {
            // The random name keeps concurrent runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "ipp_mask_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var file = new Image<Gray, byte>(32, 24))
                {
                    for (int y = 8; y < 16; y++)
                    {
                        for (int x = 12; x < 20; x++)
                        {
                            file.Data[y, x, 0] = 255;
                        }
                    }
                    // A single pixel of 51 checks the scaling: 51/255 = 0.2.
                    file.Data[0, 0, 0] = 51;
                    file.Save(path);
                }

                // The 32x24 file is resized to 64x48. The white square stays over the centre,
                // giving 1; the top-left corner gives 0.2; the bottom-right corner gives 0.
                using (Mat mask = FftFilter.LoadMaskFromFile(path, new Size(W, H)))
                using (Image<Gray, float> m = mask.ToImage<Gray, float>())
                {
                    Assert.Equal(new Size(W, H), mask.Size);
                    Assert.Equal(DepthType.Cv32F, mask.Depth);
                    Assert.Equal(1f, m.Data[H / 2, W / 2, 0], 3);
                    Assert.Equal(0.2f, m.Data[0, 0, 0], 2);
                    Assert.Equal(0f, m.Data[H - 1, W - 1, 0], 3);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ErrorPaths_NullInputsMissingOrBadFileAndSizeMismatchAreRejected()
        {
            Image<Gray, byte> img = Waves(W, H, (1, 0, 10));
            Assert.Throws<ArgumentNullException>(() => FftFilter.ComputeSpectrumDisplay(null));
            Assert.Throws<ArgumentNullException>(() => FftFilter.ApplyMask(null, ConstantMask(W, H, 1f)));
            Assert.Throws<ArgumentNullException>(() => FftFilter.ApplyMask(img, null));
            // Mat(W, H) is transposed against the 64x48 image, so the sizes differ and ApplyMask
            // rejects it.
            Assert.Throws<ArgumentException>(() => FftFilter.ApplyMask(img, ConstantMask(H, W, 1f)));
            // An empty path is reported as ArgumentNullException, not ArgumentException.
            Assert.Throws<ArgumentNullException>(() => FftFilter.LoadMaskFromFile("", new Size(W, H)));
            string path = Path.Combine(Path.GetTempPath(), "ipp_mask_" + Guid.NewGuid().ToString("N") + ".png");
            Assert.Throws<FileNotFoundException>(() => FftFilter.LoadMaskFromFile(path, new Size(W, H)));
            File.WriteAllText(path, "not an image");
            try
            {
                // Assert.Throws requires the exact type, so an unreadable file must raise
                // System.Exception itself, not a subclass.
                Assert.Throws<Exception>(() => FftFilter.LoadMaskFromFile(path, new Size(W, H)));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
