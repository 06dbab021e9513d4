using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageProcessingPipeline.Controls
{
    /// <summary>
    /// Interaction logic for ImageDimensions.xaml
    /// </summary>
    public partial class ImageDimensions : UserControl
    {
        public int ControlID { get; set; }
        public event EventHandler RemoveRequested;

        public event EventHandler IndexUp;
        
        public ImageDimensions(int ID)
        {
            InitializeComponent();
            ControlID = ID;

            // Attach event handlers for the input methods (Updown and Slider)
            updnResize.ValueChanged += UpdnResize_ValueChanged;
            // These handlers keep the slider and up-down box in step; the handlers wired in the
            // markup raise the panel's own events.
            sliderResize.ValueChanged += SliderResize_ValueChanged;

            // Setting Resize first writes both inputs with the sync handlers detached; the two
            // direct assignments after it still go through the handlers.
            Resize = 100;
            updnResize.Value = 100;
            sliderResize.Value = 100;          
            chxResize.IsChecked = false;
        }

        // Determine if the image should be resized
        public bool IsResized => chxResize.IsChecked == true;

        /// <summary>
        /// The slider and up-down box both limit the value to 1 to 100, but the setter itself does
        /// not clamp it.
        /// </summary>
        private int _resize = 100;  // Backing field for resize value

        // Resize value property
        public int Resize
        {
            get => _resize;
            // Both sync handlers are detached before either input is written, because each one
            // calls this setter again and would otherwise recurse.
            set
            {

                // Temporarily detach event handlers to prevent feedback loop
                updnResize.ValueChanged -= UpdnResize_ValueChanged;
                sliderResize.ValueChanged -= SliderResize_ValueChanged;
                updnResize.Value = value;
                sliderResize.Value = value;
                _resize = value;

                // Reattach event handlers
                updnResize.ValueChanged += UpdnResize_ValueChanged;
                sliderResize.ValueChanged += SliderResize_ValueChanged;
            }
        }

        // Slider value changed event handler
        private void SliderResize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast to int truncates, so 42.9 becomes 42 and the slider is then snapped back to
            // the whole number.
            Resize = (int)sliderResize.Value;  // Sync Resize with the slider value
        }

        // Updown control value changed event handler
        private void UpdnResize_ValueChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            Resize = (int)(updnResize.Value ?? Resize);  // Sync Resize with the updown control value; an emptied box keeps it
        }

        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;

        /// <summary>
        /// A box that is checked by clicking raises both Checked and Click, so ManipulationComplete
        /// fires twice for that click.
        /// </summary>
        private void InvertCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void InvertCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void sliderResize_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        /// <summary>
        /// This is the handler wired in the markup, separate from SliderResize_ValueChanged above;
        /// it fires on every slider step, including steps caused by the Resize setter.
        /// </summary>
        private void sliderResize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            AdjustmentChanged?.Invoke(this, ControlID);
        }
        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            IndexUp?.Invoke(this, EventArgs.Empty);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        // Declare events for MoveUp and MoveDown
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);
        }


    }
}
