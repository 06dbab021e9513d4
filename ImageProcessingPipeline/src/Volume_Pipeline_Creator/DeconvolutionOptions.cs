/*
 * Groups deconvolution and post-processing settings into one mutable object whose property
 * initializers supply the defaults, with no validation or behaviour of its own.
 */
using BitMiracle.LibTiff.Classic;
using Emgu.CV;
using Emgu.CV.CvEnum;
using System.Windows;

namespace Volume_Pipeline_Creator
{
    public class DeconvolutionOptions
    {
        public DeconvolutionMethod Method { get; set; } = DeconvolutionMethod.RichardsonLucy;
        /// <summary>
        /// None of the numeric values is range-checked here, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        public int Iterations { get; set; } = 10;

        // PSF settings
        public int PsfSize { get; set; } = 9;
        public double PsfSigma { get; set; } = 2.0;

        // Regularization
        public double Epsilon { get; set; } = 1e-6;

        // Output
        public bool MatchInputBrightness { get; set; } = true;
        public double OutputGamma { get; set; } = 1.0;
        /// <summary>
        /// Each new instance starts with Simple denoising at strength 8 and CLAHE enabled; assign
        /// these after construction to change them.
        /// </summary>
        public DenoiseMethod Denoising { get; set; } = DenoiseMethod.Simple;
        public double DenoiseStrength { get; set; } = 8;
        public bool EnableClahe { get; set; } = true;
        public double ClaheClipLimit { get; set; } = 2.5;
        public int ClaheTileGridSize { get; set; } = 8;
        public double MicroContrastAmount { get; set; } = 0.5;
        public double StepSize { get; set; } = 0.15;
        public double RegularizationLambda { get; set; } = 0.01;
    }
}
