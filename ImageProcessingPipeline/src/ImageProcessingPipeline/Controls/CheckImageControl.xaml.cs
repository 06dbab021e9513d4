using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Windows;
using System.Windows.Controls;
using static ImageProcessingPipeline.MainWindow;

namespace ImageProcessingPipeline.Controls
{
    public partial class CheckImageControl : UserControl
    {
        public event EventHandler RemoveRequested;
        public int ControlID { get; set; }

        /// <summary>
        /// Handlers receive CLAHEParameters, but this control never raises either event.
        /// </summary>
        public event EventHandler<CLAHEParameters> AdjustmentChanged;
        public event EventHandler<CLAHEParameters> ManipulationComplete;

        public event EventHandler MoveDown;
        public event EventHandler MoveUp;

        public CheckImageControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;
           
        }

        public int GetImageWidth()
        {
            // Returns the fixed layout width from the markup, 200, not the pixel width of the
            // bitmap.
            return (int)imgInput.Width;
        }
        public void setImage(Image image)
        {
            imgInput.Source = image.Source;
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            // Bubble the event up to whoever owns the control (InputWindow / MainWindow)
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Bubble the event up to whoever owns the control (InputWindow / MainWindow)
            MoveUp?.Invoke(this, EventArgs.Empty);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Bubble the event up to whoever owns the control (InputWindow / MainWindow)
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
