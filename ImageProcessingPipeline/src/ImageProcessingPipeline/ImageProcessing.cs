/*
 * Supplies a static set of Emgu CV image operations that the pipeline applies one stage at a time:
 * percentile and min-max normalization, exposure, shading and flat-field correction,
 * background/foreground separation, denoising, deconvolution, brightness, contrast, levels, CLAHE,
 * equalization, inversion, color maps, resizing and threshold segmentation. Overloads that take a
 * UI control or parameter object read its settings and forward them to a value-taking overload,
 * which does the work. Many operations return a new image and leave the input alone. Some return
 * the same instance when disabled, or modify it in place (inversion, color map), so callers must
 * track which image they own and dispose. The class holds no fields, so calls share no state.
 */
using System;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using ImageProcessingPipeline.Controls;
using Volume_Pipeline_Creator;

namespace ImageProcessingPipeline
{
    public static class ImageProcessing
    {

        #region Float (32F) mono normalize + exposure (EV)

        /// <summary>
        /// Takes a percentile of a float gray image by first converting it to an 8-bit copy, so the
        /// percentile is measured on the byte scale and values outside 0..255 saturate before
        /// counting. A null image gives 0. The byte copy is disposed after
        /// MainWindow.PercentileGrayWhole returns.
        /// </summary>
        public static double PercentileGrayWhole_Float(Image<Gray, float> g, double percentile)
        {
            if (g == null) return 0;
            using (var b = g.Convert<Gray, byte>())
            {
                return MainWindow.PercentileGrayWhole(b, percentile);
            }
        }

