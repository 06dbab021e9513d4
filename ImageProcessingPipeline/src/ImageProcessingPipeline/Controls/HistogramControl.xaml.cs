/*
 * Draws a luma histogram of an image in an OxyPlot view for one step of the pipeline. The
 * constructor stores the ID and attaches one black PlotModel to the view, and that model stays for
 * the control's lifetime. UpdateHistogram converts the input to 8-bit gray and counts it into the
 * number of bins taken from updnBins. It scales the counts to 0..101 and swaps a single area
 * series into the model. Changing the bin count does not redraw here; it only raises
 * ManipulationComplete with ControlID, and the remove and move buttons likewise only raise events.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Windows;
using System.Windows.Controls;


namespace ImageProcessingPipeline.Controls
{
    public partial class HistogramControl : UserControl
    {
        /// <summary>
        /// Created once in InitializeHistogramPlot; UpdateHistogram clears and refills its series
        /// instead of building a new model.
        /// </summary>
        private PlotModel _histogramModel;


        public int ControlID { get; set; }

        public event EventHandler RemoveRequested;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;
        public event EventHandler<int> ManipulationComplete;


        public HistogramControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;

            InitializeHistogramPlot();
      

        }

        private void InitializeHistogramPlot()
        {
            _histogramModel = new PlotModel
            {

                Title = "",
                Background = OxyPlot.OxyColors.Black
            };

            HistogramPlotView.Model = _histogramModel;
        }

        public void UpdateHistogram<TColor, TDepth>(Image<TColor, TDepth> inputImage)
            where TColor : struct, Emgu.CV.IColor
            where TDepth : new()
        {
            if (inputImage == null) throw new ArgumentNullException("inputImage");

            // Always downconvert to Gray 8-bit for the frequency count
            using Image<Gray, byte> processingImage = inputImage.Convert<Gray, byte>();

            // The up-down's Value is nullable, so reading .Value throws InvalidOperationException
            // when the box is empty.
            int histSize = (int)updnBins.Value.Value;
            // The upper bound is exclusive, so 256 lets gray value 255 fall into the last bin.
            RangeF ranges = new RangeF(0, 256);

            using DenseHistogram hist = new DenseHistogram(histSize, ranges);

            // Calculate input histogram
            hist.Calculate(new[] { processingImage }, false, null);

            // Normalize for easier plotting
            CvInvoke.Normalize(hist, hist, 0, 101, NormType.MinMax, DepthType.Default);


            // Create a new AreaSeries
            AreaSeries areaSeries = new AreaSeries
            {
                Title = "Luma",
                Color = OxyPlot.OxyColors.Purple,
                StrokeThickness = 2
            };

            // Create the points for the series

    

            float binWidth = ranges.Max / histSize;
            for (int i = 0; i < histSize; i++)
            {
                // x is the bin's left edge: with 64 bins the width is 256/64 = 4, so bin 3 is
                // plotted at x = 12.
                float x = i * binWidth;
                float yIn = hist.GetBinValues()[i];

                // In OxyPlot, AreaSeries derives from LineSeries, so this pattern matches and the
                // points go into the area's upper line.
                if (areaSeries is LineSeries line)
                {
                    line.Points.Add(new DataPoint(x, yIn));
                }
                else if (areaSeries is AreaSeries area)
                {
                    area.Points.Add(new DataPoint(x, yIn));
                }
            }

            // Clearing first keeps exactly one series, so repeated updates do not stack old
            // curves.
            _histogramModel.Series.Clear();
            _histogramModel.Series.Add(areaSeries);
             
            // Passing true makes OxyPlot re-read the series data, not just repaint the old points.
            _histogramModel.InvalidatePlot(true);
        }


        #region Eventhandlers

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Reports the bin change with ControlID; the histogram is only redrawn if the owner calls
        /// UpdateHistogram.
        /// </summary>
        private void updnBins_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);           
        }
        #endregion

        /// <summary>
        /// The menu item raises the same RemoveRequested event as the remove button.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        { 
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
