/*
 * Sharpens Emgu.CV images by non-blind deconvolution against a normalized Gaussian point-spread
 * function. The public Deconvolve overloads reject null input, fill in default options and
 * dispatch by pixel format: 8-bit gray accepts Richardson–Lucy or an additive residual-update
 * method, while Bgr and 16-bit gray accept only Richardson–Lucy. Each implementation converts to
 * float, repeats blur/compare/update steps while clamping the estimate at zero, and then converts
 * back. The 8-bit paths stretch the estimate's min..max range to 0..255, so absolute brightness is
 * restored afterwards by mean scaling and/or mean-and-deviation remapping. The 16-bit path works
 * in a 0..1 scale and maps back to 0..65535 without any brightness matching.
 */
using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Volume_Pipeline_Creator
{
   
    /// <summary>
    /// Richardson–Lucy based non-blind deconvolution helper for Emgu.CV Images.
    /// 
    /// Supports:
    ///  - Grayscale  8-bit  : Image&lt;Gray, Byte&gt;
    ///  - Bgr       8-bit  : Image&lt;Bgr, Byte&gt;
    ///  - Grayscale 16-bit : Image&lt;Gray, UInt16&gt;
    /// </summary>
    public static class ImageDeconvolver
    {
        /// <summary>
        /// Perform non‑blind image deconvolution (sharpening) on a grayscale image.
        /// </summary>
        /// <param name="input">Input grayscale image (depth = Byte).</param>
        /// <param name="options">Deconvolution options (method, iterations, PSF size, etc.).
        /// If null, default options are used.</param>
        /// <returns>
        /// Deconvolved grayscale image (Byte), same size as <paramref name="input"/>.
        /// </returns>
        public static Image<Gray, byte> Deconvolve(
    Image<Gray, byte> input,
    DeconvolutionOptions options = null)
        {
            // Null input throws; null options become defaults, so callers may omit the argument.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (options == null) options = new DeconvolutionOptions();

            Image<Gray, byte> result;

            // Any method other than the two handled here throws NotSupportedException before any
            // image work starts.
            switch (options.Method)
            {
                case DeconvolutionMethod.RichardsonLucy:
                    result = RichardsonLucyGray8(input, options);
                    break;
                case DeconvolutionMethod.IterativeWiener:
                    result = IterativeWienerGray8(input, options);
                    break;
                default:
                    throw new NotSupportedException("Deconvolution method not supported.");
            }

            // For 8-bit gray, the implementation has already applied PostProcessGrayResult's mean
            // scaling when this flag is set. This second step remaps the result so both its mean
            // and its standard deviation follow the input. The pre-remap result is disposed
            // because the remap builds a new image.
            if (options.MatchInputBrightness)
            {
                Image<Gray, byte> matched = MatchIntensityLikeInput(input, result, true);
                result.Dispose();
                result = matched;
            }

            return result;
        }

        /// <summary>
        /// Remaps output as a*x + b. With mean-and-deviation matching, a = inStd/outStd and b =
        /// inMean − a*outMean. Example: input mean 100 and std 40, output mean 120 and std 20 give
        /// a = 2 and b = −140, so an output pixel of 120 becomes 100 and one of 130 becomes 120.
        /// </summary>
        private static Image<Gray, byte> MatchIntensityLikeInput(
            Image<Gray, byte> input,
            Image<Gray, byte> output,
            bool matchMeanAndStd = true)
        {
            // Null or size-mismatched images come back as the same output instance, not as a new
            // image.
            if (input == null || output == null) return output;
            if (input.Size != output.Size) return output;

            MCvScalar inMean = new MCvScalar();
            MCvScalar inStd = new MCvScalar();
            MCvScalar outMean = new MCvScalar();
            MCvScalar outStd = new MCvScalar();

            CvInvoke.MeanStdDev(input, ref inMean, ref inStd);
            CvInvoke.MeanStdDev(output, ref outMean, ref outStd);

            double inM = inMean.V0;
            double outM = outMean.V0;
            double inS = inStd.V0;
            double outS = outStd.V0;

            // The floor avoids division by zero for a flat output. Every pixel then equals outM,
            // so a*outM + b yields exactly inM.
            if (outS < 1e-6) outS = 1e-6;

            double a, b;
            if (matchMeanAndStd)
            {
                a = inS / outS;
                b = inM - a * outM;
            }
            else
            {
                // Mean-only mode applies the ratio of means with no offset. A near-zero output
                // mean falls back to a gain of 1.
                a = (outM < 1e-6) ? 1.0 : (inM / outM);
                b = 0.0;
            }

            using (Mat m = ((CvArray<byte>)output).Mat)
            using (Mat outMat = new Mat())
            {
                // Converting to 8-bit saturates, so values that a and b push outside 0..255 are
                // clipped rather than wrapped.
                m.ConvertTo(outMat, DepthType.Cv8U, a, b); // depth aynı 8U
                return outMat.ToImage<Gray, byte>();
            }
        }

        /// <summary>
        /// Color version of the remap. It derives a and b separately for B, G and R from
        /// MeanStdDev's per-channel values and applies each to its own channel.
        /// </summary>
        private static Image<Bgr, byte> MatchIntensityLikeInput(
    Image<Bgr, byte> input,
    Image<Bgr, byte> output,
    bool matchMeanAndStd = true)
        {
            if (input == null || output == null) return output;
            if (input.Size != output.Size) return output;

            MCvScalar inMean = new MCvScalar();
            MCvScalar inStd = new MCvScalar();
            MCvScalar outMean = new MCvScalar();
            MCvScalar outStd = new MCvScalar();

            CvInvoke.MeanStdDev(input, ref inMean, ref inStd);
            CvInvoke.MeanStdDev(output, ref outMean, ref outStd);

            double[] inM = new double[] { inMean.V0, inMean.V1, inMean.V2 };
            double[] outM = new double[] { outMean.V0, outMean.V1, outMean.V2 };
            double[] inS = new double[] { inStd.V0, inStd.V1, inStd.V2 };
            double[] outS = new double[] { outStd.V0, outStd.V1, outStd.V2 };

            // Works on a clone, so the passed output stays unchanged and the caller can dispose it
            // afterwards.
            var result = output.Clone();

            for (int c = 0; c < 3; c++)
            {
                // Each channel gets its own floor, so one flat channel does not affect the gains
                // of the others.
                if (outS[c] < 1e-6) outS[c] = 1e-6;

                double a, b;
                if (matchMeanAndStd)
                {
                    a = inS[c] / outS[c];
                    b = inM[c] - a * outM[c];
                }
                else
                {
                    a = (outM[c] < 1e-6) ? 1.0 : (inM[c] / outM[c]);
                    b = 0.0;
                }

                using (Mat chIn = new Mat())
                using (Mat chOut = new Mat())
                {
                    // Pulls out channel c, remaps it with saturation, and writes it back into
                    // result in place. The other channels are left as they were.
                    CvInvoke.ExtractChannel(result, chIn, c);
                    chIn.ConvertTo(chOut, DepthType.Cv8U, a, b);  // depth aynı 8U
                    CvInvoke.InsertChannel(chOut, result, c);
                }
            }

            return result;
        }

        /// <summary>
        /// Perform non‑blind image deconvolution (sharpening) on a color image
        /// (deconvolution applied independently to each channel).
        /// </summary>
        public static Image<Bgr, byte> Deconvolve(
            Image<Bgr, byte> input,
            DeconvolutionOptions options = null)
        {
            // Same defaulting as the gray overload. Any method other than Richardson–Lucy throws.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (options == null) options = new DeconvolutionOptions();

            if (options.Method != DeconvolutionMethod.RichardsonLucy)
                throw new NotSupportedException(
                    "Currently only Richardson-Lucy is implemented for Bgr images.");

            // RichardsonLucyBgr8 does no brightness matching of its own, so this block is the only
            // matching step for color images.
            Image<Bgr, byte> result = RichardsonLucyBgr8(input, options);

            if (options.MatchInputBrightness)
            {
                Image<Bgr, byte> matched = MatchIntensityLikeInput(input, result, true);
                result.Dispose();
                result = matched;
            }

            return result;
        }


        /// <summary>
        /// Perform non‑blind image deconvolution (sharpening) on a 16‑bit grayscale image.
        /// </summary>
        public static Image<Gray, UInt16> Deconvolve(
            Image<Gray, UInt16> input,
            DeconvolutionOptions options = null)
        {
            // The 16-bit path never reads MatchInputBrightness. The output stays on the input's
            // 0..65535 scale instead of being stretched.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (options == null) options = new DeconvolutionOptions();

            if (options.Method != DeconvolutionMethod.RichardsonLucy)
                throw new NotSupportedException(
                    "Currently only Richardson-Lucy is implemented for 16-bit images.");

            return RichardsonLucyGray16(input, options);
        }

        // ---------------------------------------------------------------------
        // Implementations
        // ---------------------------------------------------------------------

        private static Image<Gray, byte> IterativeWienerGray8(
            Image<Gray, byte> input,
            DeconvolutionOptions options)
        {
            // 1) input'u float'a çevir
            Image<Gray, float> g = input.Convert<Gray, float>();

            // 2) PSF
            Mat psf = CreateGaussianPsf(new Size(options.PsfSize, options.PsfSize), options.PsfSigma);

            // 3) İlk tahmin: g
            Image<Gray, float> f = g.Clone();

            // Opsiyonel: regularizasyon çekirdeği (küçük Gauss)
            Mat smoothKernel = null;
            // The regularization kernel is built only for a positive λ. Without it, the smoothing
            // branch in the loop is skipped.
            if (options.RegularizationLambda > 0)
            {
                // This is a 3×3 Gaussian. f − K(f) is its high-pass part,
                // and subtracting λ times it smooths f slightly on each iteration.
                smoothKernel = CreateGaussianPsf(new Size(3, 3), 1.0);

            }

            // Each pass takes an additive step f ← f + step*(g − PSF*f), optionally subtracts λ
            // times f's high-pass part, and clamps at zero. Example: with step 1, where g is 100
            // and the blurred estimate is 90, f rises by 10. Zero iterations leave f equal to g.
            for (int it = 0; it < options.Iterations; it++)
            {
                // 4) p = PSF * f
                Image<Gray, float> p = Convolve(f, psf);

                // 5) residual = g - p
                Image<Gray, float> residual = new Image<Gray, float>(input.Size);
                // The residual is kept in float so negative values, where the estimate overshoots,
                // are preserved.
                CvInvoke.Subtract(g, p, residual);

                // 6) data terimi:  f = f + step * residual
                CvInvoke.AddWeighted(f, 1.0, residual, options.StepSize, 0.0, f);

                // 7) opsiyonel küçük regularizasyon:
                if (options.RegularizationLambda > 0 && smoothKernel != null)
                {
                    // Kernel ile konvolüsyon
                    Image<Gray, float> smoothed = Convolve(f, smoothKernel);

                    // highPass = f - K(f)
                    Image<Gray, float> highPass = new Image<Gray, float>(input.Size);
                    CvInvoke.Subtract(f, smoothed, highPass);

                    // f = f - λ * highPass
                    CvInvoke.AddWeighted(f, 1.0, highPass, -options.RegularizationLambda, 0.0, f);

                    // Convolve and each new Image allocate on every pass, so these are freed
                    // inside the loop to keep memory flat across iterations.
                    smoothed.Dispose();
                    highPass.Dispose();
                }

                // 8) f'in negatif değerlerini sıfırla
                ClampNonNegative(f);

                // temp'leri temizle
                p.Dispose();
                residual.Dispose();
            }

            
            // 9) Normalize + Byte'e çevir
            Image<Gray, byte> deconv = NormalizeToByte(f);

            // POST-PROCESS: original parlaklığına göre uyumla
            Image<Gray, byte> output = PostProcessGrayResult(deconv, input, options);

            // f must stay alive until NormalizeToByte has read it. PostProcessGrayResult may
            // dispose deconv itself, which is why deconv is not freed here.
            g.Dispose();
            psf.Dispose();
            f.Dispose();
            smoothKernel?.Dispose();

            return output;
        }

        /// <summary>
        /// Richardson–Lucy on 8-bit gray. The estimate f starts as the observed image g (float,
        /// 0..255 scale). Each pass multiplies f by the back-projected ratio of g to the re-blurred
        /// estimate, so regions the blur made too dark are raised and overshoots are lowered.
        /// </summary>
        private static Image<Gray, byte> RichardsonLucyGray8(
            Image<Gray, byte> input,
            DeconvolutionOptions options)
        {
            // Convert to float
            Image<Gray, float> g = input.Convert<Gray, float>();

            // PSF & flipped kernel
            Mat psf = CreateGaussianPsf(new Size(options.PsfSize, options.PsfSize), options.PsfSigma);
            // Filter2D computes correlation, and the flipped kernel is its adjoint for the
            // back-projection step. For the symmetric Gaussian built here, the flip leaves the
            // values unchanged.
            Mat psfFlip = FlipKernel(psf);

            // Initial estimate = g
            Image<Gray, float> f = g.Clone();
            // Example: where g is 100 and p is 80, the ratio is 1.25. After smoothing with the
            // flipped PSF, f in that neighbourhood grows by roughly 25%. Where p exceeds g, the
            // ratio is below 1 and f shrinks.
            for (int it = 0; it < options.Iterations; it++)
            {
                // p = PSF (*) f
                Image<Gray, float> p = Convolve(f, psf);

                // ratio = g / max(p, eps)
                Image<Gray, float> ratio = new Image<Gray, float>(input.Size);
                Image<Gray, float> pEps = p.Clone();
                ScalarArray eps = new ScalarArray(options.Epsilon);
                // The floor on the blurred estimate keeps the division finite where p is zero,
                // such as inside black regions.
                CvInvoke.Max(pEps, eps, pEps);  // avoid divide by zero
                eps.Dispose();
                CvInvoke.Divide(g, pEps, ratio);

                // correction = ratio (*) psfFlip
                Image<Gray, float> correction = Convolve(ratio, psfFlip);

                // f *= correction
                f._Mul(correction);
                // Clamping keeps f non-negative before the next blur and division.
                ClampNonNegative(f);

                p.Dispose();
                ratio.Dispose();
                pEps.Dispose();
                correction.Dispose();
            }

            // Normalize to 0..255 and convert to Byte
            Image<Gray, byte> deconv = NormalizeToByte(f);

            // 5) POST-PROCESS: parlaklık eşleme
            Image<Gray, byte> output = PostProcessGrayResult(deconv, input, options);

            g.Dispose();
            psf.Dispose();
            psfFlip.Dispose();
            f.Dispose();

            return output;
        }

        /// <summary>
        /// Splits the image into B, G and R and runs the same Richardson–Lucy loop on each channel,
        /// all sharing one PSF and its flip. Each channel is then stretched to 0..255 by its own
        /// min and max and the channels are merged, so relative channel levels are not kept.
        /// </summary>
        private static Image<Bgr, byte> RichardsonLucyBgr8(
    Image<Bgr, byte> input,
    DeconvolutionOptions options)
        {
            VectorOfMat vecIn = new VectorOfMat();
            CvInvoke.Split(input, vecIn); // B, G, R

            Mat[] outChans = new Mat[3];
            Mat psf = CreateGaussianPsf(new Size(options.PsfSize, options.PsfSize), options.PsfSigma);
            Mat psfFlip = FlipKernel(psf);

            for (int ch = 0; ch < 3; ch++)
            {
                // Each split channel is wrapped as an 8-bit gray image and converted to float for
                // the iteration.
                Image<Gray, byte> g8 = vecIn[ch].ToImage<Gray, byte>();
                Image<Gray, float> g = g8.Convert<Gray, float>();
                Image<Gray, float> f = g.Clone();

                for (int it = 0; it < options.Iterations; it++)
                {
                    Image<Gray, float> p = Convolve(f, psf);
                    Image<Gray, float> ratio = new Image<Gray, float>(g8.Size);
                    Image<Gray, float> pEps = p.Clone();
                    ScalarArray eps = new ScalarArray(options.Epsilon);
                    CvInvoke.Max(pEps, eps, pEps);
                    eps.Dispose();
                    CvInvoke.Divide(g, pEps, ratio);

                    Image<Gray, float> correction = Convolve(ratio, psfFlip);
                    f._Mul(correction);
                    ClampNonNegative(f);

                    p.Dispose();
                    ratio.Dispose();
                    pEps.Dispose();
                    correction.Dispose();
                }

                Image<Gray, byte> deconv = NormalizeToByte(f);
                // The channel Mat is cloned so it survives the disposal of deconv a few lines
                // below.
                outChans[ch] = deconv.Mat.Clone();

                g8.Dispose();
                g.Dispose();
                f.Dispose();
                deconv.Dispose();
            }

            // Merge writes the three processed channels, in B, G, R order, into a new image of the
            // input's size.
            Image<Bgr, byte> output = new Image<Bgr, byte>(input.Size);
            VectorOfMat vecOut = new VectorOfMat(outChans);
            CvInvoke.Merge(vecOut, output);

            // temizlik
            foreach (var m in outChans) m?.Dispose();
            // The kernels and vectors are released only after Merge has consumed the channel Mats.
            psf.Dispose();
            psfFlip.Dispose();
            vecIn.Dispose();
            vecOut.Dispose();

            return output;
        }


        /// <summary>
        /// Richardson–Lucy on 16-bit gray, run in a 0..1 scale, so Epsilon is measured against a
        /// unit range. Example: 32768 becomes about 0.5.
        /// </summary>
        private static Image<Gray, UInt16> RichardsonLucyGray16(
            Image<Gray, UInt16> input,
            DeconvolutionOptions options)
        {
            // Convert to float and scale to [0..1]
            Image<Gray, float> g = input.Convert<Gray, float>();
            g._Mul(1.0 / 65535.0);

            Mat psf = CreateGaussianPsf(new Size(options.PsfSize, options.PsfSize), options.PsfSigma);
            Mat psfFlip = FlipKernel(psf);

            Image<Gray, float> f = g.Clone();
            for (int it = 0; it < options.Iterations; it++)
            {
                Image<Gray, float> p = Convolve(f, psf);

                Image<Gray, float> ratio = new Image<Gray, float>(input.Size);
                Image<Gray, float> pEps = p.Clone();
                ScalarArray eps = new ScalarArray(options.Epsilon);
                CvInvoke.Max(pEps, eps, pEps);
                eps.Dispose();
                CvInvoke.Divide(g, pEps, ratio);

                Image<Gray, float> correction = Convolve(ratio, psfFlip);
                f._Mul(correction);
                ClampNonNegative(f);

                p.Dispose();
                ratio.Dispose();
                pEps.Dispose();
                correction.Dispose();
            }

            // Clamp to 1.0 and scale back to 16-bit
            ScalarArray max1 = new ScalarArray(new MCvScalar(1.0));
            // Richardson–Lucy can push values past the original maximum. The clamp at 1.0 plus the
            // earlier zero clamp keeps the final values within 0..65535 once they are multiplied
            // back up.
            CvInvoke.Min(f, max1, f);
            max1.Dispose();
            f._Mul(65535.0);

            // Converts back to 16-bit directly, with no min/max stretch, so intensities stay
            // comparable to the input.
            Image<Gray, UInt16> result = f.Convert<Gray, UInt16>();

            g.Dispose();
            psf.Dispose();
            psfFlip.Dispose();
            f.Dispose();

            return result;
        }

        // ---------------------------------------------------------------------
        // Helperlar
        // ---------------------------------------------------------------------

        private static Mat CreateGaussianPsf(Size size, double sigma)
        {
            // An odd size gives a single centre tap. Example: for 9×9, half is 4 and the offsets
            // run from −4 to 4.
            if (size.Width % 2 == 0 || size.Height % 2 == 0)
                throw new ArgumentException("PSF size must be odd in both dimensions.");

            Mat psf = new Mat(size.Height, size.Width, DepthType.Cv32F, 1);
            float[] data = new float[size.Width * size.Height];

            int half_w = size.Width / 2;
            int half_h = size.Height / 2;
            double twoSigma2 = 2.0 * sigma * sigma;
            double sum = 0.0;

            int idx = 0;
            for (int j = 0; j < size.Height; j++)
            {
                int y = j - half_h;
                for (int i = 0; i < size.Width; i++)
                {
                    int x = i - half_w;
                    // Unnormalized Gaussian weight, equal to 1 at the centre and falling with
                    // squared distance.
                    double val = Math.Exp(-(x * x + y * y) / twoSigma2);
                    data[idx] = (float)val;
                    sum += val;
                    idx++;
                }
            }

            // Normalizing the weights to sum to 1 makes convolution preserve mean brightness. For
            // a 3×3 kernel with sigma 1, the centre weight is about 1/4.9 ≈ 0.20.
            float norm = (float)(1.0 / sum);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= norm;
            }

            // Copies the floats row by row into the new Mat's buffer. A freshly allocated
            // single-channel 32F Mat is continuous, so index j*width + i lines up with the memory
            // layout.
            System.Runtime.InteropServices.Marshal.Copy(
                data, 0, psf.DataPointer, data.Length);

            return psf;
        }

        /// <summary>
        /// HREM (8-bit gri seviye) için otomatik sharpening.
        /// </summary>
        public static Image<Gray, byte> DeconvolveHremAuto(Image<Gray, byte> input)
        {
            // Preset for 8-bit gray: 15 Richardson–Lucy iterations, a 9×9 PSF with sigma 1.8, and
            // brightness matching on. Through Deconvolve this applies both the mean scaling and
            // the mean-and-deviation remap.
            if (input == null) throw new ArgumentNullException(nameof(input));

            var opt = new DeconvolutionOptions();
            opt.Method = DeconvolutionMethod.RichardsonLucy;
            opt.Iterations = 15;
            opt.PsfSize = 9;
            opt.PsfSigma = 1.8;

            opt.MatchInputBrightness = true;  // <-- EN ÖNEMLİ KISIM
            opt.OutputGamma = 0.9;
            return Deconvolve(input, opt);
        }

        /// <summary>
        /// Scales the result by the ratio of global means. Example: original mean 100 and
        /// deconvolved mean 125 give a scale of 0.8, so a pixel of 200 becomes 160. When scaling
        /// happens, deconv is disposed and a new image is returned. Otherwise deconv itself is
        /// returned, so callers must treat the passed image as consumed.
        /// </summary>
        private static Image<Gray, byte> PostProcessGrayResult(
    Image<Gray, byte> deconv,
    Image<Gray, byte> original,
    DeconvolutionOptions options)
        {
            if (options == null) return deconv;

            Image<Gray, byte> outImg = deconv;

            // 3) Orijinalin global parlaklığına göre ölçek eşle
            if (options.MatchInputBrightness && original != null)
            {
                MCvScalar mOrig = CvInvoke.Mean(original);
                MCvScalar mDec = CvInvoke.Mean(outImg);

                double origMean = mOrig.V0;
                double decMean = mDec.V0;

                // An all-zero result has mean 0 and is left unscaled to avoid dividing by zero.
                if (decMean > 0.0)
                {
                    double scale = origMean / decMean;

                    Image<Gray, float> tmp = outImg.Convert<Gray, float>();
                    tmp._Mul(scale);

                    ScalarArray maxS = new ScalarArray(new MCvScalar(255.0));
                    ScalarArray minS = new ScalarArray(new MCvScalar(0.0));
                    // Values are clipped to 0..255 in float before the 8-bit conversion, so
                    // brightened pixels saturate at 255.
                    CvInvoke.Min(tmp, maxS, tmp);
                    CvInvoke.Max(tmp, minS, tmp);
                    maxS.Dispose();
                    minS.Dispose();

                    Image<Gray, byte> final = tmp.Convert<Gray, byte>();
                    tmp.Dispose();
                    outImg.Dispose();
                    outImg = final;
                }
            }

            return outImg;
        }

        /// <summary>
        /// Optional denoising. Simple mode blends the image with a 3×3 blur using alpha =
        /// strength/20, clamped to 0.05..0.6; strength 4 gives 80% original and 20% blurred.
        /// Advanced mode runs non-local means with h = 3 + 0.5*strength, clamped to 3..12, using a
        /// 7-pixel template and a 21-pixel search window.
        /// </summary>
        private static Image<Gray, byte> ApplyDenoisingGray(
    Image<Gray, byte> img,
    DeconvolutionOptions options)
        {
            if (options == null || options.Denoising == DenoiseMethod.None ||
                options.DenoiseStrength <= 0)
                return img;

            Image<Gray, byte> outImg = img;
            // The clone gives Advanced mode a destination of matching size. Simple mode replaces
            // it with the blended image.
            Image<Gray, byte> tmp = outImg.Clone();

            try
            {
                if (options.Denoising == DenoiseMethod.Simple)
                {
                    // Çok zayıf blur
                    double strength = options.DenoiseStrength;
                    double alpha = strength / 20.0;
                    if (alpha < 0.05) alpha = 0.05;
                    if (alpha > 0.6) alpha = 0.6;

                    // Gri görüntüyü float'a çevir
                    Image<Gray, float> floatImg = outImg.Convert<Gray, float>();
                    Image<Gray, float> blurredF = new Image<Gray, float>(outImg.Size);

                    CvInvoke.GaussianBlur(
                        floatImg,
                        blurredF,
                        new Size(3, 3),   // küçük kernel
                        0.8               // çok düşük sigma
                    );

                    // float görüntü üzerinde AddWeighted
                    Image<Gray, float> blendedF = new Image<Gray, float>(outImg.Size);
                    CvInvoke.AddWeighted(
                        floatImg, 1.0 - alpha,
                        blurredF, alpha,
                        0.0,
                        blendedF);

                    Image<Gray, byte> blended = blendedF.Convert<Gray, byte>();

                    tmp.Dispose();
                    floatImg.Dispose();
                    blurredF.Dispose();
                    blendedF.Dispose();
                    tmp = blended;
                }

                else if (options.Denoising == DenoiseMethod.Advanced)
                {
                    double s = options.DenoiseStrength;
                    // Example: strength 10 gives h = 8. A larger h removes more noise and also
                    // more fine detail.
                    float h = (float)(3.0 + s * 0.5);
                    if (h < 3f) h = 3f;
                    if (h > 12f) h = 12f;

                    CvInvoke.FastNlMeansDenoising(
                        outImg, tmp, h, 7, 21);
                }

                // On success the passed image is disposed and the new one returned, so ownership
                // moves to the caller.
                outImg.Dispose();
                return tmp;
            }
            catch
            {
                // On any failure, the partial result is freed and the untouched input is returned.
                tmp.Dispose();
                return img;
            }
        }

        

        /// <summary>
        /// Flipping around both axes rotates the kernel by 180°, which turns Filter2D's correlation
        /// into true convolution.
        /// </summary>
        private static Mat FlipKernel(Mat kernel)
        {
            Mat flipped = new Mat();
            CvInvoke.Flip(kernel, flipped, FlipType.Both);
            return flipped;
        }

        /// <summary>
        /// The anchor (−1,−1) centres the kernel and delta 0 adds no offset. Reflect borders mirror
        /// the edge pixels, so a normalized kernel does not darken the image borders.
        /// </summary>
        private static Image<Gray, float> Convolve(Image<Gray, float> src, Mat kernel)
        {
            Image<Gray, float> dst = new Image<Gray, float>(src.Size);
            CvInvoke.Filter2D(
                src, dst, kernel,
                new Point(-1, -1),
                0.0,
                BorderType.Reflect);
            return dst;
        }

        /// <summary>
        /// Raises every negative value to zero, in place.
        /// </summary>
        private static void ClampNonNegative(Image<Gray, float> img)
        {
            using (var zeroMat = new ScalarArray(new MCvScalar(0.0)))
                CvInvoke.Max(img, zeroMat, img);
        }

        /// <summary>
        /// Maps the image's minimum to 0 and its maximum to 255, working on a clone so the source
        /// stays unchanged. Example: a range of 10..110 gives a scale of 2.55, so a value of 60
        /// becomes 127.5.
        /// </summary>
        private static Image<Gray, byte> NormalizeToByte(Image<Gray, float> img)
        {
            double[] minVal, maxVal;
            Point[] minLoc, maxLoc;
            img.MinMax(out minVal, out maxVal, out minLoc, out maxLoc);

            double min = minVal[0];
            double max = maxVal[0];

            using (Image<Gray, float> temp = img.Clone())
            {
                if (max > min)
                {
                    double scale = 255.0 / (max - min);
                    ScalarArray addScalar = new ScalarArray(-min);
                    CvInvoke.Add(temp, addScalar, temp);
                    addScalar.Dispose();
                    temp._Mul(scale);
                }
                else
                {
                    // A flat image has no range to stretch and becomes all zeros.
                    temp.SetZero();
                }

                ScalarArray max255 = new ScalarArray(new MCvScalar(255.0));
                ScalarArray min0 = new ScalarArray(new MCvScalar(0.0));
                // The final clamps keep float rounding from pushing values outside 0..255 before
                // conversion.
                CvInvoke.Min(temp, max255, temp);
                CvInvoke.Max(temp, min0, temp);
                max255.Dispose();
                min0.Dispose();

                return temp.Convert<Gray, byte>();
            }
        }
    }
}
