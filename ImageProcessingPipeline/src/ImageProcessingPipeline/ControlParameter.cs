/*
 * Turns live UI control instances into plain parameter objects that the image pipeline can hold
 * apart from the controls. FromControl tests the incoming object against each known control type
 * in turn. For the first type that matches, it copies that control's current settings into a new
 * ControlParameter subclass, and it returns null when nothing matches. The subclasses only hold
 * data, and their field defaults matter only when an instance is created outside FromControl. The
 * FFT branch copies the control's mask out of an OpenCV Mat into a managed float array, and
 * TryGetFftStrength reads that control's strength by reflection, falling back to 1.0.
 */
using ImageProcessingPipeline.Controls;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Emgu.CV;
using static ImageProcessingPipeline.MainWindow;

namespace ImageProcessingPipeline
{
    /// <summary>
    /// Snapshot of the denoise control. FromControl overwrites both fields, so the defaults of 0
    /// and Simple apply only to instances built elsewhere.
    /// </summary>
    public class DenoiseClass : ControlParameter
    {
        public int Strength = 0;
        public DenoiseControl.DenoiseMode Mode = DenoiseControl.DenoiseMode.Simple;
    }

    /// <summary>
    /// These defaults (kernel 151, strength 0.6, percentiles 1.0 and 99.8, scale 0.7 to 1.3) apply
    /// only to instances not built by FromControl, which sets every field.
    /// </summary>
    public class ShadingIntensityClass : ControlParameter
    {
        public bool ShadingEnabled = true;
        public int BlurKernelSize = 151;
        public double ShadingStrength = 0.6;
        public double PercentileLow = 1.0;
        public double PercentileHigh = 99.8;
        public double MinScale = 0.7;
        public double MaxScale = 1.3;
    }
    /// <summary>
    /// FromControl copies each field here from the brightness control one to one.
    /// </summary>
    public class BrightnessClass : ControlParameter
    {
        public int BrightnessLevel = 0;
        public bool EqualizeHistogram = false;
        public bool Normalize = false;
        public double NormaliseClipPercent = 0.5;
        public bool NormalizeToRange = false;
        public int RangeMin = 0;
        public int RangeMax = 200;
        public bool ExposureEnabled = false;
        public double ExposureEv = 0;
        public bool GrayOnly = false;
    }

    /// <summary>
    /// Background/Foreground separation parameters.
    /// Stores settings for the BGFGSeparationControl.
    /// </summary>
    internal class BGFGSeparationClass : ControlParameter
    {
        /// <summary>
        /// Enables BG/FG separation.
        /// </summary>
        public bool Enable = true;

        /// <summary>
        /// Uses Otsu auto threshold on blurred grayscale image.
        /// </summary>
        public bool UseOtsu = false;

        /// <summary>
        /// Uses adaptive threshold on blurred grayscale image.
        /// </summary>
        public bool UseAdaptive = false;

        /// <summary>
        /// Manual threshold in range 0-255.
        /// </summary>
        public int Threshold = 30;

        /// <summary>
        /// Inverts the resulting mask.
        /// </summary>
        public bool InvertMask = false;

        /// <summary>
        /// Settable property with no initializer, so it is 0 unless FromControl copies the
        /// control's value into it.
        /// </summary>
        public int DipFillDepth { get; set; }

        /// <summary>
        /// If true, uses division correction.
        /// If false, uses subtraction correction.
        /// </summary>
        public bool IlluminationUseDivide { get; set; } = true;

        /// <summary>
        /// Sigma for estimating broad illumination background.
        /// Larger value = broader illumination estimate.
        /// </summary>
        public int IlluminationSigma { get; set; }

        /// <summary>
        /// Gaussian blur sigma before mask generation.
        /// Higher values reduce noise and produce smoother masks.
        /// </summary>
        public int BlurSigma = 0;

        /// <summary>
        /// Number of morphological opening iterations.
        /// Helps remove small noise speckles.
        /// </summary>
        public int MorphOpenIterations = 0;

        /// <summary>
        /// Number of morphological closing iterations.
        /// Helps fill small gaps inside the object.
        /// </summary>
        public int MorphCloseIterations = 0;

        /// <summary>
        /// Keeps only the largest connected foreground component.
        /// </summary>
        public bool KeepLargestComponent = false;

        /// <summary>
        /// Sigma used to slightly feather/soften the final mask.
        /// </summary>
        public int FeatherSigma = 0;

