/*
 * Option sets for pipeline UI controls: deconvolution presets and methods, denoising levels, PSF
 * sources and segmentation output formats.
 */
namespace ImageProcessingPipeline.Controls
{
    public enum DeconvPreset
    {
        Custom,
        BalancedDetail,
        Gentle,
        Strong
    }

    public enum DenoiseMethodUi { None, Simple, Advanced }
    public enum DeconvMethod { RichardsonLucy, IterativeWiener }
    public enum PsfMode { External, Gaussian, Disk }

    public enum SegmentationOutputMode
    {
        BinaryMask,
        MultiplyMaskWithImage,
        MaskOnly255
    }
}