        /// <summary>
        /// Stretches a float gray image linearly so the pLo percentile lands on 0 and the pHi
        /// percentile on 255, with the gain held inside [minScale, maxScale] and the result clamped
        /// to 0..255. For example, percentiles 20 and 220 give range 200, scale 1.275 and shift
        /// -25.5, so 220 maps to 255. If maxScale were 1.0, the scale would become 1 and the shift
        /// -20. The caller owns the returned image.
        /// </summary>
        public static Image<Gray, float> NormalizeMonoFloatByPercentiles(
            Image<Gray, float> g,
            double pLo,
            double pHi,
            double minScale,
            double maxScale)
        {
            if (g == null) return null;
            // Keeps the high percentile at least 0.1 above the low one, so swapped or equal
            // arguments still ask for two different percentiles.
            if (pHi < pLo + 0.1) pHi = pLo + 0.1;

            double a = PercentileGrayWhole_Float(g, pLo);
            double b = PercentileGrayWhole_Float(g, pHi);
            double range = b - a;
            // On a flat image both percentiles can still come back equal. Flooring the range at
            // 1e-6 keeps the division finite, and the scale clamp below then limits the very large
            // gain that results.
            if (range < 1e-6) range = 1e-6;

            double outMin = 0;
            double outMax = 255;

            double scale = (outMax - outMin) / range;
            if (scale < minScale) scale = minScale;
            if (scale > maxScale) scale = maxScale;

            // The shift is chosen so that the low percentile value a maps to outMin, because
            // a*scale + shift = 0.
            double shift = outMin - a * scale;

            Image<Gray, float> outImg = null;
            try
            {
                outImg = g.CopyBlank();

                // outImg = g * scale
                CvInvoke.Multiply(g, new ScalarArray(scale), outImg, 1, DepthType.Default);

                // outImg = outImg + shift
                CvInvoke.Add(outImg, new ScalarArray(shift), outImg);

                // clamp 0..255
                CvInvoke.Min(outImg, new ScalarArray(255), outImg);
                // Values under the low percentile go negative after the shift, and values over the
                // high one exceed 255. The Min/Max pair pins both into the byte scale while the
                // image stays float.
                CvInvoke.Max(outImg, new ScalarArray(0), outImg);

                return outImg;
            }
            catch
            {
                // On failure the half-built output is released before rethrowing, so no partial
                // image reaches the caller.
                if (outImg != null) outImg.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Evens out uneven lighting by dividing the image by a heavily blurred copy of itself and
        /// rescaling by that copy's mean, then blends corrected and input values by strength01. The
        /// blur kernel is at least 31 and always odd, so 30 becomes 31 and 40 becomes 41. Strength
        /// is clamped to 0..1: 0 gives the input values and 1 the fully corrected ones.
        /// </summary>
        public static Image<Gray, float> CorrectShadingMonoFloat(Image<Gray, float> g, int blurKernelOdd, double strength01)
        {
            if (g == null) return null;

            strength01 = Math.Max(0.0, Math.Min(1.0, strength01));
            if (blurKernelOdd < 31) blurKernelOdd = 31;
            if ((blurKernelOdd & 1) == 0) blurKernelOdd++;

            Image<Gray, float> bg = null;
            Image<Gray, float> corrected = null;
            Image<Gray, float> blended = null;

            try
            {
                bg = g.CopyBlank();

                // Estimate illumination
                CvInvoke.GaussianBlur(g, bg, new Size(blurKernelOdd, blurKernelOdd), 0.0, 0.0);

                // A constant image of 1e-6 sets a floor under the background, so the division
                // below never divides by zero in dark areas.
                using (var minv = bg.CopyBlank())
                {
                    minv.SetValue(new MCvScalar(1e-6));
                    CvInvoke.Max(bg, minv, bg);
                }

                // The mean of the floored background restores the overall brightness. A pixel at
                // 60 under a local background of 30, with a mean of 90, becomes 60/30*90 = 180.
                double meanBg = CvInvoke.Mean(bg).V0;

                // corrected = g / bg * meanBg
                corrected = g.CopyBlank();
                CvInvoke.Divide(g, bg, corrected, 1, DepthType.Default);
                CvInvoke.Multiply(corrected, new ScalarArray(meanBg), corrected, 1, DepthType.Default);

                // blended
                blended = g.CopyBlank();
                // AddWeighted mixes input and corrected values. With strength 0.25, a pixel at 60
                // whose corrected value is 180 becomes 0.75*60 + 0.25*180 = 90.
                CvInvoke.AddWeighted(g, 1.0 - strength01, corrected, strength01, 0.0, blended);

                return blended;
            }
            catch
            {
                // Only the image that would have been returned is disposed here. The intermediates
                // bg and corrected are released by the finally block on every path, success
                // included.
                if (blended != null) blended.Dispose();
                throw;
            }
            finally
            {
                if (bg != null) bg.Dispose();
                if (corrected != null) corrected.Dispose();
            }
        }

        #endregion


        #region BRIGHTNESS: EXPOSURE EV (Preserve-Black)

        // ev: -2.0 ... +2.0 (steps of 0.1 typical)
        // newPixel = oldPixel * 2^ev (black stays black)
        public static unsafe Image<Bgr, byte> ApplyExposureEvPreserveBlack(Image<Bgr, byte> input, double ev)
        {
            if (input == null) return null;

            // The multiplier is 2 to the power ev. So ev = 1 doubles every channel (100 becomes
            // 200, and 150 becomes 300, clamped to 255), ev = -1 halves it, and ev = 0 gives 1 and
            // leaves values unchanged.
            double mul = Math.Pow(2.0, ev);

            Image<Bgr, float> f = null;
            Image<Bgr, byte> outImg = null;

            try
            {
                // Working on a float copy keeps the multiplication from wrapping at 255. Its rows
                // are then walked with raw pointers.
                f = input.Convert<Bgr, float>();
                outImg = new Image<Bgr, byte>(input.Width, input.Height);

                int width = input.Width;
                int height = input.Height;

                int fStep = f.Mat.Step;
                int oStep = outImg.Mat.Step;

                byte* fData = (byte*)f.Mat.DataPointer;
                byte* oData = (byte*)outImg.Mat.DataPointer;

                for (int y = 0; y < height; y++)
                {
                    // Each row start is computed from that buffer's own Mat step, since float and
                    // byte rows differ in byte length and may carry padding.
                    float* fRow = (float*)(fData + y * fStep);
                    byte* oRow = oData + y * oStep;

                    for (int x = 0; x < width; x++)
                    {
                        // Both the float source and the byte destination hold three interleaved
                        // channels per pixel, in blue, green, red order.
                        int fi = x * 3; // Bgr float
                        int oi = x * 3; // Bgr byte

                        float b = fRow[fi + 0];
                        float g = fRow[fi + 1];
                        float r = fRow[fi + 2];

                        // Preserve black
                        if (b == 0f && g == 0f && r == 0f)
                        {
                            // A pixel with all three channels exactly zero is written as zero and
                            // skips the arithmetic.
                            oRow[oi + 0] = 0;
                            oRow[oi + 1] = 0;
                            oRow[oi + 2] = 0;
                            continue;
                        }

                        b = (float)(b * mul);
                        g = (float)(g * mul);
                        r = (float)(r * mul);

                        // Clamping before the cast keeps each channel in 0..255. The cast then
                        // truncates, so 127.9 is stored as 127.
                        if (b < 0f) b = 0f; if (b > 255f) b = 255f;
                        if (g < 0f) g = 0f; if (g > 255f) g = 255f;
                        if (r < 0f) r = 0f; if (r > 255f) r = 255f;

                        oRow[oi + 0] = (byte)b;
                        oRow[oi + 1] = (byte)g;
                        oRow[oi + 2] = (byte)r;
                    }
                }

                return outImg;
            }
            catch
            {
                // Any failure during conversion or in the pixel loop drops the partial output and
                // returns an unmodified copy of the input instead of throwing, so the caller still
                // receives a new image it owns.
                if (outImg != null) outImg.Dispose();
                return input.Clone();
            }
            finally
            {
                // The float working copy is released on every path.
                if (f != null) f.Dispose();
            }
        }

        #endregion


        #region NORMALIZE: MIN-MAX TO OUTPUT RANGE (Preserve-Black + Color)

        /// <summary>
        /// Inclusive clamp. When min exceeds max, the min check is tested first and wins.
        /// </summary>
        private static int ClampInt(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static float ClampFloat(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        // outputMin/outputMax in 0..255
        // Preserves black (keeps color direction; scales all channels equally)
        public static unsafe Image<Bgr, byte> NormalizeToOutputRangePreserveBlackAndColor(Image<Bgr, byte> input, int outputMin, int outputMax)
        {
            // Stretches brightness so the darkest and brightest non-black BT.601 gray levels map
            // to outputMin and outputMax, applying the same linear map to all three channels of a
            // pixel. For instance, non-black gray spanning 20..220 with output 0..255 gives scale
            // 1.275 and shift -25.5, so a channel value of 100 becomes 102. Returns a copy of the
            // input when the output range is empty or inverted, or when no usable gray range
            // exists.
            if (input == null) return null;

            outputMin = ClampInt(outputMin, 0, 255);
            outputMax = ClampInt(outputMax, 0, 255);
            // Both bounds are clamped first, so 300 becomes 255 and -5 becomes 0. An equal or
            // inverted pair then returns an unchanged copy.
            if (outputMax <= outputMin) return input.Clone();

            // Convert to float once
            using Image<Bgr, float> f = input.Convert<Bgr, float>();

            // Find Gray BT.601 min/max across the image
            // Gray of original: (0.114B + 0.587G + 0.299R)
            // Compute it once into a Gray<float> image.
            using Image<Gray, float> gray = new Image<Gray, float>(input.Width, input.Height);

            // Bgr2Gray applies the BT.601 weights to the float copy, so gray values keep their
            // fractional part for the range search.
            CvInvoke.CvtColor(f, gray, ColorConversion.Bgr2Gray, 0, AlgorithmHint.Default);


            float minGray = float.MaxValue;
            float maxGray = float.MinValue;

            // The gray buffer is read as one run of width*height floats, one per pixel, in row
            // order.
            float* gp = (float*)gray.Mat.DataPointer;
            int n = gray.Width * gray.Height;
            for (int i = 0; i < n; i++)
            {
                float v = gp[i];
                if (v <= 0f) continue; // preserve black: ignore black for range
                if (v < minGray) minGray = v;
                if (v > maxGray) maxGray = v;
            }

            // If no pixel is above zero, minGray keeps its float.MaxValue starting value. If every
            // non-black pixel shares one gray level, max equals min. Either case would divide by
            // zero below, so a copy is returned instead.
            if (maxGray <= minGray || minGray == float.MaxValue)
                return input.Clone();

            // Precompute scale/shift for Gray range expansion
            float scale = (outputMax - outputMin) / (maxGray - minGray);
            // The shift places minGray on outputMin, because minGray*scale + shift = outputMin,
            // and maxGray then lands on outputMax.
            float shift = outputMin - minGray * scale;

            // Now write output: scale ALL channels equally per pixel (preserves color direction)
            Image<Bgr, byte> outImg = new Image<Bgr, byte>(input.Width, input.Height);

            float* fp = (float*)f.Mat.DataPointer; // interleaved Bgr float
            byte* op = (byte*)outImg.Mat.DataPointer;
            int oStep = outImg.Mat.Step;

            for (int i = 0; i < n; i++)
            {
                // Index into interleaved Bgr floats: 3 per pixel
                int bi = i * 3;
                // Byte rows can be padded beyond width*3, so the output index uses its Step.
                int oi = (i / input.Width) * oStep + (i % input.Width) * 3;

                float b = fp[bi + 0];
                float g = fp[bi + 1];
                float r = fp[bi + 2];

                // Preserve true black
                if (b == 0f && g == 0f && r == 0f)
                {
                    // Black pixels bypass the shift, which would otherwise lift them to the shift
                    // value or clamp them. This keeps them at 0 even when outputMin is above 0.
                    op[oi + 0] = 0;
                    op[oi + 1] = 0;
                    op[oi + 2] = 0;
                    continue;
                }

                // Scale all channels by same factor (preserve colors)
                b = b * scale + shift;
                g = g * scale + shift;
                r = r * scale + shift;

                // A single channel can leave 0..255 even when the pixel's gray stays in range, for
                // example a saturated red at moderate gray. So each channel is clamped before the
                // truncating byte cast.
                b = ClampFloat(b, 0f, 255f);
                g = ClampFloat(g, 0f, 255f);
                r = ClampFloat(r, 0f, 255f);

                op[oi + 0] = (byte)b;
                op[oi + 1] = (byte)g;
                op[oi + 2] = (byte)r;
            }


            // The caller owns the new image. The float and gray working images are disposed by
            // their using declarations when the method exits.
            return outImg;
        }

        // Simple EmguCV version
        // Uses Min/Max of channels as the range, scaled equally across all 3 channels.
        // Does NOT treat black as special.
        public static Image<Bgr, byte> NormalizeMinMaxSimple(
            Image<Bgr, byte> input,
            int outMin,
            int outMax)
        {
            // Stretches the whole image with OpenCV's min-max normalization so its lowest value
            // becomes outMin and its highest outMax. For values spanning 30..230 mapped to 0..255,
            // a value of 130 becomes (130-30)*255/200 = 127.5, rounded in the 8-bit output. A null
            // input gives null.
            if (input == null) return null;

            // Clamp desired output range to byte range
            if (outMin < 0) outMin = 0;
            // Only the lower bound of outMin and the upper bound of outMax are clamped. The check
            // that follows returns a copy when the two meet or cross.
            if (outMax > 255) outMax = 255;
            if (outMax <= outMin) return input.Clone();

            // Convert to Mat for Normalize()
            Mat src = input.Mat;
            // dst starts empty. Normalize allocates it with the source size and the requested
            // 8-bit depth.
            Mat dst = new Mat();

            // NORM_MINMAX normalizes by scaling/shifting all channels together
            // using the overall min/max across all pixels and channels.
            CvInvoke.Normalize(
                src,
                dst,
                outMin,
                outMax,
                NormType.MinMax,
                DepthType.Cv8U,
                null
            );

            // Convert back to Image<Bgr, byte>
            return dst.ToImage<Bgr, byte>();
        }

        #endregion



        #region Image Separation 

        /// <summary>
        /// Copies the control's settings into a new BGFGSeparationClass with Enable forced on, then
        /// runs the parameter overload. Any property not set here keeps the default that
        /// BGFGSeparationClass gives it.
        /// </summary>
        internal static Image<Bgr, byte> ApplyBGFGSeparation(Image<Bgr, byte> input, BGFGSeparationControl control)
        {
            if (input == null)
                return null;

            BGFGSeparationClass p = new BGFGSeparationClass
            {
                Enable = true,  // force enabled during filter application
                UseOtsu = control.UseOtsu,
                UseAdaptive = control.UseAdaptive,
                Threshold = control.Threshold,
                InvertMask = control.InvertMask,
                BlurSigma = control.BlurSigma,
                MorphOpenIterations = control.MorphOpenIterations,
                MorphCloseIterations = control.MorphCloseIterations,
                KeepLargestComponent = control.KeepLargestComponent,
                FeatherSigma = control.FeatherSigma,
                SetBackgroundToBlack = control.SetBackgroundToBlack
            };
            Console.WriteLine("Processing");
            return ApplyBGFGSeparation(input, p);
        }

        /// <summary>
        /// Separates foreground from background and composites the input colors over white or
        /// black. The steps are: blur a copy, threshold its gray (optionally after illumination
        /// correction), clean the mask with dip fill, morphology and largest-component filtering,
        /// then soften it. Foreground pixels keep their color scaled by the mask weight; background
        /// becomes 255 or 0. A null or disabled parameter set returns a copy. Inversion happens
        /// right after thresholding, so the later steps all grow or shrink the same side.
        /// </summary>
        internal static Image<Bgr, byte> ApplyBGFGSeparation(Image<Bgr, byte> input, BGFGSeparationClass p)
        {
            if (input == null) return null;
            if (p == null || !p.Enable) return input.Clone();

            Image<Bgr, byte> src = input;
            // Blur and threshold operate on this copy. The untouched input src supplies the colors
            // for the final composite.
            Image<Bgr, byte> work = src.Clone();


            // Optional blur on BGR
            if (p.BlurSigma > 0)
            {
                // The kernel side is 6*sigma+1, which is always odd for an integer sigma. Sigma 2
                // gives 13x13, covering about three sigma on each side.
                int k = p.BlurSigma * 6 + 1;
                if (k % 2 == 0) k += 1;
                CvInvoke.GaussianBlur(work, work, new Size(k, k), p.BlurSigma, 0,
                    Emgu.CV.CvEnum.BorderType.Reflect101,
                    Emgu.CV.CvEnum.AlgorithmHint.Default);
            }
            Image<Gray, byte> mask = null;
            Image<Gray, byte> gray = null;
            // Gray for thresholding
            using (Image<Gray, byte> gray0 = work.Convert<Gray, byte>())
            {
                // gray starts as gray0 and may be replaced by an illumination-corrected image. The
                // reference check before the using block ends disposes only that replacement,
                // since the using disposes gray0.
                gray = gray0;

                // ILLUMINATION NORMALIZATION (if enabled)
                if (p.IlluminationSigma > 0)
                {
                    // Illumination correction estimates the slowly varying background with a wide
                    // blur. It removes that background either by division (multiplicative shading)
                    // or by subtraction (additive shading), then re-centers the result on the
                    // background mean.
                    using (Image<Gray, float> grayF = gray0.Convert<Gray, float>())
                    using (Image<Gray, float> bg = grayF.CopyBlank())
                    {
                        int k = p.IlluminationSigma * 6 + 1;
                        if (k % 2 == 0) k++;

                        // estimate smooth background
                        CvInvoke.GaussianBlur(
                            grayF,
                            bg,
                            new Size(k, k),
                            p.IlluminationSigma,
                            0,
                            BorderType.Reflect101,
                            AlgorithmHint.Default
                        );

                        using (Image<Gray, float> corrF = grayF.CopyBlank())
                        {
                            if (p.IlluminationUseDivide)
                            {
                                // bg = bg + 1 (avoid divide-by-zero)
                                using (Image<Gray, float> eps = bg.CopyBlank())
                                {
                                    // Adding 1 shifts every background value up, so a zero region
                                    // divides by 1. The same shifted background is then used for
                                    // the mean.
                                    eps.SetValue(new MCvScalar(1.0));
                                    CvInvoke.Add(bg, eps, bg);
                                }

                                // corr = gray / bg
                                CvInvoke.Divide(grayF, bg, corrF);

                                // recenter to mean(bg) so brightness comes back
                                double meanBg = CvInvoke.Mean(bg).V0;
                                // Division leaves values near 1, and multiplying by the mean
                                // restores the scale. A pixel at 50 on background 100 (101 after
                                // the +1), with a mean of 120, becomes about 59.4.
                                using (Image<Gray, float> meanImg = corrF.CopyBlank())
                                {
                                    meanImg.SetValue(new MCvScalar(meanBg));
                                    CvInvoke.Multiply(corrF,
                                        meanImg,
                                        corrF,
                                        1,
                                        DepthType.Default);
                                }
                            }
                            else
                            {
                                // corr = gray - bg
                                CvInvoke.Subtract(grayF, bg, corrF);

                                // recenter to mean(bg) so brightness comes back
                                double meanBg = CvInvoke.Mean(bg).V0;
                                using (Image<Gray, float> meanImg = corrF.CopyBlank())
                                {
                                    meanImg.SetValue(new MCvScalar(meanBg));
                                    // Subtraction leaves values centered near 0, and adding the
                                    // mean shifts them back. A pixel at 50 on background 100, with
                                    // a mean of 120, becomes 70.
                                    CvInvoke.Add(corrF, meanImg, corrF);
                                }
                            }

                            // keep range stable before threshold
                            CvInvoke.Normalize(corrF, corrF, 0, 255, NormType.MinMax);

                            // MinMax normalization first spreads corrF over 0..255, so the byte
                            // conversion neither clips nor crushes it, and the same Threshold
                            // value applies whichever correction ran.
                            Image<Gray, byte> corrU8 = corrF.Convert<Gray, byte>();
                            gray = corrU8; // threshold on corrected image
                        }
                    }
                }
                // 1) Create mask (single-channel)
                mask = new Image<Gray, byte>(work.Width, work.Height);

                // The mask has the full work size. ThresholdIntoMask writes 255 for foreground and
                // 0 for background.
                ThresholdIntoMask(gray, mask, p);

                // invert only once, on the base mask
                if (p.InvertMask) CvInvoke.BitwiseNot(mask, mask);

                // optional dip fill
                if (p.DipFillDepth > 0)
                    DipFillIntoMask(gray, mask, p);

                if (!object.ReferenceEquals(gray, gray0)) gray.Dispose();
            }


            // Morph open/close

            if (p.MorphOpenIterations > 0 || p.MorphCloseIterations > 0)
            {
                // One 3x3 ellipse element serves both operations. Opening runs before closing, so
                // small specks are removed before small gaps are bridged.
                using (Emgu.CV.Mat k = CvInvoke.GetStructuringElement(
                    Emgu.CV.CvEnum.MorphShapes.Ellipse,
                    new Size(3, 3),
                    new Point(-1, -1)))
                {
                    if (p.MorphOpenIterations > 0)
                        CvInvoke.MorphologyEx(mask, mask,
                            Emgu.CV.CvEnum.MorphOp.Open,
                            k,
                            new Point(-1, -1),
                            p.MorphOpenIterations,
                            Emgu.CV.CvEnum.BorderType.Reflect101,
                            new MCvScalar());

                    if (p.MorphCloseIterations > 0)
                        CvInvoke.MorphologyEx(mask, mask,
                            Emgu.CV.CvEnum.MorphOp.Close,
                            k,
                            new Point(-1, -1),
                            p.MorphCloseIterations,
                            Emgu.CV.CvEnum.BorderType.Reflect101,
                            new MCvScalar());
                }
            }

            // Keep largest component
            if (p.KeepLargestComponent)
            {
                // The mask is passed by ref because the helper replaces the mask image with a new
                // one and disposes the old one.
                KeepLargestComponentInPlace(ref mask);
            }

            // Feather
            Image<Gray, float> maskF = null;

            // Feathering turns the 0/255 mask into 0..1 weights and blurs them to soften the
            // edges. The kernel side is 6*sigma+1, so sigma 3 gives 19. Without feathering, any
            // nonzero mask value becomes exactly 1, which gives hard edges.
            if (p.FeatherSigma > 0)
            {
                maskF = mask.Convert<Gray, float>();
                // normalize to 0..1 float
                CvInvoke.Normalize(maskF, maskF, 0, 1, NormType.MinMax);
                int k = p.FeatherSigma * 6 + 1;
                if (k % 2 == 0) k += 1;
                CvInvoke.GaussianBlur(maskF, maskF, new Size(k, k), p.FeatherSigma, 0,
                    Emgu.CV.CvEnum.BorderType.Reflect101,
                    Emgu.CV.CvEnum.AlgorithmHint.Default);
            }
            else
            {
                maskF = mask.Convert<Gray, float>();
                CvInvoke.Threshold(maskF, maskF, 0.0, 1.0, Emgu.CV.CvEnum.ThresholdType.Binary);
            }

            // The composite is done in float, so fractional mask weights can scale colors without
            // byte rounding until the final conversion.
            Image<Bgr, float> srcF = src.Convert<Bgr, float>();
            Image<Bgr, float> outF = srcF.CopyBlank();

            try
            {
                // expand 1-channel mask to 3-channel
                using (Image<Bgr, float> maskF3 = new Image<Bgr, float>(src.Width, src.Height))
                {
                    // The single-channel weights are copied into all three channels, so one
                    // elementwise multiply scales blue, green and red alike.
                    CvInvoke.CvtColor(maskF, maskF3, Emgu.CV.CvEnum.ColorConversion.Gray2Bgr, 0, Emgu.CV.CvEnum.AlgorithmHint.Default);

                    // out = src * mask
                    CvInvoke.Multiply(
                        srcF,
                        maskF3,
                        outF,
                        1, // scale
                        DepthType.Default
                    );

                    // On a white background, each pixel gets 255*(1 - weight) added. A pure
                    // background pixel becomes 255, and an edge pixel of value 100 at weight 0.5
                    // becomes 50 + 127.5 = 177.5.
                    if (!p.SetBackgroundToBlack)
                    {
                        // background = (1 - mask) * white
                        using (Image<Bgr, float> invMask = maskF3.CopyBlank())
                        using (Image<Bgr, float> inv = maskF3.CopyBlank())
                        using (Image<Bgr, float> bg = maskF3.CopyBlank())
                        using (Image<Bgr, float> white = maskF3.CopyBlank())
                        {
                            // invMask = 1 - mask
                            invMask.SetValue(new MCvScalar(1.0, 1.0, 1.0));
                            CvInvoke.Subtract(invMask, maskF3, inv, default, DepthType.Default);

                            white.SetValue(new MCvScalar(255.0, 255.0, 255.0));

                            // bg = inv * white
                            CvInvoke.Multiply(inv, white, bg, 1.0, DepthType.Default);

                            // out = out + (1 - mask)*white
                            CvInvoke.Add(outF, bg, outF, default, DepthType.Default);
                        }
                    }
                }

                // The float result is converted into a new 8-bit image that the caller owns.
                // Values stay within 0..255 because the weight and its complement sum to 1.
                return outF.Convert<Bgr, byte>();
            }
            finally
            {
                // The finally block releases every intermediate. maskF is non-null here because
                // both feather branches assign it.
                work.Dispose();
                maskF.Dispose();
                srcF.Dispose();
                outF.Dispose();
                mask.Dispose();
            }
        }


        // --- helpers ---
        private static void ThresholdIntoMask(Image<Gray, byte> grayForMask, Image<Gray, byte> mask, BGFGSeparationClass p)
        {
            // Adaptive thresholding takes priority over Otsu, which takes priority over the fixed
            // Threshold, and only one method runs. Adaptive uses a fixed 31-pixel neighborhood
            // mean minus 2. Otsu picks its own cutoff and ignores p.Threshold. The fixed path
            // marks pixels strictly above p.Threshold as 255.
            if (p.UseAdaptive)
            {
                int bs = 31; // pick something like 15/31 depending on image size
                if (bs % 2 == 0) bs++;

                CvInvoke.AdaptiveThreshold(grayForMask, mask, 255,
                    AdaptiveThresholdType.MeanC,
                    ThresholdType.Binary,
                    bs, 2.0);
            }
            else if (p.UseOtsu)
            {
                CvInvoke.Threshold(grayForMask, mask, 0, 255, ThresholdType.Otsu);
            }
            else
            {
                CvInvoke.Threshold(grayForMask, mask, p.Threshold, 255, ThresholdType.Binary);
            }
        }

        /// <summary>
        /// Grows the mask into shallow dips. The gray image is brightened by DipFillDepth (byte
        /// addition saturates at 255), thresholded with the same method as the base mask, and the
        /// result is ORed in. With a fixed threshold of 100 and depth 10, a pixel at 95 becomes 105
        /// and joins the foreground. Inversion follows the base mask, so both masks agree on which
        /// side is foreground.
        /// </summary>
        private static void DipFillIntoMask(Image<Gray, byte> grayForMask, Image<Gray, byte> mask, BGFGSeparationClass p)
        {
            using (Image<Gray, byte> dip = grayForMask.CopyBlank())
            using (Image<Gray, byte> binDip = mask.CopyBlank())
            using (Image<Gray, byte> add = grayForMask.CopyBlank())
            {
                add.SetValue(new MCvScalar(p.DipFillDepth));
                CvInvoke.Add(grayForMask, add, dip);

                if (p.UseAdaptive)
                {
                    int bs = 31; if (bs % 2 == 0) bs++;
                    CvInvoke.AdaptiveThreshold(dip, binDip, 255, AdaptiveThresholdType.MeanC,
                        ThresholdType.Binary, bs, 2.0);
                }
                else if (p.UseOtsu)
                {
                    // Otsu recomputes its cutoff on the brightened image, so the dip mask is not
                    // simply the base mask shifted by the depth.
                    CvInvoke.Threshold(dip, binDip, 0, 255, ThresholdType.Otsu);
                }
                else
                {
                    CvInvoke.Threshold(dip, binDip, p.Threshold, 255, ThresholdType.Binary);
                }

                if (p.InvertMask) CvInvoke.BitwiseNot(binDip, binDip);

                CvInvoke.BitwiseOr(mask, binDip, mask);
            }
        }

        /// <summary>
        /// Labels connected foreground regions, finds the one with the largest pixel area, and
        /// replaces mask with a new image that is 255 on that region and 0 elsewhere. A mask with
        /// only background (one label) is left untouched. On an area tie the lowest label wins,
        /// since only a strictly larger area replaces the current best.
        /// </summary>
        private static unsafe void KeepLargestComponentInPlace(ref Image<Gray, byte> mask)
        {
            using (Mat labels = new Mat())
            using (Mat stats = new Mat())
            using (Mat centroids = new Mat())
            {
                int numLabels = CvInvoke.ConnectedComponentsWithStats(mask, labels, stats, centroids);
                if (numLabels <= 1) return;

                int best = 1;
                int bestArea = 0;

                // The stats matrix holds one row of 32-bit integers per label, and column 4 is the
                // pixel area in OpenCV's layout. Row 0 is the background and is skipped by
                // starting at 1.
                int* statsPtr = (int*)stats.DataPointer;
                int statsCols = stats.Cols;

                for (int i = 1; i < numLabels; i++)
                {
                    int area = statsPtr[i * statsCols + 4];
                    if (area > bestArea) { bestArea = area; best = i; }
                }


                Image<Gray, byte> keep = new Image<Gray, byte>(mask.Width, mask.Height);
                // Compare writes 255 where the label equals best and 0 elsewhere, producing a new
                // binary mask.
                CvInvoke.Compare(labels, new ScalarArray(best), keep, CmpType.Equal);

                // The old mask is disposed before the ref parameter is pointed at the new one, so
                // the caller's variable ends up on the live image.
                mask.Dispose();
                mask = keep;
            }
        }

        #endregion


        #region DENOISE 

        /// <summary>
        /// Removes noise from a color image. Strength is clamped to 0..100, and 0 returns a copy.
        /// Simple mode runs a median filter whose odd kernel grows with strength (50 gives 17). Any
        /// other mode runs OpenCV's color non-local means, with h and hColor rising linearly from 3
        /// to 18 (50 gives 10.5). Its search window is 21 below strength 50 and 31 from 50 up. The
        /// caller owns the result.
        /// </summary>
        public static Image<Bgr, byte> ApplyDenoise(Image<Bgr, byte> input, int strength, DenoiseControl.DenoiseMode mode)
        {
            if (input == null) return null;

            strength = Math.Max(0, Math.Min(100, strength));
            if (strength == 0) return input.Clone();

            if (mode == DenoiseControl.DenoiseMode.Simple)
            {
                // 3..31 odd (bigger is stronger)
                int k = StrengthToOddKernel(strength, 3, 31);
                Image<Bgr, byte> simpleOut = input.CopyBlank();
                CvInvoke.MedianBlur(input, simpleOut, k);
                return simpleOut;
            }
            else
            {
                // Advanced: FastNlMeansDenoisingColored
                // h: filter strength for luminance (bigger removes more noise but blurs more)
                // hForColorComponents: same but for color
                // templateWindowSize: usually 7 is fine
                // searchWindowSize: 21 is typical; use 31 for stronger
                float h = MapRange(strength, 0, 100, 3f, 18f);
                float hColor = MapRange(strength, 0, 100, 3f, 18f);

                int templateWindowSize = 7;
                int searchWindowSize = (strength < 50) ? 21 : 31;

                Image<Bgr, byte> advOut = input.CopyBlank();

                CvInvoke.FastNlMeansDenoisingColored(
                    input, advOut,
                    h, hColor,
                    templateWindowSize, searchWindowSize);

                return advOut;
            }
        }

        /// <summary>
        /// Grayscale counterpart of the color overload, with the same clamp, zero shortcut and
        /// median path. Here the non-local means strength rises from 3 to 20, so strength 50 gives
        /// 11.5.
        /// </summary>
        public static Image<Gray, byte> ApplyDenoise(Image<Gray, byte> input, int strength, DenoiseControl.DenoiseMode mode)
        {
            if (input == null) return null;

            strength = Math.Max(0, Math.Min(100, strength));
            if (strength == 0) return input.Clone();

            if (mode == DenoiseControl.DenoiseMode.Simple)
            {
                int k = StrengthToOddKernel(strength, 3, 31);
                Image<Gray, byte> simpleOut = input.CopyBlank();
                CvInvoke.MedianBlur(input, simpleOut, k);
                return simpleOut;
            }
            else
            {
                float h = MapRange(strength, 0, 100, 3f, 20f);
                int templateWindowSize = 7;
                int searchWindowSize = (strength < 50) ? 21 : 31;

                Image<Gray, byte> advOut = input.CopyBlank();
                CvInvoke.FastNlMeansDenoising(
                    input, advOut,
                    h,
                    templateWindowSize,
                    searchWindowSize);

                return advOut;
            }
        }

        /// <summary>
        /// Maps strength 0..100 linearly onto minOdd..maxOdd, rounds, and forces the result odd and
        /// within the bounds. With 3..31, strength 25 maps to 10, which is bumped to 11, and
        /// strength 100 maps to 31. If adding 1 to an even value passes maxOdd, 2 is taken off so
        /// the result stays under the upper bound.
        /// </summary>
        private static int StrengthToOddKernel(int strength, int minOdd, int maxOdd)
        {
            // strength 0 => minOdd, strength 100 => maxOdd
            int k = (int)Math.Round(MapRange(strength, 0, 100, minOdd, maxOdd));
            k = Math.Max(minOdd, Math.Min(maxOdd, k));
            if (k % 2 == 0) k += 1;
            if (k > maxOdd) k -= 2;
            return Math.Max(minOdd, Math.Min(maxOdd, k));
        }

        /// <summary>
        /// Linear interpolation from [inMin, inMax] to [outMin, outMax] with no clamping, so inputs
        /// outside the range extrapolate. A zero-width input range returns outMin to avoid dividing
        /// by zero.
        /// </summary>
        private static float MapRange(int v, int inMin, int inMax, float outMin, float outMax)
        {
            if (inMax == inMin) return outMin;
            float t = (float)(v - inMin) / (float)(inMax - inMin);
            return outMin + t * (outMax - outMin);
        }
        #endregion


        #region DECONVOLUTION

        /// <summary>
        /// Sharpens by deconvolution. Options come from p plus fixed extras: input brightness
        /// matched, simple denoise at strength 8, no CLAHE or micro-contrast. Richardson-Lucy runs
        /// on the color image. Every other method runs on a gray copy and is converted back to
        /// three equal channels, so color is lost. When p is null or disabled, and on any
        /// exception, the same input instance is returned rather than a copy.
        /// </summary>
        public static Image<Bgr, byte> ApplyDeconvolution(Image<Bgr, byte> img, MainWindow.DeconvolutionClass p)
        {
            if (img == null) return null;
            if (p == null || !p.Enabled) return img;

            DeconvolutionOptions options = new DeconvolutionOptions
            {
                Method = (DeconvolutionMethod)p.Method,
                Iterations = p.Iterations,
                PsfSize = p.PsfSize,
                PsfSigma = p.Sigma,
                MatchInputBrightness = true,
                OutputGamma = 1.0,
                Denoising = DenoiseMethod.Simple,
                DenoiseStrength = 8.0,
                EnableClahe = false,
                ClaheClipLimit = 2.5,
                ClaheTileGridSize = 8,
                MicroContrastAmount = 0.0,
                StepSize = p.StepSize,
                RegularizationLambda = p.RegularizationLambda
            };

            Image<Bgr, byte> deconvolved = null;
            try
            {
                if (options.Method == DeconvolutionMethod.RichardsonLucy)
                {
                    deconvolved = ImageDeconvolver.Deconvolve(img, options);
                }
                else
                {
                    using (Image<Gray, byte> gray = img.Convert<Gray, byte>())
                    {
                        Image<Gray, byte> deconvolved_gray = ImageDeconvolver.Deconvolve(gray, options);
                        deconvolved = deconvolved_gray.Convert<Bgr, byte>();
                        deconvolved_gray.Dispose();
                    }
                }

                // Blend original -> deconvolved by Strength
                if (p.Strength < 0.999)
                {
                    Image<Bgr, byte> outImg = img.Clone();
                    // A strength below 0.999 mixes input and result linearly: at 0.3, a pixel of
                    // 100 whose deconvolved value is 160 becomes 0.7*100 + 0.3*160 = 118. At 0.999
                    // or more, the deconvolved image is returned as is.
                    CvInvoke.AddWeighted(img, 1.0 - p.Strength, deconvolved, p.Strength, 0.0, outImg);
                    deconvolved.Dispose();
                    deconvolved = outImg;
                }

                // ClampOutput is inherently handled by 8-bit images
                if (p.ClampOutput)
                {
                    // nothing special needed for Image<Bgr,byte>
                }

                return deconvolved;
            }
            catch
            {
                // The partial result is released and the input is returned unchanged, so a failing
                // deconvolution leaves the pipeline image as it was.
                if (deconvolved != null) deconvolved.Dispose();
                return img;
            }
        }

        #endregion


        #region ADJUST INVERSION AND EQUALIZE HISTOGRAM

        /// <summary>
        /// Inverts byte images in place, each value v becoming 255 - v, and returns the same
        /// instance. Images of any other depth are returned unchanged. A null image throws.
        /// </summary>
        public static Image<TColor, TDepth> ApplyInversion<TColor, TDepth>(Image<TColor, TDepth> inputImage) where TColor : struct, IColor where TDepth : struct
        {
            if (inputImage == null)
                throw new ArgumentNullException(nameof(inputImage), "Input image cannot be null.");

            if (typeof(TDepth) == typeof(byte))
            {
                inputImage._Not();
            }

            return inputImage;
        }



        #endregion

        #region RESIZE

        /// <summary>
        /// Scales both dimensions by Resize percent with bilinear interpolation, so 50 halves width
        /// and height and 200 doubles them. The resized image is new; when resizing is off, the
        /// same instance is returned.
        /// </summary>
        public static Image<TColor, TDepth> AdjustResize<TColor, TDepth>(Image<TColor, TDepth> inputImage, bool IsResized, double Resize) where TColor : struct, IColor where TDepth : struct
        {
            if (IsResized)
            {
                double ScaleFactor = Resize / 100.0;
                return inputImage.Resize(ScaleFactor, Emgu.CV.CvEnum.Inter.Linear);
            }
            else
                return inputImage;
        }

        /// <summary>
        /// Reads the resize flag and percent from the control and forwards them to the value
        /// overload.
        /// </summary>
        public static Image<TColor, TDepth> AdjustResize<TColor, TDepth>(Image<TColor, TDepth> inputImage, ImageDimensions dimensionsControl) where TColor : struct, IColor where TDepth : struct
        {
            // Check if Resize/Brightness is enabled
            inputImage = ImageProcessing.AdjustResize<TColor, TDepth>(inputImage, dimensionsControl.IsResized, dimensionsControl.Resize);
            return inputImage;
        }

        #endregion

        #region ADJUST BRIGHTNESS 


        ///<summary>Simple brightness adjustment that shifts every pixel by a fraction of the full dynamic range.</summary>

        public static Image<TColor, TDepth> AdjustBrightness<TColor, TDepth>(Image<TColor, TDepth> inputImage, int brightness) where TColor : struct, IColor where TDepth : struct
        {
            // Adds a constant offset to every channel: beta is a quarter of the depth's full
            // range, scaled by brightness/100. For bytes, brightness 40 adds 25.5 and -100
            // subtracts 63.75. For floats, which are assumed to lie in 0..1, 40 adds 0.1. A
            // brightness outside -100..100 throws, as does any depth other than byte, ushort or
            // float.
            if (inputImage == null) throw new ArgumentNullException(nameof(inputImage));
            if (brightness < -100 || brightness > 100) throw new ArgumentOutOfRangeException(nameof(brightness));

            // Determine numeric range per depth type
            double minVal, maxVal;
            if (typeof(TDepth) == typeof(byte))
            {
                minVal = 0.0; maxVal = 255.0;
            }
            else if (typeof(TDepth) == typeof(ushort))
            {
                minVal = 0.0; maxVal = 65535.0;
            }
            else if (typeof(TDepth) == typeof(float))
            {
                minVal = 0.0; maxVal = 1.0;
            }
            else
            {
                throw new NotSupportedException("Unsupported depth type");
            }

            // beta is applied directly as an additive shift on the original pixel scale.
            // We scale the user's percentage by the full dynamic range of the image.
            double range = maxVal - minVal;

            // Sub-linear scaling (multiply by 0.25) so sliding from 0% to -100% 
            // only drops the image by 25% of its total dynamic range.
            double beta = (brightness / 100.0) * range * 0.25;

            // Integer depths saturate inside ConvertTo, but float results need the explicit clamp
            // below. ToImage is told not to share data, so the returned image holds its own copy
            // and outlives dst.
            using (Emgu.CV.Mat src = inputImage.Mat)
            using (Emgu.CV.Mat dst = new Emgu.CV.Mat())
            {
                // alpha = 1.0 (no change in pixel contrast spread)
                // beta = our sub-linear dynamic range shift
                src.ConvertTo(dst, src.Depth, 1.0, beta);

                if (typeof(TDepth) == typeof(float))
                {
                    CvInvoke.Min(dst, new ScalarArray(maxVal), dst);
                    CvInvoke.Max(dst, new ScalarArray(minVal), dst);
                }

                return dst.ToImage<TColor, TDepth>(false);
            }
        }


        /// <summary>
        /// Stretches brightness between percentile cutoffs of the non-black BT.601 gray histogram
        /// onto 0..255, multiplying each pixel's three channels by one factor so hue is kept.
        /// clipPercent, clamped to 0..10, trims that share from each end. With 1000 non-black
        /// pixels and 0.5, the low cutoff is the first level whose running count reaches 5, and the
        /// high cutoff the first that reaches 995.
        /// </summary>
        public static Image<Bgr, byte> NormalizePreserveBlackAndColor(Image<Bgr, byte> img, double clipPercent = 0.5)
        {
            if (img == null) throw new ArgumentNullException(nameof(img));

            // 1. Clamp clip percent between 0..10
            clipPercent = Math.Max(0.0, Math.Min(10.0, clipPercent));

            // 2. Build grayscale histogram of non-black pixels
            const int bins = 256;
            int[] hist = new int[bins];

            int total = img.Width * img.Height;
            // Data is the image's managed [row, column, channel] array. It is read twice: once for
            // the histogram and once to build the output.
            byte[,,] data = img.Data;

            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    byte b = data[y, x, 0];
                    byte g = data[y, x, 1];
                    byte r = data[y, x, 2];

                    // Compute grayscale brightness (BT.601)
                    int gray = (int)Math.Round(0.114 * b + 0.587 * g + 0.299 * r);
                    if (gray < 0) gray = 0;
                    else if (gray > 255) gray = 255;

                    hist[gray]++;
                }
            }

            // 3. Ignore true black (preserve black)
            int blackCount = hist[0];
            // A pixel counts as black when its rounded gray is 0. This includes very dark colored
            // pixels such as pure blue 4, since 0.456 rounds to 0; they are left out of the
            // cutoffs and written as black below. An image with no other pixels returns a copy.
            int nonBlackPixels = total - blackCount;
            if (nonBlackPixels <= 0)
                return img.Clone(); // image completely black → nothing to normalize

            // 4. Compute low/high cutoffs (ignore all blacks)
            double clipFrac = clipPercent / 100.0;
            // With clipPercent 0, lowCount is 0, and the hist[i] > 0 test makes the low scan stop
            // at the first non-empty level.
            int lowCount = (int)Math.Round(nonBlackPixels * clipFrac);
            int highCount = (int)Math.Round(nonBlackPixels * (1.0 - clipFrac));

            // 5. Find minimum non-black gray value
            int minNonBlack = 1;
            int accum = 0;
            for (int i = 1; i < bins; i++)
            {
                accum += hist[i];
                // The first non-empty bin whose running total reaches lowCount becomes the low
                // level. The scan starts at bin 1, so gray-0 pixels never count toward either cutoff.
                if (hist[i] > 0 && accum >= lowCount)
                {
                    minNonBlack = i;
                    break;
                }
            }

            // 6. Find maximum non-black gray value
            int maxNonBlack = 255;
            accum = 0;
            for (int i = 1; i < bins; i++)
            {
                accum += hist[i];
                // The running count only grows at non-empty levels and highCount is at least 1, so
                // the level found here always holds pixels.
                if (accum >= highCount)
                {
                    maxNonBlack = i;
                    break;
                }
            }

            // Prevent invalid normalization ranges
            if (maxNonBlack <= minNonBlack)
                return img.Clone();

            // 7. Compute gain mapping Gray range → [0..255]
            double gain = 255.0 / (maxNonBlack - minNonBlack);

            // 8. Create output image (copy)
            Image<Bgr, byte> outImg = img.Clone();
            byte[,,] outData = outImg.Data;

            // 9. Apply pixel-by-pixel gain (BGR scaled equally)
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    byte b = data[y, x, 0];
                    byte g = data[y, x, 1];
                    byte r = data[y, x, 2];

                    // Compute grayscale BT.601
                    int gray = (int)Math.Round(0.114 * b + 0.587 * g + 0.299 * r);

                    // Blacks remain black
                    if (gray <= 0)
                    {
                        outData[y, x, 0] = 0;
                        outData[y, x, 1] = 0;
                        outData[y, x, 2] = 0;
                        continue;
                    }

                    // Expand grayscale based on percentile range
                    double expanded = (gray - minNonBlack) * gain;
                    // Levels below the low cutoff clamp to 0, and levels above the high cutoff
                    // clamp to 255. With cutoffs 20 and 220 the gain is 1.275, so gray 100 expands
                    // to 102 and its factor is 1.02, which multiplies each channel before
                    // rounding.
                    if (expanded < 0) expanded = 0; else if (expanded > 255) expanded = 255;

                    // Compute multiplicative gain factor
                    double factor = expanded / gray;

                    // Apply gain equally to all channels (color preserved)
                    int nb = (int)Math.Round(b * factor);
                    int ng = (int)Math.Round(g * factor);
                    int nr = (int)Math.Round(r * factor);

                    // A strongly colored pixel can push one channel past 255 even when its gray
                    // target is in range, so each channel is clamped separately.
                    if (nb < 0) nb = 0; else if (nb > 255) nb = 255;
                    if (ng < 0) ng = 0; else if (ng > 255) ng = 255;
                    if (nr < 0) nr = 0; else if (nr > 255) nr = 255;

                    outData[y, x, 0] = (byte)nb;
                    outData[y, x, 1] = (byte)ng;
                    outData[y, x, 2] = (byte)nr;
                }
            }

            return outImg;
        }

