/*
 * Carries threshold-segmentation settings as plain properties. No property checks its value or its
 * relation to another, so LowerThreshold may exceed UpperThreshold, and a new instance has every
 * flag false and every number zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ImageProcessingPipeline.Controls
{
    public class ThresholdParameters
    {
        public bool UseThresholding { get; set; }
        public int LowerThreshold { get; set; }
        public int UpperThreshold { get; set; }
        public bool Invert { get; set; }
        public bool UseOtsu { get; set; }
        public double OtsuBlend { get; set; }
        public bool PreBlur { get; set; }
        public int PreBlurKsize { get; set; }
        public SegmentationOutputMode OutputMode { get; set; }
        public bool MorphOpen { get; set; }
        public bool MorphClose { get; set; }
        public int MorphKsize { get; set; }
        public int MorphIterations { get; set; }
        public bool RemoveSmallObjects { get; set; }
        public int MinArea { get; set; }
        public bool FillHoles { get; set; }
    }
}