        /// <summary>
        /// If true, background becomes black.
        /// </summary>
        public bool SetBackgroundToBlack = true;
    }

    /// <summary>
    /// Holds a single contrast level, which is 0 unless FromControl copies it from the contrast
    /// control.
    /// </summary>
    public class ContrastClass : ControlParameter
    {
        public double ContrastLevel = 0;
    }

    /// <summary>
    /// The colour map name defaults to "None". FromControl replaces it with the control's selection
    /// string as it is.
    /// </summary>
    public class LUTClass : ControlParameter
    {
        public bool IsInverted = false;
        public string SelectedColourMap = "None";
    }

    /// <summary>
    /// Resize defaults to 1 alongside a false IsResized flag. FromControl copies both straight from
    /// the control without checking them.
    /// </summary>
    public class ImageDimensionsClass : ControlParameter
    {
        public double Resize = 1;
        public bool IsResized = false;
    }

    /// <summary>
    /// Flat-field correction starts off with a strength of 1. FromControl copies both values from
    /// the control.
    /// </summary>
    public class FlatFieldClass : ControlParameter
    {
        public bool ApplyFlatField = false;
        public double Strength = 1;
    }

    /// <summary>
    /// Defaults are off, a tile grid of 3 and a clip limit of 1.0. FromControl copies all three
    /// from the CLAHE control.
    /// </summary>
    public class CLAHEClass : ControlParameter
    {
        public bool EnableCLAHE = false;
        public int TileGridSize = 3;
        public double ClipLimit = 1.0;
    }
    /// <summary>
    /// No field has an initializer, so a ThresholdClass created directly holds false, 0 and the
    /// enum's zero value. FromControl fills every field from the object that
    /// ThresholdControl.BuildParams returns.
    /// </summary>
    public class ThresholdClass : ControlParameter
    {
        public bool UseThresholding;
        public int LowerThreshold;
        public int UpperThreshold;
        public bool Invert;

        public bool UseOtsu;
        public double OtsuBlend;

        public bool PreBlur;
        public int PreBlurKsize;

        public SegmentationOutputMode OutputMode;

        public bool MorphOpen;
        public bool MorphClose;
        public int MorphKsize;
        public int MorphIterations;

        public bool RemoveSmallObjects;
        public int MinArea;

        public bool FillHoles;
    }

    /// <summary>
    /// When HasMask is false, which FromControl returns for a missing or empty mask, Width and
    /// Height stay 0, MaskFloat01Centered stays null and Strength keeps its default of 1.
    /// </summary>
    public class FFTClass : ControlParameter
    {
        public bool HasMask;
        public int Width;
        public int Height;