        #endregion




        #region ADJUST IMAGE CONTRAST 

        ///<summary>Converts an image to grayscale and back to a 3-channel BGR image.</summary>
        ///<param name="img">
        ///This is the original input image.
        ///</param>
        ///<returns>
        ///This returns the gray image as BGR.
        ///</returns>
        public static Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> ToGrayBgr(Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> img)
        {
            // Returns a new three-channel image whose channels all equal the gray value. A null
            // input gives null.
            if (img == null) return null;

            using (Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> g = img.Convert<Emgu.CV.Structure.Gray, byte>())
            {
                return g.Convert<Emgu.CV.Structure.Bgr, byte>();
            }
        }

        /// <summary>
        /// Scales pixel values around the depth's mid-gray by c = exp(0.012*contrast) and adds beta
        /// = grayLevel*(1 - c), so mid-gray is a fixed point. For bytes, contrast 50 gives c about
        /// 1.822 and beta about -105.2: 128 stays 128 and 150 becomes about 168. Contrast -100
        /// forces c to 0, turning every pixel into the gray level; 100 gives c about 3.32.
        /// Out-of-range contrast and unsupported depths throw.
        /// </summary>
        public static Image<TColor, TDepth> AdjustContrast<TColor, TDepth>(Image<TColor, TDepth> inputImage, double contrast) where TColor : struct, IColor where TDepth : struct
        {
            if (inputImage == null)
                throw new ArgumentNullException(nameof(inputImage));

            // Normalize contrast value (expected range: -100.0 to 100.0)
            if (contrast < -100 || contrast > 100)
                throw new ArgumentOutOfRangeException(nameof(contrast));

            // Define numerical range based on the depth type
            double minValue, maxValue, grayLevel;
            if (typeof(TDepth) == typeof(byte))
            {
                minValue = 0; maxValue = 255; grayLevel = 128.0;
            }
            else if (typeof(TDepth) == typeof(ushort))
            {
                minValue = 0; maxValue = 65535; grayLevel = 32768.0;
            }
            else if (typeof(TDepth) == typeof(float))
            {
                minValue = 0.0; maxValue = 1.0; grayLevel = 0.5;
            }
            else
            {
                throw new NotSupportedException("Unsupported depth type");
            }

            // Compute scaling factor c using exponential scaling
            double c = Math.Exp(contrast * 0.012);

            // Pin the scale factor to absolutely zero at the -100 boundary to prevent floating-point residual noise
            if (contrast <= -100.0) c = 0.0;

            // Contrast shifts the distribution around the mid-gray level
            double beta = grayLevel * (1.0 - c);

            using (Emgu.CV.Mat src = inputImage.Mat)
            using (Emgu.CV.Mat dst = new Emgu.CV.Mat())
            {
                // Applies a linear transformation: (dst_pixel = src_pixel * c) + beta
                src.ConvertTo(dst, src.Depth, c, beta);

                // Secondary clamping boundary for absolute limits safety
                if (typeof(TDepth) == typeof(float))
                {
                    CvInvoke.Min(dst, new ScalarArray(maxValue), dst);
                    CvInvoke.Max(dst, new ScalarArray(minValue), dst);
                }

                return dst.ToImage<TColor, TDepth>(false);
            }
        }


