/*
 * Pans and zooms a single child element inside a WPF border, and adds two one-shot mouse modes for
 * measuring a distance and selecting a crop region in bitmap pixels. Setting Child installs a
 * scale-then-translate transform group on the new child. The wheel, left-drag and reset code all
 * edit that group, and its Changed event feeds ScaleX back into Zoom, which raises ZoomChanged.
 * BeginCalibration or BeginCropping must run first: each turns panning and zooming off and adds
 * its markers to the supplied canvas. The next right-button press, drag and release then draws the
 * markers, converts the end points from displayed size to bitmap pixels and turns panning and
 * zooming back on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace ImageProcessingPipeline
{
    public class ZoomBorder : Border
    {
        /// <summary>
        /// Cleared by BeginCalibration and BeginCropping and set again when that mode's
        /// right-button release is handled. The left-drag pan checks it.
        /// </summary>
        private bool AllowMovement = true;
        /// <summary>
        /// Gates the mouse wheel zoom. SetZoomAllowed(false) also resets the view.
        /// </summary>
        private bool ZoomAllowed = true;
        private bool IsCalibrating = false;
        /// <summary>
        /// Written only by SetCalibrationFactor.
        /// </summary>
        public double CalibrationFactor { get; private set; } = 1.0;
        /// <summary>
        /// Set to the last measured distance in bitmap pixels when a calibration drag ends.
        /// </summary>
        public double MeasuredPx = 0.0d;
        private UIElement child = null;
        /// <summary>
        /// Target scale for the wheel: each notch adds or subtracts 0.2 and the result is written
        /// to both scale axes, so it has to match the transform's actual scale.
        /// </summary>
        public double internalZoom = 1;
        /// <summary>
        /// Backing field of Zoom. It stays 0 until the first scale change arrives through
        /// RenderTransform_Changed.
        /// </summary>
        public double _Zoom = 0;
        private bool isCropping = false;
        private Canvas CanvasContainer = null;
        private System.Windows.Controls.Image image = null;
        /// <summary>
        /// Calibration stores its image-relative points here, and cropping reuses the same two
        /// fields. Both modes scale these points to bitmap pixels on the right-button release.
        /// </summary>
        private Point CalibrationStartPoint;
        private Point CalibrationEndPoint;

        /// <summary>
        /// Canvas-space start of the calibration line, used only for drawing the line and its start
        /// marker.
        /// </summary>
        private Point VisualStartPoint;
        private Point VisualEndPoint;
        /// <summary>
        /// Pan anchor: the translation and the border-relative mouse position recorded on a left
        /// press.
        /// </summary>
        private Point origin;
        private Point start;
        private Rectangle cropRectangle;
        private Point cropStartPoint;
        private Line calibrationLine;
        private Ellipse startPointCircle;
        private Ellipse endPointCircle;
        private System.Windows.Controls.Primitives.Popup magnifierPopup;
        /// <summary>
        /// Last completed crop in bitmap pixels, with each value truncated to int. It is empty
        /// until the first crop finishes.
        /// </summary>
        public System.Drawing.Rectangle CropROI = new System.Drawing.Rectangle();
        /// <summary>
        /// Starts crop mode only when a canvas is supplied; with a null canvas nothing changes. The
        /// rectangle is added hidden and shown on the next press, and the image is kept for the
        /// later conversion to pixels.
        /// </summary>
        public void BeginCropping(Canvas canvasContainer, System.Windows.Controls.Image image)
        {
            if (canvasContainer == null)
                return;
            isCropping = true;
            AllowMovement = false;
            ZoomAllowed = false;
            CanvasContainer = canvasContainer;
            cropRectangle = new Rectangle
            {
                Stroke = System.Windows.Media.Brushes.Green,
                StrokeThickness = 2,
                Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(50, 0, 255, 0)),
                Visibility = Visibility.Hidden
            };
            this.image = image;
            canvasContainer.Children.Add(cropRectangle);
            MessageBox.Show("Cropping mode activated. Drag with the right mouse button to define the cropping area.");
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A left press also runs the crop start below while crop mode is on; its capture is
            // released on the left release.
            base.OnMouseLeftButtonDown(e);

            if (isCropping && CanvasContainer != null)
            {
                cropStartPoint = e.GetPosition(CanvasContainer);
                cropRectangle.Visibility = Visibility.Visible;
                Canvas.SetLeft(cropRectangle, cropStartPoint.X);
                Canvas.SetTop(cropRectangle, cropStartPoint.Y);
                cropRectangle.Width = 0;
                cropRectangle.Height = 0;
                CaptureMouse();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A right-button crop drag still in progress keeps its capture until the right release.
            if (isCropping && e.RightButton == MouseButtonState.Released)
                ReleaseMouseCapture();
        }
        /// <summary>
        /// Assigning the current value raises nothing. Any different value raises ZoomChanged once
        /// through ZoomChangedUpdateInvoke.
        /// </summary>
        public double Zoom
        {
            get
            {
                return _Zoom;
            }
            set
            {
                if (_Zoom == value)
                    return;
                _Zoom = value;
                ZoomChangedUpdateInvoke(_Zoom);
            }
        }

        /// <summary>
        /// Only stores the factor and shows a confirmation; no measurement happens here.
        /// </summary>
        public void SetCalibrationFactor(double factor)
        {
            // Store the calibration factor
            CalibrationFactor = factor;
            // Display confirmation
            MessageBox.Show($"Calibration factor set to: {factor}");
        }

        /// <summary>
        /// The line and the two 10-pixel markers start hidden. They appear on the first right press
        /// and drag, and the right-button release removes all three.
        /// </summary>
        public void BeginCalibration(Canvas canvasContainer, System.Windows.Controls.Image image)
        {
            IsCalibrating = true;
            AllowMovement = false;
            ZoomAllowed = false;
            CanvasContainer = canvasContainer;
            // Show message box to indicate calibration mode is active
            MessageBox.Show("Calibration mode activated\r\nPress the right hand mouse button down to start measurement.\r\nLift to finnish measurement.");

            calibrationLine = new Line
            {
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 2,
                Visibility = Visibility.Hidden
            };

            startPointCircle = new Ellipse
            {
                Fill = System.Windows.Media.Brushes.Red,
                Width = 10,
                Height = 10,
                Visibility = Visibility.Hidden
            };

            endPointCircle = new Ellipse
            {
                Fill = System.Windows.Media.Brushes.Blue,
                Width = 10,
                Height = 10,
                Visibility = Visibility.Hidden
            };
            canvasContainer.Children.Add(calibrationLine);
            canvasContainer.Children.Add(startPointCircle);
            canvasContainer.Children.Add(endPointCircle);
            this.image = image;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // While calibrating with the right button held, the line stretches from the press
            // point to the cursor and the end marker follows it. Subtracting 5 centres the
            // 10-pixel ellipse on the point.
            if (IsCalibrating && e.RightButton == MouseButtonState.Pressed)
            {
                var currentPoint = e.GetPosition(CanvasContainer);
                calibrationLine.X1 = VisualStartPoint.X;
                calibrationLine.Y1 = VisualStartPoint.Y;
                calibrationLine.X2 = currentPoint.X;
                calibrationLine.Y2 = currentPoint.Y;
                calibrationLine.Visibility = Visibility.Visible;
                Canvas.SetLeft(endPointCircle, currentPoint.X - 5);
                Canvas.SetTop(endPointCircle, currentPoint.Y - 5);
                endPointCircle.Visibility = Visibility.Visible;
            }
            // Min and Abs normalise the rectangle so that a drag in any direction works. From
            // (100,100) to (60,130) gives left 60, top 100, width 40 and height 30.
            if (isCropping && e.RightButton == MouseButtonState.Pressed && cropRectangle != null)
            {
                var currentPoint = e.GetPosition(CanvasContainer);
                double left = Math.Min(cropStartPoint.X, currentPoint.X);
                double top = Math.Min(cropStartPoint.Y, currentPoint.Y);
                double width = Math.Abs(cropStartPoint.X - currentPoint.X);
                double height = Math.Abs(cropStartPoint.Y - currentPoint.Y);

                Canvas.SetLeft(cropRectangle, left);
                Canvas.SetTop(cropRectangle, top);
                cropRectangle.Width = width;
                cropRectangle.Height = height;
            }
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);

            // If in calibration mode, draw the calibration line
            if (IsCalibrating)
            {
                // Two positions are kept: one relative to the image for the pixel measurement and
                // one relative to the canvas for the on-screen markers.
                CalibrationStartPoint = e.GetPosition(image);
                // Show the calibration lines
                VisualStartPoint = e.GetPosition(CanvasContainer);
                Canvas.SetLeft(startPointCircle, VisualStartPoint.X - 5);
                Canvas.SetTop(startPointCircle, VisualStartPoint.Y - 5);
                startPointCircle.Visibility = Visibility.Visible;
                // Capture the mouse to track movements
                CaptureMouse();

            }
            // The crop start stores its image-relative point in CalibrationStartPoint and its
            // canvas point in cropStartPoint, which is used for drawing.
            if (isCropping && CanvasContainer != null)
            {
                // Store the cropping start point
                CalibrationStartPoint = e.GetPosition(image);
                cropStartPoint = e.GetPosition(CanvasContainer);

                // Initialize the cropping rectangle
                cropRectangle.Visibility = Visibility.Visible;
                Canvas.SetLeft(cropRectangle, cropStartPoint.X);
                Canvas.SetTop(cropRectangle, cropStartPoint.Y);
                cropRectangle.Width = 0;
                cropRectangle.Height = 0;

                // Capture the mouse to track movements
                CaptureMouse();
            }



        }
        /// <summary>
        /// Raised after a crop drag ends, carrying the region in bitmap pixels as unrounded
        /// doubles.
        /// </summary>
        public delegate void CropCompleteEventHandler(object sender, CropCompleteEventArgs e);
        public event CropCompleteEventHandler OnCropComplete;
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);

            // Calibration ends only in this block, and only while the canvas given to
            // BeginCalibration is still set.
            if (CanvasContainer != null)
            {
                // If in calibration mode, calculate the line distance
                if (IsCalibrating)
                {
                    // Get the calibration end point in image coordinates
                    CalibrationEndPoint = e.GetPosition(image);

                    // Release the mouse capture
                    ReleaseMouseCapture();
                    IsCalibrating = false;
                    // Ending calibration turns movement and zoom back on and removes only its own
                    // line and markers from the canvas.
                    AllowMovement = true;
                    ZoomAllowed = true;
                    CanvasContainer.Children.Remove(calibrationLine);
                    CanvasContainer.Children.Remove(startPointCircle);
                    CanvasContainer.Children.Remove(endPointCircle);

                    // Calculate the displayed distance
                    var bitmapSource = image.Source as System.Windows.Media.Imaging.BitmapSource;

                    // A missing or non-bitmap source stops here with a message. By this point
                    // calibration is already switched off and its markers are removed.
                    if (bitmapSource == null)
                    {
                        MessageBox.Show("Error: Unable to retrieve image source.");
                        return;
                    }

                    // Get the actual image size (WriteableBitmap or BitmapSource)
                    double actualImageWidth = bitmapSource.PixelWidth;
                    double actualImageHeight = bitmapSource.PixelHeight;

                    // Get the displayed size (scaled image)
                    double displayedImageWidth = image.ActualWidth;
                    double displayedImageHeight = image.ActualHeight;

                    // Calculate scaling factors
                    double scaleX = actualImageWidth / displayedImageWidth;
                    double scaleY = actualImageHeight / displayedImageHeight;
                    // Adjust calibration coordinates
                    double adjustedStartX = CalibrationStartPoint.X * scaleX;
                    double adjustedStartY = CalibrationStartPoint.Y * scaleY;
                    double adjustedEndX = CalibrationEndPoint.X * scaleX;
                    double adjustedEndY = CalibrationEndPoint.Y * scaleY;
                    // Calculate distance on the actual image
                    double deltaX = adjustedEndX - adjustedStartX;
                    double deltaY = adjustedEndY - adjustedStartY;
                    // The scale factors map displayed units to bitmap pixels. For example, a
                    // 2000×1500 bitmap shown at 500×375 gives 4 on both axes, so points (10,10)
                    // and (40,50) become (40,40) and (160,200). That is a delta of (120,160) and a
                    // distance of 200 pixels.
                    double actualDistance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                    MeasuredPx = actualDistance;
                    // Display the calculated distance
                    MessageBox.Show($"Distance: {actualDistance:F2} pixels");

                }
            }
            // The crop branch runs after the calibration branch. It ends crop mode, removes the
            // rectangle and converts both points with the same display-to-bitmap scaling.
            if (isCropping && cropRectangle != null)
            {
                CalibrationEndPoint = e.GetPosition(image);

                // Release the mouse capture
                ReleaseMouseCapture();
                isCropping = false;
                AllowMovement = true;
                ZoomAllowed = true;
                // Remove the visual rectangle
                CanvasContainer.Children.Remove(cropRectangle);
                var bitmapSource = image.Source as System.Windows.Media.Imaging.BitmapSource;
                if (bitmapSource == null)
                {
                    MessageBox.Show("Error: Unable to retrieve image source.");
                    return;
                }

                // Get the actual image size (WriteableBitmap or BitmapSource)
                double actualImageWidth = bitmapSource.PixelWidth;
                double actualImageHeight = bitmapSource.PixelHeight;

                // Get the displayed size (scaled image)
                double displayedImageWidth = image.ActualWidth;
                double displayedImageHeight = image.ActualHeight;

                // Calculate scaling factors
                double scaleX = actualImageWidth / displayedImageWidth;
                double scaleY = actualImageHeight / displayedImageHeight;
                // Adjust calibration coordinates
                double adjustedStartX = CalibrationStartPoint.X * scaleX;
                double adjustedStartY = CalibrationStartPoint.Y * scaleY;
                double adjustedEndX = CalibrationEndPoint.X * scaleX;
                double adjustedEndY = CalibrationEndPoint.Y * scaleY;

                // Min and Abs make the region independent of drag direction. With a scale of 4,
                // image points (10,20) and (5,60) become (40,80) and (20,240), giving x 20, y 80,
                // width 20 and height 160.
                double x = Math.Min(adjustedStartX, adjustedEndX);
                double y = Math.Min(adjustedStartY, adjustedEndY);
                double width = Math.Abs(adjustedStartX - adjustedEndX);
                double height = Math.Abs(adjustedStartY - adjustedEndY);
                // CropROI truncates each value toward zero, while the event receives the unrounded
                // doubles.
                CropROI = new System.Drawing.Rectangle((int)x, (int)y, (int)width, (int)height);
                OnCropComplete?.Invoke(this, new CropCompleteEventArgs(x, y, width, height));
                // Display the cropping area (for debugging purposes)
                MessageBox.Show($"Crop area: X={x:F2}, Y={y:F2}, Width={width:F2}, Height={height:F2}");

                // Dropping the rectangle reference finishes this crop; a new crop needs another
                // BeginCropping call.
                cropRectangle = null;
            }
        }

        public event EventHandler<double> ZoomChanged;

        /// <summary>
        /// Virtual, so a subclass can override how zoom changes are announced.
        /// </summary>
        public virtual void ZoomChangedUpdateInvoke(double Update)
        {
            ZoomChanged?.Invoke(this, Update);
        }

        /// <summary>
        /// Both lookups assume the RenderTransform is the TransformGroup built by Initialize.
        /// Otherwise the cast or First throws.
        /// </summary>
        private System.Windows.Media.TranslateTransform GetTranslateTransform(UIElement element)
        {
            return (System.Windows.Media.TranslateTransform)((System.Windows.Media.TransformGroup)(element.RenderTransform)).Children.First(tr => tr is System.Windows.Media.TranslateTransform);
        }

        private System.Windows.Media.ScaleTransform GetScaleTransform(UIElement element)
        {
            return (System.Windows.Media.ScaleTransform)((System.Windows.Media.TransformGroup)(element.RenderTransform)).Children.First(tr => tr is System.Windows.Media.ScaleTransform);
        }

        public override UIElement Child
        {
            get { return base.Child; }
            set
            {
                // Transforms are attached only when a different, non-null child is set. The
                // border's handlers stay subscribed once (see Initialize).
                if (value != null && value != Child)
                    Initialize(value);
                base.Child = value;
            }
        }

        /// <summary>
        /// Builds a new group with the scale before the translate, so translation is applied after
        /// scaling, in parent units. With the origin at (0,0), a point p on the child lands at p ×
        /// scale + translate, which is the relation the wheel handler relies on. internalZoom also
        /// restarts at 1 for the new child.
        /// </summary>
        public void Initialize(UIElement element)
        {
            this.child = element;
            if (child != null)
            {
                System.Windows.Media.TransformGroup group = new System.Windows.Media.TransformGroup();
                System.Windows.Media.ScaleTransform st = new System.Windows.Media.ScaleTransform();
                internalZoom = 1.0;
                group.Children.Add(st);
                System.Windows.Media.TranslateTransform tt = new System.Windows.Media.TranslateTransform();
                group.Children.Add(tt);
                child.RenderTransform = group;
                child.RenderTransformOrigin = new Point(0.0, 0.0);
                // This handler is attached to each new group. Reset, the wheel, SetZoom and
                // panning all change that group, so each of them passes through
                // RenderTransform_Changed.
                child.RenderTransform.Changed += new EventHandler(RenderTransform_Changed);
                // The border's own handlers are taken off first, so a later child does not
                // subscribe them a second time.
                this.MouseWheel -= child_MouseWheel;
                this.MouseLeftButtonDown -= child_MouseLeftButtonDown;
                this.MouseLeftButtonUp -= child_MouseLeftButtonUp;
                this.MouseMove -= child_MouseMove;
                this.PreviewMouseRightButtonDown -= child_PreviewMouseRightButtonDown;
                this.MouseWheel += child_MouseWheel;
                this.MouseLeftButtonDown += child_MouseLeftButtonDown;
                this.MouseLeftButtonUp += child_MouseLeftButtonUp;
                this.MouseMove += child_MouseMove;
                this.PreviewMouseRightButtonDown += new MouseButtonEventHandler(
                  child_PreviewMouseRightButtonDown);
            }
        }
        /// <summary>
        /// Fires on any change in the group, including pans. Zoom changes only when ScaleX differs,
        /// so ZoomChanged follows the horizontal scale alone.
        /// </summary>
        private void RenderTransform_Changed(object sender, EventArgs e)
        {
            System.Windows.Media.ScaleTransform scaleTransform = GetScaleTransform(child);
            if (scaleTransform.ScaleX != Zoom)
            {
                Zoom = scaleTransform.ScaleX;
            }
        }

        /// <summary>
        /// Turning zoom off also resets the scale and pan through Reset; turning it on only sets
        /// the flag.
        /// </summary>
        public void SetZoomAllowed(bool Allow)
        {
            ZoomAllowed = Allow;
            if (ZoomAllowed)
            {

            }
            else
            {
                Reset();
            }
        }
        /// <summary>
        /// Panning follows the same rule: disabling it resets the view, and enabling it only sets
        /// the flag.
        /// </summary>
        public void SetMoveAllowed(bool Allow)
        {
            AllowMovement = Allow;
            if (AllowMovement)
            {

            }
            else
            {
                Reset();
            }
        }

        /// <summary>
        /// Does nothing before a child is set. Otherwise it returns to scale 1 with no pan and
        /// syncs internalZoom, so the next wheel step starts from 1.
        /// </summary>
        public void Reset()
        {
            if (child != null)
            {
                // reset zoom
                var st = GetScaleTransform(child);
                st.ScaleX = 1.0;
                st.ScaleY = 1.0;
                internalZoom = 1.0;

                // reset pan
                var tt = GetTranslateTransform(child);
                tt.X = 0.0;
                tt.Y = 0.0;
            }
        }

        #region Child Events

        private void child_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (child != null && ZoomAllowed)
            {
                // Each notch changes the target scale by a fixed 0.2, whatever the size of the
                // wheel delta.
                var delta = e.Delta > 0 ? 0.2 : -0.2;  // Adjust this value for zoom step

                var st = GetScaleTransform(child);
                var tt = GetTranslateTransform(child);

                // If scaleX or scaleY is below 0.9, prevent zooming out
                if (e.Delta <= 0 && (st.ScaleX < 0.9 || st.ScaleY < 0.9))
                {
                    // Zooming out stops once either axis is below 0.9, so from 1.0 the smallest
                    // reachable scale is 0.8: one outward notch takes 1.0 to 0.8 and the next is
                    // refused.
                    return;  // Prevent zooming out any further
                }

                // internalZoom holds the target scale, so it must stay in step with the transform.
                // SetZoom and Reset do this.
                internalZoom += delta;
                // The point under the cursor is found in parent space before rescaling, and the
                // translation is recomputed afterwards so that the point stays put. For example,
                // relative (100,50) at scale 1 with no pan is at (100,50); at scale 1.2 the
                // translation becomes (-20,-10).
                Point relative = e.GetPosition(child);

                double absoluteX;
                double absoluteY;

                // Apply the zoom transformation
                absoluteX = relative.X * st.ScaleX + tt.X;
                absoluteY = relative.Y * st.ScaleY + tt.Y;

                if (st.ScaleX != st.ScaleY)
                {
                    st.ScaleY = st.ScaleX;
                }
                st.ScaleX = internalZoom;
                st.ScaleY = internalZoom;

                tt.X = absoluteX - relative.X * st.ScaleX;
                tt.Y = absoluteY - relative.Y * st.ScaleY;
            }
        }

        /// <summary>
        /// Clears the pan first, then leaves the scale unchanged if either axis is below 1, so in
        /// that case only the pan reset takes effect. Otherwise the given zoom goes to both axes
        /// and to internalZoom.
        /// </summary>
        public void SetZoom(double zoom)
        {
            if (child != null)
            {
                var tt = GetTranslateTransform(child);
                tt.X = 0.0;
                tt.Y = 0.0;

                var st = GetScaleTransform(child);

                // Check if we're trying to zoom out when the current scale is less than 1
                if (st.ScaleX < 1 || st.ScaleY < 1)
                {
                    return;  // Prevent zooming out if scale is less than 1
                }
                // Set the scale directly based on the provided Zoom value
                st.ScaleX = zoom;
                st.ScaleY = zoom;

                // Update the internal zoom value
                internalZoom = zoom;
            }
        }


        /// <summary>
        /// Starts a pan only when movement is allowed. The translation and mouse position are
        /// stored and the child captures the mouse, which is the condition child_MouseMove checks.
        /// </summary>
        private void child_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (child != null && AllowMovement)
            {
                var tt = GetTranslateTransform(child);
                start = e.GetPosition(this);
                origin = new Point(tt.X, tt.Y);
                this.Cursor = Cursors.Hand;
                child.CaptureMouse();
            }
        }

        /// <summary>
        /// Releases capture and restores the arrow cursor whether or not a pan was in progress.
        /// </summary>
        private void child_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (child != null)
            {
                child.ReleaseMouseCapture();
                this.Cursor = Cursors.Arrow;
            }
        }

        void child_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void child_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (child != null && AllowMovement)
            {
                if (child.IsMouseCaptured)
                {
                    var tt = GetTranslateTransform(child);
                    // The new translation is the stored origin plus the mouse travel since the
                    // press. Moving from (200,100) to (230,90) with origin (0,0) gives (30,-10).
                    Vector v = start - e.GetPosition(this);
                    tt.X = origin.X - v.X;
                    tt.Y = origin.Y - v.Y;
                }
            }
        }
        // Event arguments to match the signature of CropComplete event
        public class CropCompleteEventArgs : EventArgs
        {
            public double X { get; }
            public double Y { get; }
            public double Width { get; }
            public double Height { get; }

            public CropCompleteEventArgs(double x, double y, double width, double height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }
        }


        #endregion
    }
}
