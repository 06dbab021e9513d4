/*
 * Denoise and deconvolution choices, with the same members as DenoiseMethodUi and DeconvMethod.
 */
namespace Volume_Pipeline_Creator
{
    public enum DenoiseMethod { None, Simple, Advanced }
    public enum DeconvolutionMethod { RichardsonLucy, IterativeWiener }
}
