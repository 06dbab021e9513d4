/*
 * Holds a private clone of a grayscale preview image and an optional single-channel float mask,
 * and shows two previews built from them: the centered log-magnitude spectrum of the image, and
 * the mask drawn as gray with matching alpha. SetReferenceImage redraws both previews, and
 * SetMaskFloat01Centered or ClearMask redraws only the mask preview, which stays blank until a
 * reference image exists because its size comes from that image. The control owns both objects,
 * disposes them when replaced and on Unloaded, and hands out clones only. The buttons just raise
 * remove, move and edit events for the owner to handle.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ImageProcessingPipeline.Controls
{
    public partial class FFTControl : UserControl
    {
        /// <summary>
        /// Owned copy; the caller's image is never stored, so the caller disposes its own instance
        /// independently.
        /// </summary>
        private Image<Gray, byte> _reference;      // preview input
        /// <summary>
        /// Owned; replaced or cleared masks are disposed here, and readers get clones via
        /// GetMaskFloat01CenteredClone.
        /// </summary>
        private Mat _maskFloat01Centered;          // CV_32FC1, values in [0..1], centered DC
        public int ControlID { get; }

        public bool HasMask => _maskFloat01Centered != null && !_maskFloat01Centered.IsEmpty;

        public event EventHandler RemoveRequested;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;
        public event EventHandler EditRequested;

        public FFTControl(int id)
        {
            InitializeComponent();
            ControlID = id;

            // Avoid leaking reference image if the control is removed
            Unloaded += (_, __) =>
            {
                // After unloading, both the reference and the mask are gone, so a control that is
                // loaded again must have them set again.
                DisposeReference();
                ClearMask();
            };
        }

        /// <summary>
        /// Provide the SAME preview input used by InputWindow (usually selectedImage or newImage Gray8).
        /// </summary>
        public void SetReferenceImage(Image<Gray, byte> gray)
        {
            // The previous clone is disposed before replacing it; a null argument clears the
            // stored image and both previews.
            _reference?.Dispose();
            _reference = gray?.Clone();
            if (_reference == null)
            {
                FftPreviewImage.Source = null;
                MaskPreviewImage.Source = null;
            }
            else
            {
                FftPreviewImage.Source = BuildFftPreviewBitmap(_reference);
                // The mask preview is resized to the reference dimensions, so a new reference
                // needs a redraw even if the mask is unchanged.
                RefreshMaskPreview(); // in case mask exists
            }
        }

        public void SetMaskFloat01Centered(Mat maskFloat01Centered)
        {
            // The old mask is dropped before validating the argument, so passing null or an empty
            // Mat behaves like ClearMask.
            _maskFloat01Centered?.Dispose();
            _maskFloat01Centered = null;

            if (maskFloat01Centered == null || maskFloat01Centered.IsEmpty)
            {
                RefreshMaskPreview();
                return;
            }

            // Ensure 32F single-channel
            Mat m = new Mat();
            // Scale 1 keeps raw values: an 8-bit mask of 0/255 becomes 0.0/255.0, and the preview
            // clamp later shows 255 as 1.
            maskFloat01Centered.ConvertTo(m, DepthType.Cv32F, 1.0, 0.0);
            // Multi-channel input is treated as BGR and reduced to one gray channel.
            if (m.NumberOfChannels != 1)
            {
                Mat tmp = new Mat();
                CvInvoke.CvtColor(m, tmp, ColorConversion.Bgr2Gray);
                m.Dispose();
                m = tmp;
            }

            // Only the converted copy is kept; the argument stays owned by the caller.
            _maskFloat01Centered = m;
            RefreshMaskPreview();
        }

        // -----------------------------
        // Mask preview
        // -----------------------------

        private void RefreshMaskPreview()
        {
            // Both the reference (for size) and a non-empty mask are required.
            if (_reference == null || _maskFloat01Centered == null || _maskFloat01Centered.IsEmpty)
            {
                MaskPreviewImage.Source = null;
                return;
            }

            using (var preview8u = BuildMaskPreview8U(_maskFloat01Centered, _reference.Width, _reference.Height))
            {
                MaskPreviewImage.Source = MatToBitmapSourceBgra(preview8u);

            }
        }

        /// <summary>
        /// Returns a new CV_8UC4 Mat the caller must dispose; a value of 0.5 becomes about 128 in
        /// every channel, so masked-out zeros are fully transparent.
        /// </summary>
        private static Mat BuildMaskPreview8U(Mat maskFloat01Centered, int targetW, int targetH)
        {
            Mat m = maskFloat01Centered;

            // Resize if needed
            if (m.Cols != targetW || m.Rows != targetH)
            {
                Mat resized = new Mat();
                // Nearest-neighbour keeps mask values as they are instead of blending new
                // in-between values at edges.
                CvInvoke.Resize(m, resized, new System.Drawing.Size(targetW, targetH), 0, 0, Inter.Nearest);
                m = resized;
            }

            // When no resize happens, m is the stored mask itself, so the clamp below writes into
            // that stored Mat.
            try
            {
                // Clamp to [0..1]
                using (var zero = new Mat(m.Size, DepthType.Cv32F, 1))
                using (var one = new Mat(m.Size, DepthType.Cv32F, 1))
                {
                    zero.SetTo(new MCvScalar(0.0));
                    one.SetTo(new MCvScalar(1.0));

                    // Max against zero then Min against one: for example -0.2 becomes 0 and 1.3
                    // becomes 1.
                    CvInvoke.Max(m, zero, m);
                    CvInvoke.Min(m, one, m);
                }

                using (var preview8u = new Mat())
                {
                    
                    // Scale to [0..255]
                    m.ConvertTo(preview8u, DepthType.Cv8U, 255.0, 0.0);

                    // grayscale 8-bit to a 4-channel image (typically BGRA)
                    Mat bgra8 = new Mat(preview8u.Rows, preview8u.Cols, DepthType.Cv8U , 4);
                    using (VectorOfMat vm = new VectorOfMat())
                    {
                        vm.Push(preview8u);
                        vm.Push(preview8u);
                        vm.Push(preview8u);
                        // Alpha equals brightness, so the preview is transparent where the mask is
                        // 0.
                        vm.Push(preview8u); // alpha too
                        CvInvoke.Merge(vm, bgra8);
                    }
                    return bgra8;
                }
            }
            finally
            {
                // Only the resized temporary is released; the source mask passed in is never
                // disposed here.
                if (!ReferenceEquals(m, maskFloat01Centered))
                    m.Dispose();
            }
        }

        private static BitmapSource MatToBitmapSourceBgra(Mat bgra8)
        {
            if (bgra8 == null || bgra8.IsEmpty) return null;
            if (bgra8.Depth != DepthType.Cv8U || bgra8.NumberOfChannels != 4)
                throw new ArgumentException("Expected CV_8UC4 Mat.");

            int w = bgra8.Cols;
            int h = bgra8.Rows;

            // Step can exceed w*4 because of row padding; copying Step*h bytes and passing Step as
            // stride lets WPF skip the padding, and the bitmap no longer depends on the Mat
            // memory.
            int step = bgra8.Step; // bytes per row
            byte[] buffer = new byte[step * h];
            Marshal.Copy(bgra8.DataPointer, buffer, 0, buffer.Length);

            var bmp = BitmapSource.Create(
                w, h,
                96, 96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                buffer,
                step);

            // Freezing makes the bitmap immutable so it can be shared across threads.
            bmp.Freeze();
            return bmp;
        }



        public void ClearMask()
        {
            _maskFloat01Centered?.Dispose();
            _maskFloat01Centered = null;
            RefreshMaskPreview();
        }

        /// <summary>
        /// Returns the preview input so MainWindow.ApplyPipeline can operate on it.
        /// Clone if you need to dispose separately.
        /// </summary>
        public Image<Gray, byte> GetReferenceImageClone()
        {
            // Null when no reference is set; otherwise a copy the caller must dispose.
            return _reference?.Clone();
        }



        /// <summary>
        /// Only the image is released; the displayed previews are left as they are.
        /// </summary>
        public void DisposeReference()
        {
            _reference?.Dispose();
            _reference = null;
        }

        /// <summary>
        /// Returns the centered float mask (0..1, DC at center).
        /// Clone because MainWindow will use/dispose masks independently.
        /// </summary>
        public Mat GetMaskFloat01CenteredClone()
        {
            // Null, not an empty Mat, signals no mask to callers.
            if (_maskFloat01Centered == null || _maskFloat01Centered.IsEmpty) return null;
            return _maskFloat01Centered.Clone();
        }

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            EditRequested?.Invoke(this, EventArgs.Empty);
        }


        private double _strength = 1.0;
        public double Strength
        {
            get => _strength;
            set => _strength = value;
        }

        /// <summary>
        /// Builds an FFT log-magnitude preview (DC centered) from a Gray8 image.
        /// Returns a grayscale BitmapSource suitable for WPF Image.
        /// </summary>
        private static BitmapSource BuildFftPreviewBitmap(Image<Gray, byte> srcGray8)
        {
            // Null input yields no preview rather than an exception.
            if (srcGray8 == null) return null;

            using (Mat src32f = new Mat())
            using (Mat complex = new Mat())
            using (Mat mag = new Mat())
            using (Mat real = new Mat())
            using (Mat imag = new Mat())
            using (Mat angle = new Mat())
            using (Mat logMag = new Mat())
            using (Mat display8 = new Mat())
            {
                // Convert to 32F [0..255]
                srcGray8.Mat.ConvertTo(src32f, DepthType.Cv32F, 1.0, 0.0);
                // A zero imaginary plane merged with the pixels gives the two-channel complex
                // input that the forward DFT expects.
                using (Mat zeroImag = new Mat(src32f.Size, DepthType.Cv32F, 1))
                using (VectorOfMat vm = new VectorOfMat())
                {
                    zeroImag.SetTo(new MCvScalar(0.0));
                    vm.Push(src32f);
                    vm.Push(zeroImag);
                    CvInvoke.Merge(vm, complex);
                }
                // DFT forward on complex (CV_32FC2)
                CvInvoke.Dft(complex, complex, DxtType.Forward, 0); // complex channels: [0]=Re, [1]=Im
                

                // Split into the real (Re) and imaginary (Im) planes
                CvInvoke.ExtractChannel(complex, real, 0); // Re
                // Magnitude is taken as log(mag + 1) so zero magnitudes map to 0 instead of
                // negative infinity, compressing the huge DC value against the rest.
                CvInvoke.ExtractChannel(complex, imag, 1); // Im

                // Magnitude
                CvInvoke.CartToPolar(real, imag, mag, angle, false);

                // logMag = mag + 1
                CvInvoke.Add(mag, new ScalarArray(1.0), logMag);

                // Log
                CvInvoke.Log(logMag, logMag);

                // Shift for display (move DC to center)
                ShiftDFTInPlace(logMag);

                // Normalize to 0..255 for display
                CvInvoke.Normalize(logMag, logMag, 0, 255, NormType.MinMax);

                // MinMax stretches the smallest log value to 0 and the largest to 255; since
                // pixels are non-negative the DC term equals their sum and is the largest
                // magnitude, so after the shift the center is brightest.
                logMag.ConvertTo(display8, DepthType.Cv8U, 1.0, 0.0);

                return MatToBitmapSourceGray8(display8);
            }
        }

        /// <summary>
        /// Swaps quadrants so DC is at center.
        /// </summary>
        private static void ShiftDFTInPlace(Mat m)
        {
            // For a 5-column image cx is 2: quadrants cover columns 0 to 3, the last column stays
            // put, and DC moves from column 0 to column 2.
            int cx = m.Cols / 2;
            int cy = m.Rows / 2;

            // If odd sizes, still works in terms of quadrants; slight off-by-one is not critical for preview.
            if (cx <= 0 || cy <= 0) return;

            // Each quadrant is a view sharing m's data, so copying between them rearranges m in
            // place.
            using (Mat q0 = new Mat(m, new System.Drawing.Rectangle(0, 0, cx, cy)))       // top-left
            using (Mat q1 = new Mat(m, new System.Drawing.Rectangle(cx, 0, cx, cy)))       // top-right
            using (Mat q2 = new Mat(m, new System.Drawing.Rectangle(0, cy, cx, cy)))       // bottom-left
            using (Mat q3 = new Mat(m, new System.Drawing.Rectangle(cx, cy, cx, cy)))      // bottom-right
            using (Mat tmp = new Mat())
            {
                // Swap q0 <-> q3, q1 <-> q2
                q0.CopyTo(tmp);
                // tmp holds q0 because copying q3 into q0 overwrites it before the swap completes.
                q3.CopyTo(q0);
                tmp.CopyTo(q3);

                q1.CopyTo(tmp);
                q2.CopyTo(q1);
                tmp.CopyTo(q2);
            }
        }

        private static BitmapSource MatToBitmapSourceGray8(Mat gray8)
        {
            if (gray8 == null || gray8.IsEmpty) return null;
            if (gray8.Depth != DepthType.Cv8U || gray8.NumberOfChannels != 1) throw new ArgumentException("Expected CV_8UC1 Mat.");

            int w = gray8.Cols;
            int h = gray8.Rows;

            // As in the BGRA conversion, the full padded stride is copied and passed so rows line
            // up in the Gray8 bitmap.
            int step = gray8.Step; // bytes per row (with padding)
            byte[] buffer = new byte[step * h];

            Marshal.Copy(gray8.DataPointer, buffer, 0, buffer.Length);

            var bmp = BitmapSource.Create(
                w, h,
                96, 96,
                System.Windows.Media.PixelFormats.Gray8,
                null,
                buffer,
                step);

            bmp.Freeze();
            return bmp;
        }
    }
}
