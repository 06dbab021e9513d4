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
    /// from the panel defaults (15 iterations, 9 px PSF, sigma 1.8, brightness matched to the input).
    /// </summary>
    public class DeconvolutionTests
    {
        private static DeconvolutionOptions Options(DeconvolutionMethod method)
        {
            return new DeconvolutionOptions
            {
                Method = method, Iterations = 15, PsfSize = 9, PsfSigma = 1.8, MatchInputBrightness = true,
                OutputGamma = 1.0, Denoising = DenoiseMethod.Simple, DenoiseStrength = 8.0, EnableClahe = false,
                ClaheClipLimit = 2.5, ClaheTileGridSize = 8, MicroContrastAmount = 0.0, StepSize = 0.15, RegularizationLambda = 0.01
            };
        }

        /// <summary>A 10 px wide bar, (B,G,R) = (200,100,40) on (40,20,40), blurred with a 9x9 Gaussian.</summary>
        private static Image<Bgr, byte> BlurredBar()
        {
            using (var sharp = Img.Bgr(64, 24, 40, 20, 40))
            {
                sharp.ROI = new System.Drawing.Rectangle(27, 0, 10, 24);
                sharp.SetValue(new Bgr(200, 100, 40));
                sharp.ROI = System.Drawing.Rectangle.Empty;
                return sharp.SmoothGaussian(9);
            }
        }

        private static int MaxStep<TColor>(Image<TColor, byte> img, int row) where TColor : struct, IColor
        {
            int m = 0;
            for (int x = 1; x < img.Width; x++) m = Math.Max(m, Math.Abs(img.Data[row, x, 0] - img.Data[row, x - 1, 0]));
            return m;
        }

        /// <summary>Mean (first channel) within 3 levels of the input's, edge on row 12 steeper than the blurred one.</summary>
        private static void AssertSameLevelSteeperEdge<TColor>(Image<TColor, byte> input, Image<TColor, byte> r) where TColor : struct, IColor
        {
            Assert.InRange(Img.Mean(r), Img.Mean(input) - 3, Img.Mean(input) + 3);
            Assert.True(MaxStep(r, 12) > MaxStep(input, 12) + 5, "edge step " + MaxStep(r, 12) + " vs " + MaxStep(input, 12));
        }

        /// <summary>Iterative Wiener runs on gray only, so it takes the bar's blue channel.</summary>
        [Theory]
        [InlineData(DeconvolutionMethod.IterativeWiener, false)]
        [InlineData(DeconvolutionMethod.RichardsonLucy, true)]
        public void Deconvolve_SharpensABlurredEdgeAndKeepsBrightness(DeconvolutionMethod method, bool colour)
        {
            using (var blurred = BlurredBar())
            using (var gray = new Image<Gray, byte>(blurred.Width, blurred.Height))
            {
                CvInvoke.ExtractChannel(blurred, gray, 0);
                if (colour)
                {
                    using (var r = ImageDeconvolver.Deconvolve(blurred, Options(method)))
                    {
                        Assert.InRange(Img.Mean(r, 2), 35, 45);
                        AssertSameLevelSteeperEdge(blurred, r);
                    }
                }
                else
                {
                    using (var r = ImageDeconvolver.Deconvolve(gray, Options(method)))
                    {
                        AssertSameLevelSteeperEdge(gray, r);
                    }
                }
            }
        }

        [Fact]
        public void Deconvolve_RejectsBadInput()
        {
            using (var c = BlurredBar())
            {
                Assert.Throws<ArgumentNullException>(() => ImageDeconvolver.Deconvolve((Image<Gray, byte>)null, Options(DeconvolutionMethod.RichardsonLucy)));
                Assert.Throws<NotSupportedException>(() => ImageDeconvolver.Deconvolve(c, Options(DeconvolutionMethod.IterativeWiener)));
                var even = Options(DeconvolutionMethod.RichardsonLucy);
                even.PsfSize = 8;
                Assert.Throws<ArgumentException>(() => ImageDeconvolver.Deconvolve(c, even));
            }
        }
    }
}
