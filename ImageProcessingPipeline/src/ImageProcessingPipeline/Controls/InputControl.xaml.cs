/*
 * Shows the pipeline's source image. setImage copies only the Source of a given WPF Image into
 * imgInput, and GetImageWidth reports that element's width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace ImageProcessingPipeline.Controls
{
    public partial class InputControl : UserControl
    {

        public int ControlID { get; set; }
        public event EventHandler RemoveRequested;
        public event EventHandler<CLAHEParameters> AdjustmentChanged;
        public event EventHandler<CLAHEParameters> ManipulationComplete;

        public InputControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;
        }

        public int GetImageWidth()
        {
            // Returns the element's Width property truncated to an int, not the pixel width of the
            // bitmap in Source.
            return (int)imgInput.Width;
        }

        public void setImage(System.Windows.Controls.Image image)
        {
            imgInput.Source = image.Source;
        }



    }
}