        ///<summary>Converts an image to grayscale, applies histogram equalization, and returns the modified image.</summary>
        ///<param name="inputImage">
        ///This is the original input image to be modified.
        ///</param>
        ///<returns>
        ///This returns the modified image with histogram equalized with Gray color.
        ///</returns>
        public static Image<TColor, TDepth> EqualiseHistogram<TColor, TDepth>(Image<TColor, TDepth> inputImage) where TColor : struct, IColor where TDepth : struct
        {
            // Create an image with Header information Gray color of Byte depth
            Emgu.CV.Image<Emgu.CV.Structure.Gray, Byte> img = inputImage.Convert<Emgu.CV.Structure.Gray, Byte>();
            // The passed image is overwritten here by "Emgu.CV.CvInvoke.EqualizeHist(processed_image, processed_image);"
            // Apply Histogram Equalization
            Emgu.CV.CvInvoke.EqualizeHist(img, img);
            // Change the File Header information to the depth of the passed image (the depth doesn't structural information is not changed)
            inputImage = img.Convert<TColor, TDepth>();

            // Dispose of the object
            img.Dispose();
            // Clean up memory
            GC.Collect();
            // Equalization runs on an 8-bit gray copy, and that result is converted back to the
            // caller's types. So the returned image carries no color, and it is a new instance;
            // the argument itself is not modified.
            return inputImage;
        }

