using OxyPlot;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageProcessingPipeline.Controls
{
    /// <summary>
    /// Uneven-lighting correction settings: shading toggle, blur kernel size of the
    /// background estimate, percentile clip endpoints and correction strength.
    /// </summary>
    public partial class ShadingIntensityControl : UserControl
    {
        public int ControlID { get; set; }

        public event EventHandler RemoveRequested;
        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        // Division enabled.
        public bool ShadingEnabled => chxShading.IsChecked == true;

        // Blur-kernel slider is [0,1]; map exponentially to a wide odd kernel.
        public int BlurKernelSize
        {
            get
            {
                double t = sldShading.Value;
                // t runs 0..1 from the slider, so k grows by 8x: t=0 gives 51, t=0.5 gives
                // 51*2.83=144, t=1 gives 408.
                int k = (int)(51.0 * Math.Pow(8.0, t)); // 51 .. 408
                // An odd size keeps a centre pixel for the kernel, e.g. 144 becomes 145.
                if ((k & 1) == 0) k++;                  // force odd
                // The clamp keeps k within 51..401, so t=1 gives 408, then 409, then 401.
                return Math.Max(51, Math.Min(401, k));  // cap at 401
            }
        }

        // Sliders set the percentile clip endpoints.
        public double PercentileLow => sldPLo.Value;
        public double PercentileHigh => sldPHi.Value;

        // Scale is clamped to [MinScale, MaxScale]; strength slider sets +-50%.
        public double MinScale => 1.0 - 0.5 * sldStrength.Value;
        /// <summary>
        /// Strength 0 gives [1,1], so no scaling; strength 1 gives [0.5,1.5].
        /// </summary>
        public double MaxScale => 1.0 + 0.5 * sldStrength.Value;

        public ShadingIntensityControl(int id)
        {
            InitializeComponent();
            ControlID = id;
        }

        private void LiveChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Raised on every slider tick, including keyboard changes, so handlers must cope with
            // frequent calls.
            AdjustmentChanged?.Invoke(this, ControlID);
        }
        private void Commit(object sender, MouseButtonEventArgs e)
        {
            // The commit fires only on mouse release; a keyboard change raises the live event
            // alone.
            ManipulationComplete?.Invoke(this, ControlID);
        }
        private void Any_Click(object sender, RoutedEventArgs e)
        {
            // A checkbox toggle is a live change and a commit at once, so both events fire in this
            // order.
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveUp?.Invoke(this, EventArgs.Empty);
        private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveDown?.Invoke(this, EventArgs.Empty);
    }
}