        // Mask floats aligned to FFT array, fftshifted (centered), 0..1.
        public float[] MaskFloat01Centered;
        /// <summary>
        /// Filled from TryGetFftStrength, so it is 1.0 whenever the control offers no readable
        /// numeric strength.
        /// </summary>
        public double Strength = 1;
    }
    /// <summary>
    /// Simple holder for histogram black/white point levels.
    /// </summary>
    public class LevelClass : ControlParameter
    {
        /// <summary>
        /// FromControl truncates the black and white slider values to int, so 12.7 becomes 12,
        /// while the midtone keeps its double value.
        /// </summary>
        public int Black = 0;
        public double Middle = 0;
        public int White = 0;
    }
    /// <summary>
    /// Base class for all control parameters.
    /// </summary>
    public abstract class ControlParameter
    {
        /// <summary>
        /// Main factory: converts UI controls into parameter snapshots.
        /// </summary>
        public static ControlParameter FromControl(object control)
        {
            // Each branch is a type test followed by a return, so the first matching type decides
            // which snapshot is built and the later branches are not reached.
            if (control is BrightnessControl brightness)
            {
                return new BrightnessClass
                {
                    BrightnessLevel = brightness.BrightnessLevel,
                    EqualizeHistogram = brightness.EqualizeHistogram,
                    Normalize = brightness.Normalize,
                    NormaliseClipPercent = brightness.NormaliseClipPercent,
                    NormalizeToRange = brightness.NormalizeToRange,
                    RangeMin = brightness.RangeMin,
                    RangeMax = brightness.RangeMax,
                    GrayOnly = brightness.GrayOnly,
                    ExposureEnabled = brightness.ExposureEnabled,
                    ExposureEv = brightness.ExposureEv
                };
            }
            // ShadingStrength is read from the control's slider only while shading is enabled. A
            // disabled control yields a strength of 0 alongside ShadingEnabled false.
            if (control is ShadingIntensityControl sic)
            {
                return new ShadingIntensityClass
                {
                    ShadingEnabled = sic.ShadingEnabled,
                    BlurKernelSize = sic.BlurKernelSize,
                    ShadingStrength = sic.ShadingEnabled ? sic.sldStrength.Value : 0,
                    PercentileLow = sic.PercentileLow,
                    PercentileHigh = sic.PercentileHigh,
                    MinScale = sic.MinScale,
                    MaxScale = sic.MaxScale
                };
            }

            // Enable is always written as true here, whatever the control shows. The other
            // settings, including the three property-backed ones, are copied directly.
            if (control is BGFGSeparationControl bgfg)
            {
                return new BGFGSeparationClass
                {
                    Enable = true,
                    UseOtsu = bgfg.UseOtsu,
                    UseAdaptive = bgfg.UseAdaptive,
                    Threshold = bgfg.Threshold,
                    InvertMask = bgfg.InvertMask,
                    BlurSigma = bgfg.BlurSigma,
                    MorphOpenIterations = bgfg.MorphOpenIterations,
                    MorphCloseIterations = bgfg.MorphCloseIterations,
                    KeepLargestComponent = bgfg.KeepLargestComponent,
                    FeatherSigma = bgfg.FeatherSigma,
                    SetBackgroundToBlack = bgfg.SetBackgroundToBlack,
                    DipFillDepth = bgfg.DipFillDepth,
                    IlluminationUseDivide = bgfg.IlluminationUseDivide,
                    IlluminationSigma = bgfg.IlluminationSigma
                };
            }

            if (control is LookupTableControl lut)
            {
                return new LUTClass()
                {
                    SelectedColourMap = lut.SelectedColorMap,
                    IsInverted = lut.IsInverted
                };
            }
            if (control is ImageDimensions dims)
            {
                return new ImageDimensionsClass()
                {
                    IsResized = dims.IsResized,
                    Resize = dims.Resize
                };
            }
            if (control is FlatFieldCorrectionControl flatField)
            {
                return new FlatFieldClass()
                {
                    ApplyFlatField = flatField.ApplyFlatField,
                    Strength = flatField.Strength
                };
            }
            if (control is ContrastControl contrast)
            {
                return new ContrastClass()
                {
                    ContrastLevel = contrast.ContrastLevel
                };
            }
            if (control is CLAHEControl clahe)
            {
                return new CLAHEClass()
                {
                    TileGridSize = clahe.TileGridSize,
                    ClipLimit = clahe.ClipLimit,
                    EnableCLAHE = clahe.EnableCLAHE
                };

            }
            if (control is ThresholdControl t)
            {
                // Use the SAME public path the UI uses to build params
                var p = t.BuildParams();

                return new ThresholdClass
                {
                    UseThresholding = p.UseThresholding,

                    LowerThreshold = p.LowerThreshold,
                    UpperThreshold = p.UpperThreshold,
                    Invert = p.Invert,

                    UseOtsu = p.UseOtsu,
                    OtsuBlend = p.OtsuBlend,

                    PreBlur = p.PreBlur,
                    PreBlurKsize = p.PreBlurKsize,

                    OutputMode = p.OutputMode,

                    MorphOpen = p.MorphOpen,
                    MorphClose = p.MorphClose,
                    MorphKsize = p.MorphKsize,
                    MorphIterations = p.MorphIterations,

                    RemoveSmallObjects = p.RemoveSmallObjects,
                    MinArea = p.MinArea,

                    FillHoles = p.FillHoles
                };
            }
            if (control is LevelsControl levels)
            {
                return new LevelClass
                {
                    Black = (int)levels.BlackPointSlider.Value,
                    Middle = levels.MidtoneSlider.Value,
                    White = (int)levels.WhitePointSlider.Value
                };
            }
            // The Mat clone is disposed when this block exits, including on the early return
            // below.
            if (control is FFTControl fft)
            {
                // Clone mask (prevents later UI edits changing what pipeline uses)
                using (Mat cloned = fft.GetMaskFloat01CenteredClone())
                {
                    // A null or empty clone still yields an FFTClass, with HasMask false and no
                    // data, so the result identifies an FFT step rather than being null.
                    if (cloned == null || cloned.IsEmpty)
                        return new FFTClass { HasMask = false };

                    // Ensure CV_32F for marshalling
                    using (Mat f32 = new Mat())
                    {
                        // Converting to 32-bit float with scale 1 and offset 0 keeps each value as
                        // it is while giving every element the four-byte size that the float array
                        // copy reads.
                        cloned.ConvertTo(f32, Emgu.CV.CvEnum.DepthType.Cv32F, 1.0, 0.0);

                        int w = f32.Cols;
                        int h = f32.Rows;

                        // The buffer holds Cols × Rows floats read in row order from the start of
                        // the data pointer, so a 512×512 mask gives 262,144 values. As a managed
                        // copy, it stays valid after both Mats are disposed.
                        var buf = new float[w * h];
                        System.Runtime.InteropServices.Marshal.Copy(f32.DataPointer, buf, 0, buf.Length);

                        return new FFTClass
                        {
                            HasMask = true,
                            Width = w,
                            Height = h,
                            MaskFloat01Centered = buf,
                            Strength = TryGetFftStrength(fft)
                        };
                    }
                }
            }

            // DeconvolutionClass is filled the same way, with each deconvolution setting copied
            // straight from the control.
            if (control is DeconvolutionControl deconvolutionControl)
            {
                return new DeconvolutionClass
                {
                    Enabled = deconvolutionControl.Enabled,

                    Strength = deconvolutionControl.Strength,
                    Method = deconvolutionControl.Method,

                    PsfMode = deconvolutionControl.PsfMode,
                    PsfSize = deconvolutionControl.PsfSize,
                    Sigma = deconvolutionControl.Sigma,
                    Radius = deconvolutionControl.Radius,
                    NormalizePsf = deconvolutionControl.NormalizePsf,

                    Iterations = deconvolutionControl.Iterations,
                    StepSize = deconvolutionControl.StepSize,
                    RegularizationLambda = deconvolutionControl.RegularizationLambda,
                    MatchInputBrightness = deconvolutionControl.MatchInputBrightness,
                    OutputGamma = deconvolutionControl.OutputGamma,

                    Denoising = deconvolutionControl.Denoising,
                    DenoiseStrength = deconvolutionControl.DenoiseStrength,

                    EnableClahe = deconvolutionControl.EnableClahe,
                    ClaheClipLimit = deconvolutionControl.ClaheClipLimit,
                    ClaheTileGridSize = deconvolutionControl.ClaheTileGridSize,

                    MicroContrastAmount = deconvolutionControl.MicroContrastAmount,
                    ClampOutput = deconvolutionControl.ClampOutput
                };
            }

            if (control is DenoiseControl d)
            {
              return new DenoiseClass()
                {
                    Strength = d.Strength,
                    Mode = d.Mode
              };
            }
            // A control of any other type, or a null argument, fails every type test and produces
            // null here, so callers must handle a missing snapshot.
            return null;
        }