        #endregion
        #region COLORMAP


        /// <summary>
        /// Looks up colorMap by name in Emgu's ColorMapType enum, case-sensitively. An unrecognised
        /// name leaves the image untouched. On a match, the gray version of the image is colored
        /// with that map and written into inputImage itself, which is then returned, so the
        /// caller's image is modified rather than copied.
        /// </summary>
        public static Image<TColor, TDepth> ApplyColorMap<TColor, TDepth>(Image<TColor, TDepth> inputImage, string colorMap) where TColor : struct, IColor where TDepth : struct
        {
            ColorMapType selectedMap;
            if (Enum.TryParse(colorMap, out selectedMap))
            {
                // Apply color map to the pseudo-color (Bgr<byte>) image
                using (Image<Gray, byte> gray = inputImage.Convert<Gray, byte>())
                    Emgu.CV.CvInvoke.ApplyColorMap(gray, inputImage, selectedMap);
            }

            return inputImage;
        }

        #endregion
        #region APPLY FLAT FIELD CORRECTION
        public static Image<TColor, TDepth> ApplyFlatFieldCorrection<TColor, TDepth>(Image<TColor, TDepth> inputImage, Image<TColor, TDepth> flatImage, FlatFieldCorrectionControl flatFieldControl) where TColor : struct, IColor where TDepth : struct
        {
            // Forwards the control's enable flag and strength to the value overload. flatImage is
            // used only when the flag is on.
            inputImage = ApplyFlatFieldCorrection(inputImage, flatImage, flatFieldControl.ApplyFlatField, flatFieldControl.Strength);
            return inputImage;
        }

        public static Image<TColor, TDepth> ApplyFlatFieldCorrection<TColor, TDepth>(Image<TColor, TDepth> inputImage, Image<TColor, TDepth> flatImage, bool ApplyFlatField, double strength) where TColor : struct, IColor where TDepth : struct
        {
            // When enabled, both images are reduced to 8-bit gray, corrected with the
            // unbounded-gain flat correction, and converted back to the caller's type, so color is
            // lost. flatImage must be non-null and the same size as inputImage, otherwise an
            // exception is thrown. When disabled, the same instance is returned.
            if (ApplyFlatField && inputImage != null)
            {
                using (Image<Gray, byte> inputGray = inputImage.Convert<Gray, byte>())
                using (Image<Gray, byte> flatGray = flatImage.Convert<Gray, byte>())
                using (Image<Gray, byte> corrected = FlatCorrect_GrayByte(inputGray, flatGray, strength))
                    inputImage = corrected.Convert<TColor, TDepth>();
            }
            return inputImage;
        }

        /// <summary>
        /// Selects where ApplyFlatFieldByMode gets its illumination image: a loaded flat, an
        /// estimate from the slice being corrected, or an image supplied by a stack-level delegate.
        /// </summary>
        public enum FlatFieldMode
        {
            LoadedFlat = 0,      // illum = FlatImage
            PerSliceEstimate = 1,// illum = Illum_FromSlice(inputSlice)
            StackEstimate = 2    // illum = Illum_FromStack(getStackIlluminationGray)
        }

        public sealed class FlatFieldParams
        {
            /// <summary>
            /// By default, illumination is estimated from each slice.
            /// </summary>
            public FlatFieldMode Mode = FlatFieldMode.PerSliceEstimate;

            /// <summary>
            /// Blend weight between input and corrected values. FlatCorrect_GrayByte clamps it to
            /// 0..1.
            /// </summary>
            public double Strength = 0.6;   // 0..1
            /// <summary>
            /// Blur size for illumination estimates. The slice estimate raises it to at least 31
            /// and treats 0 or less as automatic sizing; the loaded-flat path raises it to at least
            /// 15. Even values are bumped up by one.
            /// </summary>
            public int BlurKernel = 101;    // odd ideally
            /// <summary>
            /// Number of standard deviations above the mean at which the slice estimate clips
            /// bright pixels before blurring.
            /// </summary>
            public double ClipK = 2.5;      // 2.0..4.0
            /// <summary>
            /// Upper limit on the correction gain; its reciprocal is the lower limit. Values under
            /// 1 are raised to 1.
            /// </summary>
            public double MaxGain = 1.6;    // 1.2..3.0

            /// <summary>
            /// Fraction by which a loaded or stack illumination image is pulled toward its own
            /// mean. 0 skips this step.
            /// </summary>
            public double IllumFlatten = 0.0; // 0..1
        }


        /// <summary>
        /// Builds an illumination image according to p.Mode, corrects the input with bounded-gain
        /// flat correction, and returns a new full-size image. illuminationPreview receives a
        /// separate copy of the illumination, which the caller must dispose. With an ROI, both the
        /// estimate and the correction cover only that rectangle, and the corrected patch is pasted
        /// into a copy of the input, so pixels outside it are unchanged.
        /// </summary>
        public static Image<Gray, byte> ApplyFlatFieldByMode(
            Image<Gray, byte> inputGray,
            Image<Gray, byte> loadedFlatGray,              // may be null if not used
            FlatFieldParams p,
            Func<Image<Gray, byte>> getStackIlluminationGray, // only used for StackEstimate
            out Image<Gray, byte> illuminationPreview,      // for display only (can be null)
            Rectangle? roiNullable = null
        )
        {
            if (inputGray == null) throw new ArgumentNullException(nameof(inputGray));
            if (p == null) throw new ArgumentNullException(nameof(p));

            // A null ROI becomes Rectangle.Empty, which the rest of the method treats as the whole
            // image.
            Rectangle roi = roiNullable ?? Rectangle.Empty;

            // Work on ROI only (if provided)
            Image<Gray, byte> work = inputGray;
            Image<Gray, byte> roiCopy = null;
            if (!roi.IsEmpty)
            {
                roiCopy = inputGray.Copy(roi);
                work = roiCopy;
            }

            Image<Gray, byte> illumGray = null;

            try
            {
                // ---------------------------
                // 1) Get illumination (8-bit)
                // ---------------------------
                switch (p.Mode)
                {
                    case FlatFieldMode.LoadedFlat:
                        // Without a loaded flat, fall back to estimating from the slice.
                        // If ROI is used, the loaded flat is cropped like the slice.
                        if (loadedFlatGray == null)
                            illumGray = Illum_FromSlice_Improved(work, p);
                        else
                            illumGray = Illum_FromLoadedFlat_Improved(
                                roi.IsEmpty ? loadedFlatGray : loadedFlatGray.Copy(roi),
                                p
                            );

                        break;

                    case FlatFieldMode.PerSliceEstimate:
                        // IMPORTANT: estimate on the SAME region being corrected (ROI if present)
                        illumGray = Illum_FromSlice_Improved(work, p);
                        break;

                    case FlatFieldMode.StackEstimate:
                        if (getStackIlluminationGray == null)
                            throw new ArgumentException("StackEstimate mode requires getStackIlluminationGray delegate.");

                        // The delegate is invoked once per call. Its image is cropped to the ROI
                        // if one is set, processed, and then disposed below.
                        Image<Gray, byte> stackIllum = getStackIlluminationGray();
                        if (stackIllum == null)
                            throw new InvalidOperationException("getStackIlluminationGray returned null.");

                        // stackIllum may be full-size; crop to ROI if needed
                        if (roi.IsEmpty)
                            illumGray = Illum_FromLoadedFlat_Improved(stackIllum, p);
                        else
                        {
                            using (Image<Gray, byte> stackRoi = stackIllum.Copy(roi))
                                illumGray = Illum_FromLoadedFlat_Improved(stackRoi, p);
                        }

                        // the delegate returns a caller-owned image
                        stackIllum.Dispose();
                        break;

                    // Any mode value outside the enum falls back to the per-slice estimate.
                    default:
                        illumGray = Illum_FromSlice_Improved(work, p);
                        break;
                }

                // Preview result for debugging/inspection
                illuminationPreview = illumGray.Clone();

                // ---------------------------
                // 2) Apply flat correction
                // ---------------------------
                Image<Gray, byte> correctedRoi = FlatCorrect_GrayByte(work, illumGray, p.Strength, p.MaxGain);

                // If no ROI, return corrected
                if (roi.IsEmpty)
                    return correctedRoi;

                // ---------------------------
                // 3) Paste corrected ROI into full-size base image
                // ---------------------------
                Image<Gray, byte> output = inputGray.Clone();
                // Setting ROI on the output clone makes CopyTo write only into that rectangle, and
                // resetting it to Empty restores the full image before it is returned.
                // correctedRoi was built from the ROI copy, so the sizes match.
                output.ROI = roi;
                correctedRoi.CopyTo(output);
                output.ROI = Rectangle.Empty;
                correctedRoi.Dispose();

                return output;
            }
            finally
            {
                // The illumination image and the ROI copy are released on every path. The preview
                // clone and the returned image belong to the caller.
                if (illumGray != null) illumGray.Dispose();
                if (roiCopy != null) roiCopy.Dispose();
            }
        }

