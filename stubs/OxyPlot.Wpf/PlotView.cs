// Stand-in for OxyPlot.Wpf's PlotView, written for this project (own code, not OxyPlot.Wpf's source).
// It shows its PlotModel as a picture: OxyPlot.SkiaSharp's PngExporter renders the model to a PNG
// in memory at the control's size in device pixels, and the decoded bitmap is shown in an Image.
// It renders again when its size changes and when the model is invalidated (model.InvalidatePlot
// reaches the view through IPlotView). It takes no mouse input: no zoom, pan or tracker.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.SkiaSharp;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    /// <summary>
    /// A control showing a <see cref="PlotModel"/>.
    /// </summary>
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, OnModelChanged));

        private readonly Image image;
        private bool renderPending;

        public PlotView()
        {
            image = new Image();
            image.Stretch = Stretch.Fill;
            AddVisualChild(image);
            SizeChanged += PlotView_SizeChanged;
        }

        /// <summary>
        /// The plot shown.
        /// </summary>
        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel
        {
            get { return Model; }
        }

        Model IView.ActualModel
        {
            get { return Model; }
        }

        public IController ActualController
        {
            get { return null; }
        }

        public OxyRect ClientArea
        {
            get { return new OxyRect(0, 0, ActualWidth, ActualHeight); }
        }

        /// <summary>
        /// Called by the model's InvalidatePlot; renders the model again (the exporter updates the
        /// model's data before drawing, so updateData needs no separate handling).
        /// </summary>
        public void InvalidatePlot(bool updateData)
        {
            ScheduleRender();
        }

        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return image;
        }

        /// <summary>
        /// Takes the space offered (nothing where it is unbounded); the picture is made to fit it.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            image.Measure(constraint);
            return new Size(
                double.IsInfinity(constraint.Width) ? 0 : constraint.Width,
                double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            image.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlotView view = (PlotView)d;
            IPlotModel oldModel = e.OldValue as IPlotModel;
            if (oldModel != null)
            {
                oldModel.AttachPlotView(null);
            }
            IPlotModel newModel = e.NewValue as IPlotModel;
            if (newModel != null)
            {
                newModel.AttachPlotView(view);
            }
            view.ScheduleRender();
        }

        private void PlotView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleRender();
        }

        /// <summary>
        /// Renders once on the UI thread after the current work, however many invalidations come
        /// before then; callable from any thread.
        /// </summary>
        private void ScheduleRender()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ScheduleRender));
                return;
            }
            if (renderPending)
            {
                return;
            }
            renderPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Render));
        }

        private void Render()
        {
            renderPending = false;
            PlotModel model = Model;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            int pixelWidth = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
            int pixelHeight = (int)Math.Round(ActualHeight * dpi.DpiScaleY);
            if (model == null || pixelWidth <= 0 || pixelHeight <= 0)
            {
                image.Source = null;
                return;
            }

            using (MemoryStream stream = new MemoryStream())
            {
                PngExporter exporter = new PngExporter();
                exporter.Width = pixelWidth;
                exporter.Height = pixelHeight;
                exporter.Dpi = (float)(96.0 * dpi.DpiScaleX);
                lock (model.SyncRoot)
                {
                    exporter.Export(model, stream);
                }
                stream.Position = 0;

                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                image.Source = bitmap;
            }
        }
    }
}
