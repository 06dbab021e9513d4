using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Globalization;

namespace ImageProcessingPipeline.Controls
{
    public partial class BrightnessControl : UserControl
    {
        public event EventHandler RemoveRequested;

        public int ControlID { get; set; }

        /// <summary>
        /// The integer argument is the control's ID, not the brightness; handlers must read the
        /// values back from the panel's properties.
        /// </summary>
        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;

        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        /// <summary>
        /// Initializes a new instance of the BrightnessControl
        /// </summary>
        public BrightnessControl(int id)
        {
            InitializeComponent();
            ControlID = id; // Set the ID

            // The null checks only matter if a named element is missing from the XAML; after
            // InitializeComponent the fields are set.
            if (updnBrightness != null)
            {
                // The XAML gives this UpDown no initial Value, so it is set here to match the
                // slider's default of 0.
                updnBrightness.Value = 0.0;
                updnBrightness.LostFocus += UpDown_LostFocus_Commit;
                updnBrightness.PreviewKeyDown += UpDown_PreviewKeyDown_CommitOnEnter;
            }
            if (updnNormClip != null)
            {
                updnNormClip.LostFocus += UpDown_LostFocus_Commit;
                updnNormClip.PreviewKeyDown += UpDown_PreviewKeyDown_CommitOnEnter;
            }
            if (updnRangeMin != null)
            {
                updnRangeMin.LostFocus += UpDown_LostFocus_Commit;
                updnRangeMin.PreviewKeyDown += UpDown_PreviewKeyDown_CommitOnEnter;
            }
            if (updnRangeMax != null)
            {
                updnRangeMax.LostFocus += UpDown_LostFocus_Commit;
                updnRangeMax.PreviewKeyDown += UpDown_PreviewKeyDown_CommitOnEnter;
            }
            if (txtExposureEv != null) txtExposureEv.Text = "0.0";
        }

        /// <summary>
        /// Gets whether histogram equalization is enabled
        /// </summary>
        public bool EqualizeHistogram => chxEqHist.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Gets whether normalization is enabled
        /// </summary>
        public bool Normalize => chxNormalize.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Gets whether the gray-only option is enabled
        /// </summary>
        public bool GrayOnly => chxGrayOnly.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Gets whether normalization is to a range
        /// </summary>
        public bool NormalizeToRange => chxNormalizeToRange.IsChecked.GetValueOrDefault();

        /// <summary> Whether EV exposure is enabled </summary>
        public bool ExposureEnabled => chxExposure.IsChecked.GetValueOrDefault();

        /// <summary>Exposure in EV (stops), -4..+4</summary>
        public double ExposureEv => sldExposureEv != null ? sldExposureEv.Value : 0.0;

        /// <summary>
        /// Gets the lower bound for normalization when NormalizeToRange is enabled
        /// </summary>
        public int RangeMin
        {
            get
            {
                try
                {
                    // An UpDown cleared to empty yields 0 instead of throwing; 0 also matches the
                    // XAML default.
                    if (updnRangeMin == null || !updnRangeMin.Value.HasValue) return 0;
                    return Convert.ToInt32(updnRangeMin.Value);
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Gets the upper bound for normalization when NormalizeToRange is enabled
        /// </summary>
        public int RangeMax
        {
            get
            {
                try
                {
                    // The fallback 200 matches the XAML default for the upper bound. No check
                    // keeps RangeMin at or below RangeMax.
                    if (updnRangeMax == null || !updnRangeMax.Value.HasValue) return 200;
                    return Convert.ToInt32(updnRangeMax.Value);
                }
                catch { return 200; }
            }
        }

        /// <summary>
        /// Gets the percentage to clip when normalizing (0..50)
        /// </summary>
        public double NormaliseClipPercent
        {
            get
            {
                try
                {
                    // The fallback 0.5 matches the XAML default of the clip UpDown.
                    if (updnNormClip == null || !updnNormClip.Value.HasValue) return 0.5;
                    return Convert.ToDouble(updnNormClip.Value);
                }
                catch { return 0.5; }
            }
        }

        /// <summary>
        /// Gets the current brightness level
        /// </summary>
        public int BrightnessLevel => (int)(BrightnessSlider != null ? BrightnessSlider.Value : 0);

        /// <summary>
        /// Event handler for the brightness slider's value change
        /// </summary>
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            //Update the UpDown control's value when the slider changes
            if (updnBrightness != null)
            {
                try
                {
                    // Setting the UpDown doesn't echo back to the slider, since the UpDown has no
                    // ValueChanged handler; syncing back happens only on lost focus or Enter.
                    updnBrightness.Value = (int)e.NewValue;
                }
                catch { /* ignore if UpDown isn't ready */ }
            }

            AdjustmentChanged?.Invoke(this, ControlID);
        }

        /// <summary>
        /// Event handler for the brightness slider's mouse up event (drag end, click)
        /// </summary>
        private void BrightnessSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        /// <summary>
        /// EV slider live value label (shows float) and notify preview
        /// </summary>
        private void sldExposureEv_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Invariant culture keeps the decimal point fixed whatever the user's locale.
            if (txtExposureEv != null) txtExposureEv.Text = e.NewValue.ToString("0.0", CultureInfo.InvariantCulture);
            AdjustmentChanged?.Invoke(this, ControlID);
        }

        /// <summary>
        /// EV slider commit on mouse up
        /// </summary>
        private void sldExposureEv_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void chxExposure_Click(object sender, RoutedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void UpDown_LostFocus_Commit(object sender, RoutedEventArgs e)
        {
            //If the brightness UpDown was edited, sync the slider first
            if (sender == updnBrightness && updnBrightness != null && updnBrightness.Value.HasValue && BrightnessSlider != null)
            {
                // Setting the slider raises its ValueChanged, which previews once; the two calls
                // below then preview again and commit.
                BrightnessSlider.Value = Convert.ToDouble(updnBrightness.Value);
            }

            // Raise both events so the pipeline updates and commits an undo state
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        /// <summary>
        /// When user presses Enter in a numeric UpDown, immediate commit behavior.
        /// </summary>
        private void UpDown_PreviewKeyDown_CommitOnEnter(object sender, KeyEventArgs e)
        {
            // Only the main Return key is matched; Key.Return and Key.Enter are the same value in
            // WPF.
            if (e.Key == Key.Return)
            {
                // A null RoutedEventArgs is passed; the commit handler never reads it. Marking the
                // key handled stops the UpDown from also processing Enter.
                UpDown_LostFocus_Commit(sender, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Event handler for the remove button
        /// </summary>
        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Event handler for the histogram equalization checkbox
        /// </summary>
        private void chxEqHist_Click(object sender, RoutedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
            
        }

        private void chxNormalize_Click(object sender, RoutedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void chxNormalizeToRange_Click(object sender, RoutedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void chxGrayOnly_Click(object sender, RoutedEventArgs e)
        {
            AdjustmentChanged?.Invoke(this, ControlID);
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e) { MoveDown?.Invoke(this, EventArgs.Empty); }
        private void MoveUp_Click(object sender, RoutedEventArgs e) { MoveUp?.Invoke(this, EventArgs.Empty); }

    }
}