        /// <summary>
        /// Adds 1 to even values so OpenCV kernels get the odd size they require; 100 becomes 101.
        /// </summary>
        private static int MakeOdd(int v) => (v % 2 == 0) ? (v + 1) : v;


        /// <summary>
        /// A 2048x1536 image gives 1536/20 = 76, made odd to 77. A 500-pixel short side gives 25,
        /// which is raised to 51.
        /// </summary>
        private static int AutoBlurKernel(int w, int h)
        {
            // Broad illumination: ~1/20 of min dimension, clamped to [51, 401], forced odd
            int k = (int)(Math.Min(w, h) / 20.0);
            k = Math.Max(51, Math.Min(401, k));
            return MakeOdd(k);
        }

        private static double Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// FlatField correction for 8-bit images.
        /// strength01: 0..1 blend amount
        /// maxGain: clamp amplification (ex: 1.6). Prevents dark/noisy regions from exploding.
        /// </summary>
        public static Image<Gray, byte> FlatCorrect_GrayByte(Image<Gray, byte> input, Image<Gray, byte> illum8, double strength01, double maxGain)
        {
            // Multiplies each pixel by a gain of mean illumination over local illumination,
            // bounded to [1/maxGain, maxGain], then blends with the input by strength01 and clamps
            // to 0..255. With maxGain 1.6 and mean 120, illumination 60 gives gain 2, clamped to
            // 1.6, so pixel 50 becomes 80; at strength 0.6 the output is 0.4*50 + 0.6*80 = 68.
            // Illumination 240 gives 0.5, which is raised to 0.625.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (illum8 == null) throw new ArgumentNullException(nameof(illum8));
            if (input.Size != illum8.Size) throw new ArgumentException("Size mismatch.");

            strength01 = Clamp01(strength01);
            if (maxGain < 1.0) maxGain = 1.0;

            Image<Gray, float> x = input.Convert<Gray, float>();
            Image<Gray, float> i = illum8.Convert<Gray, float>();

            try
            {
                // Avoid divide-by-zero: replace 0 with 1
                using (Mat oneMat = new Mat(i.Size, DepthType.Cv32F, 1))
                {
                    oneMat.SetTo(new MCvScalar(1.0));
                    // Zero illumination is raised to 1 before it enters the mean and the division,
                    // so dark flats cannot yield infinite gain.
                    CvInvoke.Max(i, oneMat, i);
                }

                // Mean illumination
                float mean = (float)CvInvoke.Mean(i).V0;

                // gain = mean / illum
                Image<Gray, float> gain = new Image<Gray, float>(input.Size);
                using (Mat meanMat = new Mat(i.Size, DepthType.Cv32F, 1))
                {
                    meanMat.SetTo(new MCvScalar(mean));
                    CvInvoke.Divide(meanMat, i, gain);
                }

                // Clamp gain to keep it stable
                float maxG = (float)maxGain;
                float minG = (float)(1.0 / maxGain);

                using (Mat minGMat = new Mat(gain.Size, DepthType.Cv32F, 1))
                using (Mat maxGMat = new Mat(gain.Size, DepthType.Cv32F, 1))
                {
                    minGMat.SetTo(new MCvScalar(minG));
                    maxGMat.SetTo(new MCvScalar(maxG));

                    CvInvoke.Max(gain, minGMat, gain);
                    CvInvoke.Min(gain, maxGMat, gain);
                }

                // corrected = x * gain
                Image<Gray, float> corrected = new Image<Gray, float>(input.Size);
                CvInvoke.Multiply(x, gain, corrected);

                // Blend: out = x*(1-strength) + corrected*strength
                Image<Gray, float> blended = new Image<Gray, float>(input.Size);
                CvInvoke.AddWeighted(x, 1.0 - strength01, corrected, strength01, 0.0, blended);

                blended._Min(255);
                blended._Max(0);

                Image<Gray, byte> outputByte = blended.Convert<Gray, byte>();

                gain.Dispose();
                corrected.Dispose();
                blended.Dispose();

                return outputByte;
            }
            finally
            {
                x.Dispose();
                i.Dispose();
            }
        }

        /// <summary>
        /// Estimate smooth illumination from a slice.
        /// - blurKernel: pass 0 to auto-size
        /// - clipK: 2.5 (typical)
        /// </summary>
        public static Image<Gray, byte> Illum_FromSlice_Improved(Image<Gray, byte> slice, FlatFieldParams p)
        {
            // Clips bright structures at mean + ClipK*std, blurs with the main kernel and then
            // with a fixed 31x31 pass, and returns an 8-bit illumination with a floor of 1. With
            // mean 80, std 20 and ClipK 2.5 the clip is 130, so a bright nucleus at 200 enters the
            // blur as 130. A BlurKernel of 0 or less sizes the kernel from the image instead.
            if (slice == null) throw new ArgumentNullException(nameof(slice));
            if (p == null) throw new ArgumentNullException(nameof(p));

            int k = (p.BlurKernel > 0) ? MakeOdd(Math.Max(31, p.BlurKernel))
                                       : AutoBlurKernel(slice.Width, slice.Height);

            Image<Gray, float> f = slice.Convert<Gray, float>();

            try
            {
                // Global clip using mean + K*std (reduces accidental "flatten nuclei" behavior)
                MCvScalar mean = new MCvScalar();
                MCvScalar std = new MCvScalar();
                CvInvoke.MeanStdDev(f, ref mean, ref std);

                double clip = mean.V0 + p.ClipK * std.V0;
                // The clip never drops below 1, so a nearly black slice still gets a usable
                // ceiling.
                if (clip < 1.0) clip = 1.0;

                using (Mat clipMat = new Mat(f.Size, DepthType.Cv32F, 1))
                {
                    clipMat.SetTo(new MCvScalar(clip));
                    CvInvoke.Min(f, clipMat, f);
                }

                // Two-pass smoothing (stronger illumination estimate)
                CvInvoke.GaussianBlur(f, f, new Size(k, k), 0, 0, BorderType.Reflect101);
                CvInvoke.GaussianBlur(f, f, new Size(31, 31), 0, 0, BorderType.Reflect101);

                f._Min(255);
                f._Max(0);

                Image<Gray, byte> illum8 = f.Convert<Gray, byte>();

                // Keep it safe (no zeros)
                using (Mat oneMat = new Mat(illum8.Size, DepthType.Cv8U, 1))
                {
                    oneMat.SetTo(new MCvScalar(1.0));
                    // Because every value is at least 1, a later division by this illumination
                    // never divides by zero.
                    CvInvoke.Max(illum8, oneMat, illum8);
                }

                return illum8;
            }
            finally
            {
                f.Dispose();
            }
        }


        /// <summary>
        /// Convert a loaded flat (8-bit) into an output-like illumination image:
        /// - Blur heavily (never leaves flat illumination)
        /// - Optional flatten toward mean (reduces AF dot influence)
        /// </summary>
        public static Image<Gray, byte> Illum_FromLoadedFlat_Improved(Image<Gray, byte> flat, FlatFieldParams p)
        {
            // Blurs a copy of the flat with an odd kernel of at least 15 (BlurKernel 101 stays
            // 101, and 10 becomes 15), optionally mixes it toward its mean, and raises every value
            // to at least 1. With IllumFlatten 0.25, a value of 60 on a flat averaging 120 becomes
            // 0.75*60 + 0.25*120 = 75. Flatten values above 1 act as 1. The input flat is not
            // modified.
            if (flat == null) throw new ArgumentNullException(nameof(flat));
            if (p == null) throw new ArgumentNullException(nameof(p));

            // Strong blur: always keep illumination broad
            int k = MakeOdd(Math.Max(15, p.BlurKernel)); // keep at least 15
            Image<Gray, byte> illum = flat.Clone();

            CvInvoke.GaussianBlur(illum, illum, new Size(k, k), 0, 0, BorderType.Reflect101);

            // Optional flatten: pull illumination toward mean
            // flatten amount = 0..1 (0 none, 1 full)
            if (p.IllumFlatten > 0)
            {
                double t = Clamp01(p.IllumFlatten);

                // mean illumination
                MCvScalar mean = CvInvoke.Mean(illum);

                // create a constant mean image
                using (Image<Gray, byte> meanImg = new Image<Gray, byte>(illum.Size))
                {
                    // The mean is taken after the blur, so flattening pulls toward the blurred
                    // flat's average.
                    meanImg.SetValue(new Gray(mean.V0));

                    // illum = illum*(1-t) + mean*t
                    CvInvoke.AddWeighted(illum, 1.0 - t, meanImg, t, 0, illum);
                }
            }

            // Keep it safe (no zeros)
            using (Mat oneMat = new Mat(illum.Size, DepthType.Cv8U, 1))
            {
                oneMat.SetTo(new MCvScalar(1.0));
                CvInvoke.Max(illum, oneMat, illum);
            }

            return illum;
        }

        /// <summary>
        /// Estimate illumination from a loaded flat with a fixed broad blur.
        /// </summary>
        public static Image<Gray, byte> Illum_FromLoadedFlat(Image<Gray, byte> flat)
        {
            // Unlike the improved variant, this sets no floor of 1, so zero regions of the flat
            // stay zero; both FlatCorrect_GrayByte overloads raise them to 1 themselves.
            Image<Gray, byte> illum = flat.Clone();
            CvInvoke.GaussianBlur(illum, illum, new Size(101, 101), 0, 0, BorderType.Reflect101);
            return illum;
        }



