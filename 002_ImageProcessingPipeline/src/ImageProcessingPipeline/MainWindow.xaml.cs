using Emgu.CV;
using Emgu.CV.Structure;
using ImageProcessingPipeline.Controls;
using Syncfusion.Windows.Shared;

namespace ImageProcessingPipeline
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Snapshot of the DeconvolutionControl, read by ImageProcessing.ApplyDeconvolution.
        /// </summary>
        public class DeconvolutionClass : ControlParameter
        {
            public bool Enabled;
            public double Strength = 1.0;
            public DeconvMethod Method = DeconvMethod.RichardsonLucy;
            public PsfMode PsfMode = PsfMode.Gaussian;
            public int PsfSize = 9;
            public double Sigma = 1.8;
            public double Radius = 5.0;
            public bool NormalizePsf;
            public int Iterations = 15;
            public double StepSize = 0.15;
            public double RegularizationLambda = 0.01;
            public bool MatchInputBrightness;
            public double OutputGamma = 1.0;
            public DenoiseMethodUi Denoising = DenoiseMethodUi.Simple;
            public double DenoiseStrength = 8.0;
            public bool EnableClahe;
            public double ClaheClipLimit = 2.5;
            public int ClaheTileGridSize = 8;
            public double MicroContrastAmount;
            public bool ClampOutput;
        }

        /// <summary>
        /// The gray level (0..255) below which the given percentile (0..100) of the image's pixels lie.
        /// </summary>
        public static double PercentileGrayWhole(Image<Gray, byte> img, double percentile)
        {
            var histogram = new long[256];
            byte[,,] data = img.Data;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                    histogram[data[y, x, 0]]++;

            long total = (long)img.Width * img.Height;
            double target = total * System.Math.Max(0.0, System.Math.Min(100.0, percentile)) / 100.0;
            long count = 0;
            for (int level = 0; level < 256; level++)
            {
                count += histogram[level];
                if (count >= target && count > 0) return level;
            }
            return 255;
        }
    }
}
