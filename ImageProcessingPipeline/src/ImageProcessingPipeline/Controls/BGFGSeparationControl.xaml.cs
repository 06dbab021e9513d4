using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageProcessingPipeline.Controls
{
    /// <summary>
    /// Background/foreground separation settings. The panel only holds values; the snapshot is
    /// taken by ControlParameter.FromControl and applied by ImageProcessing.ApplyBGFGSeparation.
    /// </summary>
    public partial class BGFGSeparationControl : UserControl
    {
        public event EventHandler RemoveRequested;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        public int ControlID { get; set; }

        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;

        // Set once InitializeComponent is done, so handlers raised by the XAML values are ignored.
        private bool _ready;

        public BGFGSeparationControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;
            _ready = true;
        }

        public bool UseOtsu => chxOtsu.IsChecked == true;

        /// <summary>
        /// Adaptive is checked first by the threshold code, so it wins over Otsu.
        /// </summary>
        public bool UseAdaptive => chxAdaptive.IsChecked == true;

        /// <summary>
        /// Manual threshold 0..255; unused while Otsu or Adaptive is on.
        /// </summary>
        public int Threshold => (int)Math.Round(sldThreshold.Value);

        public bool InvertMask => chxInvert.IsChecked == true;

        /// <summary>
        /// Gaussian sigma before thresholding; 0 = off. The kernel is 6 * sigma + 1.
        /// </summary>
        public int BlurSigma => (int)Math.Round(sldBlurSigma.Value);

        public int MorphOpenIterations => (int)Math.Round(sldMorphOpen.Value);

        public int MorphCloseIterations => (int)Math.Round(sldMorphClose.Value);

        public bool KeepLargestComponent => chxKeepLargest.IsChecked == true;

        /// <summary>
        /// Sigma that softens the mask edge; 0 = hard 0/1 mask.
        /// </summary>
        public int FeatherSigma => (int)Math.Round(sldFeatherSigma.Value);

        /// <summary>
        /// True: background black. False: background white.
        /// </summary>
        public bool SetBackgroundToBlack => chxBackgroundBlack.IsChecked == true;

        /// <summary>
        /// Gray levels added before a second threshold whose result is OR-ed into the mask;
        /// 0 = off.
        /// </summary>
        public int DipFillDepth => (int)Math.Round(sldDipFillDepth.Value);

        /// <summary>
        /// True: divide by the illumination estimate. False: subtract it.
        /// </summary>
        public bool IlluminationUseDivide => chxIlluminationDivide.IsChecked == true;

        /// <summary>
        /// Sigma of the broad illumination estimate; 0 = no illumination correction.
        /// </summary>
        public int IlluminationSigma => (int)Math.Round(sldIlluminationSigma.Value);

        private void LiveChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_ready)
            {
                return;
            }
            // A slider move only previews; the commit comes on mouse-up.
            AdjustmentChanged?.Invoke(this, ControlID);
        }

        private void Commit(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void Any_Click(object sender, RoutedEventArgs e)
        {
            // A click has no drag phase, so it is both a preview and a committed step.
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }
    }
}