        // This function is a simpler flat-field path:
        // - Converts to 32F for safer math
        // - Estimates mean illumination
        // - corrected = (x / illum) * mean
        // - Blends: out = x*(1-strength) + corrected*strength
        // - Clamps to 0..255 then converts back to 8-bit
        public static Emgu.CV.Image<Gray, byte> FlatCorrect_GrayByte(Image<Gray, byte> input, Image<Gray, byte> illum8, double strength01)
        {
            // Unlike the maxGain overload, the gain here is unbounded. Pixel 50 under illumination
            // 60 with mean 120 becomes 100, and under illumination 1 it would reach 6000 before
            // the final clamp to 255.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (illum8 == null) throw new ArgumentNullException(nameof(illum8));
            if (input.Size != illum8.Size) throw new ArgumentException("Size mismatch.");
            if (strength01 < 0) strength01 = 0;
            if (strength01 > 1) strength01 = 1;

            Image<Gray, float> x = input.Convert<Gray, float>();
            Image<Gray, float> i = illum8.Convert<Gray, float>();

            try
            {
                // Avoid divide-by-zero: replace 0 with 1
                using (Mat oneMat = new Mat(i.Size, DepthType.Cv32F, 1))
                {
                    oneMat.SetTo(new MCvScalar(1.0));
                    CvInvoke.Max(i, oneMat, i);
                }

                // Mean illumination
                MCvScalar meanScalar = CvInvoke.Mean(i);
                float mean = (float)meanScalar.V0;

                // corrected = (x / illum) * mean
                Image<Gray, float> corrected = new Image<Gray, float>(input.Size);
                CvInvoke.Divide(x, i, corrected);
                // _Mul scales the quotient in place by the mean illumination.
                corrected._Mul(mean);

                // Blend original with corrected using strength
                Image<Gray, float> blended = new Image<Gray, float>(input.Size);
                CvInvoke.AddWeighted(x, 1.0 - strength01, corrected, strength01, 0.0, blended);

                // Clamp + convert back to 8-bit
                blended._Min(255);
                blended._Max(0);

                Image<Gray, byte> outputByte = blended.Convert<Gray, byte>();

                corrected.Dispose();
                blended.Dispose();

                return outputByte;
            }
            finally
            {
                x.Dispose();
                i.Dispose();
            }
        }

        /// <summary>
        /// Estimate a smooth illumination/gradient image from an input slice.
        /// Uses aggressive blur to ignore structures (nuclei/dust) while keeping low-frequency lighting.
        /// </summary>
        public static Image<Gray, byte> Illum_FromSlice(Image<Gray, byte> slice)
        {
            // Fixed-parameter slice estimate: clip at mean + 3 std, one 101x101 blur, then clamp
            // to 0..255. Unlike Illum_FromSlice_Improved, it adds no second blur and no floor of
            // 1, leaving zero handling to the correction step.
            Image<Gray, float> f = slice.Convert<Gray, float>();

            try
            {
                // Clip a bit to reduce sensitivity to hot pixels
                MCvScalar mean = new MCvScalar();
                MCvScalar std = new MCvScalar();
                CvInvoke.MeanStdDev(f, ref mean, ref std);

                double clip = mean.V0 + 3.0 * std.V0;
                if (clip < 1.0) clip = 1.0;

                using (Mat clipMat = new Mat(f.Size, DepthType.Cv32F, 1))
                {
                    clipMat.SetTo(new MCvScalar(clip));
                    CvInvoke.Min(f, clipMat, f);
                }

                // Big blur = only broad illumination
                // Increase to 151/201 if slice is large, or AF dot is still "imprinted"
                CvInvoke.GaussianBlur(f, f, new Size(101, 101), 0, 0, BorderType.Reflect101);

                f._Min(255);
                f._Max(0);

                return f.Convert<Gray, byte>();
            }
            finally
            {
                f.Dispose();
            }
        }

        #endregion
        #region APPLY CLAHE
        /// <summary>
        /// Applies CLAHE on the grayscale version of an image when enabled by the control.
        /// </summary>
        /// <param name="inputImage">This is the original input image to be modified.</param>
        /// <returns>This returns the CLAHE-processed image, or the input when disabled.</returns>
        public static Image<TColor, TDepth> ApplyCLAHE<TColor, TDepth>(Image<TColor, TDepth> inputImage, CLAHEControl claheControl) where TColor : struct, IColor where TDepth : struct
        {
            //If CLAHE is enabled and selected then process histogram equialization on CLAHE grayscale image and convert back to BGR color image
            inputImage = ImageProcessing.ApplyCLAHE<TColor, TDepth>(inputImage, claheControl.EnableCLAHE, claheControl.ClipLimit, claheControl.TileGridSize);
            return inputImage;
        }
        /// <summary>
        /// Runs CLAHE only when EnableCLAHE is set; otherwise the same instance comes back
        /// unchanged.
        /// </summary>
        public static Image<TColor, TDepth> ApplyCLAHE<TColor, TDepth>(Image<TColor, TDepth> inputImage, bool EnableCLAHE, double clipLimit, int tileGridSize) where TColor : struct, IColor where TDepth : struct
        {
            //If CLAHE is enabled and selected then process histogram equialization on CLAHE grayscale image and convert back to BGR color image
            if (EnableCLAHE)
            {
                inputImage = ImageProcessing.ApplyCLAHE<TColor, TDepth>(inputImage, clipLimit, tileGridSize);
            }
            return inputImage;
        }

        /// <summary>
        /// Runs contrast-limited adaptive histogram equalization on an 8-bit gray copy using a
        /// tileGridSize by tileGridSize grid, then converts the result back to the caller's type. A
        /// color image therefore comes back gray in every channel. The returned image is new, and
        /// the gray working copy is disposed when the method returns.
        /// </summary>
        public static Image<TColor, TDepth> ApplyCLAHE<TColor, TDepth>(Image<TColor, TDepth> inputImage, double clipLimit, int tileGridSize) where TColor : struct, IColor where TDepth : struct
        {
            // Ensure input image is not null
            if (inputImage == null)
                throw new ArgumentNullException(nameof(inputImage), "Input image cannot be null.");

            // Convert input image to grayscale
            using Image<Gray, byte> processed_image = inputImage.Convert<Gray, byte>();
            Emgu.CV.CvInvoke.CLAHE(processed_image, clipLimit, new Size(tileGridSize, tileGridSize), processed_image);

            // Convert the CLAHE processed grayscale image back to BGR color image with Byte depth
            return processed_image.Convert<TColor, TDepth>();
        }

        #endregion
        #region SEGMENTATION: IMAGE 

        /// <summary>
        /// Fills enclosed background regions of a binary mask in place. Any nonzero value is first
        /// forced to 255. The inverse is then flooded to 0 from every border pixel that is still
        /// background. Background that survives could not be reached from the border, so it is a
        /// hole, and it is ORed back into the mask.
        /// </summary>
        static void FillHolesInPlace(Image<Gray, byte> mask)
        {
            // Make sure mask is binary 0/255
            CvInvoke.Threshold(mask, mask, 0, 255, Emgu.CV.CvEnum.ThresholdType.Binary);

            // Flood the outside background from each border pixel that is still background (the
            // corner may be foreground); what stays white are the holes
            using (Image<Gray, byte> inv = mask.Not())
            using (Image<Gray, byte> ff = inv.Clone())
            {
                Rectangle rect;
                for (int y = 0; y < ff.Height; y++)
                {
                    // Inner rows visit only their first and last pixel.
                    int step = (y == 0 || y == ff.Height - 1) ? 1 : Math.Max(1, ff.Width - 1);
                    for (int x = 0; x < ff.Width; x += step)
                    {
                        // Checking the pixel first skips seeds that an earlier flood has already
                        // cleared, so each outside region is flooded only once.
                        if (ff.Data[y, x, 0] != 0)
                        {
                            // FixedRange with zero tolerances fills only pixels exactly equal to
                            // the seed value (255), connected through all eight neighbours, and
                            // sets them to 0. No separate flood mask is passed.
                            CvInvoke.FloodFill(
                                ff,
                                null,
                                new Point(x, y),
                                new MCvScalar(0),
                                out rect,
                                new MCvScalar(0),
                                new MCvScalar(0),
                                Emgu.CV.CvEnum.Connectivity.EightConnected,
                                Emgu.CV.CvEnum.FloodFillType.FixedRange
                            );
                        }
                    }
                }

                // Add holes back into original mask
                CvInvoke.BitwiseOr(mask, ff, mask);
            }
        }
        /// <summary>
        /// Scales each color pixel by its mask value divided by 255. Mask 255 keeps the pixel, 0
        /// makes it black, and 128 keeps about half: a channel of 200 becomes 200*128/255, about
        /// 100.4, stored as 100. A null mask returns a copy. All intermediate Mats are disposed in
        /// finally, and the returned image is new.
        /// </summary>
        private static Image<Bgr, byte> MultiplyMaskWithImage(
            Image<Bgr, byte> input,
            Image<Gray, byte> mask) // 0..255
        {
            if (input == null) return null;
            if (mask == null) return input.Clone();

            Mat inF = new Mat();
            Mat maskF = new Mat();
            Mat maskF3 = new Mat();
            Mat outF = new Mat();
            Mat outU8 = new Mat();

            try
            {
                // input -> Float
                input.Mat.ConvertTo(inF, DepthType.Cv32F);

                // mask -> Float, normalize 255 -> 1.0
                mask.Mat.ConvertTo(maskF, DepthType.Cv32F, 1.0 / 255.0);

                // Expand mask 1-channel -> 3-channel
                CvInvoke.CvtColor(maskF, maskF3, ColorConversion.Gray2Bgr);

                // Multiply elementwise
                CvInvoke.Multiply(inF, maskF3, outF);

                // Convert back to U8
                outF.ConvertTo(outU8, DepthType.Cv8U);

                return outU8.ToImage<Bgr, byte>();
            }
            finally
            {
                inF.Dispose();
                maskF.Dispose();
                maskF3.Dispose();
                outF.Dispose();
                outU8.Dispose();
            }
        }
        /// <summary>
        /// Produces a binary segmentation of the input's gray version. The steps run in this order:
        /// optional blur; an inclusive intensity window (255 where LowerThreshold &lt;= value &lt;=
        /// UpperThreshold), optionally combined with Otsu; inversion; morphology; small-object
        /// removal; hole filling. The output is either the mask as three equal channels or the
        /// input multiplied by the mask. A null p, or thresholding turned off, returns a copy.
        /// </summary>
        public static Image<Bgr, byte> ApplySegmentation(Image<Bgr, byte> input, ThresholdClass p)
        {
            if (input == null) return null;
            if (p == null || !p.UseThresholding) return input.Clone();

            Image<Gray, byte> gray = input.Convert<Gray, byte>();
            Image<Gray, byte> work = gray; // may be blurred

            try
            {
                // 1) Optional pre-blur
                if (p.PreBlur && p.PreBlurKsize >= 3)
                {
                    // Even sizes are bumped to the next odd size, so 4 becomes 5. The >= 3 guard
                    // above already rules out smaller kernels.
                    int k = p.PreBlurKsize;
                    if ((k & 1) == 0) k++;
                    if (k < 3) k = 3;

                    using (Image<Gray, byte> tmp = work.CopyBlank())
                    {
                        CvInvoke.GaussianBlur(work, tmp, new Size(k, k), 0);
                        if (!object.ReferenceEquals(work, gray)) work.Dispose();
                        // tmp is disposed at the end of this block, so work takes a clone of it.
                        // The previous work is disposed first unless it is gray, which the finally
                        // block releases.
                        work = tmp.Clone();
                    }
                }

                // 2) Fixed threshold: InRange(work, lower, upper)
                Image<Gray, byte> maskFixed =
                    new Image<Gray, byte>(work.Width, work.Height);

                CvInvoke.InRange(
                    work,
                    new ScalarArray(new MCvScalar(p.LowerThreshold)),
                    new ScalarArray(new MCvScalar(p.UpperThreshold)),
                    maskFixed
                );

                // 3) Otsu mask (0..255)
                Image<Gray, byte> maskOtsu = null;
                if (p.UseOtsu)
                {
                    maskOtsu = new Image<Gray, byte>(work.Width, work.Height);
                    CvInvoke.Threshold(work, maskOtsu, 0, 255, ThresholdType.Otsu);
                }

                // 4) Combine
                Image<Gray, byte> mask =
                    new Image<Gray, byte>(work.Width, work.Height);

                if (!p.UseOtsu)
                {
                    maskFixed.CopyTo(mask);
                }
                else
                {
                    // OtsuBlend is clamped to 0..1. At 0 the fixed window is used alone, and at 1
                    // Otsu alone.
                    double blend = p.OtsuBlend;
                    if (blend < 0.0) blend = 0.0;
                    if (blend > 1.0) blend = 1.0;

                    if (blend <= 1e-6)
                    {
                        maskFixed.CopyTo(mask);
                    }
                    else if (blend >= 0.999999)
                    {
                        maskOtsu.CopyTo(mask);
                    }
                    else
                    {
                        using (Image<Gray, float> fFixed = maskFixed.Convert<Gray, float>())
                        using (Image<Gray, float> fOtsu = maskOtsu.Convert<Gray, float>())
                        using (Image<Gray, float> fMix = new Image<Gray, float>(work.Width, work.Height))
                        {
                            // Between the extremes, the two masks are averaged with weights
                            // 1-blend and blend and thresholded above 127. Pixels in both masks
                            // stay 255. A pixel only in the fixed mask survives while
                            // 255*(1-blend) > 127, about blend < 0.502; one only in Otsu survives
                            // when 255*blend > 127. At 0.4 the result follows the fixed mask, at
                            // 0.6 Otsu, and at 0.5 their union.
                            CvInvoke.Multiply(fFixed,
                                new ScalarArray(new MCvScalar(1.0 - blend)),
                                fMix, 1, DepthType.Default);

                            CvInvoke.Multiply(fOtsu,
                                new ScalarArray(new MCvScalar(blend)),
                                fOtsu, 1, DepthType.Default);

                            CvInvoke.Add(fMix, fOtsu, fMix);
                            CvInvoke.Threshold(fMix, mask, 127, 255, ThresholdType.Binary);
                        }
                    }
                }

                // From here on only the combined mask is needed, so both source masks are
                // released.
                maskOtsu?.Dispose();
                maskFixed.Dispose();

                // 5) Invert
                if (p.Invert)
                    CvInvoke.BitwiseNot(mask, mask);

                // 6) Morphology
                if ((p.MorphOpen || p.MorphClose) && p.MorphKsize >= 1)
                {
                    // The guard above makes MorphKsize at least 1. Even sizes are bumped to odd (2
                    // becomes 3), and iteration counts below 1 become 1, so a selected operation
                    // runs at least once.
                    int ksize = p.MorphKsize;
                    if ((ksize & 1) == 0) ksize++;
                    if (ksize < 1) ksize = 1;

                    int iters = p.MorphIterations;
                    if (iters < 1) iters = 1;

                    // Opening runs before closing, with the same elliptical kernel and reflected
                    // borders.
                    using (Mat kernel = CvInvoke.GetStructuringElement(
                        MorphShapes.Ellipse,
                        new Size(ksize, ksize),
                        new Point(-1, -1)))
                    {
                        if (p.MorphOpen)
                            CvInvoke.MorphologyEx(mask, mask, MorphOp.Open, kernel,
                                new Point(-1, -1), iters, BorderType.Reflect,
                                new MCvScalar());

                        if (p.MorphClose)
                            CvInvoke.MorphologyEx(mask, mask, MorphOp.Close, kernel,
                                new Point(-1, -1), iters, BorderType.Reflect,
                                new MCvScalar());
                    }
                }

                // ------------------------------------------------------------
                // 7) Remove small objects
                // ------------------------------------------------------------
                if (p.RemoveSmallObjects && p.MinArea > 0)
                {
                    // Small components are cleared before hole filling, so only the objects that
                    // remain get their holes closed.
                    RemoveSmallComponentsInPlace(mask, p.MinArea);
                }

                // ------------------------------------------------------------
                // 8) Fill holes at END so holes are sealed
                // ------------------------------------------------------------
                if (p.FillHoles)
                {
                    FillHolesInPlace(mask);
                }

                // ------------------------------------------------------------
                // 9) Output
                // ------------------------------------------------------------
                // For the mask pane
                if (p.OutputMode == SegmentationOutputMode.MultiplyMaskWithImage)
                {
                    // mask is not covered by the finally block, so it is disposed on both output
                    // paths.
                    Image<Bgr, byte> masked = MultiplyMaskWithImage(input, mask);
                    mask.Dispose();
                    return masked;
                }

                // Binary white object on black background
                Image<Bgr, byte> output = mask.Convert<Bgr, byte>();
                mask.Dispose();
                return output;
            }
            finally
            {
                // work is released only when it is a separate blurred copy; gray is released on
                // every path.
                if (!object.ReferenceEquals(work, gray))
                    work.Dispose();
                gray.Dispose();
            }
        }

