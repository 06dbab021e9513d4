/*
 * Holds export settings for a processed image stack and starts processing through
 * ProcessRequested. The owner runs the work. Save writes the file-format and compression indices,
 * the name prefix, the padding and the monochrome flag into application settings and stores them.
 */
using Emgu.CV.CvEnum;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageProcessingPipeline.Controls
{
    public partial class OutputControl : UserControl
    {
        public int ControlID { get; set; }
        public event EventHandler IndexUp;
        public event EventHandler ProcessRequested;
        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;

        public OutputControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;
        }

        public void Save()
        {
            // Combo boxes are stored by index, so saved values depend on the item order in XAML,
            // and -1 is stored when nothing is selected.
            Volume_Pipeline_Creator.Properties.Settings.Default.FileType = cmbFileFormat.SelectedIndex;
            Volume_Pipeline_Creator.Properties.Settings.Default.Prefix = tbPrefix.Text;
            // Casting the nullable up-down value throws if the box is empty.
            Volume_Pipeline_Creator.Properties.Settings.Default.Padding = (int)updnPadding.Value;
            Volume_Pipeline_Creator.Properties.Settings.Default.Compression = cmbCompression.SelectedIndex;
            // IsChecked is nullable; .Value throws if the check box is in the indeterminate state.
            Volume_Pipeline_Creator.Properties.Settings.Default.Monochrome = chxMonochrome.IsChecked.Value;
            // Without this call the assigned settings last only for the current session.
            Volume_Pipeline_Creator.Properties.Settings.Default.Save(); 


        }

        /// <summary>
        /// Only raises ProcessRequested; the processing itself happens in whatever handles the
        /// event.
        /// </summary>
        private void btnProcessStack_Click(object sender, RoutedEventArgs e)
        {
            ProcessRequested?.Invoke(this, EventArgs.Empty);
        }

        private void cmbFileFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void tbPrefix_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void updnPadding_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        
            

        }

        private void cmbCompression_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void chxMonochrome_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
