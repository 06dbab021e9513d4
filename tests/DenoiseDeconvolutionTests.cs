using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using ImageProcessingPipeline.Controls;
using Volume_Pipeline_Creator;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    /// <summary>De-noise step: ApplyDenoise(strength, mode) on colour images, as the pipeline runs it.</summary>
    public class DenoiseTests
    {
        /// <summary>48x48 gray 100 with seeded Gaussian noise (std about 15).</summary>
        private static Image<Gray, byte> Noisy()
        {
            var rnd = new Random(7);
            return Img.Gray(48, 48, (x, y) =>
            {
                double u1 = 1.0 - rnd.NextDouble(), u2 = rnd.NextDouble();
                return 100 + 15 * Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
            });
        }

        // The mode goes in as a flag: an attribute naming DenoiseControl's nested enum would load WPF.
        [Theory]
        [InlineData(false, 10)]
        [InlineData(true, 60)]
        public void ApplyDenoise_ReducesNoiseAndKeepsLevel(bool advanced, int strength)
        {
            var mode = advanced ? DenoiseControl.DenoiseMode.Advanced : DenoiseControl.DenoiseMode.Simple;
            using (var g = Noisy())
            using (var c = g.Convert<Bgr, byte>())
            using (var r = ImageProcessing.ApplyDenoise(c, strength, mode))
            {
                double inStd = Img.Std(g), outStd = Img.Std(r);
                Assert.True(outStd < 0.5 * inStd, "std " + outStd + " vs " + inStd);
                Assert.InRange(Img.Mean(r, 2), 95, 105);
            }
        }

        [Fact]
        public void ApplyDenoise_StrengthZeroGivesAnEqualCopy_NullGivesNull()
        {
            using (var g = Noisy())
            using (var c = g.Convert<Bgr, byte>())
            using (var r = ImageProcessing.ApplyDenoise(c, 0, DenoiseControl.DenoiseMode.Advanced))
            {
                Assert.NotSame(c, r);
                Assert.Equal(c.Data, r.Data);
                Assert.Null(ImageProcessing.ApplyDenoise((Image<Bgr, byte>)null, 50, DenoiseControl.DenoiseMode.Simple));
            }
        }
    }

    /// <summary>
    /// Deconvolution step. ApplyDeconvolution takes a MainWindow.DeconvolutionClass, which cannot load
    /// without WPF, so ImageDeconvolver.Deconvolve is called with the options ApplyDeconvolution builds
    /// from the panel defaults (15 iterations, 9 px PSF, sigma 1.8).
    /// </summary>
    public class DeconvolutionTests
    {
        private static DeconvolutionOptions Options(DeconvolutionMethod method)
        {
            return new DeconvolutionOptions
            {
                Method = method, Iterations = 15, PsfSize = 9, PsfSigma = 1.8, MatchInputBrightness = false,
                OutputGamma = 1.0, Denoising = DenoiseMethod.Simple, DenoiseStrength = 8.0, EnableClahe = false,
                ClaheClipLimit = 2.5, ClaheTileGridSize = 8, MicroContrastAmount = 0.0, StepSize = 0.15, RegularizationLambda = 0.01
            };
        }

        /// <summary>A bright 10 px wide bar on gray 40, blurred with the same Gaussian PSF.</summary>
        private static Image<Gray, byte> BlurredBar()
        {
            using (var sharp = Img.Gray(48, 24, (x, y) => x >= 19 && x < 29 ? 200 : 40))
            {
                return sharp.SmoothGaussian(9);
            }
        }

        private static int MaxStep(Image<Gray, byte> img, int row)
        {
            int m = 0;
            for (int x = 1; x < img.Width; x++) m = Math.Max(m, Math.Abs(img.Data[row, x, 0] - img.Data[row, x - 1, 0]));
            return m;
        }

        [Theory]
        [InlineData(DeconvolutionMethod.IterativeWiener, false)]
        [InlineData(DeconvolutionMethod.RichardsonLucy, true)]
        public void Deconvolve_SharpensABlurredEdge(DeconvolutionMethod method, bool colour)
        {
            using (var blurred = BlurredBar())
            {
                Image<Gray, byte> result;
                if (colour)
                {
                    // Blue channel the bar, green half of it, red flat: each channel must stay in its place
                    // (without brightness matching each is stretched onto 0..255 on its own).
                    using (var c = blurred.Convert<Bgr, byte>())
                    {
                        for (int y = 0; y < c.Height; y++)
                            for (int x = 0; x < c.Width; x++)
                            {
                                c.Data[y, x, 1] = (byte)(c.Data[y, x, 0] / 2);
                                c.Data[y, x, 2] = 40;
                            }
                        using (var r = ImageDeconvolver.Deconvolve(c, Options(method)))
                        {
                            Assert.True(r.Data[12, 24, 1] > r.Data[12, 5, 1] + 100, "green bar");
                            Assert.Equal(r.Data[12, 5, 2], r.Data[12, 24, 2]);
                            result = new Image<Gray, byte>(c.Width, c.Height);
                            CvInvoke.ExtractChannel(r, result, 0);
                        }
                    }
                }
                else
                {
                    result = ImageDeconvolver.Deconvolve(blurred, Options(method));
                }
                using (result)
                {
                    // Steeper than the blurred edge stretched onto the same 0..255.
                    double stretchedStep = MaxStep(blurred, 12) * 255.0 / (blurred.Data[12, 24, 0] - blurred.Data[12, 0, 0]);
                    Assert.True(MaxStep(result, 12) > stretchedStep + 5, "edge step " + MaxStep(result, 12) + " vs " + stretchedStep);
                    Assert.True(result.Data[12, 24, 0] > result.Data[12, 5, 0] + 100, "bar stays bright");
                }
            }
        }

        [Fact]
        public void Deconvolve_RejectsBadInput()
        {
            using (var g = BlurredBar())
            using (var c = g.Convert<Bgr, byte>())
            {
                Assert.Throws<ArgumentNullException>(() => ImageDeconvolver.Deconvolve((Image<Gray, byte>)null, Options(DeconvolutionMethod.RichardsonLucy)));
                Assert.Throws<NotSupportedException>(() => ImageDeconvolver.Deconvolve(c, Options(DeconvolutionMethod.IterativeWiener)));
                var even = Options(DeconvolutionMethod.RichardsonLucy);
                even.PsfSize = 8;
                Assert.Throws<ArgumentException>(() => ImageDeconvolver.Deconvolve(g, even));
            }
        }
    }
}
