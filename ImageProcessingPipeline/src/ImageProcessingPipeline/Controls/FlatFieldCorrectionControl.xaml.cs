/*
 * Holds the settings of a flat-field correction step: whether to apply it, where the flat comes
 * from and how strong it is. These settings are exposed as read-only properties that only the
 * control's own UI handlers change. Every settings change raises AdjustmentChanged with
 * EventArgs.Empty, so listeners identify the control through the sender and read Mode,
 * ApplyFlatField and Strength from it. The load, create, remove and reorder buttons only raise
 * events, leaving the work to subscribers. SetIlluminationPreview is the one inbound call, and it
 * shows an image supplied from outside.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageProcessingPipeline.Controls
{
    public enum FlatFieldMode
    {
        LoadedFlat,
        PerSliceEstimate,
        StackEstimate
    }

    public partial class FlatFieldCorrectionControl : UserControl
    {
        public event EventHandler RemoveRequested;
        public event EventHandler AdjustmentChanged;
        public event EventHandler LoadFlatField;
        public event EventHandler CreateFlatField;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        public event EventHandler ManipulationComplete;

        private void RaiseManipulationComplete()
        {
            ManipulationComplete?.Invoke(this, EventArgs.Empty);
        }

        public int ControlID { get; private set; }

        /// <summary>
        /// Starts false and follows the checkbox only after the checkbox is clicked.
        /// </summary>
        public bool ApplyFlatField { get; private set; }

        public FlatFieldMode Mode { get; private set; } = FlatFieldMode.LoadedFlat;

        /// <summary>
        /// Stays at 0.6 until the first mouse release on the strength slider, even if the slider
        /// shows a different value.
        /// </summary>
        public double Strength { get; private set; } = 0.6;

        public FlatFieldCorrectionControl(int id)
        {
            InitializeComponent();
            ControlID = id;
            // Selecting the first entry maps to LoadedFlat in cmbMode_SelectionChanged.
            if (cmbMode != null)
                cmbMode.SelectedIndex = 0; // Load flat (default)
        }

        /// <summary>Displays the pipeline's current illumination estimate (2D), or clears the preview when null.</summary>
        public void SetIlluminationPreview(System.Windows.Media.Imaging.BitmapSource bmp)
        {
            if (imgIlluminationPreview == null) return;
            imgIlluminationPreview.Source = bmp;
            // When bmp is null the hint text is shown in place of the image; otherwise the hint
            // collapses.
            if (txtIlluminationHint != null)
                txtIlluminationHint.Visibility = bmp == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RaiseAdjustmentChanged()
        {
            AdjustmentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void btnLoadFlatField_Click(object sender, RoutedEventArgs e)
        {
            LoadFlatField?.Invoke(this, EventArgs.Empty);
        }

        private void btnCreateFieldEstimation_Click(object sender, RoutedEventArgs e)
        {
            CreateFlatField?.Invoke(this, EventArgs.Empty);
        }

        private void chxApplyFieldNorm_Click_1(object sender, RoutedEventArgs e)
        {
            ApplyFlatField = chxApplyFieldNorm != null && chxApplyFieldNorm.IsChecked == true;
            RaiseAdjustmentChanged();
        }

        private void cmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbMode == null) return;
            // Index 1 gives PerSliceEstimate and 2 gives StackEstimate; 0 and -1 (no selection)
            // fall through to LoadedFlat.
            switch (cmbMode.SelectedIndex)
            {
                case 1:
                    Mode = FlatFieldMode.PerSliceEstimate;
                    break;
                case 2:
                    Mode = FlatFieldMode.StackEstimate;
                    break;
                default:
                    Mode = FlatFieldMode.LoadedFlat;
                    break;
            }

            RaiseAdjustmentChanged();
        }

        private void sldStrength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // No pipeline rebuild while dragging — (re)load runs on mouse-up only.
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        private void sldStrength_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Strength = sldStrength.Value;
            RaiseAdjustmentChanged();
        }
    }
}
