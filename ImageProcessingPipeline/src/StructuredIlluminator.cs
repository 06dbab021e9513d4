/*
 * Reconstructs an optically sectioned grayscale image from three phase-shifted
 * structured-illumination frames using Emgu CV. A call may first downsize the frames and then
 * derives resolution-scaled settings on a copy of the parameters. It may run non-local-means on
 * the inputs before demodulating. In demodulation each frame is denoised and loses its shading,
 * the three frames become two quadrature images, and the result is their root-sum-square. Optional
 * non-local-means cleanup and unsharp masking follow, then either EV/gamma with an 8-bit
 * conversion or a 16-bit conversion. Intermediate images are disposed along the way, while the
 * caller's input images are left for the caller to dispose.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

/// <summary>
/// All methods are static and keep no state between calls; every setting arrives through a
/// SimProcessingParameters argument.
/// </summary>
public class StructuredIlluminator
{
    /// <summary>
    /// Normalizes a resize ratio to [rMin, 1]: NaN or infinity become 1.0 (no resize), 1.5 becomes
    /// 1.0, and 0.01 with rMin 0.05 becomes 0.05.
    /// </summary>
    private static double Clamp01Resize(double r, double rMin)
    {
        if (double.IsNaN(r) || double.IsInfinity(r)) return 1.0;
        if (r > 1.0) return 1.0;
        if (r < rMin) return rMin;
        return r;
    }

    /// <summary>
    /// Scales each side by the clamped ratio and rounds, keeping the original size from 0.999999 up
    /// so ResizeFloat can skip work. Example: 1000x750 at 0.5 gives 500x375; a 10x10 image at 0.05
    /// gives Math.Round(0.5) = 0 under banker's rounding, raised to the 1-pixel minimum.
    /// </summary>
    private static Size ComputeResizeSize(Image<Gray, float> img, double resize01, double resizeMin)
    {
        double r = Clamp01Resize(resize01, resizeMin);
        if (r >= 0.999999) return img.Size;

        int nw = (int)Math.Round(img.Width * r);
        int nh = (int)Math.Round(img.Height * r);
        if (nw < 1) nw = 1;
        if (nh < 1) nh = 1;
        return new Size(nw, nh);
    }

    /// <summary>
    /// Returns the same instance when the size already matches, otherwise a new bilinear-resized
    /// image; callers use ReferenceEquals to tell the two apart before disposing.
    /// </summary>
    private static Image<Gray, float> ResizeFloat(Image<Gray, float> src, Size newSize)
    {
        if (src == null) return null;
        if (src.Width == newSize.Width && src.Height == newSize.Height) return src;
        return src.Resize(newSize.Width, newSize.Height, Inter.Linear);
    }

    // ----------------------------
    // 外部入口
    // ----------------------------

    public static Image<Gray, byte> RunSimCalculation(
        Image<Gray, float>[] imgs,
        SimProcessingParameters p, bool showStages = false)
    {
        // Only the first three array elements are used; a shorter array throws
        // IndexOutOfRangeException.
        return RunSimCalculation(imgs[0], imgs[1], imgs[2], p, showStages);
    }

    // -------------
    // 合并算法
    // -------------
    public static Image<Gray, byte> CombineImages(Image<Gray, float> phase1, Image<Gray, float> phase2, Image<Gray, float> phase3)
    {
        // Averages the three frames, so for frames A + B cos(θ + 2πk/3) the modulation cancels and
        // A remains. The sums stay in float, so 255+255+255 does not saturate before the division.
        using (var sum12 = phase1 + phase2)
        using (var sum = sum12 + phase3)
        using (var img = sum.Mul(0.33333333f))
        {
            // Same conversion as FloatToByte_ExactLegacy: negatives become 0, values above 255
            // become 255, and adding 0.5 before truncation rounds halves up, e.g. 127.5 becomes
            // 128.
            var o = new Image<Gray, byte>(img.Size);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    float v = img.Data[y, x, 0];
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    o.Data[y, x, 0] = (byte)(v + 0.5f);
                }
            return o;
        }
    }

    // -------------
    // 兼容旧调用
    // -------------
    public static Image<Gray, byte> CombineImages(System.Collections.Generic.List<Image<Gray, float>> phases)
    {
        // Only the first three list entries are used.
        return CombineImages(phases[0], phases[1], phases[2]);
    }

    // ----------------------------
    // 核心 SIM 解算
    // ----------------------------
    public static Image<Gray, byte> RunSimCalculation(
        Image<Gray, float> img1,
        Image<Gray, float> img2,
        Image<Gray, float> img3,
        SimProcessingParameters p, bool showStages = false)
    {
        if (p == null) throw new ArgumentNullException(nameof(p));
        // Resize01 为缩放比例
        double resize01 = Clamp01Resize(p.Resize01, p.ResizeMin);
        // ComputeResizeSize clamps again, which leaves the already clamped ratio unchanged. The
        // target comes from img1 alone and img2 and img3 are resized to the same size, so the
        // three frames must share dimensions for the pixel arithmetic later.
        Size targetSize = ComputeResizeSize(img1, resize01, p.ResizeMin);
        Image<Gray, float> i1 = img1;
        Image<Gray, float> i2 = img2;
        Image<Gray, float> i3 = img3;
        // Without a resize, i1..i3 alias the caller's images, which is why every later disposal
        // compares against img1..img3.
        bool needResize = targetSize.Width != img1.Width || targetSize.Height != img1.Height;
        if (needResize)
        {
            i1 = ResizeFloat(img1, targetSize);
            i2 = ResizeFloat(img2, targetSize);
            i3 = ResizeFloat(img3, targetSize);
        }

        try
        {
            // Scaling reads the possibly downsized i1, so a frame resized to half width gets half
            // the blur radii, within MinScale..MaxScale.
            SimProcessingParameters procP = PrepareScaledParameters(p, i1);
            // When input NLM is enabled, i1..i3 are replaced by new denoised images, which the
            // finally block below disposes; resized images they replace are disposed here.
            Image<Gray, float> r1 = i1, r2 = i2, r3 = i3;
            ApplyOptionalInputNlm(ref i1, ref i2, ref i3, procP);
            if (!ReferenceEquals(r1, i1) && !ReferenceEquals(r1, img1)) r1.Dispose();
            if (!ReferenceEquals(r2, i2) && !ReferenceEquals(r2, img2)) r2.Dispose();
            if (!ReferenceEquals(r3, i3) && !ReferenceEquals(r3, img3)) r3.Dispose();

            using (var demodRaw = Demodulate3Phase(i1, i2, i3, procP))
            {
                Image<Gray, float> demod = demodRaw;
                // FinalNlmCleanup always returns a new image, so after this branch demod differs
                // from demodRaw and the inner finally disposes the cleaned copy.
                if (procP.EnableFinalFastNlMeans && procP.FinalNlmApplyToDemod)
                {
                    demod = FinalNlmCleanup(demodRaw, procP.FinalNlmH, procP.FinalNlmTemplateWindowSize,
                        procP.FinalNlmSearchWindowSize, procP.FinalNlmDownsampleIfWidthAbove);
                }

                try
                {
                    if (procP.EnableFinalSharpen)
                    {
                        // Same width factor as PrepareScaledParameters: width 3072 with
                        // ScaleRefWidth 1024 gives 3, so FinalSharpenSigma 0.8 becomes 2.4;
                        // Math.Max guards a zero reference width.
                        double splus = procP.AutoScaleWithResolution
                            ? Clamp(i1.Width / (double)Math.Max(1, procP.ScaleRefWidth), procP.MinScale, procP.MaxScale)
                            : 1.0;
                        double sig = procP.FinalSharpenSigma * splus;
                        // Sharpens demod in place, clamping the negative undershoot to 0 because
                        // the last argument is true.
                        UnsharpMaskInPlace(demod, sig, procP.FinalSharpenAmount, true);
                    }
                    // ApplyDisplayEVGamma works on its own clone, so demod is not altered by the
                    // display step.
                    using (var outEV = ApplyDisplayEVGamma(demod, procP.DisplayEV, procP.DisplayGamma,
                               procP.ClampNegativeToZero)
                          )
                    {
                        return FloatToByte_ExactLegacy(outEV);
                    }
                }
                finally
                {
                    if (!ReferenceEquals(demod, demodRaw)) demod?.Dispose();
                }
            }
        }
        finally
        {
            // Only images made by ResizeFloat or input NLM are disposed; the caller's img1..img3
            // stay untouched. ResizeFloat returns its source when sizes already match, hence the
            // reference checks.
            if (!ReferenceEquals(i1, img1)) i1?.Dispose();
            if (!ReferenceEquals(i2, img2)) i2?.Dispose();
            if (!ReferenceEquals(i3, img3)) i3?.Dispose();
        }
    }

    // -------------
    // 无损输出：16-bit 灰度
    // -------------
    public static Image<Gray, ushort> RunSimCalculation16(
        Image<Gray, float>[] imgs,
        SimProcessingParameters p,
        bool preserve12BitContainer = true, bool showStages = false)
    {
        return RunSimCalculation16(imgs[0], imgs[1], imgs[2], p, preserve12BitContainer, showStages);
    }

    /// <summary>
    /// Unlike the 8-bit overload, this path applies no Resize01 downsizing and no EV/gamma step.
    /// Otherwise it runs the same order: scaled parameters, optional input NLM, demodulation,
    /// optional final NLM, then sharpening.
    /// </summary>
    public static Image<Gray, ushort> RunSimCalculation16(
        Image<Gray, float> img1,
        Image<Gray, float> img2,
        Image<Gray, float> img3,
        SimProcessingParameters p,
        bool preserve12BitContainer = true, bool showStages = false)
    {
        // 先根据分辨率计算 auto 参数，再进入统一解调流程。
        SimProcessingParameters procP = PrepareScaledParameters(p, img1);

        // This reassigns the local parameters only; the denoised copies made here (never the
        // caller's images) are disposed on exit.
        ApplyOptionalInputNlm(ref img1, ref img2, ref img3, procP);
        // A using on a null variable disposes nothing, so with input NLM disabled the caller's
        // images are left alone.
        using var nlm1 = procP.EnableInputFastNlMeans ? img1 : null;
        using var nlm2 = procP.EnableInputFastNlMeans ? img2 : null;
        using var nlm3 = procP.EnableInputFastNlMeans ? img3 : null;

        using (var demodRaw = Demodulate3Phase(img1, img2, img3, procP))
        {
            Image<Gray, float> demod = demodRaw;
            if (procP.EnableFinalFastNlMeans && procP.FinalNlmApplyToDemod)
                demod = FinalNlmCleanup(demodRaw, procP.FinalNlmH, procP.FinalNlmTemplateWindowSize,
                    procP.FinalNlmSearchWindowSize, procP.FinalNlmDownsampleIfWidthAbove);

            try
            {
                if (procP.EnableFinalSharpen)
                {
                    double splus = procP.AutoScaleWithResolution
                        ? Clamp(img1.Width / (double)Math.Max(1, procP.ScaleRefWidth), procP.MinScale,
                            procP.MaxScale)
                        : 1.0;
                    double sig = procP.FinalSharpenSigma * splus;
                    UnsharpMaskInPlace(demod, sig, procP.FinalSharpenAmount, true);
                }
                // The conversion writes into a new ushort image, so disposing demod afterwards
                // does not affect the result.
                return FloatToU16(demod, preserve12BitContainer);
            }
            finally
            {
                if (!ReferenceEquals(demod, demodRaw)) demod?.Dispose();
            }
        }
    }

    // ----------------------------
    // 参数：按分辨率缩放
    // ----------------------------
    private static SimProcessingParameters PrepareScaledParameters(SimProcessingParameters p, Image<Gray, float> refImg)
    {
        if (p == null) throw new ArgumentNullException(nameof(p));
        // With no reference image, the caller's object is returned itself, uncloned and unscaled.
        if (refImg == null) return p;

        // Every field is a value type, so changes to the memberwise copy never reach the caller's
        // object.
        SimProcessingParameters q = p.Clone();
        if (!q.AutoScaleWithResolution) return q;

        // With defaults ScaleRefWidth 1024, MinScale 1 and MaxScale 8: width 2048 gives s = 2,
        // turning ShadingSigma 18 into 36. Width 512 gives 0.5, raised to 1. Width 16384 gives 16,
        // capped at 8.
        double s = refImg.Width / (double)Math.Max(1, q.ScaleRefWidth);
        if (s < q.MinScale) s = q.MinScale;
        if (s > q.MaxScale) s = q.MaxScale;

        q.ShadingSigma *= s;
        q.XyNoiseSigma *= s;
        q.XyStructureSigma *= s;

        // With defaults, widths of 4000 and above switch off the post-demodulation sharpen instead
        // of scaling its sigma.
        if (q.AutoDisableSharpenAtHighRes && refImg.Width >= q.AutoDisableSharpenWidth)
        {
            q.UseSharpenAfter = false;
        }
        else
        {
            q.SharpenSigma *= s;
        }

        return q;
    }

    // 可选输入前处理（NLM）
    private static void ApplyOptionalInputNlm(ref Image<Gray, float> img1, ref Image<Gray, float> img2,
        ref Image<Gray, float> img3, SimProcessingParameters p)
    {
        // Does nothing when p is null or input NLM is off, leaving the references as they were.
        if (p == null || !p.EnableInputFastNlMeans) return;

        // Denoising reads from clones of the three frames and runs them in parallel. Each result
        // is a new image, so the clones can be released once all three are done.
        Image<Gray, float> c1 = img1.Clone(), c2 = img2.Clone(), c3 = img3.Clone();
        try
        {
            Image<Gray, float> n1 = null, n2 = null, n3 = null;
            Parallel.Invoke(
                () => { n1 = FinalNlmCleanup(c1, p.InputNlmH, p.InputNlmTemplateWindowSize, p.InputNlmSearchWindowSize, p.InputNlmDownsampleIfWidthAbove); },
                () => { n2 = FinalNlmCleanup(c2, p.InputNlmH, p.InputNlmTemplateWindowSize, p.InputNlmSearchWindowSize, p.InputNlmDownsampleIfWidthAbove); },
                () => { n3 = FinalNlmCleanup(c3, p.InputNlmH, p.InputNlmTemplateWindowSize, p.InputNlmSearchWindowSize, p.InputNlmDownsampleIfWidthAbove); });
            // On success the ref parameters point to the new images, which the callers must
            // dispose. On failure the clones are released, the exception is rethrown, and the
            // references keep their old values.
            img1 = n1; img2 = n2; img3 = n3;
            c1.Dispose(); c2.Dispose(); c3.Dispose();
        }
        catch { c1.Dispose(); c2.Dispose(); c3.Dispose(); throw; }
    }

    // ----------------------------
    // 核心算法：3相位 -> RMS
    // ----------------------------
    private static Image<Gray, float> Demodulate3Phase(
        Image<Gray, float> I1, Image<Gray, float> I2, Image<Gray, float> I3, SimProcessingParameters p)
    {
        // Returns null when any frame is null.
        if (I1 == null || I2 == null || I3 == null) return null;

        Image<Gray, float> b1=null, b2 = null, b3 = null;

        if (p.UseGaussianBefore)
        {
            // Pre-blur sigma is 0.6 times the width factor, e.g. 0.6 at width 1024 and 1.2 at 2048
            // with defaults.
            double splus = p.AutoScaleWithResolution
                ? Clamp(I1.Width / (double)Math.Max(1, p.ScaleRefWidth), p.MinScale, p.MaxScale)
                : 1.0;
            double sigmaBefore = 0.6 * splus;
            // Blurring clones leaves the inputs unmodified; without the pre-blur b1..b3 alias the
            // inputs, which is why the finally disposes them only when UseGaussianBefore is set.
            b1 = I1.Clone(); b2 = I2.Clone(); b3 = I3.Clone();
            CvInvoke.GaussianBlur(b1, b1, new Size(0, 0), sigmaBefore, 0.0, BorderType.Reflect101);
            CvInvoke.GaussianBlur(b2, b2, new Size(0, 0), sigmaBefore, 0.0, BorderType.Reflect101);
            CvInvoke.GaussianBlur(b3, b3, new Size(0, 0), sigmaBefore, 0.0, BorderType.Reflect101);
        }
        else { b1 = I1; b2 = I2; b3 = I3; }

        Image<Gray, float> p1 = null, p2 = null, p3 = null;
        // Each task writes only its own output variable and reads its own frame and p, so the
        // three phases can run concurrently.
        Parallel.Invoke(
            () => { p1 = PreDenoisePhase_ForDemod(b1, p); },
            () => { p2 = PreDenoisePhase_ForDemod(b2, p); },
            () => { p3 = PreDenoisePhase_ForDemod(b3, p); });

        try
        {
            // For frames I_k = A + B cos(θ + 2πk/3), k = 0, 1, 2, bs = (2/3)(I1 − (I2+I3)/2) = B
            // cos θ and qs = (I3 − I2)/√3 = B sin θ, so A cancels and √(bs² + qs²) = B for any θ.
            // Example: A 100, B 30, θ 0 gives frames 130, 85, 85, so bs = 30, qs = 0 and the
            // result is 30.
            using (var sum23 = p2 + p3)
            using (var med = sum23.Mul(0.5))
            using (var diff1 = p1 - med)
            using (var bs = diff1.Mul(2f / 3f))
            using (var diff32 = p3 - p2)
            using (var qs = diff32.Mul((float)(1.0 / Math.Sqrt(3.0))))
            {
                Image<Gray, float> dBs = null, dQs = null;
                try
                {
                    // Both branches leave dBs and dQs as new images, which the inner finally
                    // disposes.
                    if (p.DenoiseXY)
                    {
                        dBs = AdaptiveDenoise_NoShading(bs, p.XyNoiseSigma, p.XyStructureSigma, p.XySmoothStrength);
                        dQs = AdaptiveDenoise_NoShading(qs, p.XyNoiseSigma, p.XyStructureSigma, p.XySmoothStrength);
                    }
                    else
                    {
                        dBs = bs.Clone();
                        dQs = qs.Clone();
                    }

                    using (var sBs2 = dBs.Mul(dBs))
                    using (var sQs2 = dQs.Mul(dQs))
                    {
                        // rms is covered by no using, so its ownership passes to the caller on
                        // return.
                        var rms = sBs2 + sQs2;
                        CvInvoke.Sqrt(rms, rms);
                        bool doSharpenAfter = p.UseSharpenAfter;
                        // With default flags, enabling the final sharpen suppresses this one, so
                        // only one of the two unsharp masks runs.
                        if (p.EnableFinalSharpen && p.DisableDemodSharpenWhenFinalSharpenEnabled) doSharpenAfter = false;
                        if (doSharpenAfter)
                        {
                            using (var blur = rms.Clone())
                            {
                                // Computes rms + SharpenAmount × (rms − blur) in place. With the
                                // default amount 0.4, a pixel 10 above its blurred neighbourhood
                                // rises by 4. Unlike UnsharpMaskInPlace, negatives are not clamped
                                // here.
                                CvInvoke.GaussianBlur(rms, blur, new Size(0, 0), p.SharpenSigma, 0.0, BorderType.Reflect101);
                                using (var hp = rms - blur)
                                using (var hpScaled = hp.Mul(p.SharpenAmount))
                                {
                                    CvInvoke.Add(rms, hpScaled, rms);
                                }
                            }
                        }

                        return rms;
                    }
                }
                finally
                {
                    dBs?.Dispose();
                    dQs?.Dispose();
                }
            }
        }
        finally
        {
            // This finally runs on success as well, so the per-phase intermediates never outlive
            // the call.
            p1?.Dispose();
            p2?.Dispose();
            p3?.Dispose();
            if (p.UseGaussianBefore) { b1?.Dispose(); b2?.Dispose(); b3?.Dispose(); }
        }
    }

    /// <summary>
    /// Always returns a new image. When denoising is off it is a plain clone. Otherwise it is the
    /// bilateral-denoised frame minus its Gaussian blur at ShadingSigma, which removes slowly
    /// varying illumination and leaves values around zero.
    /// </summary>
    private static Image<Gray, float> PreDenoisePhase_ForDemod(Image<Gray, float> src, SimProcessingParameters p)
    {
        if (!p.EnableImageDenoiseBeforeRMS) return src.Clone();

        using (var den = BilateralDenoise_SimSafeOrPyramid(src, p))
        using (var shading = den.Clone())
        {
            CvInvoke.GaussianBlur(den, shading, new Size(0, 0), p.ShadingSigma, 0.0, BorderType.Reflect101);
            return den - shading;
        }
    }

    /// <summary>
    /// Filters at full size below PyramidBilateralStartWidth (default 2500) or when the pyramid is
    /// off. Otherwise it filters a shrunk copy and upsamples it bilinearly. Width 3000 uses factor
    /// 2 (1500 wide); width 6000 reaches twice the start width and uses 4, also 1500 wide.
    /// </summary>
    private static Image<Gray, float> BilateralDenoise_SimSafeOrPyramid(Image<Gray, float> src, SimProcessingParameters p)
    {
        if (!p.UsePyramidBilateral || src.Width < p.PyramidBilateralStartWidth)
        {
            return BilateralDenoise_SimSafe(src, p.BilateralRefWidth,
                p.BilateralBaseD, p.BilateralBaseSigmaSpace, p.BilateralSigmaColor, p.BilateralMaxSigmaSpace);
        }

        int downsample = 2;
        if (src.Width >= p.PyramidBilateralStartWidth * 2 && p.PyramidBilateralMaxDownsample >= 4) downsample = 4;

        Size smallSize = new Size(Math.Max(1, src.Width / downsample), Math.Max(1, src.Height / downsample));

        using (var small = new Image<Gray, float>(smallSize))
        using (var smallBilat = new Image<Gray, float>(smallSize))
        {
            CvInvoke.Resize(src, small, smallSize, 0, 0, Inter.Area);

            // Bilateral settings scale from the small image's width, e.g. about 1.46 at 1500
            // pixels with refWidth 1024, not from the full-size width.
            using (var tmp = BilateralDenoise_SimSafe(small, p.BilateralRefWidth,
                       p.BilateralBaseD, p.BilateralBaseSigmaSpace, p.BilateralSigmaColor, p.BilateralMaxSigmaSpace))
            {
                tmp.CopyTo(smallBilat);
            }

            var outImg = new Image<Gray, float>(src.Size);
            CvInvoke.Resize(smallBilat, outImg, src.Size, 0, 0, Inter.Linear);
            return outImg;
        }
    }

    /// <summary>
    /// Scales the bilateral settings by width relative to refWidth and then bounds them. sigmaSpace
    /// is capped at maxSigmaSpace, and d is forced odd, at least 3 and at most 2·maxSigmaSpace + 1.
    /// With defaults at width 2048: sigmaSpace 6 becomes 4, and d = 14 becomes 15, then is capped
    /// to 9. At width 512: sigmaSpace 1.5 and d = Math.Round(3.5) = 4, which becomes 5.
    /// </summary>
    private static Image<Gray, float> BilateralDenoise_SimSafe(
        Image<Gray, float> src, int refWidth, int baseD, double baseSigmaSpace, double sigmaColor, double maxSigmaSpace)
    {
        double scale = src.Width / (double)refWidth;

        double sigmaSpace = baseSigmaSpace * scale;
        if (sigmaSpace > maxSigmaSpace) sigmaSpace = maxSigmaSpace;

        int d = (int)Math.Round(baseD * scale);
        if (d < 3) d = 3;
        if ((d & 1) == 0) d = d + 1;

        int maxDAllowed = (int)(2d * maxSigmaSpace + 1d);
        if (d > maxDAllowed) d = maxDAllowed;

        var outImg = new Image<Gray, float>(src.Size);
        CvInvoke.BilateralFilter(src, outImg, d, sigmaColor, sigmaSpace, BorderType.Reflect101);
        return outImg;
    }

    /// <summary>
    /// Computes conf = var/(var + eps) from the local variance at structureSigma and returns
    /// src·conf + smooth·(1 − conf)·smoothStrength. A pixel whose variance equals the mean gets
    /// conf = 1/1.8 ≈ 0.56. Flat areas approach conf 0 and take mostly the smoothed value scaled by
    /// smoothStrength, default 0.75.
    /// </summary>
    private static Image<Gray, float> AdaptiveDenoise_NoShading(Image<Gray, float> src, double noiseSigma, double structureSigma, float smoothStrength)
    {
        using (var microBG = src.Clone())
        using (var structBG = src.Clone())
        {
            CvInvoke.GaussianBlur(src, microBG, new Size(0, 0), noiseSigma, 0.0, BorderType.Reflect101);
            CvInvoke.GaussianBlur(src, structBG, new Size(0, 0), structureSigma, 0.0, BorderType.Reflect101);

            using (var srcSq = src.Mul(src))
            using (var srcSqBlur = srcSq.Clone())
            {
                CvInvoke.GaussianBlur(srcSq, srcSqBlur, new Size(0, 0), structureSigma, 0.0, BorderType.Reflect101);

                // Var = E[I^2] - (E[I])^2
                using (var structBG2 = structBG.Mul(structBG))
                using (var structVar = srcSqBlur - structBG2)
                {
                    // eps comes from the image-wide mean variance, so what counts as structure is
                    // relative to the whole image rather than fixed.
                    double meanVar = CvInvoke.Mean(structVar).V0;
                    double eps = meanVar * 0.8 + 1e-6;

                    using (var varPlusEps = new Image<Gray, float>(structVar.Size))
                    {
                        CvInvoke.Add(structVar, new ScalarArray(eps), varPlusEps);

                        using (var conf = new Image<Gray, float>(structVar.Size))
                        {
                            CvInvoke.Divide(structVar, varPlusEps, conf, 1.0);
                            // Blurring conf with sigma 1 softens the switch between the kept and
                            // smoothed values at structure edges.
                            CvInvoke.GaussianBlur(conf, conf, new Size(0, 0), 1.0, 0.0, BorderType.Reflect101);

                            using (var invConf = new Image<Gray, float>(conf.Size))
                            {
                                invConf.SetValue(1.0);
                                CvInvoke.Subtract(invConf, conf, invConf);

                                using (var microSmooth = microBG.Clone())
                                {
                                    // The smoothed term is blurred twice: once at noiseSigma, then
                                    // at a fixed 2.0 that does not scale with resolution.
                                    CvInvoke.GaussianBlur(microBG, microSmooth, new Size(0, 0), 2.0, 0.0, BorderType.Reflect101);
                                    using (var srcConf = src.Mul(conf))
                                    using (var microInv = microSmooth.Mul(invConf))
                                    using (var microScaled = microInv.Mul(smoothStrength))
                                        return srcConf + microScaled;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // ----------------------------
    // 输出增强：锐化 / EV亮度 / 伽马
    // ----------------------------
    private static Image<Gray, float> FinalNlmCleanup(Image<Gray, float> src, float h, int templateWindowSize, int searchWindowSize, int downsampleIfWidthAbove)
    {
        // Null passes through. Halves both sides when width reaches downsampleIfWidthAbove
        // (default 2600), so 3000x2000 is denoised at 1500x1000 and upsampled bilinearly. Either
        // way the result is a new image, never src.
        if (src == null) return null;
        int downsample = src.Width >= downsampleIfWidthAbove ? 2 : 1;
        if (downsample == 1) return FastNlMeansDenoiseFloat(src, h, templateWindowSize, searchWindowSize);

        Size smallSize = new Size(Math.Max(1, src.Width / downsample), Math.Max(1, src.Height / downsample));
        using (var small = new Image<Gray, float>(smallSize))
        {
            CvInvoke.Resize(src, small, smallSize, 0, 0, Inter.Area);
            using (var smallDen = FastNlMeansDenoiseFloat(small, h, templateWindowSize, searchWindowSize))
            {
                var outImg = new Image<Gray, float>(src.Size);
                CvInvoke.Resize(smallDen, outImg, src.Size, 0, 0, Inter.Linear);
                return outImg;
            }
        }
    }

    /// <summary>
    /// FastNlMeansDenoising is called on 8-bit data here, so the float range is stretched to
    /// 0..255, denoised and mapped back. Example: min −20 and max 80 give scale 2.55 and offset 51,
    /// so 30 maps to 127.5, is stored as 128 and returns as about 30.2. h acts on the stretched
    /// 8-bit values.
    /// </summary>
    private static Image<Gray, float> FastNlMeansDenoiseFloat(Image<Gray, float> src, float h, int templateWindowSize, int searchWindowSize)
    {
        if (src == null) return null;

        double minV = 0, maxV = 0; Point pt1 = new Point(), pt2 = new Point();
        CvInvoke.MinMaxLoc(src, ref minV, ref maxV, ref pt1, ref pt2);
        double range = maxV - minV;
        // A constant image would divide by zero in the scale, so an unchanged clone is returned
        // and callers still get a new image to own.
        if (range < 1e-12) return src.Clone();

        using (var srcMat = src.Mat)
        using (var tmp8 = new Mat(srcMat.Rows, srcMat.Cols, DepthType.Cv8U, 1))
        {
            double scaleToByte = 255.0 / range;
            double offset = -minV * scaleToByte;
            srcMat.ConvertTo(tmp8, DepthType.Cv8U, scaleToByte, offset);

            using (var denoised8 = new Mat(tmp8.Rows, tmp8.Cols, DepthType.Cv8U, 1))
            {
                CvInvoke.FastNlMeansDenoising(tmp8, denoised8, h, templateWindowSize, searchWindowSize);
                using (var tmp32 = new Mat(denoised8.Rows, denoised8.Cols, DepthType.Cv32F, 1))
                {
                    denoised8.ConvertTo(tmp32, DepthType.Cv32F, range / 255.0, minV);
                    return tmp32.ToImage<Gray, float>(false);
                }
            }
        }
    }

    // 解调后的输出锐化
    private static void UnsharpMaskInPlace(Image<Gray, float> img, double sigma, float amount, bool clampNegativeToZero)
    {
        // Computes img + amount·(img − blur) in img itself. A null image or a non-positive amount
        // returns with no change and no clamping. With FinalSharpenAmount 0.16, a pixel 50 above
        // its blur gains 8.
        if (img == null) return;
        if (amount <= 0) return;

        using (var blur = img.Clone())
        {
            CvInvoke.GaussianBlur(img, blur, new Size(0, 0), sigma, 0.0, BorderType.Reflect101);
            using (var hp = img - blur)
            using (var hpScaled = hp.Mul(amount))
            {
                CvInvoke.Add(img, hpScaled, img);
            }
        }

        // Clamping afterwards removes the negative undershoot that sharpening creates beside
        // bright edges.
        if (clampNegativeToZero)
            CvInvoke.Max(img, new ScalarArray(0.0), img);
    }

    // 显示增强：EV + gamma
    private static Image<Gray, float> ApplyDisplayEVGamma(Image<Gray, float> src, double ev, float gamma, bool clampNegativeToZero)
    {
        // Returns a new image and leaves src unchanged.
        if (src == null) return null;

        var outImg = src.Clone();
        if (clampNegativeToZero)
            CvInvoke.Max(outImg, new ScalarArray(0.0), outImg);

        if (Math.Abs(ev) > 1e-9)
        {
            // EV is a power-of-two gain: ev 1 doubles, ev −1 halves, and values within 1e-9 of
            // zero skip the multiply.
            double mul = Math.Pow(2.0, ev);
            outImg._Mul((float)mul);
        }

        if (Math.Abs(gamma - 1f) > 1e-6f)
        {
            // Negatives are clamped before Pow even when clampNegativeToZero is false, so gamma
            // only sees values ≥ 0. Example: gamma 0.5 maps 100 to 10; gamma within 1e-6 of 1
            // skips both steps.
            CvInvoke.Max(outImg, new ScalarArray(0.0), outImg);
            CvInvoke.Pow(outImg, gamma, outImg);
        }
        return outImg;
    }

    // ----------------------------
    // 输出转换helpers
    // ----------------------------

    // 强制不更改灰度直方图
    public static Image<Gray, byte> FloatToByte_ExactLegacy(Image<Gray, float> img)
    {
        // Does no rescaling: values are only clamped to 0..255 and rounded half up, so anything
        // above 255 saturates. Null throws here, while FloatToU16 returns null.
        if (img == null) throw new ArgumentNullException(nameof(img));

        var o = new Image<Gray, byte>(img.Width, img.Height);
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                float v = img.Data[y, x, 0];
                if (v < 0f) v = 0f;
                if (v > 255f) v = 255f;
                o.Data[y, x, 0] = (byte)(v + 0.5f);
            }
        return o;
    }

    public static Image<Gray, ushort> FloatToU16(Image<Gray, float> img, bool preserve12BitContainer)
    {
        if (img == null) return null;

        var o = new Image<Gray, ushort>(img.Width, img.Height);
        float[,,] src = img.Data;
        ushort[,,] dst = o.Data;

        // Clamps to 0..4095 and truncates rather than rounds, so 1000.7 becomes 1000 and 5000
        // becomes 4095, keeping values within 12 bits.
        if (preserve12BitContainer)
        {
            // 完整写保留原有12bit容器数据，亮度不变
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    float v = src[y, x, 0];
                    if (v < 0f) v = 0f;
                    if (v > 4095f) v = 4095f;
                    dst[y, x, 0] = (ushort)v;
                }
        }
        else
        {
            // Otherwise stretches min..max to 0..65535, finding the extremes in a first pass.
            // Example: min 10, max 110 and a value of 60 give 0.5 × 65535 = 32767.5, which
            // Math.Round takes to the even 32768. A constant image gets range 1e-9 and maps every
            // pixel to 0.
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    double v = src[y, x, 0];
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }

            double range = maxV - minV;
            if (range < 1e-9) range = 1e-9;

            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    double v = (src[y, x, 0] - (float)minV) / range;
                    if (v < 0.0) v = 0.0;
                    if (v > 1.0) v = 1.0;
                    dst[y, x, 0] = (ushort)Math.Round(v * 65535.0);
                }
        }

        return o;
    }

    /// <summary>
    /// Checks lo first, so the result matches the inline clamp in PrepareScaledParameters for the
    /// width factor.
    /// </summary>
    private static double Clamp(double v, double lo, double hi)
    {
        if (v < lo) return lo;
        if (v > hi) return hi;
        return v;
    }
    /// <summary>
    /// A mutable set of public fields with defaults. Every field is a value type, so the memberwise
    /// Clone is fully independent of the original.
    /// </summary>
    public class SimProcessingParameters
    {
        public SimProcessingParameters Clone()
        {
            return (SimProcessingParameters)this.MemberwiseClone();
        }

        /// <summary>
        /// Turns on per-frame bilateral denoising and shading subtraction before demodulation.
        /// </summary>
        public bool EnableImageDenoiseBeforeRMS = true;

        public bool UseGaussianBefore = false;

        /// <summary>
        /// Controls sharpening inside Demodulate3Phase; SharpenSigma scales with resolution and
        /// SharpenAmount is the high-pass gain.
        /// </summary>
        public bool UseSharpenAfter = true;
        public double SharpenSigma = 1.0;
        public float SharpenAmount = 0.4f;

        /// <summary>
        /// Controls adaptive smoothing of the two quadrature images; both sigmas scale with
        /// resolution, XySmoothStrength does not.
        /// </summary>
        public bool DenoiseXY = true;
        public float XySmoothStrength = 0.75f;
        public double XyNoiseSigma = 1.0;
        public double XyStructureSigma = 2.2;
        /// <summary>
        /// The blur radius of the background subtracted from each frame, in pixels at
        /// ScaleRefWidth.
        /// </summary>
        public double ShadingSigma = 18.0;

        /// <summary>
        /// The width at which BilateralBaseD and BilateralBaseSigmaSpace apply unchanged;
        /// BilateralSigmaColor is in pixel-value units and is never scaled.
        /// </summary>
        public int BilateralRefWidth = 1024;
        public int BilateralBaseD = 7;
        public double BilateralBaseSigmaSpace = 3.0;
        public double BilateralSigmaColor = 5.0;
        public double BilateralMaxSigmaSpace = 4.0;

        /// <summary>
        /// These three are read only by the 8-bit path.
        /// </summary>
        public double DisplayEV = 0.0;
        public float DisplayGamma = 1.0f;
        public bool ClampNegativeToZero = true;

        // auto(分辨率适配)
        public bool AutoScaleWithResolution = true;
        /// <summary>
        /// The width that gives a scale factor of 1; with the default MinScale, narrower images are
        /// not scaled down.
        /// </summary>
        public int ScaleRefWidth = 1024;
        public double MinScale = 1.0;
        public double MaxScale = 8.0;

        // pyramid bilateral
        public bool UsePyramidBilateral = true;
        /// <summary>
        /// The pyramid shrink factor is 2, or 4 when this is at least 4 and the width reaches twice
        /// PyramidBilateralStartWidth.
        /// </summary>
        public int PyramidBilateralMaxDownsample = 4;
        public int PyramidBilateralStartWidth = 2500;

        // auto disable sharpen on large size
        public bool AutoDisableSharpenAtHighRes = true;
        /// <summary>
        /// At or above this width, PrepareScaledParameters switches off UseSharpenAfter when
        /// AutoDisableSharpenAtHighRes is set.
        /// </summary>
        public int AutoDisableSharpenWidth = 4000;

        // optional NLM
        public bool EnableInputFastNlMeans = false;
        /// <summary>
        /// h applies to the 8-bit stretched values; the window sizes go unchanged to
        /// FastNlMeansDenoising.
        /// </summary>
        public float InputNlmH = 4.5f;
        public int InputNlmTemplateWindowSize = 7;
        public int InputNlmSearchWindowSize = 21;
        public int InputNlmDownsampleIfWidthAbove = 2600;

        public bool EnableFinalFastNlMeans = false;
        /// <summary>
        /// Final NLM runs only when both this and EnableFinalFastNlMeans are true.
        /// </summary>
        public bool FinalNlmApplyToDemod = true;
        public float FinalNlmH = 4.8f;
        public int FinalNlmTemplateWindowSize = 7;
        public int FinalNlmSearchWindowSize = 21;
        public int FinalNlmDownsampleIfWidthAbove = 2600;

        /// <summary>
        /// Enables UnsharpMaskInPlace after demodulation, with FinalSharpenSigma scaled by the
        /// width factor.
        /// </summary>
        public bool EnableFinalSharpen = false;
        public double FinalSharpenSigma = 0.8;
        public float FinalSharpenAmount = 0.16f;
        public bool DisableDemodSharpenWhenFinalSharpenEnabled = true;

        /// <summary>
        /// Only the 8-bit RunSimCalculation path reads these; NaN or infinity means no resize.
        /// </summary>
        public double Resize01 = 1.0;       // 缩放比例（0~1）
        public double ResizeMin = 0.05;     // 缩放比例下限

    }
}