        /// <summary>
        /// Keeps only connected foreground components with at least minArea pixels, rewriting mask
        /// in place: with minArea 50, a 49-pixel blob is cleared and a 50-pixel one kept. A mask
        /// with no foreground is left as the threshold made it.
        /// </summary>
        private static void RemoveSmallComponentsInPlace(Image<Gray, byte> mask, int minArea)
        {
            using (Mat labels = new Mat())
            using (Mat stats = new Mat())
            using (Mat centroids = new Mat())
            {
                // Critical:
                // Force object = white (255), background = black (0)
                CvInvoke.Threshold(mask, mask, 0, 255, ThresholdType.Binary);

                int nLabels = CvInvoke.ConnectedComponentsWithStats(
                    mask,
                    labels,
                    stats,
                    centroids
                );

                // Only background exists
                if (nLabels <= 1)
                    return;

                // Labels and stats are copied into managed images so they can be read through Data
                // arrays. Stats column 4 holds each label's pixel area, and label 0 is the
                // background.
                using (Image<Gray, int> lab = labels.ToImage<Gray, int>(false))
                using (Image<Gray, int> statIm = stats.ToImage<Gray, int>(false))
                using (Image<Gray, byte> keep = new Image<Gray, byte>(mask.Width, mask.Height))
                {
                    keep.SetZero();

                    int[,,] L = lab.Data;
                    int[,,] S = statIm.Data;
                    byte[,,] K = keep.Data;

                    int[] area = new int[nLabels];
                    for (int i = 1; i < nLabels; i++)
                        area[i] = S[i, 4, 0];

                    int w = mask.Width;
                    int h = mask.Height;

                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            int lab0 = L[y, x, 0];
                            // Background label 0 and any out-of-range label are skipped, which
                            // leaves those pixels at 0 in keep.
                            if (lab0 <= 0 || lab0 >= nLabels)
                                continue;

                            // area of this component
                            if (area[lab0] < minArea)
                                continue; // dust / noise removed

                            K[y, x, 0] = 255;
                        }
                    }

                    // keep starts all zero and gets 255 only on kept components, and it then
                    // overwrites mask.
                    keep.CopyTo(mask);
                }
            }
        }
        #endregion

        #region APPLY LEVELS + APPLY CONTRAST

        /// <summary>
        /// Reads black point, white point and midtone from the control. The casts truncate the two
        /// points to int.
        /// </summary>
        public static Image<TColor, TDepth> AdjustLevels<TColor, TDepth>(Image<TColor, TDepth> inputImage, LevelsControl levelsControl) where TColor : struct, IColor where TDepth : struct
        {
            return ImageProcessing.AdjustLevels(inputImage, (int)levelsControl.BlackPoint, (int)levelsControl.WhitePoint, levelsControl.Midtone);
        }

        /// <summary>
        /// Remaps each channel through one 256-entry lookup table: values are scaled so BlackPoint
        /// maps to 0 and WhitePoint to 255, then raised to the power 1/Midtone. With black 10,
        /// white 210 and midtone 1, value 110 becomes 0.5*255 = 127.5, stored as 127; with midtone
        /// 2 it becomes 0.707*255, about 180. Values above the white point clamp to 255. The result
        /// is a new image.
        /// </summary>
        public static Image<TColor, TDepth> AdjustLevels<TColor, TDepth>(Image<TColor, TDepth> inputImage, int BlackPoint, int WhitePoint, double Midtone) where TColor : struct, IColor where TDepth : struct
        {
            // Convert the generic input image into Bgr (3 channel color) to handle dimensions safely
            using Emgu.CV.Image<Bgr, byte> workingImage = inputImage.Convert<Bgr, byte>();

            // Constrain levels to safe bounds
            double blackPointClamped = Math.Max(0, Math.Min(BlackPoint, 255));
            // The white point is kept at least one above the black point, so the table's divisor
            // is never zero. Midtone is limited to 0.1..10.
            double whitePointClamped = Math.Max(blackPointClamped + 1, Math.Min(WhitePoint, 255));
            double gammaClamped = Math.Max(0.1, Math.Min(Midtone, 10.0));

            // Pre-compute Lookup Table (LUT)
            byte[] lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                double normalized = (i - blackPointClamped) / (whitePointClamped - blackPointClamped);
                normalized = Math.Pow(normalized, 1.0 / gammaClamped);
                lut[i] = (byte)Math.Max(0, Math.Min(255, normalized * 255)); // clamp to byte range
            }

            // Split image into 3 channels (B, G, R)
            using Emgu.CV.Util.VectorOfMat channels = new Emgu.CV.Util.VectorOfMat();
            Emgu.CV.CvInvoke.Split(workingImage, channels);

            // Apply the LUT to each color channel
            for (int i = 0; i < channels.Size; i++)
            {
                Mat channel = channels[i];
                using Mat lutMat = new Mat(1, 256, DepthType.Cv8U, 1);
                lutMat.SetTo(lut);

                // Apply lookup transform into the channel in-place
                CvInvoke.LUT(channel, lutMat, channel);
            }

            // Merge channels back together into the original color image
            Emgu.CV.CvInvoke.Merge(channels, workingImage);

            // Convert back to the original expected generic type and depth
            return workingImage.Convert<TColor, TDepth>();
        }

        public static Image<TColor, TDepth> AdjustContrast<TColor, TDepth>(Image<TColor, TDepth> inputImage, ContrastControl contrastControl) where TColor : struct, IColor where TDepth : struct
        {
            //Apply Contrast Filter
            inputImage = AdjustContrast_<TColor, TDepth>(inputImage, contrastControl.ContrastLevel);
            return inputImage;
        }

        public static Image<TColor, TDepth> AdjustContrast_<TColor, TDepth>(Image<TColor, TDepth> inputImage, double ContrastLevel) where TColor : struct, IColor where TDepth : struct
        {
            // A level of exactly 0 skips the call and returns the same instance. Any other level
            // goes through AdjustContrast and yields a new image, or throws outside -100..100.
            if (ContrastLevel != 0)//Only apply contrast change when the contrast is changed to something different than 0
            {
                inputImage = AdjustContrast<TColor, TDepth>(inputImage, ContrastLevel);
            }
            return inputImage;
        }

        #endregion
        #region ADJUST LUT
        public static Image<TColor, TDepth> AdjustLUT<TColor, TDepth>(Image<TColor, TDepth> inputImage, LookupTableControl lutControl) where TColor : struct, IColor where TDepth : struct
        {
            // Reads the inversion flag and the selected color map name from the control and
            // forwards them to the value overload.
            inputImage = AdjustLUT<TColor, TDepth>(inputImage, lutControl.IsInverted, lutControl.SelectedColorMap);
            return inputImage;
        }

        public static Image<TColor, TDepth> AdjustLUT<TColor, TDepth>(Image<TColor, TDepth> inputImage, bool IsInverted, string SelectedColorMap) where TColor : struct, IColor where TDepth : struct
        {
            // Check if Inversion or apply color map options is selected
            if (IsInverted)
            {
                // Inversion runs before the color map, so the map colors the inverted values. Both
                // steps write into the image itself, and the same instance is returned. The string
                // "None" skips the color map, and any other name that is not a ColorMapType also
                // leaves the image unchanged.
                inputImage = ApplyInversion<TColor, TDepth>(inputImage);
            }
            if (SelectedColorMap != "None")
            {
                inputImage = ApplyColorMap<TColor, TDepth>(inputImage, SelectedColorMap);
            }
            return inputImage;
        }
        #endregion 

    }

}
