using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class StructuredIlluminatorTests
    {
        /// <summary>
        /// A 128 px square with an 8 px fringe period gives exactly 16 periods per row, so the
        /// single-bin transforms below fall on an exact bin.
        /// </summary>
        private const int N = 128;
        private const int Period = 8;
        /// <summary>
        /// Modulation depth, so each phase image runs from 0.2 to 1.8 times the object.
        /// </summary>
        private const double M = 0.8;

        private static double Obj(int x, int y)
        {
            // Two Gaussian blobs on an offset of 20. The peak near (40,50) is about 171, including
            // about 1.3 from the second blob.
            double b1 = Math.Exp(-((x - 40) * (x - 40) + (y - 50) * (y - 50)) / (2.0 * 14 * 14));
            double b2 = Math.Exp(-((x - 90) * (x - 90) + (y - 80) * (y - 80)) / (2.0 * 20 * 20));
            return 20 + 150 * b1 + 90 * b2;
        }

        /// <summary>The three phase images; noise adds seeded uniform noise of that width.</summary>
        private static Image<Gray, float>[] Phases(double scale = 1.0, double noise = 0)
        {
            // A fixed seed gives every call the same noise. Runs compared against each other
            // therefore differ only in their parameters.
            var rnd = new Random(3);
            var imgs = new Image<Gray, float>[3];
            for (int i = 0; i < 3; i++)
            {
                // Phases are 0, 120 and 240 degrees. Their cosines sum to zero, so the three
                // images average to scale * Obj at every pixel.
                double phi = 2 * Math.PI * i / 3.0;
                imgs[i] = new Image<Gray, float>(N, N);
                for (int y = 0; y < N; y++)
                {
                    for (int x = 0; x < N; x++)
                    {
                        imgs[i].Data[y, x, 0] = (float)(scale * Obj(x, y) * (1 + M * Math.Cos(2 * Math.PI * x / Period + phi)) + noise * (rnd.NextDouble() - 0.5));
                    }
                }
            }
            return imgs;
        }

        private static double Correlation(List<double> a, List<double> b)
        {
            double sa = 0, sb = 0, sab = 0, saa = 0, sbb = 0;
            int n = a.Count;
            for (int i = 0; i < n; i++)
            {
                sa += a[i];
                sb += b[i];
                sab += a[i] * b[i];
                saa += a[i] * a[i];
                sbb += b[i] * b[i];
            }
            // Pearson correlation. A constant list makes the denominator 0 and the result NaN,
            // which fails every > comparison.
            return (sab - sa * sb / n) / Math.Sqrt((saa - sa * sa / n) * (sbb - sb * sb / n));
        }

        private static double CorrelationWithObject(Func<int, int, double> px)
        {
            var a = new List<double>();
            var b = new List<double>();
            // A 10 px margin on each side is left out of the comparison.
            for (int y = 10; y < N - 10; y++)
            {
                for (int x = 10; x < N - 10; x++)
                {
                    a.Add(px(x, y));
                    b.Add(Obj(x, y));
                }
            }
            return Correlation(a, b);
        }

        /// <summary>Amplitude of the fringe frequency along row y, relative to the row mean.</summary>
        private static double FringeRatio(Func<int, int, double> px, int y)
        {
            double re = 0, im = 0, mean = 0;
            for (int x = 0; x < N; x++)
            {
                double v = px(x, y);
                // This is one Fourier bin at the fringe frequency. 2|sum| / sum(v) is the fringe
                // amplitude relative to the row mean, about M = 0.8 for an unprocessed phase
                // image.
                re += v * Math.Cos(2 * Math.PI * x / Period);
                im += v * Math.Sin(2 * Math.PI * x / Period);
                mean += v;
            }
            return 2 * Math.Sqrt(re * re + im * im) / mean;
        }

        private static double MaxFringeRatio(Func<int, int, double> px)
        {
            double worst = 0;
            // The worst of rows 30, 40, ..., 100, which cross both blobs.
            for (int y = 30; y <= 100; y += 10)
            {
                worst = Math.Max(worst, FringeRatio(px, y));
            }
            return worst;
        }

        private static Func<int, int, double> Pixels<TDepth>(Image<Gray, TDepth> img) where TDepth : new()
        {
            return (x, y) => Convert.ToDouble(img.Data[y, x, 0]);
        }

        /// <summary>Mean absolute difference of horizontal neighbours: noise raises it, smoothing lowers it.</summary>
        private static double Roughness(Image<Gray, byte> img)
        {
            double s = 0;
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 1; x < img.Width; x++)
                {
                    s += Math.Abs(img.Data[y, x, 0] - img.Data[y, x - 1, 0]);
                }
            }
            return s / (img.Height * (img.Width - 1));
        }

        private static Image<Gray, float>[] WithBackground(Image<Gray, float>[] imgs, float background)
        {
            foreach (Image<Gray, float> img in imgs)
            {
                for (int y = 0; y < N; y++)
                {
                    for (int x = 0; x < N; x++)
                    {
                        // The images are changed in place and the same array is returned. The
                        // constant added carries no modulation.
                        img.Data[y, x, 0] += background;
                    }
                }
            }
            return imgs;
        }

        [Fact]
        public void RunSimCalculation16_RecoversObjectWithoutFringes()
        {
            Func<int, int, double> result = Pixels(StructuredIlluminator.RunSimCalculation16(Phases(), new StructuredIlluminator.SimProcessingParameters()));

            Assert.True(CorrelationWithObject(result) > 0.99, "correlation " + CorrelationWithObject(result));
            Assert.True(MaxFringeRatio(result) < 0.02, "fringes " + MaxFringeRatio(result));
        }

        [Fact]
        public void Sim_KeepsModulatedPartAndDropsUniformBackground_CombineKeepsBoth()
        {
            var p = new StructuredIlluminator.SimProcessingParameters();
            Image<Gray, byte> sim = StructuredIlluminator.RunSimCalculation(Phases(), p);
            Image<Gray, byte> simBg = StructuredIlluminator.RunSimCalculation(WithBackground(Phases(), 60), p);
            // Each call builds fresh phases, because WithBackground changes its input. The
            // three-image and list overloads of CombineImages are both exercised.
            Image<Gray, byte> wide = StructuredIlluminator.CombineImages(Phases()[0], Phases()[1], Phases()[2]);
            Image<Gray, byte> wideBg = StructuredIlluminator.CombineImages(new List<Image<Gray, float>>(WithBackground(Phases(), 60)));

            double simShift = 0, wideShift = 0, wideErr = 0;
            int n = 0;
            for (int y = 20; y < N - 20; y++)
            {
                for (int x = 20; x < N - 20; x++)
                {
                    // The added 60 is unmodulated, so SIM should barely move (-2..2) while the
                    // widefield mean rises by about 60.
                    simShift += simBg.Data[y, x, 0] - sim.Data[y, x, 0];
                    wideShift += wideBg.Data[y, x, 0] - wide.Data[y, x, 0];
                    // Widefield is compared with Obj directly, because the three phases average to
                    // the object.
                    wideErr = Math.Max(wideErr, Math.Abs(wide.Data[y, x, 0] - Obj(x, y)));
                    n++;
                }
            }
            Assert.True(CorrelationWithObject(Pixels(sim)) > 0.99, "correlation " + CorrelationWithObject(Pixels(sim)));
            Assert.True(MaxFringeRatio(Pixels(sim)) < 0.02, "fringes " + MaxFringeRatio(Pixels(sim)));
            // At the object's two peaks SIM gives about the modulation amplitude M * O.
            Assert.InRange(sim.Data[50, 40, 0] / (M * Obj(40, 50)), 0.8, 1.1);
            Assert.InRange(sim.Data[80, 90, 0] / (M * Obj(90, 80)), 0.8, 1.1);
            Assert.InRange(simShift / n, -2, 2);
            Assert.InRange(wideShift / n, 59, 61);
            Assert.True(wideErr <= 1, "widefield error " + wideErr);
        }

        [Theory]
        [InlineData("UseGaussianBefore", false)]
        [InlineData("EnableInputFastNlMeans", false)]
        [InlineData("EnableFinalFastNlMeans", false)]
        [InlineData("EnableFinalSharpen", true)]
        [InlineData("NoDenoise", true)]
        public void OptionalStages_SmoothOrSharpenAndStillRecoverObjectWithoutFringes(string option, bool rougher)
        {
            // Noisy phases: against the same run without the stage, each stage smooths the result; the final
            // sharpen and switching the denoise off roughen it. Demod sharpening is off in both runs (the final
            // sharpen turns it off).
            var p = new StructuredIlluminator.SimProcessingParameters
            {
                UseSharpenAfter = false,
                UseGaussianBefore = option == "UseGaussianBefore",
                EnableInputFastNlMeans = option == "EnableInputFastNlMeans",
                EnableFinalFastNlMeans = option == "EnableFinalFastNlMeans",
                EnableFinalSharpen = option == "EnableFinalSharpen",
                EnableImageDenoiseBeforeRMS = option != "NoDenoise",
                DenoiseXY = option != "NoDenoise",
            };

            Image<Gray, byte> r = StructuredIlluminator.RunSimCalculation(Phases(1.0, 20), p);
            // The same seed gives both runs identical noise, so the roughness ratio reflects only
            // the stage.
            Image<Gray, byte> without = StructuredIlluminator.RunSimCalculation(Phases(1.0, 20), new StructuredIlluminator.SimProcessingParameters { UseSharpenAfter = false });

            Assert.True(CorrelationWithObject(Pixels(r)) > 0.98, "correlation " + CorrelationWithObject(Pixels(r)));
            Assert.True(MaxFringeRatio(Pixels(r)) < 0.03, "fringes " + MaxFringeRatio(Pixels(r)));
            double ratio = Roughness(r) / Roughness(without);
            // Rougher needs at least 5% more roughness, and smoother at least 10% less.
            Assert.True(rougher ? ratio > 1.05 : ratio < 0.9, "roughness against the run without the stage " + ratio);
        }

        [Fact]
        public void WideImage_PyramidBilateralAndHalfSizeNlmStillRecoverObject()
        {
            // At 2600 px the bilateral and both NLM passes run on half-size copies; the fringe
            // period is made to grow with the width, as the scaled sigmas assume. Seeded noise of width 10.
            const int w = 2600, h = 16, period = 20;
            // The object varies over 400 px, slowly against the 20 px fringes.
            Func<int, double> obj = x => 80 + 60 * Math.Sin(2 * Math.PI * x / 400.0);
            var rnd = new Random(3);
            var ph = new Image<Gray, float>[3];
            for (int i = 0; i < 3; i++)
            {
                ph[i] = new Image<Gray, float>(w, h);
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        // i / 3.0 inside the 2π factor gives the same 0, 120, 240 degree phases.
                        ph[i].Data[y, x, 0] = (float)(obj(x) * (1 + M * Math.Cos(2 * Math.PI * (x / (double)period + i / 3.0))) + 10 * (rnd.NextDouble() - 0.5));
                    }
                }
            }
            var p = new StructuredIlluminator.SimProcessingParameters { EnableInputFastNlMeans = true, EnableFinalFastNlMeans = true };

            Image<Gray, byte> r = StructuredIlluminator.RunSimCalculation(ph, p);

            var got = new List<double>();
            var want = new List<double>();
            double re = 0, im = 0;
            // 2200 samples are exactly 110 fringe periods, and 200 px is skipped at each end.
            for (int x = 200; x < 2400; x++)
            {
                got.Add(r.Data[h / 2, x, 0]);
                want.Add(obj(x));
                re += r.Data[h / 2, x, 0] * Math.Cos(2 * Math.PI * x / period);
                im += r.Data[h / 2, x, 0] * Math.Sin(2 * Math.PI * x / period);
            }
            double mean = 0;
            got.ForEach(v => mean += v / got.Count);
            Assert.True(Correlation(got, want) > 0.98, "correlation " + Correlation(got, want));
            Assert.True(2 * Math.Sqrt(re * re + im * im) / got.Count < 0.03 * mean, "fringes " + 2 * Math.Sqrt(re * re + im * im) / got.Count / mean);
            // Without NLM the half-size bilateral smooths the noise more than the full-size one does.
            double pyramid = Roughness(StructuredIlluminator.RunSimCalculation(ph, new StructuredIlluminator.SimProcessingParameters()));
            double full = Roughness(StructuredIlluminator.RunSimCalculation(ph, new StructuredIlluminator.SimProcessingParameters { UsePyramidBilateral = false }));
            Assert.True(pyramid < 0.6 * full, "roughness " + pyramid + " vs " + full);
        }

        [Fact]
        public void DisplayEv_OneDoublesTheOutput()
        {
            // At half brightness, SIM gives about 0.8 * 171 / 2 ≈ 68 at the peak, so doubling
            // stays below 255. The ±1.5 allows for rounding.
            Image<Gray, byte> r0 = StructuredIlluminator.RunSimCalculation(Phases(0.5), new StructuredIlluminator.SimProcessingParameters());
            Image<Gray, byte> r1 = StructuredIlluminator.RunSimCalculation(Phases(0.5), new StructuredIlluminator.SimProcessingParameters { DisplayEV = 1 });
            for (int y = 0; y < N; y += 3)
            {
                for (int x = 0; x < N; x += 3)
                {
                    Assert.InRange(r1.Data[y, x, 0], 2 * r0.Data[y, x, 0] - 1.5, 2 * r0.Data[y, x, 0] + 1.5);
                }
            }
        }

        [Fact]
        public void Resize01_ShrinksTheOutputAndLeavesTheInputsIntact()
        {
            Image<Gray, float>[] ph = Phases();
            // The value is read before the call to show that resizing leaves the input unchanged.
            float before = ph[2].Data[50, 41, 0];
            var p = new StructuredIlluminator.SimProcessingParameters { Resize01 = 0.5 };

            Image<Gray, byte> r = StructuredIlluminator.RunSimCalculation(ph[0], ph[1], ph[2], p);

            Assert.Equal(N / 2, r.Width);
            Assert.Equal(N / 2, r.Height);
            Assert.Equal(N, ph[2].Width);
            Assert.Equal(before, ph[2].Data[50, 41, 0]);
        }

        [Fact]
        public void RunSimCalculation16_TwelveBitKeepsLevelsAndClamps_OtherwiseStretches()
        {
            var p = new StructuredIlluminator.SimProcessingParameters();
            Image<Gray, byte> r8 = StructuredIlluminator.RunSimCalculation(Phases(), p);
            Image<Gray, ushort> r12 = StructuredIlluminator.RunSimCalculation16(Phases(), p);
            Image<Gray, ushort> bright = StructuredIlluminator.RunSimCalculation16(Phases(40), p);
            Image<Gray, ushort> full = StructuredIlluminator.RunSimCalculation16(Phases(), p, false);

            for (int y = 0; y < N; y += 3)
            {
                for (int x = 0; x < N; x += 3)
                {
                    // The 12-bit output holds the same levels as the 8-bit one, differing by at
                    // most one.
                    Assert.InRange(r12.Data[y, x, 0], r8.Data[y, x, 0] - 1, r8.Data[y, x, 0]);
                }
            }
            // Phases that are 40 times brighter must clamp at 4095.
            Assert.Equal(4095, Max(bright));
            // With the third argument false, the output is stretched to fill 0..65535.
            Assert.Equal(65535, Max(full));
            Assert.Equal(0, Min(full));
        }

        private static int Max(Image<Gray, ushort> img)
        {
            int m = 0;
            foreach (ushort v in img.Data)
            {
                m = Math.Max(m, v);
            }
            return m;
        }

        private static int Min(Image<Gray, ushort> img)
        {
            int m = ushort.MaxValue;
            foreach (ushort v in img.Data)
            {
                m = Math.Min(m, v);
            }
            return m;
        }

        [Fact]
        public void ErrorPaths_MissingParametersOrTooFewPhasesThrow()
        {
            Image<Gray, float>[] ph = Phases();
            var p = new StructuredIlluminator.SimProcessingParameters();
            Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation(ph, null));
            Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.RunSimCalculation16(ph, null));
            // The array overloads fail on the missing third phase with an index error. The list
            // overload of CombineImages throws ArgumentOutOfRangeException instead.
            Assert.Throws<IndexOutOfRangeException>(() => StructuredIlluminator.RunSimCalculation(new[] { ph[0], ph[1] }, p));
            Assert.Throws<IndexOutOfRangeException>(() => StructuredIlluminator.RunSimCalculation16(new[] { ph[0], ph[1] }, p));
            Assert.Throws<ArgumentOutOfRangeException>(() => StructuredIlluminator.CombineImages(new List<Image<Gray, float>> { ph[0], ph[1] }));
            Assert.Throws<ArgumentNullException>(() => StructuredIlluminator.FloatToByte_ExactLegacy(null));
        }
    }
}
