/*
 * Hosts an editor for a frequency-domain mask drawn over the centered magnitude spectrum of a
 * grayscale image. The constructor computes an 8-bit display spectrum, sizes a byte mask to it
 * (255 passes, 0 blocks) and shows that mask as a Gray8 overlay. Edit paths write into _maskBytes
 * and repaint the overlay; most then push an undo snapshot, while a brush stroke pushes one on
 * mouse-up. Conversions to and from OpenCV Mats go through 8-bit copies scaled by 255. A queue
 * applies a snapshot of the mask on a pool thread and posts frozen bitmaps back to the UI thread,
 * and OK hands the caller a 0..1 float Mat and also saves the mask as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.Win32;
using Syncfusion.Windows.Shared;
using Volume_Pipeline_Creator;
using Path = System.IO.Path;

namespace Image_Pipeline_Creator
{
    public partial class FftMaskEditorWindow : ChromelessWindow
    {
        /// <summary>
        /// Source image the spectrum is computed from; it is readonly, and the background convert
        /// task reads it to apply the mask.
        /// </summary>
        private readonly Emgu.CV.Image<Gray, byte> _srcGray;
        /// <summary>
        /// 8-bit display spectrum; its width and height fix the mask size, and the DC term is
        /// treated as sitting at (Width/2, Height/2) in all the mask and detection code.
        /// </summary>
        private Emgu.CV.Image<Gray, byte> _spectrum;
        /// <summary>
        /// Gray8 bitmap shown as the overlay; RefreshMaskOverlay rewrites it in full from
        /// _maskBytes.
        /// </summary>
        private WriteableBitmap _maskWb;
        /// <summary>
        /// Row-major mask with one byte per spectrum pixel: 255 passes a frequency, 0 blocks it,
        /// and values in between attenuate it.
        /// </summary>
        private byte[] _maskBytes;
        /// <summary>
        /// Equals the width, since Gray8 uses one byte per pixel and the rows are packed.
        /// </summary>
        private int _maskStride;
        /// <summary>
        /// Gates UpdateNotchPreviewGeometry so the overlay is recomputed only while a notch slider
        /// has mouse capture.
        /// </summary>
        private bool _notchPreviewVisible;

        /// <summary>
        /// Bound to QueueList in the constructor; it is only changed on the UI thread, including
        /// from the convert task through Dispatcher.Invoke.
        /// </summary>
        private ObservableCollection<QueueItem> _queue = new ObservableCollection<QueueItem>();
        /// <summary>
        /// Divisor in TryMapToMaskPixel; nothing here changes it from 1.0, so element coordinates
        /// map straight to mask pixels.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Multiplied by PreviewScroll_PreviewMouseWheel and clamped to 0.2..10.
        /// </summary>
        private double _previewZoom = 1.0;

        /// <summary>
        /// Set only by Ok_Click, to a new 32-bit float Mat in 0..1 at the spectrum's size that the
        /// caller then owns; after Cancel it stays null.
        /// </summary>
        public Mat ResultMaskFloat01Centered { get; private set; }
        /// <summary>
        /// Shapes CreateMaskPreset can build; GetSelectedPreset maps combo text to a subset of
        /// them, and ApplyPreset_Click handles PassAll and Inverted itself before CreateMaskPreset
        /// is reached.
        /// </summary>
        public enum MaskPreset
        {
            PassAll,
            BlockAll,
            GaussianLowPass,
            GaussianHighPass,
            ButterworthLowPass,
            ButterworthHighPass,
            BandPass,      // keep ring
            BandReject,    // block ring
            NotchVerticalBand,     // vertical lines band
            NotchHorizontalBand,   // horizontal lines band
            DirectionalNotchBand,  // angle-driven extra
            PeakNotches,           // notch specific peaks (requires list)
            Inverted
        }

        /// <summary>
        /// Parameters for CreateMaskPreset. Radius, Radius2 and Softness scale by
        /// min(width,height)/2, but BandHalfWidth scales by the height for NotchHorizontalBand, by
        /// the width for NotchVerticalBand and by min/2 for DirectionalNotchBand.
        /// </summary>
        public class MaskPresetParams
        {
            // Normalized [0..1] relative to min(width,height)/2 where appropriate
            public double Radius = 0.25;         // LP cutoff or inner radius
            public double Radius2 = 0.35;        // outer radius (for BP/BR) or softness
            /// <summary>
            /// CreateMaskPreset raises values below 1 to 1.
            /// </summary>
            public int ButterworthOrder = 2;     // n
            public double Softness = 0.02;       // soft edge (normalized)
            public double BandHalfWidth = 0.01;  // notch band half-width (normalized along axis)
            public double AngleDeg = 0;          // for directional notch/band

            // For peak notches
            public List<System.Drawing.Point> Peaks = new List<System.Drawing.Point>();  // coordinates in FFT bitmap space
            /// <summary>
            /// Radius of each hard zeroed circle drawn at a listed peak and at its mirror through
            /// the center.
            /// </summary>
            public int PeakNotchRadiusPx = 6;              // in bitmap pixels
        }

        /// <summary>
        /// Entry in the convert queue; its properties raise no change notifications, so
        /// QueueConvert_Click reinserts the item to make the list redraw.
        /// </summary>
        public class QueueItem
        {
            public string Name { get; set; }
            public BitmapSource Thumbnail { get; set; }
            public BitmapSource Full { get; set; }
            public DateTime Created { get; set; }
        }

        /// <summary>
        /// With sN fixed at 1 the result is Radius 0.5, Radius2 = 0.5 + 0.26 = 0.76 clamped to
        /// 0.60, and BandHalfWidth 0.032. On a 512x512 spectrum that gives a 128 px cutoff, a 153.6
        /// px outer ring and a 16.4 px half band for the axis notches.
        /// </summary>
        private FftMaskEditorWindow.MaskPresetParams BuildPresetParamsFromUi()
        {
            double sN = 1;

            double radius = 0.08 + sN * (0.50 - 0.08);

            double cutGap = 0.06 + (0.20 * sN);
            double cut = radius + cutGap;
            if (cut > 0.60) cut = 0.60;

            double bandHalf = 0.002 + (sN * 0.03);

            return new MaskPresetParams
            {
                Radius = radius,
                Radius2 = cut,
                ButterworthOrder = 2,
                Softness = 0.02,
                BandHalfWidth = bandHalf,
                AngleDeg = 0
            };
        }

        /// <summary>
        /// Clamps t to 0..1 and returns 3t² − 2t³, which has zero slope at both ends so feathered
        /// edges blend without a visible step; t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
        /// </summary>
        private static double SmoothStep01(double t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Blends each mask pixel within outerR of an infinite line through the spectrum center
        /// toward 0 or 255, and leaves a disk of centerKeepRadiusPx around the center untouched.
        /// The line runs along (cos, sin) of the angle in y-down pixel space, so 0° follows the
        /// center row and positive angles turn clockwise on screen, the same way the preview's
        /// RotateTransform turns. The array must hold w*h bytes in rows of w.
        /// </summary>
        private static void ApplyRotatableNotchLine(
            byte[] mask,
            int w,
            int h,
            double angleDeg,
            double halfThicknessPx,
            double featherPx,
            double centerKeepRadiusPx,
            bool paintToBlack)
        {
            int cx = w / 2;
            int cy = h / 2;
            double vVal = paintToBlack ? 0.0 : 255.0;

            // Angle in radians
            double rad = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(rad);
            double sa = Math.Sin(rad);

            // Unit normal of the line direction (cos, sin)
            double ux = -sa;
            double uy = ca;

            // Half thickness is at least 0.5 px so a zero thickness still marks the pixels the
            // line passes through; thickness 10 with feather 8 gives halfThickness 5 and outerR
            // 13.
            double halfThickness = Math.Max(0.5, halfThicknessPx);
            double outerR = halfThickness + Math.Max(0.0, featherPx);
            // Squared so the per-pixel test needs no square root; a keep radius of 0 protects only
            // the center pixel, whose squared distance 0 is ≤ 0.
            double keepR2 = centerKeepRadiusPx * centerKeepRadiusPx;

            for (int y = 0; y < h; y++)
            {
                int dy = y - cy;

                for (int x = 0; x < w; x++)
                {
                    int dx = x - cx;

                    // Skip center
                    if (dx * dx + dy * dy <= keepR2) continue;

                    // Perpendicular distance from the line (project onto the normal)
                    double dist = Math.Abs(dx * ux + dy * uy);

                    // Pixels beyond the feather are skipped, so the rest of the mask keeps its
                    // values.
                    if (dist > outerR) continue;

                    double alpha;
                    if (dist <= halfThickness)
                    {
                        alpha = 1.0;
                    }
                    else
                    {
                        // Fade across the feather: with halfThickness 5 and outerR 13, a pixel at
                        // distance 9 has t = 0.5 and alpha 0.5, so a 255 pixel painted black
                        // becomes 127. When the feather is 0 this branch is never reached, because
                        // such pixels are either inside the core or skipped.
                        double t = (dist - halfThickness) / Math.Max(1e-6, outerR - halfThickness);
                        alpha = 1.0 - SmoothStep01(t);
                    }

                    int i = y * w + x;
                    double old = mask[i];
                    // Linear blend toward the target by alpha, so a second pass with the same
                    // alpha darkens further (127 to 63) instead of overwriting; the clamps only
                    // guard rounding before the byte cast, which truncates.
                    double newV = old + (vVal - old) * alpha;
                    if (newV < 0) newV = 0;
                    if (newV > 255) newV = 255;
                    mask[i] = (byte)newV;
                }
            }
        }

        /// <summary>
        /// Sizes and rotates the preview shapes to match the current notch sliders. It returns
        /// early while the preview is hidden, when no spectrum is shown, or before layout has given
        /// the image a real size. The shapes are in rendered display units, while
        /// ApplyNotchLine_Click works in mask pixels.
        /// </summary>
        private void UpdateNotchPreviewGeometry()
        {
            if (!_notchPreviewVisible || SpectrumImage.Source == null) return;

            double imageW = SpectrumImage.ActualWidth;
            double imageH = SpectrumImage.ActualHeight;
            if (imageW <= 1.0 || imageH <= 1.0) return;

            // Overlay must match the actual rendered image size
            NotchPreviewOverlay.Width = imageW;
            NotchPreviewOverlay.Height = imageH;

            double angleDeg = NotchAngleSlider.Value;
            double thickness = NotchThicknessSlider.Value;
            double feather = NotchFeatherSlider.Value;
            double centerKeep = NotchCenterKeepSlider.Value;

            // Long feather band: make it long enough to cross the spectrum at any rotation
            double diag = Math.Sqrt(imageW * imageW + imageH * imageH);

            // Both bands are a diagonal long so the rotated rectangles reach the image edges at
            // any angle; the feather band is thickness + 2·feather tall because the mask fades
            // over feather pixels on each side of the solid core.
            PreviewFeatherBand.Width = diag;
            PreviewFeatherBand.Height = thickness + 2.0 * feather;
            PreviewFeatherBand.RenderTransform = new RotateTransform(angleDeg);

            PreviewSolidBand.Width = diag;
            PreviewSolidBand.Height = thickness;
            PreviewSolidBand.RenderTransform = new RotateTransform(angleDeg);

            // Diameter is twice the keep radius that ApplyRotatableNotchLine leaves untouched.
            PreviewCenterKeep.Width = centerKeep * 2.0;
            PreviewCenterKeep.Height = centerKeep * 2.0;

            double cx = imageW / 2.0;
            double cy = imageH / 2.0;

            // Center line: a full-crossing line through center at the current angle
            double rad = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(rad);
            double sa = Math.Sin(rad);

            // Draw the center line across the full diagonal
            PreviewCenterLine.X1 = cx - ca * diag;
            PreviewCenterLine.Y1 = cy - sa * diag;
            PreviewCenterLine.X2 = cx + ca * diag;
            PreviewCenterLine.Y2 = cy + sa * diag;
        }

        /// <summary>
        /// Driven by mouse capture on the notch sliders: shown while a thumb is dragged, hidden on
        /// release. Showing recomputes the geometry at once, since no ValueChanged may have fired
        /// yet.
        /// </summary>
        private void ShowNotchPreview(bool show)
        {
            _notchPreviewVisible = show;
            NotchPreviewOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
                UpdateNotchPreviewGeometry();
        }

        /// <summary>
        /// Order matters: named controls exist only after InitializeComponent, and the spectrum
        /// must be computed before InitMask because the mask takes its size. InitMask disposes
        /// initialMaskFloat01Centered when its size matches, so the caller must not reuse it. A
        /// null srcGray throws before any spectrum work.
        /// </summary>
        public FftMaskEditorWindow(Emgu.CV.Image<Gray, byte> srcGray, Mat initialMaskFloat01Centered)
        {
            InitializeComponent();

            // Labels track the notch sliders in whole degrees and pixels.
            NotchAngleSlider.ValueChanged +=
                (s, e) => NotchAngleLabel.Text = string.Format("{0:0}°", NotchAngleSlider.Value);

            NotchThicknessSlider.ValueChanged +=
                (s, e) => NotchThicknessLabel.Text = string.Format("{0:0} px", NotchThicknessSlider.Value);

            NotchFeatherSlider.ValueChanged +=
                (s, e) => NotchFeatherLabel.Text = string.Format("{0:0} px", NotchFeatherSlider.Value);

            NotchCenterKeepSlider.ValueChanged +=
                (s, e) => NotchCenterKeepLabel.Text = string.Format("{0:0} px", NotchCenterKeepSlider.Value);

            // Each notch slider shows the overlay while its thumb has mouse capture and hides it
            // on release; value changes redraw the overlay, but only while it is visible.
            NotchAngleSlider.GotMouseCapture += (_, __) => ShowNotchPreview(true);
            NotchAngleSlider.LostMouseCapture += (_, __) => ShowNotchPreview(false);

            NotchAngleSlider.ValueChanged += (_, __) => UpdateNotchPreviewGeometry();
            NotchThicknessSlider.ValueChanged += (_, __) => UpdateNotchPreviewGeometry();
            NotchFeatherSlider.ValueChanged += (_, __) => UpdateNotchPreviewGeometry();
            NotchCenterKeepSlider.ValueChanged += (_, __) => UpdateNotchPreviewGeometry();
            NotchThicknessSlider.GotMouseCapture += (_, __) => ShowNotchPreview(true);
            NotchThicknessSlider.LostMouseCapture += (_, __) => ShowNotchPreview(false);

            NotchFeatherSlider.GotMouseCapture += (_, __) => ShowNotchPreview(true);
            NotchFeatherSlider.LostMouseCapture += (_, __) => ShowNotchPreview(false);

            NotchCenterKeepSlider.GotMouseCapture += (_, __) => ShowNotchPreview(true);
            NotchCenterKeepSlider.LostMouseCapture += (_, __) => ShowNotchPreview(false);

            _srcGray = srcGray ?? throw new ArgumentNullException(nameof(srcGray));
            // Computed once; the mask, detection and painting are all sized against this spectrum.
            _spectrum = FftFilter.ComputeSpectrumDisplay(_srcGray);

            SpectrumImage.Source = ToBitmapSourceForDisplay(_spectrum);

            QueueList.ItemsSource = _queue;
            BrushSizeSlider.ValueChanged += (s, e) => { if (BrushSizeLabel != null) BrushSizeLabel.Text = ((int)BrushSizeSlider.Value).ToString() + " px"; };
            FeatherSlider.ValueChanged += (s, e) => { if (FeatherLabel != null) FeatherLabel.Text = ((int)FeatherSlider.Value).ToString() + "%"; };

            InitMask(initialMaskFloat01Centered);

            // Initial text describes the axis band energy before any edits.
            AnalysisText.Text = AnalyzeSpectrumText(_spectrum);
        }

        /// <summary>
        /// Brush color follows the radio button, not _paintBlack; an unchecked or missing radio
        /// paints white.
        /// </summary>
        private bool IsPaintBlack()
        {
            return PaintBlackRadio != null && PaintBlackRadio.IsChecked == true;
        }

        /// <summary>
        /// Converts gray to BGR, then through a GDI bitmap to a WPF BitmapSource, and freezes the
        /// result so it can be built on the convert task's thread and used on the UI thread.
        /// Returns null for null input.
        /// </summary>
        private static BitmapSource ToBitmapSourceForDisplay(Emgu.CV.Image<Gray, byte> gray)
        {
            if (gray == null) return null;

            using (Image<Bgr, byte> bgr = gray.Convert<Bgr, byte>())
            using (Bitmap bmp = bgr.ToBitmap())
            {
                IntPtr hBmp = bmp.GetHbitmap();
                try
                {
                    BitmapSource src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBmp,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                    return src;
                }
                finally
                {
                    // GetHbitmap allocates a GDI handle that WPF does not release, so it is
                    // deleted here even when creation throws.
                    DeleteObject(hBmp);
                }
            }
        }
        /// <summary>
        /// gdi32 import used to free the handles made by GetHbitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns a fixed file name under the roaming application-data folder and creates the
        /// folder if needed, so each OK overwrites the previous mask.
        /// </summary>
        private static string GetSessionMaskPath()
        {
            string dir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "IndigoDeconvolutionApp");

            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);

            // single canonical file name
            return System.IO.Path.Combine(dir, "fft_custom_mask.png");
        }

        // ---------------- Mask data ----------------


        private bool _paintBlack = true; // Default: Black paint mode

        // Undo/Redo stacks
        private readonly Stack<byte[]> _undo = new Stack<byte[]>();
        /// <summary>
        /// Each entry is a full copy of _maskBytes taken after an edit, so the top of _undo holds
        /// the latest committed state and the entry beneath it is what Undo restores; _redo holds
        /// the states that Undo popped.
        /// </summary>
        private readonly Stack<byte[]> _redo = new Stack<byte[]>();

        /// <summary>
        /// Allocates the byte mask at the spectrum's size. A float 0..1 initial mask of exactly
        /// that size is scaled by 255 (0.2 becomes 51, values above 1 saturate at 255) and then
        /// disposed; null or a mismatched size starts the mask fully white. The first PushUndo is
        /// the baseline that Undo never pops.
        /// </summary>
        private void InitMask(Emgu.CV.Mat initialMaskFloat01Centered)
        {
            int w = _spectrum.Width;
            int h = _spectrum.Height;
            _maskStride = w;
            _maskBytes = new byte[w * h];

            if (initialMaskFloat01Centered != null &&
                initialMaskFloat01Centered.Width == w &&
                initialMaskFloat01Centered.Height == h)
            {
                using (Mat m8 = new Mat(h, w, DepthType.Cv8U, 1))
                {
                    // mask float01 -> u8 [0..255]
                    initialMaskFloat01Centered.ConvertTo(m8, DepthType.Cv8U, 255.0, 0.0);
                    // Copies w*h bytes straight from the Mat's data pointer, which relies on the
                    // rows being packed with no padding.
                    System.Runtime.InteropServices.Marshal.Copy(m8.DataPointer, _maskBytes, 0, _maskBytes.Length);
                }
                initialMaskFloat01Centered.Dispose();
            }
            else
            {
                for (int i = 0; i < _maskBytes.Length; i++) _maskBytes[i] = 255;
            }

            // Created once; its pixel size bounds all painting, and many handlers read it back as
            // the mask size.
            _maskWb = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);

            PushUndo(); // baseline so Undo works
            RefreshMaskOverlay();
        }


        /// <summary>
        /// Copies the whole byte array into the bitmap on every call, including once per brush
        /// stamp, and re-assigns it as the overlay source.
        /// </summary>
        private void RefreshMaskOverlay()
        {
            _maskWb.WritePixels(new Int32Rect(0, 0, _maskWb.PixelWidth, _maskWb.PixelHeight), _maskBytes, _maskStride, 0);
            MaskOverlayImage.Source = _maskWb;
        }

        /// <summary>
        /// Copies the current mask onto the undo stack and discards the redo states, so any new
        /// edit after an Undo ends the redo chain.
        /// </summary>
        private void PushUndo()
        {
            byte[] copy = new byte[_maskBytes.Length];
            System.Buffer.BlockCopy(_maskBytes, 0, copy, 0, copy.Length);
            _undo.Push(copy);
            _redo.Clear();
        }

        /// <summary>
        /// The top of _undo is the current state; it moves to _redo and the new top is copied back.
        /// With the stack [base, s1, s2], Undo restores s1 and leaves s2 on redo; the base entry
        /// from InitMask is never popped.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_undo.Count <= 1) return; // keep baseline
            byte[] cur = _undo.Pop();
            _redo.Push(cur);

            byte[] prev = _undo.Peek();
            System.Buffer.BlockCopy(prev, 0, _maskBytes, 0, _maskBytes.Length);
            RefreshMaskOverlay();
        }

        /// <summary>
        /// Moves the latest undone state back onto _undo and makes it current; PushUndo clears
        /// _redo, so this works only until the next edit.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (_redo.Count == 0) return;
            byte[] next = _redo.Pop();
            _undo.Push(next);
            System.Buffer.BlockCopy(next, 0, _maskBytes, 0, _maskBytes.Length);
            RefreshMaskOverlay();
        }
        /// <summary>
        /// _paintBlack is read by PaintAtMouse; brush stamps take their color from IsPaintBlack
        /// instead.
        /// </summary>
        private void PaintBlack_Click(object sender, RoutedEventArgs e) => _paintBlack = true;
        private void PaintWhite_Click(object sender, RoutedEventArgs e) => _paintBlack = false;

        // ---------------- Painting on Spectrum ----------------

        private bool _isPainting = false;
        /// <summary>
        /// _hasLastPt says whether _lastPt holds the previous stamp point that the next move
        /// interpolates from.
        /// </summary>
        private bool _hasLastPt = false;
        private System.Windows.Point _lastPt;
        private DateTime _downTime;
        private System.Windows.Point _downPt;

        /// <summary>
        /// Set while a Space-held drag pans the scroll viewer; _panStart is the last cursor
        /// position in SpectrumScroll coordinates.
        /// </summary>
        private bool _isPanning = false;
        private System.Windows.Point _panStart;



        /// <summary>
        /// Holding Space at the press starts a pan instead of painting, whichever button is
        /// pressed. Otherwise a left press captures the mouse, stamps once at the press point and
        /// seeds _lastPt so MouseMove draws on from there.
        /// </summary>
        private void SpectrumImage_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pan with space + drag
            if (Keyboard.IsKeyDown(Key.Space))
            {
                _isPanning = true;
                _panStart = e.GetPosition(SpectrumScroll);
                SpectrumImage.CaptureMouse();
                return;
            }

            // Only begin painting on LEFT button
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

            _isPainting = true;
            _hasLastPt = false;
            _downTime = DateTime.UtcNow;
            _downPt = e.GetPosition(SpectrumImage);

            SpectrumImage.CaptureMouse(); // important: keep receiving moves even if mouse leaves control

            // First stamp immediately
            PaintStamp(_downPt);
            _lastPt = _downPt;
            _hasLastPt = true;
        }
        /// <summary>
        /// Stamps along the segment at a spacing of max(1, 0.35·brush), starting one step past a
        /// because a was already stamped. Brush 20 gives step 7, and a 30 px move gives ceil(30/7)
        /// = 5 stamps at t = 0.2, 0.4 … 1.0. Moves under 0.01 px draw nothing.
        /// </summary>
        private void PaintStroke(System.Windows.Point a, System.Windows.Point b)
        {
            // Interpolate enough steps so strokes are gap-free
            double step = Math.Max(1.0, BrushSizeSlider.Value * 0.35);

            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.01) return;

            int steps = (int)Math.Ceiling(len / step);

            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                System.Windows.Point p = new System.Windows.Point(a.X + dx * t, a.Y + dy * t);
                PaintStamp(p);
            }
        }

        /// <summary>
        /// Finds bright spots along the spectrum's center row. It sums each column over rows
        /// cy±axisHalfHeight, box-smooths that profile over ±smoothRadius columns, and takes the (1
        /// − topPercent) quantile of the values outside the center exclusion as the threshold.
        /// Local maxima at or above it are kept and then thinned greedily by strength. Points come
        /// back as (x, cy) in spectrum pixels, on whichever side of the center they fall.
        /// </summary>
        public static List<System.Drawing.Point> DetectHorizontalAxisPeaksV2(
    Image<Gray, byte> spectrum8,
    int axisHalfHeight = 6,
    int excludeCenterRadius = 35,
    int minSeparationPx = 18,
    double topPercent = 0.005,
    int smoothRadius = 7)   // blur neighborhood radius
        {
            int w = spectrum8.Width;
            int h = spectrum8.Height;

            int cx = w / 2;
            int cy = h / 2;

            using (Image<Gray, float> f = spectrum8.Convert<Gray, float>())
            {
                // 1) Directional profile (sum over thin band)
                float[] prof = new float[w];
                for (int x = 0; x < w; x++)
                {
                    double sum = 0;
                    int y0 = Math.Max(0, cy - axisHalfHeight);
                    int y1 = Math.Min(h - 1, cy + axisHalfHeight);
                    for (int y = y0; y <= y1; y++)
                        sum += f.Data[y, x, 0];

                    prof[x] = (float)sum;
                }


                // Step 2, a moving average; near the edges the window shrinks, so n counts the
                // columns actually summed.
                float[] sm = new float[w];
                for (int x = 0; x < w; x++)
                {
                    double acc = 0;
                    int n = 0;
                    int x0 = Math.Max(0, x - smoothRadius);
                    int x1 = Math.Min(w - 1, x + smoothRadius);
                    for (int xx = x0; xx <= x1; xx++) { acc += prof[xx]; n++; }
                    sm[x] = (float)(acc / Math.Max(1, n));
                }

                // 3) Dynamic threshold from high percentile of SMOOTHED profile (outside center)
                List<float> vals = new List<float>(w);
                for (int x = 0; x < w; x++)
                {
                    int dx = x - cx;
                    if (dx * dx < excludeCenterRadius * excludeCenterRadius) continue;
                    vals.Add(sm[x]);
                }
                // Fewer than 50 usable columns returns an empty list rather than a quantile from
                // too few values.
                if (vals.Count < 50) return new List<System.Drawing.Point>();

                vals.Sort();
                // With 1000 values and topPercent 0.005 the index is round(0.995·999) = 994, so
                // roughly the top 0.5% of columns pass; the clamp keeps any topPercent outside
                // 0..1 on a valid index.
                int pIdx = (int)Math.Round((1.0 - topPercent) * (vals.Count - 1));
                pIdx = Math.Max(0, Math.Min(vals.Count - 1, pIdx));
                float threshold = vals[pIdx];

                // 4) Find local maxima on SMOOTHED profile
                List<int> peaksX = new List<int>();
                for (int x = 1; x < w - 1; x++)
                {
                    int dx = x - cx;
                    if (dx * dx < excludeCenterRadius * excludeCenterRadius) continue;

                    float v = sm[x];
                    if (v < threshold) continue;
                    // Ties count as maxima, so a flat top yields several adjacent candidates, and
                    // the separation step collapses them.
                    if (v >= sm[x - 1] && v >= sm[x + 1])
                        peaksX.Add(x);
                }

                // 5) Non-max suppression by separation
                peaksX.Sort((a, b) => sm[b].CompareTo(sm[a]));
                List<int> kept = new List<int>();
                // Greedy pass, strongest first: each candidate is kept only if it is at least
                // minSeparationPx from every kept peak. Peaks at 300 (90), 310 (80) and 340 (70)
                // with spacing 18 keep 300 and 340.
                foreach (int x in peaksX)
                {
                    bool ok = true;
                    foreach (int kx in kept)
                    {
                        if (Math.Abs(x - kx) < minSeparationPx)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok) kept.Add(x);
                }

                var result = new List<System.Drawing.Point>();
                foreach (int x in kept)
                    result.Add(new System.Drawing.Point(x, cy));

                return result;
            }
        }


        /// <summary>
        /// Single brush dab: maps the point to mask pixels, uses the brush slider as the core
        /// radius and FeatherSlider as a percentage of it (brush 20 at 50% gives feather 10), then
        /// repaints. No undo is pushed here; the stroke is committed on mouse-up.
        /// </summary>
        private void PaintStamp(System.Windows.Point p)
        {
            int x, y;
            if (!TryMapToMaskPixel(p, out x, out y)) return;

            int wpx = _maskWb.PixelWidth;
            int hpx = _maskWb.PixelHeight;

            int brush = (int)BrushSizeSlider.Value;
            int feather = (int)Math.Round(brush * (FeatherSlider.Value / 100.0));

            bool paintToBlack = IsPaintBlack();

            FeatheredNotch(_maskBytes, wpx, hpx, x, y, brush, feather, paintToBlack);

            RefreshMaskOverlay();
        }

        /// <summary>
        /// Sets every byte to 0 (block everything) and commits one undo step.
        /// </summary>
        private void FillAllBlack_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _maskBytes.Length; i++) _maskBytes[i] = 0;
            PushUndo();
            RefreshMaskOverlay();
        }

        /// <summary>
        /// Sets every byte to 255 (pass all) and commits one undo step; the Pass all preset routes
        /// here.
        /// </summary>
        private void FillAllWhite_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _maskBytes.Length; i++) _maskBytes[i] = 255;
            PushUndo();
            RefreshMaskOverlay();
        }
        /// <summary>
        /// Converts a point in SpectrumImage coordinates to mask pixels by dividing by _zoom and
        /// truncating. It fails before the mask exists or when the point lands outside the mask.
        /// Truncation sends −0.5 to 0, so points just left of or above the image still hit the
        /// first column or row.
        /// </summary>
        private bool TryMapToMaskPixel(System.Windows.Point p, out int x, out int y)
        {
            x = y = 0;
            if (_maskWb == null || SpectrumImage.Source == null) return false;

            int wPx = _maskWb.PixelWidth;
            int hPx = _maskWb.PixelHeight;

            // remove RenderTransform mapping
            double sx = 1.0 / _zoom;
            double sy = 1.0 / _zoom;

            x = (int)(p.X * sx);
            y = (int)(p.Y * sy);

            if (x < 0 || y < 0 || x >= wPx || y >= hPx) return false;
            return true;
        }

        /// <summary>
        /// Ends a pan or a stroke and releases capture; a pan changes no mask data, so only the
        /// stroke branch pushes a snapshot.
        /// </summary>
        private void SpectrumImage_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // End panning
            if (_isPanning)
            {
                _isPanning = false;
                SpectrumImage.ReleaseMouseCapture();
                return;
            }

            // End painting
            if (_isPainting)
            {
                _isPainting = false;
                _hasLastPt = false;
                SpectrumImage.ReleaseMouseCapture();
                // The finished stroke is one undo step.
                PushUndo();
            }
        }

        /// <summary>
        /// While panning with the left button down, shifts the scroll offsets opposite to the
        /// cursor delta so the content follows the cursor, then re-bases _panStart so each move
        /// applies only its own delta. Otherwise it refreshes the zoom view under the cursor and,
        /// during a stroke, interpolates from the last point.
        /// </summary>
        private void SpectrumImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isPanning && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                System.Windows.Point p = e.GetPosition(SpectrumScroll);
                double dx = p.X - _panStart.X;
                double dy = p.Y - _panStart.Y;

                SpectrumScroll.ScrollToHorizontalOffset(SpectrumScroll.HorizontalOffset - dx);
                SpectrumScroll.ScrollToVerticalOffset(SpectrumScroll.VerticalOffset - dy);

                _panStart = p;
                return;
            }
            var cur = e.GetPosition(SpectrumImage);
            // The zoom view follows the cursor on every move, painting or not.
            UpdateZoom(cur);

            if (!_isPainting) return;
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

            // Only reached if MouseDown did not seed a point; the first move then just records it.
            if (!_hasLastPt)
            {
                _lastPt = cur;
                _hasLastPt = true;
                return;
            }

            PaintStroke(_lastPt, cur);
            _lastPt = cur;
        }

        /// <summary>
        /// Hard-edged disk with the brush size as radius, at a point scaled by the image's rendered
        /// size. It uses _paintBlack for the color and repaints, but pushes no undo.
        /// </summary>
        private void PaintAtMouse(System.Windows.Point p)
        {
            int wPx = _maskWb.PixelWidth;
            int hPx = _maskWb.PixelHeight;

            // Map from displayed image coordinates to mask pixels
            // (SpectrumImage is displayed 1:1-ish depending on layout, so simple scaling)
            if (SpectrumImage.ActualWidth <= 0 || SpectrumImage.ActualHeight <= 0) return;

            int x = (int)(p.X * (wPx / SpectrumImage.ActualWidth));
            int y = (int)(p.Y * (hPx / SpectrumImage.ActualHeight));

            int r = (int)BrushSizeSlider.Value;
            byte v = _paintBlack ? (byte)0 : (byte)255;

            int x0 = Math.Max(0, x - r);
            int x1 = Math.Min(wPx - 1, x + r);
            int y0 = Math.Max(0, y - r);
            int y1 = Math.Min(hPx - 1, y + r);

            int rr = r * r;

            for (int yy = y0; yy <= y1; yy++)
            {
                int dy = yy - y;
                for (int xx = x0; xx <= x1; xx++)
                {
                    int dx = xx - x;
                    if (dx * dx + dy * dy > rr) continue;
                    _maskBytes[yy * wPx + xx] = v;
                }
            }

            RefreshMaskOverlay();
        }

        /// <summary>
        /// Shows a 160x160 crop of the spectrum around the cursor, clamped inside the image. At
        /// width 512 and x = 500, rx = min(352, 420) = 352, so the crop spans columns 352..511. A
        /// spectrum smaller than 160 in either dimension leaves the zoom image unchanged.
        /// </summary>
        private void UpdateZoom(System.Windows.Point p)
        {
            int w = _spectrum.Width;
            int h = _spectrum.Height;

            // The cursor is scaled by the rendered size to spectrum pixels; unlike
            // TryMapToMaskPixel, this ignores _zoom.
            int x = (int)(p.X * (w / SpectrumImage.ActualWidth));
            int y = (int)(p.Y * (h / SpectrumImage.ActualHeight));

            int z = 80;

            int rx = Math.Max(0, Math.Min(w - (2 * z), x - z));
            int ry = Math.Max(0, Math.Min(h - (2 * z), y - z));

            if (w < 2 * z || h < 2 * z) return;

            using (Emgu.CV.Image<Gray, byte> zoomSrc = _spectrum.Copy(new System.Drawing.Rectangle(rx, ry, 2 * z, 2 * z)))
            {
                ZoomImage.Source = ToBitmapSource(zoomSrc);
            }
        }

        // ---------------- Mask IO ----------------

        private void LoadMask_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the mask with a file that FftFilter loads at the spectrum size. The result
            // is treated as a 0..1 float, scaled to bytes with saturation, and committed as one
            // undo step; cancelling the dialog changes nothing.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Image Files|*.png;*.jpg;*.bmp;*.tif;*.tiff|All Files|*.*";
            if (ofd.ShowDialog() != true) return;

            using (Mat loadedFloat = FftFilter.LoadMaskFromFile(ofd.FileName, new System.Drawing.Size(_spectrum.Width, _spectrum.Height)))
            using (Mat u8 = new Mat(_spectrum.Height, _spectrum.Width, DepthType.Cv8U, 1))
            {
                // Convert float mask (0..1) to u8 for UI bytes
                loadedFloat.ConvertTo(u8, DepthType.Cv8U, 255.0, 0.0);
                System.Runtime.InteropServices.Marshal.Copy(u8.DataPointer, _maskBytes, 0, _maskBytes.Length);
            }

            PushUndo();
            RefreshMaskOverlay();
        }

        private void SaveMask_Click(object sender, RoutedEventArgs e)
        {
            // Writes the raw 0..255 mask; the chosen extension selects the image encoder.
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "PNG|*.png|BMP|*.bmp|TIFF|*.tif";
            if (sfd.ShowDialog() != true) return;

            using (Mat m8 = MaskBytesToMat8())
            {
                m8.Save(sfd.FileName);
            }
        }

        private void MultiplyExternal_Click(object sender, RoutedEventArgs e)
        {
            // Multiplies the current mask by a loaded one pixel by pixel in float, so a pixel
            // passes only as much as both allow: 0.8 times 0.5 gives 0.4, stored as 102.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Image Files|*.png;*.jpg;*.bmp;*.tif;*.tiff|All Files|*.*";
            if (ofd.ShowDialog() != true) return;

            using (Mat loadedFloat = FftFilter.LoadMaskFromFile(ofd.FileName, new System.Drawing.Size(_spectrum.Width, _spectrum.Height)))
            using (Mat maskFloat = MaskBytesToMatFloat01()) // current mask as float 0..1
            using (Mat prodFloat = new Mat(maskFloat.Rows, maskFloat.Cols, DepthType.Cv32F, 1))
            using (Mat u8 = new Mat(maskFloat.Rows, maskFloat.Cols, DepthType.Cv8U, 1))
            {
                CvInvoke.Multiply(maskFloat, loadedFloat, prodFloat);
                prodFloat.ConvertTo(u8, DepthType.Cv8U, 255.0, 0.0);
                System.Runtime.InteropServices.Marshal.Copy(u8.DataPointer, _maskBytes, 0, _maskBytes.Length);

            }

            PushUndo();
            RefreshMaskOverlay();
        }
        /// <summary>
        /// Same effect as filling white: every byte becomes 255 and one undo step is pushed.
        /// </summary>
        private void ResetMask_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _maskBytes.Length; i++) _maskBytes[i] = 255;
            PushUndo();
            RefreshMaskOverlay();
        }

        private void PresetVerticalNotch_Click(object sender, RoutedEventArgs e)
        {
            ApplyPresetIntoMask(FftFilter.FftFilterPreset.RemoveVerticalLines);
        }

        private void PresetHorizontalNotch_Click(object sender, RoutedEventArgs e)
        {
            ApplyPresetIntoMask(FftFilter.FftFilterPreset.RemoveHorizontalLines);
        }

        /// <summary>
        /// Multiplies the mask by an FftFilter preset at the spectrum size. The 8-bit product is
        /// scaled by 1/255, so 255 stays 255 and a mask value of 200 under a preset value of 128
        /// becomes about 100.
        /// </summary>
        private void ApplyPresetIntoMask(FftFilter.FftFilterPreset preset)
        {
            int w = _spectrum.Width;
            int h = _spectrum.Height;

            using (Mat presetMask = FftFilter.CreatePresetMask(new System.Drawing.Size(w, h), preset))
            using (Mat presetU8 = new Mat(h, w, DepthType.Cv8U, 1))
            {
                presetMask.ConvertTo(presetU8, DepthType.Cv8U, 255.0, 0.0);

                using (Mat uiU8 = MaskBytesToMat8())
                using (Mat tmp = new Mat(h, w, DepthType.Cv8U, 1))
                {
                    CvInvoke.Multiply(uiU8, presetU8, tmp, 1.0 / 255.0);
                    System.Runtime.InteropServices.Marshal.Copy(tmp.DataPointer, _maskBytes, 0, _maskBytes.Length);
                }
            }
            PushUndo();
            RefreshMaskOverlay();
        }

        /// <summary>
        /// Hands the caller a fresh float copy of the mask, then tries to save the 8-bit mask to
        /// the session path; any save error is swallowed so it cannot stop the window from closing.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ResultMaskFloat01Centered = MaskBytesToMatFloat01();

            // persist for this session so the main window can reload later
            try
            {
                string path = GetSessionMaskPath();
                using (Mat m8 = MaskBytesToMat8())
                {
                    m8.Save(path); // PNG default
                }
            }
            catch
            {
                // ignore persistence failures
            }

            Close();
        }

        /// <summary>
        /// Leaves ResultMaskFloat01Centered unset.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Axis detector that takes the maximum over rows cy±axisHalfHeight for each column and
        /// thresholds at mean + kStd·std of the columns outside the center exclusion. It then thins
        /// the local maxima the same way as DetectHorizontalAxisPeaksV2. With mean 40, std 10 and
        /// kStd 3 the threshold is 70; fewer than 10 usable columns returns an empty list.
        /// </summary>
        public static List<System.Drawing.Point> DetectHorizontalAxisPeaks(
    Image<Gray, byte> spectrum8,
    int axisHalfHeight = 2,
    int excludeCenterRadius = 25,
    int minSeparationPx = 25,
    double kStd = 3.0)
        {
            int w = spectrum8.Width;
            int h = spectrum8.Height;
            int cx = w / 2;
            int cy = h / 2;

            using (Image<Gray, float> f = spectrum8.Convert<Gray, float>())
            {
                // 1) Build directional profile (max over thin band)
                float[] profLocal = new float[w];
                for (int x = 0; x < w; x++)
                {
                    float best = 0;
                    int y0 = Math.Max(0, cy - axisHalfHeight);
                    int y1 = Math.Min(h - 1, cy + axisHalfHeight);
                    for (int y = y0; y <= y1; y++)
                    {
                        float v = f.Data[y, x, 0];
                        if (v > best) best = v;
                    }
                    profLocal[x] = best;
                }

                // 2) Compute stats outside center region
                double sum = 0, sum2 = 0;
                int count = 0;
                for (int x = 0; x < w; x++)
                {
                    int dx = x - cx;
                    if (dx * dx < excludeCenterRadius * excludeCenterRadius) continue;
                    double v = profLocal[x];
                    sum += v; sum2 += v * v; count++;
                }

                if (count < 10) return new List<System.Drawing.Point>();

                double mean = sum / count;
                // Population variance from running sums; rounding can make it slightly negative,
                // hence the guard.
                double var = (sum2 / count) - (mean * mean);
                double std = var > 0 ? Math.Sqrt(var) : 0;

                double threshold = mean + kStd * std;

                // 3) Find local maxima above threshold
                List<int> peaksX = new List<int>();
                for (int x = 1; x < w - 1; x++)
                {
                    int dx = x - cx;
                    if (dx * dx < excludeCenterRadius * excludeCenterRadius) continue;
                    float v = profLocal[x];
                    if (v < threshold) continue;
                    if (v >= profLocal[x - 1] && v >= profLocal[x + 1])
                        peaksX.Add(x);
                }

                // 4) Non-max suppression by minSeparationPx (keep strongest first)
                peaksX.Sort((a, b) => profLocal[b].CompareTo(profLocal[a]));
                List<int> kept = new List<int>();
                foreach (int x in peaksX)
                {
                    bool ok = true;
                    foreach (int kx in kept)
                    {
                        if (Math.Abs(x - kx) < minSeparationPx)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok) kept.Add(x);
                }

                // 5) Convert to points (we return left/right symmetric pairs implicitly;
                // we’ll mirror in the paint step)
                var result = new List<System.Drawing.Point>();
                foreach (int x in kept)
                    result.Add(new System.Drawing.Point(x, cy));

                return result;
            }
        }

        /// <summary>
        /// Builds a centered float mask in 0..1 for the given shape. Each pixel is computed from
        /// its offset to (w/2, h/2) and clamped, and the array is copied into a new Mat that the
        /// caller owns. Radii scale by rMax = min(w,h)/2, so for 512x512 and Radius 0.5, rLow is
        /// 128. PeakNotches then zeros hard circles at each listed peak and its mirror, written
        /// through the Mat's data pointer, which is why the method is unsafe.
        /// </summary>
        public static unsafe Mat CreateMaskPreset(System.Drawing.Size size, MaskPreset preset, MaskPresetParams p)
        {
            int w = size.Width, h = size.Height;
            int cx = w / 2, cy = h / 2;

            Mat mask = new Mat(h, w, DepthType.Cv32F, 1);
            float[] m = new float[w * h];

            // Convert normalized radii to pixels (relative to smaller center radius)
            double rMax = Math.Min(w, h) / 2.0;
            double rLow = p.Radius * rMax;
            double rHigh = p.Radius2 * rMax;
            // Softness in pixels for the tanh edges; 0.02 on a 512 spectrum gives 5.12 px, and the
            // floor avoids dividing by zero.
            double soft = Math.Max(1e-6, p.Softness * rMax);

            // Angle unit vector for directional band (normal to spectral line direction)
            double ang = (p.AngleDeg * Math.PI / 180.0);
            double ca = Math.Cos(ang), sa = Math.Sin(ang);

            int idx = 0;
            for (int y = 0; y < h; y++)
            {
                int dy = y - cy;
                for (int x = 0; x < w; x++)
                {
                    int dx = x - cx;
                    double r = Math.Sqrt(dx * dx + dy * dy);

                    double val = 1.0;

                    // Soft step: ~1 where d < 0, ~0 where d > 0
                    double band(double d)
                    {
                        // At d = 0 it returns 0.5; at d = −2·soft it is about 0.98, and at d =
                        // +2·soft about 0.02.
                        return 0.5 + 0.5 * Math.Tanh(-d / soft);
                    }

                    switch (preset)
                    {
                        case MaskPreset.PassAll:
                            val = 1.0;
                            break;

                        case MaskPreset.BlockAll:
                            val = 0.0;
                            break;

                        case MaskPreset.GaussianLowPass:
                            {
                                // pass low frequencies: 1 inside 
                                double sigma = Math.Max(1e-6, rLow / 1.177);
                                // With sigma = rLow/1.177 the exponent at r = rLow is about −0.69,
                                // so the response is 1 at the center and falls to about 0.5 at
                                // rLow.
                                val = Math.Exp(-(r * r) / (2.0 * sigma * sigma));
                                break;
                            }

                        case MaskPreset.GaussianHighPass:
                            {
                                double sigma = Math.Max(1e-6, rLow / 1.177);
                                double lp = Math.Exp(-(r * r) / (2.0 * sigma * sigma));
                                val = 1.0 - lp;
                                break;
                            }

                        case MaskPreset.ButterworthLowPass:
                            {
                                double n = Math.Max(1, p.ButterworthOrder);
                                // The response is exactly 0.5 at r = rLow; higher orders make the
                                // roll-off steeper.
                                val = 1.0 / (1.0 + Math.Pow(r / Math.Max(1e-6, rLow), 2.0 * n));
                                break;
                            }

                        case MaskPreset.ButterworthHighPass:
                            {
                                double n = Math.Max(1, p.ButterworthOrder);
                                double lp = 1.0 / (1.0 + Math.Pow(r / Math.Max(1e-6, rLow), 2.0 * n));
                                val = 1.0 - lp;
                                break;
                            }

                        case MaskPreset.BandPass:
                            {
                                // inner is about 1 inside rLow and outer about 1 inside rHigh, so
                                // outer·(1 − inner) is near 1 only in the ring between them and
                                // near 0 elsewhere.
                                double inner = band(r - rLow);
                                double outer = band(r - rHigh);
                                val = outer * (1.0 - inner);
                                break;
                            }

                        case MaskPreset.BandReject:
                            {
                                // Complement of the band-pass ring.
                                double inner = band(r - rLow);
                                double outer = band(r - rHigh);
                                double pass = outer * (1.0 - inner);
                                val = 1.0 - pass;
                                break;
                            }

                        case MaskPreset.NotchHorizontalBand:
                            {
                                // horizontal notch: remove strong vertical frequencies (|dy| small)
                                double hw = p.BandHalfWidth * h;              // normalized -> px
                                double bDist = Math.Abs(dy);                  // vertical frequency distance
                                double inBand = band(bDist - hw);             // inside band -> 1
                                double keep = 1.0 - band(r - 0.05 * rMax);    // keep away from center
                                // inBand is about 1 for rows within hw of the center row, and keep
                                // is about 0 within 0.05·rMax of the center. The DC region
                                // therefore stays open while the rest of the center-row band is
                                // blocked. GetSelectedPreset uses this case to remove vertical
                                // lines, which put their energy along the spectrum's horizontal
                                // axis.
                                val = 1.0 - (inBand * keep);
                                break;
                            }
                        case MaskPreset.NotchVerticalBand:
                            {
                                // vertical notch: remove strong horizontal frequencies (|dx| small)
                                double hw = p.BandHalfWidth * w;              // normalized -> px
                                double bDist = Math.Abs(dx);                  // horizontal frequency distance
                                double inBand = band(bDist - hw);             // inside band -> 1
                                double keep = 1.0 - band(r - 0.05 * rMax);    // keep away from center
                                // Same construction along the center column, with the half width
                                // scaled by the width.
                                val = 1.0 - (inBand * keep);
                                break;
                            }
                        case MaskPreset.DirectionalNotchBand:
                            {
                                // Distance along normal direction to angle
                                // Use line direction: u = (cosA, sinA); normal n = (-sinA, cosA)
                                double distN = Math.Abs(dx * (-sa) + dy * (ca));
                                // The half width scales by rMax here, unlike the axis notches;
                                // distN is the distance from the line through the center at
                                // AngleDeg.
                                double hw = p.BandHalfWidth * rMax;
                                double inBand = band(distN - hw);

                                double keep = 1.0 - band(r - 0.05 * rMax);
                                val = 1.0 - (inBand * keep);
                                break;
                            }

                        case MaskPreset.PeakNotches:
                            {
                                // base all-pass, then carve circles afterwards
                                val = 1.0;
                                break;
                            }

                        case MaskPreset.Inverted:
                            // caller can invert after; keep pass-through
                            break;
                    }

                    // Keeps tanh and 1 − x round-off from leaving 0..1.
                    val = Math.Max(0.0, Math.Min(1.0, val));
                    m[idx++] = (float)val;
                }
            }

            // Copies the managed array into the new Mat as one block.
            Marshal.Copy(m, 0, mask.DataPointer, m.Length);

            // Post-process Peak notches into mask (circles), using BITMAP pixel coords
            if (preset == MaskPreset.PeakNotches && p.Peaks != null && p.Peaks.Count > 0)
            {
                // The circles are drawn in 8-bit and converted back, so with PeakNotches the whole
                // mask is quantized to 1/255 steps.
                using (Mat tmp8 = new Mat(h, w, DepthType.Cv8U, 1))
                {
                    mask.ConvertTo(tmp8, DepthType.Cv8U, 255.0, 0.0);

                    int r2 = p.PeakNotchRadiusPx * p.PeakNotchRadiusPx;

                    foreach (var pt in p.Peaks)
                    {
                        int px = pt.X;
                        int py = pt.Y;

                        // Peak and its point-symmetric mirror through the center
                        System.Drawing.Point[] pList = new System.Drawing.Point[] { new System.Drawing.Point(px, py), new System.Drawing.Point(2 * cx - px, 2 * cy - py) };
                        foreach (var pk in pList)
                        {
                            int cx2 = pk.X, cy2 = pk.Y;
                            // Bounds are clipped to the image, so a mirror that falls partly
                            // outside is drawn only where it overlaps.
                            int minX = Math.Max(0, cx2 - p.PeakNotchRadiusPx);
                            int maxX = Math.Min(w - 1, cx2 + p.PeakNotchRadiusPx);
                            int minY = Math.Max(0, cy2 - p.PeakNotchRadiusPx);
                            int maxY = Math.Min(h - 1, cy2 + p.PeakNotchRadiusPx);

                            for (int yy = minY; yy <= maxY; yy++)
                            {
                                int dy2 = yy - cy2;
                                for (int xx = minX; xx <= maxX; xx++)
                                {
                                    int dx2 = xx - cx2;
                                    if (dx2 * dx2 + dy2 * dy2 > r2) continue;
                                    byte* data8 = (byte*)tmp8.DataPointer.ToPointer();
                                    int step = tmp8.Step;
                                    data8[yy * step + xx] = 0; // notch = 0
                                }
                            }
                        }
                    }

                    // back to float
                    tmp8.ConvertTo(mask, DepthType.Cv32F, 1.0 / 255.0, 0.0);

                }
            }

            return mask;
        }

        /// <summary>
        /// Adds a placeholder entry at once, then on a pool thread applies the snapshot mask to the
        /// source through FftFilter.ApplyMask and builds a full image and a thumbnail from
        /// Resize(256, 256, …). Both bitmaps are frozen by ToBitmapSourceForDisplay, which lets the
        /// UI thread use them. The snapshot keeps later edits out of this run, and the task
        /// disposes it and the result whether it succeeds or fails.
        /// </summary>
        private void QueueConvert_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Snapshot the current mask (so queue item uses the mask at time of click)
            Emgu.CV.Mat maskSnap = MaskBytesToMatFloat01();

            var item = new QueueItem
            {
                Name = string.Format("Convert {0:HH:mm:ss}", DateTime.Now),
                Created = DateTime.Now,
                Thumbnail = null,
                Full = null
            };
            _queue.Add(item);

            Task.Run(() =>
            {
                Emgu.CV.Image<Gray, byte> tempResult = null;
                try
                {
                    // 1) FFT-apply mask
                    tempResult = FftFilter.ApplyMask(_srcGray, maskSnap);

                    // 2) Create full BitmapSource on THIS background thread
                    BitmapSource fullBmp = ToBitmapSourceForDisplay(tempResult);

                    // 3) Create thumbnail BitmapSource on THIS background thread
                    BitmapSource thumbBmp;
                    // The thumbnail is also made on the worker thread, so only the assignments and
                    // the list update run on the UI thread.
                    using (Emgu.CV.Image<Gray, byte> resized = tempResult.Resize(256, 256, Emgu.CV.CvEnum.Inter.Area, true))
                    {
                        thumbBmp = ToBitmapSourceForDisplay(resized);
                    }

                    // 4) Update the queue item on UI thread with FROZEN bitmaps
                    Dispatcher.Invoke(() =>
                    {
                        // Re-assign item's images only (no new list entries, no rebinding issues)
                        item.Full = fullBmp;
                        item.Thumbnail = thumbBmp;

                        // Force UI update: ObservableCollection won't notice in-place property change automatically
                        int i = _queue.IndexOf(item);
                        if (i >= 0)
                        {
                            _queue.RemoveAt(i);
                            _queue.Insert(i, item);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The item can never get its image, so it leaves the queue and the error is shown.
                    Dispatcher.Invoke(() =>
                    {
                        _queue.Remove(item);
                        AnalysisText.Text = "Convert failed: " + ex.Message;
                    });
                }
                finally
                {
                    tempResult?.Dispose();
                    maskSnap?.Dispose();
                }
            });
        }

        /// <summary>
        /// Shows the selected entry's thumbnail in the zoom view; an entry still converting has a
        /// null thumbnail, which clears the view.
        /// </summary>
        private void QueueList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = QueueList.SelectedItem as QueueItem;
            if (selected != null)
            {
                ZoomImage.Source = selected.Thumbnail;
            }
        }

        /// <summary>
        /// Zeros a radius-6 disk around each spectrum pixel at or above 75% of the way from the
        /// minimum to the maximum, except within 30 px of the center. With min 10 and max 250 the
        /// threshold is 190. Every bright pixel gets its own disk, so a bright blob ends up covered
        /// by overlapping disks; the result is committed as one undo step.
        /// </summary>
        private void AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            using (Image<Gray, float> spec = _spectrum.Convert<Gray, float>())
            {
                // Find local maxima outside DC center
                double min = 0, max = 0;
                System.Drawing.Point minLoc = default(System.Drawing.Point), maxLoc = default(System.Drawing.Point);
                // MinMaxLoc returns the range over the whole spectrum, center included.
                CvInvoke.MinMaxLoc(spec, ref min, ref max, ref minLoc, ref maxLoc);

                // Simple threshold: keep peaks near max
                double thr = min + 0.75 * (max - min);

                int w = _spectrum.Width, h = _spectrum.Height;
                int cx = w / 2, cy = h / 2;

                // Radius of the notch painted around each peak
                int notchR = 6;

                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float v = spec.Data[y, x, 0];
                        if (v < thr) continue;

                        int dx = x - cx, dy = y - cy;
                        if (dx * dx + dy * dy < 30 * 30) continue;

                        // notch out peak area
                        for (int yy = Math.Max(0, y - notchR); yy <= Math.Min(h - 1, y + notchR); yy++)
                        {
                            int dy2 = yy - y;
                            for (int xx = Math.Max(0, x - notchR); xx <= Math.Min(w - 1, x + notchR); xx++)
                            {
                                int dx2 = xx - x;
                                if (dx2 * dx2 + dy2 * dy2 > notchR * notchR) continue;
                                // Indexing uses the spectrum width, which equals the mask width.
                                _maskBytes[yy * _spectrum.Width + xx] = 0;
                            }
                        }
                    }
                }
            }

            PushUndo();
            RefreshMaskOverlay();
            AnalysisText.Text = AnalyzeSpectrumText(_spectrum) + "\nAuto-notch applied (peak threshold).";
        }

        /// <summary>
        /// Returns a new 8-bit Mat holding a copy of the mask; the caller disposes it.
        /// </summary>
        private Mat MaskBytesToMat8()
        {
            Mat m = new Mat(_spectrum.Height, _spectrum.Width, DepthType.Cv8U, 1);
            System.Runtime.InteropServices.Marshal.Copy(_maskBytes, 0, m.DataPointer, _maskBytes.Length);
            return m;
        }

        /// <summary>
        /// Scales the bytes by 1/255 into a new float Mat, so 128 becomes about 0.502; the
        /// intermediate 8-bit Mat is disposed here.
        /// </summary>
        private Mat MaskBytesToMatFloat01()
        {
            Mat u8 = MaskBytesToMat8();
            Mat f = new Mat(u8.Rows, u8.Cols, DepthType.Cv32F, 1);
            u8.ConvertTo(f, DepthType.Cv32F, 1.0 / 255.0, 0.0);
            u8.Dispose();
            return f;
        }

        /// <summary>
        /// Mat path through a GDI bitmap; unlike ToBitmapSourceForDisplay the result is not frozen,
        /// so it belongs to the thread that made it.
        /// </summary>
        private static BitmapSource ToBitmapSource(Emgu.CV.Mat mat)
        {
            if (mat == null || mat.IsEmpty) return null;

            // Convert EmguCV Mat -> System.Drawing.Bitmap -> BitmapSource
            using (var bmp = mat.ToBitmap(false))
            {
                IntPtr hBmp = bmp.GetHbitmap();
                try
                {
                    return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBmp,
                        IntPtr.Zero,
                        System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBmp);
                }
            }
        }

        /// <summary>
        /// These overloads forward the image's Mat to the Mat version.
        /// </summary>
        private static BitmapSource ToBitmapSource(Emgu.CV.Image<Gray, byte> img)
        {
            return img == null ? null : ToBitmapSource(img.Mat);
        }

        private static BitmapSource ToBitmapSource(Emgu.CV.Image<Bgr, byte> img)
        {
            return img == null ? null : ToBitmapSource(img.Mat);
        }

        /// <summary>
        /// Sums spectrum intensity in a band of ±max(2, 1% of the smaller side) rows around the
        /// center row (eH) and in the same width of columns around the center column (eV), each as
        /// a share of the total. The center cross counts toward both. A share more than 1.2 times
        /// the other picks the guess: ratioH 0.06 against ratioV 0.04 exceeds 0.048, so the text
        /// reports horizontal striping. A 512x512 spectrum gets a band of ±5.
        /// </summary>
        private static string AnalyzeSpectrumText(Image<Gray, byte> spectrum8)
        {
            // Convert to float for stable ratio calcs
            using (Image<Gray, float> f = spectrum8.Convert<Gray, float>())
            {
                int w = f.Width, h = f.Height;
                int cx = w / 2, cy = h / 2;

                // Energy around horizontal axis (center vertical line-ish)
                // vs energy around vertical axis (center horizontal line-ish)
                int band = Math.Max(2, (int)(Math.Min(w, h) * 0.01)); // thin band width

                double eH = 0, eV = 0, eAll = 0;

                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        double v = f.Data[y, x, 0];
                        eAll += v;

                        // near central horizontal => indicates vertical striping
                        if (Math.Abs(y - cy) <= band) eH += v;

                        // near central vertical => indicates horizontal striping
                        if (Math.Abs(x - cx) <= band) eV += v;
                    }
                }

                // ratioV comes from the row band and ratioH from the column band; the tiny term
                // keeps an all-black spectrum from dividing by zero.
                double ratioV = eH / (eAll + 1e-9);
                double ratioH = eV / (eAll + 1e-9);

                string guess;
                if (ratioH > ratioV * 1.2) guess = "Likely horizontal striping (vertical band dominates in FFT).";
                else if (ratioV > ratioH * 1.2) guess = "Likely vertical striping (horizontal band dominates in FFT).";
                else guess = "No strong single-axis striping dominance. Could be grid / Ronchi / isotropic noise.";

                return string.Format(
                    "Band Energy Ratios:\n  Horizontal band: {0:0.000}\n  Vertical band: {1:0.000}\n\nGuess:\n  {2}",
                    ratioV, ratioH, guess);
            }
        }

        /// <summary>
        /// Ctrl+wheel multiplies _previewZoom by 1.1 or divides it by 1.1 (0.909…) and clamps it to
        /// 0.2..10; the event is marked handled so the viewer does not also scroll. Without Ctrl
        /// the wheel scrolls normally.
        /// </summary>
        private void PreviewScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (!ctrl) return; // allow normal scrolling without ctrl

            e.Handled = true;

            double factor = (e.Delta > 0) ? 1.10 : 0.9090909090909091;
            _previewZoom *= factor;

            // clamp
            if (_previewZoom < 0.2) _previewZoom = 0.2;
            if (_previewZoom > 10.0) _previewZoom = 10.0;
        }

        /// <summary>
        /// Maps the combo text to a preset; an unknown or missing selection yields PassAll, which
        /// ApplyPreset_Click treats as a reset to white.
        /// </summary>
        private MaskPreset GetSelectedPreset()
        {
            string sel = (PresetCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();

            switch (sel)
            {
                case "Pass all (white)": return MaskPreset.PassAll;
                case "Block all (black)": return MaskPreset.BlockAll;
                case "Notch: Remove vertical lines": return MaskPreset.NotchHorizontalBand;
                case "Notch: Remove horizontal lines": return MaskPreset.NotchVerticalBand;
                case "Butterworth Low-pass": return MaskPreset.ButterworthLowPass;
                case "Butterworth High-pass": return MaskPreset.ButterworthHighPass;
                case "Band-pass (ring)": return MaskPreset.BandPass;
                case "Invert": return MaskPreset.Inverted;
                default: return MaskPreset.PassAll;
            }
        }

        /// <summary>
        /// Fixed defaults; the half width 0.008 is narrower than the class default of 0.01.
        /// </summary>
        private MaskPresetParams BuildPresetParams()
        {
            return new MaskPresetParams
            {
                Radius = 0.25,
                Radius2 = 0.35,
                ButterworthOrder = 2,
                Softness = 0.02,
                BandHalfWidth = 0.008,
                AngleDeg = 0
            };
        }

        /// <summary>
        /// Returns before InitMask has run. The dimensions come from the overlay bitmap, which
        /// matches the spectrum.
        /// </summary>
        private void ApplyPreset_Click(object sender, RoutedEventArgs e)
        {
            if (_spectrum == null || _maskBytes == null || _maskWb == null) return;

            int w = _maskWb.PixelWidth;
            int h = _maskWb.PixelHeight;

            MaskPreset preset = GetSelectedPreset();
            // Pass all sets the mask white and Invert inverts it; the other presets multiply into it.
            if (preset == MaskPreset.PassAll)
            {
                FillAllWhite_Click(sender, e);
                return;
            }
            if (preset == MaskPreset.Inverted)
            {
                InvertMask_Click(sender, e);
                return;
            }

            // Preset geometry comes from BuildPresetParamsFromUi, not from BuildPresetParams.
            MaskPresetParams p = BuildPresetParamsFromUi();


            using (Emgu.CV.Mat presetMask32 = CreateMaskPreset(new System.Drawing.Size(w, h), preset, p))
            using (Emgu.CV.Mat uiF32 = MaskBytesToMatFloat01())
            using (Emgu.CV.Mat tmp32 = new Emgu.CV.Mat(h, w, Emgu.CV.CvEnum.DepthType.Cv32F, 1))
            using (Emgu.CV.Mat tmp8 = new Emgu.CV.Mat(h, w, Emgu.CV.CvEnum.DepthType.Cv8U, 1))
            {
                // Multiplying into the current mask means a preset can only darken it; values
                // restored to white by painting survive only until the next multiply.
                Emgu.CV.CvInvoke.Multiply(uiF32, presetMask32, tmp32);
                tmp32.ConvertTo(tmp8, Emgu.CV.CvEnum.DepthType.Cv8U, 255.0, 0.0);
                System.Runtime.InteropServices.Marshal.Copy(tmp8.DataPointer, _maskBytes, 0, _maskBytes.Length);
            }

            PushUndo();
            RefreshMaskOverlay();
        }

        /// <summary>
        /// Opens a separate preview only once the convert task has filled Full.
        /// </summary>
        private void QueueList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var selected = QueueList.SelectedItem as QueueItem;
            if (selected != null && selected.Full != null)
            {
                var win = new ImagePreviewWindow();
                win.Init(selected.Full, selected.Name);
                win.Show();
            }
        }

        // Paint a feathered circle directly in byte-space (no Mat roundtrip per stamp)
        private static void FeatheredNotch(byte[] mask, int w, int h, int cx, int cy, int radius, int feather, bool paintToBlack)
        {
            // value to apply
            double vVal = paintToBlack ? 0.0 : 255.0;

            // The core is at least 1 px. Brush 10 with feather 12 gives core 10 and outer 22, and
            // a pixel 16 px away gets t = 0.5 and alpha 0.5, so 255 becomes 127 when painting
            // black.
            double core = Math.Max(1.0, radius);     // fully applied
            double outer = core + Math.Max(0.0, feather); // fade region outer edge

            // The bounding box is clipped to the image, so a stamp near an edge paints only its
            // inside part, and a center outside the image can still paint where its disk overlaps.
            int x0 = Math.Max(0, cx - (int)Math.Ceiling(outer));
            int x1 = Math.Min(w - 1, cx + (int)Math.Ceiling(outer));
            int y0 = Math.Max(0, cy - (int)Math.Ceiling(outer));
            int y1 = Math.Min(h - 1, cy + (int)Math.Ceiling(outer));

            for (int y = y0; y <= y1; y++)
            {
                int dy = y - cy;
                for (int x = x0; x <= x1; x++)
                {
                    int dx = x - cx;
                    double d = Math.Sqrt(dx * dx + dy * dy);

                    if (d > outer) continue;

                    // alpha: 1 inside core, then fade to 0 at outer
                    double alpha;
                    if (d <= core) alpha = 1.0;
                    else
                    {
                        double t = (d - core) / Math.Max(1e-6, (outer - core));
                        alpha = 1.0 - SmoothStep01(t); // t=0 -> 1, t=1 -> 0
                    }

                    int i = y * w + x;
                    double old = mask[i];
                    double newV = old + (vVal - old) * alpha;
                    if (newV < 0) newV = 0;
                    if (newV > 255) newV = 255;
                    mask[i] = (byte)newV;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void InvertMask_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to invert before InitMask runs. The snapshot is pushed after
            // inverting.
            if (_maskBytes == null || _maskBytes.Length == 0) return;

            // 0..255 byte mask: invert
            for (int i = 0; i < _maskBytes.Length; i++)
                _maskBytes[i] = (byte)(255 - _maskBytes[i]);
            PushUndo();

            RefreshMaskOverlay();
        }

        /// <summary>
        /// Runs the smoothed axis detector with fixed settings and stamps a feathered black disk
        /// (core 10, feather 12) at each peak and at its point mirror 2·center − peak, then commits
        /// once. When nothing is found, only the text changes.
        /// </summary>
        private void AutoDetectAxisPeaks_Click(object sender, RoutedEventArgs e)
        {
            double percentToUtilise = 100.0;

            var peaks = DetectHorizontalAxisPeaksV2(
                _spectrum,
                axisHalfHeight: 6,
                excludeCenterRadius: 35,
                minSeparationPx: 18,
                topPercent: percentToUtilise,
                smoothRadius: 7);
            if (peaks.Count == 0)
            {
                AnalysisText.Text = "Auto-detect: no peaks found (try higher sensitivity).";
                return;
            }

            int wPx = _maskWb.PixelWidth;
            int hPx = _maskWb.PixelHeight;
            int cx = wPx / 2;
            int cy = hPx / 2;

            int radius = 10;
            int feather = 12;

            // We stamp both left peak and its mirror on the right
            foreach (var pt in peaks)
            {
                FeatheredNotch(_maskBytes, wPx, hPx, pt.X, pt.Y, radius, feather, paintToBlack: true);

                // cx − (x − cx) = 2·cx − x, so with cx 256 a peak at 300 mirrors to 212.
                int mirrorX = cx - (pt.X - cx);
                int mirrorY = cy - (pt.Y - cy);
                FeatheredNotch(_maskBytes, wPx, hPx, mirrorX, mirrorY, radius, feather, paintToBlack: true);
            }

            PushUndo();
            RefreshMaskOverlay();
            AnalysisText.Text = $"Auto-detect: notched {peaks.Count} peak pairs on horizontal axis.";
        }
        // Apply the draggable/notch-line parameters to the current mask
        private void ApplyNotchLine_Click(object sender, RoutedEventArgs e)
        {
            if (_maskBytes == null || _maskWb == null)
                return;

            int w = _maskWb.PixelWidth;
            int h = _maskWb.PixelHeight;

            double angleDeg = NotchAngleSlider.Value;
            double thickness = NotchThicknessSlider.Value;
            double feather = NotchFeatherSlider.Value;
            double centerKeep = NotchCenterKeepSlider.Value;

            double halfThickness = thickness / 2.0;

            // Notch lines always block, whatever the paint radio says.
            bool paintToBlack = true;

            ApplyRotatableNotchLine(
                _maskBytes,
                w,
                h,
                angleDeg,
                halfThickness,
                feather,
                centerKeep,
                paintToBlack);

            // The snapshot is pushed after the mutation, as on the other edit paths.
            PushUndo();
            RefreshMaskOverlay();

            AnalysisText.Text =
                $"Applied notch line: angle {angleDeg:0}°, thickness {thickness:0}px, feather {feather:0}px, center keep {centerKeep:0}px.";
        }
        private void PreviewNotchLine_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
