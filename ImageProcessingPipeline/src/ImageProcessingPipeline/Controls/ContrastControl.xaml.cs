/*
 * Keeps a contrast slider and a numeric up-down box in step, and reports edits to the pipeline as
 * events tagged with ControlID. Before writing to the other control, each sync handler
 * unsubscribes that control's handler, then resubscribes it afterwards, so one edit does not
 * bounce back and forth. Slider movement raises AdjustmentChanged, while box edits and mouse
 * release raise ManipulationComplete. ContrastLevel always reads the slider.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageProcessingPipeline.Controls
{
    /// <summary>
    /// Interaction logic for ContrastControl.xaml
    /// </summary>
    public partial class ContrastControl : UserControl
    {
        public int ControlID { get; set; }

        public event EventHandler RemoveRequested;
        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;

        public ContrastControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;
            updnValue.ValueChanged += UpdnValue_ValueChanged;
        }

        private void UpdnValue_ValueChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            ContrastSlider.ValueChanged -= ContrastSlider_ValueChanged;
            // A cleared box yields null, so the slider keeps its current value instead of being
            // reset.
            ContrastSlider.Value = updnValue.Value ?? ContrastSlider.Value;
            ManipulationComplete?.Invoke(this, ControlID);
            ContrastSlider.ValueChanged += ContrastSlider_ValueChanged;
        }

        public double ContrastLevel => ContrastSlider.Value;


        private void ContrastSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips the sync entirely while updnValue is still unset.
            if (updnValue != null)
            {
                updnValue.ValueChanged -= UpdnValue_ValueChanged;
                updnValue.Value = ContrastSlider.Value;
                // Raised on every slider value change, including each step while dragging, unlike
                // ManipulationComplete, which waits for an edit to finish.
                AdjustmentChanged?.Invoke(this, ControlID);
                updnValue.ValueChanged += UpdnValue_ValueChanged;
            }
        }
        private void OnRemoveButtonClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, System.EventArgs.Empty);
        }

        private void ContrastSlider_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updnValue.ValueChanged -= UpdnValue_ValueChanged;
            ManipulationComplete?.Invoke(this, ControlID);        
            updnValue.ValueChanged += UpdnValue_ValueChanged;
        }

        private void ContrastSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updnValue.ValueChanged -= UpdnValue_ValueChanged;
            ManipulationComplete?.Invoke(this, ControlID);
            // The box handler is detached during this copy, so updating the box does not raise a
            // second ManipulationComplete through UpdnValue_ValueChanged.
            updnValue.Value = ContrastSlider.Value;
            updnValue.ValueChanged += UpdnValue_ValueChanged;
        }
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;
        private void MoveDown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, System.EventArgs.Empty);
        }
        private void MoveUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
