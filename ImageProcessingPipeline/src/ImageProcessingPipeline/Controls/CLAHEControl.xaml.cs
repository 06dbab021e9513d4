/*
 * Presents CLAHE settings as a clip-limit slider, a tile-grid slider and an enable checkbox, each
 * slider mirrored by a numeric UpDown, and reports changes to the host as CLAHEParameters
 * snapshots. Dragging a slider raises AdjustmentChanged for live preview. Releasing the mouse,
 * toggling the checkbox or editing an UpDown raises ManipulationComplete as a committed change.
 * The sync handlers detach each other's handler while writing the partner control, so a slider
 * update does not bounce back as an UpDown commit, and the reverse holds too. RemoveRequested,
 * MoveUp and MoveDown carry no data and leave removal or reordering to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageProcessingPipeline.Controls
{
    public partial class CLAHEControl : UserControl
    {
        public event EventHandler RemoveRequested;


        public int ControlID { get; set; }

        /// <summary>
        /// Raised during slider drags for preview; each call builds a new CLAHEParameters object
        /// from the current control values.
        /// </summary>
        public event EventHandler<CLAHEParameters> AdjustmentChanged;
        public event EventHandler<CLAHEParameters> ManipulationComplete;

        // Constructor
        public CLAHEControl(int ID)
        {
            InitializeComponent();
            ControlID = ID; // Set the ID

        

        }

        public double ClipLimit => ClipLimitSlider.Value;

        /// <summary>
        /// Truncates the slider value, so 7.9 gives 7.
        /// </summary>
        public int TileGridSize => (int)TileGridSizeSlider.Value;

        /// <summary>
        /// An unchecked checkbox and an indeterminate one both read as disabled.
        /// </summary>
        public bool EnableCLAHE => EnableCLAHECheckBox.IsChecked == true;

        // Event handler for ClipLimitSlider ValueChanged
        private void ClipLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the UpDown is null, for example if the slider changes before the UpDown is
            // created during XAML loading, nothing is synced and AdjustmentChanged is not raised
            // either.
            if (ClipLimitUpDown != null)
            {
                // Temporarily unsubscribe to prevent recursion
                ClipLimitUpDown.ValueChanged -= ClipLimitUpDown_ValueChanged;
                ClipLimitUpDown.Value = ClipLimitSlider.Value;
                AdjustmentChanged_Invoke();
                // Re-subscribe
                ClipLimitUpDown.ValueChanged += ClipLimitUpDown_ValueChanged;
            }
        }

        // Event handler for TileGridSizeSlider ValueChanged
        private void TileGridSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TileGridSizeUpDown != null)
            {
                // Temporarily unsubscribe to prevent recursion
                TileGridSizeUpDown.ValueChanged -= TileGridSizeUpDown_ValueChanged;
                TileGridSizeUpDown.Value = TileGridSizeSlider.Value;
                AdjustmentChanged_Invoke();
                // Re-subscribe
                TileGridSizeUpDown.ValueChanged += TileGridSizeUpDown_ValueChanged;
            }
        }

        // Event handler for EnableCLAHECheckBox Click
        private void EnableCLAHECheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Toggling the checkbox commits at once, with no AdjustmentChanged before it.
            ManipulationComplete_Invoke();
        }

        // Event handler for the Remove button
        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {    RemoveRequested?.Invoke(this, EventArgs.Empty); }

        // Invokes the ManipulationComplete event with current parameters
        private void ManipulationComplete_Invoke()
        {
            ManipulationComplete?.Invoke(this, new CLAHEParameters
            {
                ClipLimit = ClipLimit,
                TileGridSize = TileGridSize,
                Enabled = EnableCLAHE
            });
        }

        // Invokes the AdjustmentChanged event with current parameters
        private void AdjustmentChanged_Invoke()
        {
            AdjustmentChanged?.Invoke(this, new CLAHEParameters
            {
                ClipLimit = ClipLimit,
                TileGridSize = TileGridSize,
                Enabled = EnableCLAHE
            });
        }

        // Event handlers for Slider PreviewMouseLeftButtonUp (Click events)
        private void TileGridSizeSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ManipulationComplete_Invoke();
        }

        private void ClipLimitSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ManipulationComplete_Invoke();
        }

        // Event handlers for UpDown ValueChanged events (Click events)
        private void ClipLimitUpDown_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Temporarily unsubscribe to prevent recursion
            ClipLimitSlider.ValueChanged -= ClipLimitSlider_ValueChanged;
            // Value is nullable; an UpDown cleared to empty keeps the slider's value.
            ClipLimitSlider.Value = ClipLimitUpDown.Value ?? ClipLimitSlider.Value;
            // An UpDown edit counts only as a commit, with no AdjustmentChanged. Because the
            // slider's handler is detached, the slider write above raises none either.
            ManipulationComplete_Invoke();
            // Re-subscribe
            ClipLimitSlider.ValueChanged += ClipLimitSlider_ValueChanged;
        }

        private void TileGridSizeUpDown_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Temporarily unsubscribe to prevent recursion
            TileGridSizeSlider.ValueChanged -= TileGridSizeSlider_ValueChanged;
            TileGridSizeSlider.Value = TileGridSizeUpDown.Value ?? TileGridSizeSlider.Value;
            ManipulationComplete_Invoke();
            // Re-subscribe
            TileGridSizeSlider.ValueChanged += TileGridSizeSlider_ValueChanged;
        }
        /// <summary>
        /// The reordering buttons only signal the host; the control does not move itself.
        /// </summary>
        private void MoveDown_Click(object sender, RoutedEventArgs e) { MoveDown?.Invoke(this, EventArgs.Empty); }
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;
        private void MoveUp_Click(object sender, RoutedEventArgs e) { MoveUp?.Invoke(this, EventArgs.Empty); }
    }
}