        /// <summary>
        /// Reads the FFT control's strength through reflection. It first looks for a public
        /// Strength property, then for a StrengthSlider property whose object has a Value property,
        /// and converts a double, float, int or decimal result to double. A null control, a missing
        /// property or any other value type falls through to 1.0. Any exception thrown by
        /// reflection or by the getters is swallowed and gives the same 1.0.
        /// </summary>
        public static double TryGetFftStrength(ImageProcessingPipeline.Controls.FFTControl fftControl)
        {
            if (fftControl == null) return 1.0;

            try
            {
                // 1) Direct property: Strength
                var p = fftControl.GetType().GetProperty("Strength");
                if (p != null)
                {
                    var v = p.GetValue(fftControl);

                    // A boxed value matches only its exact type, so a Strength of type long or
                    // short fails all four tests and the lookup moves on to the slider.
                    if (v is double d) return d;
                    if (v is float f) return f;
                    if (v is int i) return i;
                    if (v is decimal m) return (double)m;
                }

                // 2) Nested slider: StrengthSlider.Value
                var sp = fftControl.GetType().GetProperty("StrengthSlider");
                if (sp != null)
                {
                    var slider = sp.GetValue(fftControl);
                    if (slider != null)
                    {
                        var vp = slider.GetType().GetProperty("Value");
                        if (vp != null)
                        {
                            var sv = vp.GetValue(slider);

                            if (sv is double sd) return sd;
                            if (sv is float sf) return sf;
                            if (sv is int si) return si;
                            if (sv is decimal sm) return (double)sm;
                        }
                    }
                }
            }
            catch { }

            // 3) Fallback
            return 1.0;
        }
    }
}
