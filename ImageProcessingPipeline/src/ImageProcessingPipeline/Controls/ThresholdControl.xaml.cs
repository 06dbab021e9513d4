/*
 * Collects threshold, Otsu, pre-blur, morphology and small-object settings and reports them as
 * ThresholdParameters built fresh by BuildParams. Slider changes raise AdjustmentChanged for live
 * preview, and slider mouse-up raises ManipulationComplete. Checkbox clicks and combo selection
 * changes raise both. Slider positions between 0 and 1 are mapped to odd kernel sizes and to a
 * minimum area in pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageProcessingPipeline.Controls
{
    public partial class ThresholdControl : UserControl
    {
        public event EventHandler RemoveRequested;
        public event EventHandler<ThresholdParameters> AdjustmentChanged;      
        public event EventHandler<ThresholdParameters> ManipulationComplete;   

        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        public int ControlID { get; set; }

        public ThresholdControl(int id)
        {
            InitializeComponent();
            ControlID = id;
            // Any event raised by this assignment reaches no subscriber, since the host can only
            // attach handlers after the constructor returns.
            cmbOutput.SelectedIndex = 1;
        }

        private void LiveChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            AdjustmentChanged?.Invoke(this, BuildParams());  // live preview
        }
        private void Commit(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, BuildParams()); // history
        }
        private void Any_Click(object sender, RoutedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, BuildParams());
            // BuildParams runs twice, so the two events receive separate but equal objects.
            ManipulationComplete?.Invoke(this, BuildParams());
        }
        private void Any_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, BuildParams());
            ManipulationComplete?.Invoke(this, BuildParams());
        }

        public ThresholdParameters BuildParams()
        {
            int lower = (int)Math.Round(sldLower.Value);
            int upper = (int)Math.Round(sldUpper.Value);
            // Keeps the band non-empty: lower 120 and upper 90 become 120 and 120, so the lower
            // slider wins.
            if (lower > upper) upper = lower;

            // OutputMode clamps the combo index to 0..2, so no selection (-1) maps to mode 0.
            return new ThresholdParameters
            {
                UseThresholding = chxEnable.IsChecked == true,
                LowerThreshold = lower,
                UpperThreshold = upper,
                Invert = chxInvert.IsChecked == true,

                UseOtsu = chxOtsu.IsChecked == true,
                OtsuBlend = sldOtsuBlend.Value,

                PreBlur = chxPreBlur.IsChecked == true,
                PreBlurKsize = BlurKFromSlider(sldBlur.Value),

                OutputMode = (SegmentationOutputMode)Math.Max(0, Math.Min(2, cmbOutput.SelectedIndex)),

                MorphOpen = chxOpen.IsChecked == true,
                MorphClose = chxClose.IsChecked == true,
                MorphKsize = MorphKFromSlider(sldMorphK.Value),
                MorphIterations = (int)Math.Round(sldMorphIter.Value),

                RemoveSmallObjects = chxMinArea.IsChecked == true,
                MinArea = MinAreaFromSlider(sldMinArea.Value),
                FillHoles = chxFillHoles.IsChecked == true
            };
        }

        private int BlurKFromSlider(double t) // 3, 5, 7...31
        {
            // With t in 0..1: t = 0.25 gives 3 + 7 = 10, bumped to 11; t = 0.5 gives 17.
            var k = 3 + (int)Math.Round(t * 28);    // [3..31]
            if ((k & 1) == 0) k++;                  // force odd
            // The clamp catches t outside 0..1, where the odd bump could reach 33.
            return Math.Max(3, Math.Min(31, k));
        }
        private int MorphKFromSlider(double t) // 1..~51 odd
        {
            // t = 0.5 gives 1 + 25 = 26, bumped to 27; t = 1 gives 51.
            var k = 1 + (int)Math.Round(t * 50);    // [1..51]
            if ((k & 1) == 0) k++;                  // force odd
            return Math.Max(1, Math.Min(51, k));
        }
        private int MinAreaFromSlider(double t) // 0..~20000 px
        {
            // The quadratic gives fine steps near zero: t = 0.1 gives 200 px, 0.5 gives 5000 and
            // 1.0 gives 20000.
            double px = t * t * 20000.0;
            return (int)Math.Round(px);
        }


        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e) { RemoveRequested?.Invoke(this, EventArgs.Empty); }
        private void MoveUp_Click(object sender, RoutedEventArgs e) { MoveUp?.Invoke(this, EventArgs.Empty); }
        private void MoveDown_Click(object sender, RoutedEventArgs e) { MoveDown?.Invoke(this, EventArgs.Empty); }
    }
}
