/*
 * Loads a multipage 8-bit grayscale TIFF that the user picks, keeps its raw pages, and shows
 * contrast-stretched copies in the window's viewers. When four or more pages exist, page 0 is
 * treated as the SIM image and pages 1 to 3 as three phase images. The loader fills two shared
 * lists: the raw pages feed the structured-light computation and the stretched pages feed the
 * display. The Process handler needs a prior load of at least four pages; it filters the three raw
 * phase pages as floats, combines them into a per-pixel magnitude and shows the result. Every Emgu
 * image reaches WPF through a GDI bitmap handle that is deleted after conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.Win32;
using Syncfusion.Windows.Shared;
using System.Runtime.CompilerServices;
using BitMiracle.LibTiff.Classic;
using Emgu.CV.Util;
using System.Windows.Media;
using Tiff = BitMiracle.LibTiff.Classic.Tiff;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Size = System.Drawing.Size;

namespace ImageProcessingPipeline
{
    public partial class SIMPWindow : ChromelessWindow
    {
        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap allocates; disposing the Bitmap does
        /// not release it, so ConvertToImageSource calls this once per conversion.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        /// <summary>
        /// Unmodified pages from the last successful load; MakeStructuredLightImage reads pages 1
        /// to 3 from here, so its arithmetic runs on raw intensities rather than stretched ones.
        /// </summary>
        private List<Image<Gray, byte>> _originalPages = [];
        /// <summary>
        /// Contrast-stretched copies of _originalPages, one per page in the same order, used for
        /// display.
        /// </summary>
        private List<Image<Gray, byte>> _displayPages = [];

        public SIMPWindow()
        {
            // Must run before the handler below is attached, because BtnLoadFolder is created by
            // the XAML that this call loads.
            InitializeComponent();

            BtnLoadFolder.Click += (_, __) => LoadAndDisplayMultipageTif();
        }

        private void LoadAndDisplayMultipageTif()
        {
            // The catch below turns any failure in reading or conversion into a message box; a
            // read that throws or returns no pages leaves both lists as they were.
            try
            {
                // Open a single multipage TIFF file
                var ofd = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "Select Multipage TIFF",
                    Filter = "TIFF Files (*.tif;*.tiff)|*.tif;*.tiff",
                    Multiselect = false
                };
                // Cancelling the dialog returns without touching the lists or the viewers.
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                string tiffPath = ofd.FileName;

                // Read all raw 8-bit pages
                Image<Gray, byte>[] raw = ReadAllTiffPages(tiffPath);
                if (raw.Length == 0)
                {
                    MessageBox.Show("No pages found in TIFF.");
                    return;
                }

                // Store raw pages
                _originalPages = raw.ToList();

                // Auto-normalize each page for display
                double gain = 2.0;
                // Each page is stretched on its own, so brightness is not comparable between
                // pages; for a page spanning 50 to 100, AutoNormalize maps 50 to 0 and 100 to 255.
                _displayPages = raw
                    .Select(p => AutoNormalize(p))
                    .ToList();

                // Clear viewer borders
                ClearImage(PhaseImage1);
                ClearImage(PhaseImage2);
                ClearImage(PhaseImage3);
                ClearImage(SimImage);
                ClearImage(CombinedImage);
                ClearImage(AmpAfterImage);

                // Layout depends on page count. Four or more pages put page 0 in SimImage and
                // pages 1 to 3 in the phase viewers, while pages past index 3 are loaded but not
                // shown. Exactly three pages are all treated as phases, and otherwise only page 0
                // is shown. All viewers were emptied just above, so no image from an earlier,
                // longer file stays visible.
                if (_displayPages.Count >= 4)
                {
                    var simg = _displayPages[0];
                    var p1 = _displayPages[1];
                    var p2 = _displayPages[2];
                    var p3 = _displayPages[3];

                    // Show SIM and phases
                    SetImageToBorder(SimImage, simg);
                    SetImageToBorder(PhaseImage1, p1);
                    SetImageToBorder(PhaseImage2, p2);
                    SetImageToBorder(PhaseImage3, p3);

                    // Simple average of phase1/2/3
                    var combined = CombineAverage(p1, p2, p3);
                    // The average is taken from the stretched display pages, so it reflects each
                    // page's own stretch rather than the raw intensities.
                    SetImageToBorder(CombinedImage, combined);
                }
                else if (_displayPages.Count == 3)
                {
                    // Only phases without a SIM image
                    var p1 = _displayPages[0];
                    var p2 = _displayPages[1];
                    var p3 = _displayPages[2];
                    SetImageToBorder(PhaseImage1, p1);
                    SetImageToBorder(PhaseImage2, p2);
                    SetImageToBorder(PhaseImage3, p3);
                    var combined = CombineAverage(p1, p2, p3);
                    SetImageToBorder(CombinedImage, combined);
                }
                else
                {
                    // Single page (or fewer) - just show the first page as-is
                    SetImageToBorder(SimImage, _displayPages[0]);
                }

                // The count includes every page read, including any past index 3 that no viewer
                // shows.
                MessageBox.Show($"Loaded {raw.Length} pages.\nBrightness applied ×{gain:0.0} for visibility.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading TIFF:\n" + ex.Message);
            }
        }

        // Auto-stretch 8-bit grayscale to use full [0..255] range
        private static Image<Gray, byte> AutoNormalize(Image<Gray, byte> img)
        {
            // find min & max (doubles)
            double minV = 0, maxV = 0;
            var idx0 = new int[2];
            var idx1 = new int[2];
            // For 8-bit input, the guard below fires only when every pixel has the same value; an
            // unchanged copy is then returned, so callers always get a new image.
            CvInvoke.MinMaxIdx(img, out minV, out maxV, idx0, idx1, null);

            // avoid divide by zero
            if (Math.Abs(maxV - minV) < 1e-3)
                return img.Clone();

            // compute scale/shift
            double scale = 255.0 / (maxV - minV);
            // The map is out = in * scale + shift, sending minV to 0 and maxV to 255; with minV 50
            // and maxV 100, scale is 5.1, shift is -255, and a pixel of 75 becomes 127.5, which
            // rounds to 128.
            double shift = -minV * scale;

            // apply with ConvertScaleAbs
            var result = new Image<Gray, byte>(img.Size);
            // ConvertScaleAbs takes the absolute value and saturates to 0..255, and the map above
            // already keeps every input inside that range.
            CvInvoke.ConvertScaleAbs(img, result, scale, shift);
            return result;
        }

        // Read all pages from a multipage TIFF (8-bit grayscale only)
        private static Image<Gray, byte>[] ReadAllTiffPages(string filePath)
        {
            // Pages are read in file order, one per TIFF directory, assuming one byte per pixel
            // and a single sample, so each raster is width * height bytes.
            var list = new List<Image<Gray, byte>>();

            using (var tiff = Tiff.Open(filePath, "r"))
            {
                // A null from Tiff.Open is turned into an IOException, so the caller's catch
                // reports it as a load error.
                if (tiff == null) throw new IOException("Could not open TIFF file.");

                // The first directory is current after opening; ReadDirectory advances to the next
                // page and returns false after the last one, ending the loop.
                do
                {
                    // Read dimensions
                    int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

                    // Read raw scanlines into a buffer
                    var raster = new byte[width * height];
                    // Row r is written at offset r * width; with a width of 640, row 2 starts at
                    // byte 1280.
                    for (int row = 0; row < height; row++)
                        tiff.ReadScanline(raster, row * width, row, 0);

                    // Create an Emgu Gray/8-bit image and copy raster data
                    var gray = new Image<Gray, byte>(width, height);
                    // The buffer is copied straight into the image's backing array, so its layout
                    // must match width * height bytes, row by row.
                    Buffer.BlockCopy(raster, 0, gray.Data, 0, raster.Length);

                    list.Add(gray);
                } while (tiff.ReadDirectory());
            }

            return list.ToArray();
        }

        // Compute per-pixel average of three grayscale images
        private static Image<Gray, byte> CombineAverage(
            Image<Gray, byte> a,
            Image<Gray, byte> b,
            Image<Gray, byte> c)
        {
            // The output takes a's size, and b and c are indexed with a's coordinates, so they
            // must be at least as large or the indexing throws.
            int w = a.Width, h = a.Height;
            var outImg = new Image<Gray, byte>(w, h);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The sum is at most 765, so the int cannot overflow, and the truncated
                    // average stays within 0..255, so the byte cast is lossless; for 10, 11 and 11
                    // the result is 10.
                    int avgV = (a.Data[y, x, 0] + b.Data[y, x, 0] + c.Data[y, x, 0]) / 3;
                    outImg.Data[y, x, 0] = (byte)avgV;
                }
            }
            return outImg;
        }

        // Generic helper to show an Image<Gray,byte> inside a ContentControl or Border
        private static void SetImageToBorder(FrameworkElement target, Image<Gray, byte> img)
        {
            // A null target or image leaves the viewer unchanged; a target that is neither a
            // ContentControl nor a Border is also left unchanged after the conversion.
            if (target == null || img == null) return;

            // Convert to WPF ImageSource (BitmapSource)
            ImageSource src = ConvertToImageSource(img);

            // Create a WPF Image control to host it
            var wpfImg = new System.Windows.Controls.Image
            {
                Source = src,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true
            };

            // If target is a ContentControl, set its Content = wpfImg
            if (target is System.Windows.Controls.ContentControl content)
                content.Content = wpfImg;
            // If target is a Border, set its Child = wpfImg
            else if (target is System.Windows.Controls.Border border)
                border.Child = wpfImg;
        }

        // Clears any image that was previously set
        private static void ClearImage(FrameworkElement elem)
        {
            // Element types other than ContentControl and Border are ignored, matching the types
            // that SetImageToBorder can fill.
            if (elem is System.Windows.Controls.ContentControl content)
                content.Content = null;
            else if (elem is System.Windows.Controls.Border border)
                border.Child = null;
        }

        private static ImageSource ConvertToImageSource(Image<Gray, byte> emgu)
        {
            // Convert EMGU Image to System.Drawing.Bitmap
            using var bmp = emgu.ToBitmap();
            // GetHbitmap allocates a GDI object that the Bitmap does not own, so the finally block
            // deletes it even if creating the BitmapSource throws.
            nint handle = bmp.GetHbitmap();

            try
            {
                // Create a WPF BitmapSource
                var bsrc = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    handle,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
                );
                // Freezing makes the BitmapSource read-only so WPF can share it across threads.
                bsrc.Freeze();
                return bsrc;
            }
            finally
            {
                DeleteObject(handle);
            }
        }
        // METHOD TO MAKE THE COMPLEX INTERFERENCE PATTERN
        private void MakeStructuredLightImage()
        {
            // Requires the four-page layout, because pages 1 to 3 of the raw list are taken as the
            // three phase images.
            if (_originalPages == null || _originalPages.Count < 4)
            {
                MessageBox.Show(
                    "Load a 4-page SIM TIFF first (SIM, phase1, phase2, phase3).");
                return;
            }

            try
            {
                // 0) Pull the three raw phase pages as float
                var raws = _originalPages
                    .Skip(1)
                    .Take(3)
                    .Select(im => im.Convert<Gray, float>())
                    .ToList();

                // 1) Median filter first on floats
                var meds = raws.Select(im =>
                {
                    // Each filter works on a clone, so the raw float pages and the earlier stages
                    // stay unchanged.
                    var dst = im.Clone();
                    CvInvoke.MedianBlur(dst, dst, 3);
                    return dst;
                }).ToList();

                // 2) Gaussian blur
                var gaussians = meds.Select(im =>
                {
                    var dst = im.Clone();
                    // A 3x3 kernel with sigmaX 0.8; a sigmaY of 0 makes OpenCV reuse the X sigma.
                    CvInvoke.GaussianBlur(
                        dst,
                        dst,
                        new System.Drawing.Size(3, 3),
                        sigmaX: 0.8,
                        sigmaY: 0,
                        borderType: BorderType.Default
                    );
                    return dst;
                }).ToList();

                // 3) Compute phase-shift components
                var I_dc = (gaussians[0] + gaussians[1] + gaussians[2]) * (1.0 / 3.0);
                // Combines the three filtered phases so that a common offset cancels; for pixel
                // values 90, 60 and 30, I_m1 is (90 - 45) * 2/3 = 30.
                var I_m1 = (gaussians[0] - 0.5 * (gaussians[1] + gaussians[2])) * (2.0 / 3.0);
                // The factor is about 0.385 and is computed in double, because Math.Sqrt makes the
                // denominator double. For the same pixel, I_p2 is 30 * 0.385, about 11.55, so the
                // magnitude below is sqrt(900 + 133.3), about 32.1. Three equal pages give zero.
                var I_p2 = (gaussians[1] - gaussians[2]) *
                                (2 / (3 * Math.Sqrt(3.0)));

                // 4) Magnitude = sqrt(I_m1² + I_p2²)
                var m2 = new Mat();
                // The squares and their sum stay in float Mats, so the square root is taken before
                // any conversion to 8 bits.
                var p2 = new Mat();
                var sum = new Mat();
                CvInvoke.Multiply(I_m1, I_m1, m2);
                CvInvoke.Multiply(I_p2, I_p2, p2);
                CvInvoke.Add(m2, p2, sum);
                CvInvoke.Sqrt(sum, sum);

                // 5) Smear tiny jitter
                CvInvoke.GaussianBlur(
                    sum,
                    sum,
                    new System.Drawing.Size(3, 3),
                    0.8
                );

                // 6) Normalize back to 8-bit for display
                var disp8U = NormalizeTo8U(sum);
                // NormalizeTo8U has already stretched the smallest magnitude to 0 and the largest
                // to 255 before the conversion to an Emgu image.
                var processed8 = disp8U.ToImage<Gray, byte>();
                CvInvoke.Normalize(processed8, processed8, 0, 255, NormType.MinMax);
                // 7) Show in the Processed border
                SetImageToBorder(Processed, processed8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Structured light creation error:\n" + ex.Message);
            }
        }

        // HELPER 1—NOISE REMOVAL
        // Converts a Gray/byte→denoised+blurred float image
        private static Image<Gray, float> DenoiseToFloat(
            Image<Gray, byte> src8,
            float nlmH = 3f,
            int nlmTemplate = 7,
            int nlmSearch = 21,
            int gaussK = 3,
            double gaussSigma = 0.8)
        {
            // 1) FastNlMeans: nlmH smaller → preserves more detail, fewer “speckles”
            var denoised8 = src8.Clone();
            // Non-local means runs on the 8-bit source into a same-sized copy; nlmH sets the
            // filter strength, while nlmTemplate and nlmSearch set the patch and search window
            // sizes in pixels.
            CvInvoke.FastNlMeansDenoising(
                src8,
                denoised8,
                nlmH,
                nlmTemplate,
                nlmSearch
            );

            // 2) Gaussian blur on the 8-bit result (smooths out remaining noise)
            var blurred8 = denoised8.Mat.Clone();
            // gaussK must be odd and positive for OpenCV's Gaussian blur; the same sigma is used
            // in both directions.
            CvInvoke.GaussianBlur(
                blurred8,
                blurred8,
                new System.Drawing.Size(gaussK, gaussK),
                gaussSigma,
                gaussSigma
            );

            // 3) Return as float
            return blurred8
                    .ToImage<Gray, float>(false);
        }



        // HELPER 2—NORMALIZATION
        // Converts a single-channel Mat to 8-bit Mat
        private static Mat NormalizeTo8U(Mat src)
        {
            double mn = 0, mx = 0;
            var loc0 = new int[2];
            var loc1 = new int[2];
            CvInvoke.MinMaxIdx(src, out mn, out mx, loc0, loc1);
            // For a flat input, mx is moved one above mn so the divisions below are defined; the
            // scale is then 255 and every pixel maps to 0.
            if (Math.Abs(mx - mn) < 1e-9) mx = mn + 1;

            var dst = new Mat();
            // Maps mn to 0 and mx to 255 linearly, then takes the absolute value and saturates;
            // for a float range of 2 to 10, a value of 6 becomes 127.5 and rounds to 128.
            CvInvoke.ConvertScaleAbs(
                src,
                dst,
                255.0 / (mx - mn),
                -mn * 255.0 / (mx - mn)
            );
            return dst;
        }

        // Handler for the “Process” button
        private void BtnProcess_Click(object sender, RoutedEventArgs e)
        {
            // Shows its own message and returns if fewer than four raw pages are loaded.
            MakeStructuredLightImage();
        }
    }
}
