/*
 * Filters 8-bit grayscale images in the frequency domain with Emgu CV and renders their spectrum
 * for display. ApplyMask does the work: a forward DFT of the image, a roll by ShiftDft that puts
 * the zero frequency at (cols / 2, rows / 2), both planes multiplied by a float mask, a roll back,
 * an inverse DFT, then stretching of the real part to 0–255. Masks come from an image file via
 * LoadMaskFromFile or from CreatePresetMask, which ApplyPreset pairs with ApplyMask; all of them
 * use that centered layout. ComputeSpectrumDisplay shares the forward half and shows log
 * magnitude.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Image_Pipeline_Creator
{
    public static class FftFilter
    {
        public enum FftFilterPreset
        {
            None = 0,
            LowPass,
            HighPass,
            MachineStripeReduction,
            RemoveHorizontalLines,
            RemoveVerticalLines
        }

        /// <summary>
        /// Load a mask file (PNG/TIFF) and convert it into a float FFT-ready mask.
        /// The mask is resized to the target size if needed and must be centered.
        /// </summary>
        public static Mat LoadMaskFromFile(string path, System.Drawing.Size targetSize)
        {
            // A null or empty path gives ArgumentNullException, a missing file
            // FileNotFoundException, and an image that cannot be decoded a plain Exception.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("FFT mask not found", path);

            // Load mask grayscale
            Mat loaded = CvInvoke.Imread(path, ImreadModes.Grayscale);
            if (loaded.IsEmpty) throw new Exception("Failed to load mask image: " + path);

            // Resize if needed using linear interpolation
            if (loaded.Width != targetSize.Width || loaded.Height != targetSize.Height)
            {
                Mat resized = new Mat();
                CvInvoke.Resize(loaded, resized, targetSize, 0, 0, Inter.Linear);
                loaded.Dispose();
                loaded = resized;
            }

            // Convert to float and normalize to [0,1]
            Mat maskF = new Mat(targetSize.Height, targetSize.Width, DepthType.Cv32F, 1);
            // Scaling by 1/255 maps black to 0 (block that frequency), white to 1 (pass it
            // unchanged) and grey in between; for example, 128 becomes about 0.502.
            loaded.ConvertTo(maskF, DepthType.Cv32F, 1 / 255.0);
            loaded.Dispose();

            return maskF;
        }
        /// <summary>
        /// Returns a new 8-bit image of the input's size showing the centered log magnitude; the
        /// input is only read.
        /// </summary>
        public static Image<Gray, byte> ComputeSpectrumDisplay(Image<Gray, byte> input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            // Convert to float
            Image<Gray, float> imgF = input.Convert<Gray, float>();
            int rows = imgF.Rows;
            int cols = imgF.Cols;

            // Prepare complex input
            Mat[] complexPlanes = new Mat[2];
            complexPlanes[0] = imgF.Mat.Clone();        // real
            complexPlanes[1] = new Mat(rows, cols, DepthType.Cv32F, 1);
            complexPlanes[1].SetTo(new MCvScalar(0));   // imaginary = 0

            using (VectorOfMat vm = new VectorOfMat(complexPlanes))
            using (Mat complexImg = new Mat())
            {
                // Merge builds a two-channel matrix of real and imaginary planes. The DFT then
                // runs on it in place, and ShiftDft moves the zero frequency to the center, so the
                // display has low frequencies in the middle.
                CvInvoke.Merge(vm, complexImg);

                // Forward DFT
                CvInvoke.Dft(complexImg, complexImg, DxtType.Forward);

                // Shift zero-frequency to center
                ShiftDft(complexImg);

                // Compute magnitude
                using (VectorOfMat spectrumPlanes = new VectorOfMat())
                {
                    CvInvoke.Split(complexImg, spectrumPlanes);
                    Mat real = spectrumPlanes[0];
                    Mat imag = spectrumPlanes[1];

                    using (Mat mag = new Mat(rows, cols, DepthType.Cv32F, 1))
                    using (Mat realSq = new Mat())
                    using (Mat imagSq = new Mat())
                    {
                        CvInvoke.Multiply(real, real, realSq);
                        CvInvoke.Multiply(imag, imag, imagSq);
                        // Magnitude is sqrt(re² + im²), computed plane by plane and kept in mag.
                        CvInvoke.Add(realSq, imagSq, mag);
                        CvInvoke.Sqrt(mag, mag);

                        // log(1 + magnitude)
                        CvInvoke.Add(mag, new ScalarArray(1.0), mag);
                        // log(1 + m) compresses the range: the zero-frequency term equals the sum
                        // of all pixels and can dwarf every other value, which would leave the
                        // rest near black after scaling. The + 1 maps a zero magnitude to log 1 =
                        // 0.
                        CvInvoke.Log(mag, mag);

                        // Normalize for display
                        using (Mat display = new Mat())
                        {
                            // Min-max scaling puts the smallest log value at 0 and the largest at
                            // 255 in a new 8-bit Mat.
                            CvInvoke.Normalize(mag, display, 0, 255, NormType.MinMax, DepthType.Cv8U);

                            Image<Gray, byte> spectrum = display.ToImage<Gray, byte>();

                            // Clean up
                            imgF.Dispose();
                            // The clones fed to Merge and the planes taken from the VectorOfMat
                            // indexer are released one by one here; the using blocks handle the
                            // rest.
                            complexPlanes[0].Dispose();
                            complexPlanes[1].Dispose();
                            real.Dispose();
                            imag.Dispose();

                            return spectrum;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// With None a copy is returned, so the caller owns the result apart from input. Other
        /// presets build a mask of the input's size and run ApplyMask on a clone, which is disposed
        /// only after ApplyMask has produced its separate output.
        /// </summary>
        public static Image<Gray, byte> ApplyPreset(Image<Gray, byte> input, FftFilterPreset preset)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (preset == FftFilterPreset.None) return input.Clone(); // No filtering

            // Create mask
            using (Mat maskMat = CreatePresetMask(new System.Drawing.Size(input.Width, input.Height), preset))
            {
                // Apply FFT mask
                using (Image<Gray, byte> inputCopy = input.Clone())
                    return ApplyMask(inputCopy, maskMat);
            }
        }

        /// <summary>
        /// Apply a centered FFT mask to an image.
        /// Mask should be [rows x cols] float, centered.
        /// </summary>
        public static Image<Gray, byte> ApplyMask(Image<Gray, byte> input, Mat centeredMask)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (centeredMask == null) throw new ArgumentNullException(nameof(centeredMask));

            // Check mask size
            if (centeredMask.Rows != input.Rows || centeredMask.Cols != input.Cols)
                throw new ArgumentException("Mask size must match image size.");

            // Convert to float
            Image<Gray, float> imgF = input.Convert<Gray, float>();
            int rows = imgF.Rows;
            int cols = imgF.Cols;

            // Prepare complex input
            Mat[] complexPlanes = new Mat[2];
            // The image is copied into the real plane, so the transform never writes to input; the
            // mask must already be in the shifted layout, with the zero frequency at (cols / 2,
            // rows / 2).
            complexPlanes[0] = imgF.Mat.Clone();          // real
            complexPlanes[1] = new Mat(rows, cols, DepthType.Cv32F, 1);
            complexPlanes[1].SetTo(new MCvScalar(0));     // imaginary = 0
            using (VectorOfMat vm = new VectorOfMat(complexPlanes))
            using (Mat complexImg = new Mat())
            {
                // Merge into complex Mat
                CvInvoke.Merge(vm, complexImg);

                // Forward DFT
                CvInvoke.Dft(complexImg, complexImg, DxtType.Forward);

                // Shift zero-frequency to center
                ShiftDft(complexImg);

// Split real/imag
                using (VectorOfMat spectrumPlanes = new VectorOfMat())
                {
                    CvInvoke.Split(complexImg, spectrumPlanes);
                    Mat real = spectrumPlanes[0];
                    Mat imag = spectrumPlanes[1];

                    // Apply mask
                    Mat realMasked = new Mat();
                    Mat imagMasked = new Mat();
                    // Multiplying both planes by the same real factor scales each frequency's
                    // amplitude and keeps its phase: 0 removes that frequency, 1 leaves it as it
                    // was.
                    CvInvoke.Multiply(real, centeredMask, realMasked);
                    CvInvoke.Multiply(imag, centeredMask, imagMasked);
                    using (VectorOfMat vmMasked = new VectorOfMat())
                    using (Mat complexMasked = new Mat())
                    {
                        vmMasked.Push(realMasked);
                        vmMasked.Push(imagMasked);
                        // After merging, the inverse shift puts the zero frequency back at (0, 0),
                        // where the inverse DFT expects it.
                        CvInvoke.Merge(vmMasked, complexMasked);

                        // Inverse shift
                        ShiftDft(complexMasked, true);

                        // Inverse DFT
                        CvInvoke.Dft(complexMasked, complexMasked, DxtType.InvScale, 0);
                        using (VectorOfMat resultPlanes = new VectorOfMat())
                        {
                            // The inverse DFT used InvScale, which divides by rows × cols, so the
                            // real plane taken here is on the input's intensity scale; the
                            // imaginary plane is discarded.
                            CvInvoke.Split(complexMasked, resultPlanes);
                            Mat resultReal = resultPlanes[0];
                            // Take real part only
                            Image<Gray, float> resultRealF = resultReal.ToImage<Gray, float>(false);

                            // Normalize to 0–255 using OpenCV
                            using (Mat normalized8 = new Mat())
                            {

                                // Min-max scaling stretches the filtered range to the full 0–255,
                                // so absolute brightness is not kept: output spanning 40 to 200
                                // becomes 0 to 255. A high-pass result, which has lost its mean,
                                // is brought back into view this way.
                                CvInvoke.Normalize(
                                    src: resultRealF,
                                    dst: normalized8,
                                    alpha: 0,
                                    beta: 255,
                                    normType: NormType.MinMax,
                                    dType: DepthType.Cv8U,
                                    mask: null);

                                // Convert to Image<Gray, byte>
                                Image<Gray, byte> filteredU8 = normalized8.ToImage<Gray, byte>(false);
                                // Check for constant image after normalization
                                double minVal = 0, maxVal = 0;
                                Point minLoc = new Point();
                                Point maxLoc = new Point();

                                CvInvoke.MinMaxLoc(normalized8, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                                // The values are whole 8-bit levels, so this test catches only max
                                // equal to min, such as a flat input or a mask that removes all
                                // variation; a clone of the input is then returned in place of a
                                // flat result.
                                if (Math.Abs(maxVal - minVal) < 1e-6)
                                {
                                    // Image is constant — skip filtering
                                    filteredU8.Dispose();
                                    realMasked.Dispose();
                                    imagMasked.Dispose();
                                    resultRealF.Dispose();
                                    imgF.Dispose();
                                    real.Dispose();
                                    imag.Dispose();
                                    resultReal.Dispose();
                                    complexPlanes[0].Dispose();
                                    complexPlanes[1].Dispose();

                                    return input.Clone(); // Return the original unmodified
                                }
                                // Free temporary Emgu wrapper (not needed since we copy data)
                                resultRealF.Dispose();
                                imgF.Dispose();
                                real.Dispose();
                                imag.Dispose();
                                realMasked.Dispose();
                                imagMasked.Dispose();
                                resultReal.Dispose();
                                complexPlanes[0].Dispose();
                                complexPlanes[1].Dispose();
                                // Both exit paths release the same set of temporaries and hand
                                // back a new image.
                                return filteredU8;
                            }


                        }
                    }
                }
            }
        }


        /// <summary>
        /// Create a centered FFT mask ([rows x cols] float) for a given preset.
        /// </summary>
        public static Mat CreatePresetMask(System.Drawing.Size size, FftFilterPreset preset)
        {
            // The all-ones fill is the whole result for None; for other presets Marshal.Copy
            // overwrites it with the computed array.
            Mat mask = new Mat(size.Height, size.Width, DepthType.Cv32F, 1);
            mask.SetTo(new MCvScalar(1));

            if (preset == FftFilterPreset.None)
                return mask;

            int width = size.Width;
            int height = size.Height;

            // The center is where ShiftDft puts the zero frequency, so distance is measured from
            // that term. Example: a 512 × 512 image has its center at (256, 256).
            int centerX = width / 2;
            int centerY = height / 2;

            float[] data = new float[width * height];
            for (int i = 0; i < data.Length; i++)
                data[i] = 1.0f;

            // The sizes scale with the shorter side. Example for 512 × 512: maxRadius 256, radius
            // 64 (the low- and high-pass cut-off) and band 12.8, a disk around the center that the
            // line presets leave at 1, so the mean and coarse shading survive.
            double maxRadius = Math.Min(width, height) / 2.0;
            double radius = maxRadius * 0.25; // optional: not needed for horizontal/vertical lines
            double band = maxRadius * 0.05;
            double horizontalBandFraction = 0.01;
            double verticalBandFraction = 0.01;

            int index = 0;
            for (int y = 0; y < height; y++)
            {
                int dy = y - centerY;
                for (int x = 0; x < width; x++)
                {
                    int dx = x - centerX;
                    double distance = Math.Sqrt(dx * dx + dy * dy);

                    float val = 1.0f;
                    switch (preset)
                    {
                        // LowPass keeps frequencies within radius and HighPass keeps the rest,
                        // both with a hard 0/1 edge; HighPass therefore also removes the
                        // zero-frequency term.
                        case FftFilterPreset.LowPass:
                            val = (distance <= radius) ? 1.0f : 0.0f;
                            break;

                        case FftFilterPreset.HighPass:
                            val = (distance <= radius) ? 0.0f : 1.0f;
                            break;

                        // Patterns constant along x put their energy in the spectrum column dx =
                        // 0, so zeroing a narrow column outside the central disk removes
                        // horizontal stripes. Example for 512 wide: bandY = 5, so 11 columns (dx
                        // −5..5) are zeroed wherever distance > 12.8.
                        case FftFilterPreset.RemoveHorizontalLines:
                            int bandY = (int)(width * horizontalBandFraction);
                            if (bandY < 1) bandY = 1;
                            if (distance > band && Math.Abs(dx) <= bandY)
                                val = 0.0f;
                            else
                                val = 1.0f;
                            break;

                        // This mirrors the case above: a row band |dy| ≤ bandX, at least 1 and
                        // taken from the height, is zeroed, which targets stripes constant along
                        // y.
                        case FftFilterPreset.RemoveVerticalLines:
                            int bandX = (int)(height * verticalBandFraction);
                            if (bandX < 1) bandX = 1;
                            if (distance > band && Math.Abs(dy) <= bandX)
                                val = 0.0f;
                            else
                                val = 1.0f;
                            break;
                        // Weakens rather than removes a column of at least 2 (1.5 % of width)
                        // outside the central disk. factor runs from 0 at band to 1 at maxRadius
                        // and beyond, and mix = 0.2 + 0.8 × (1 − factor). Example for 512 × 512:
                        // |dx| ≤ 7; at distance 134.4, factor is 0.5 and mix 0.6; corners beyond
                        // 256 keep 0.2.
                        case FftFilterPreset.MachineStripeReduction:

                            int bandVertical = (int)(width * 0.015);

                            if (bandVertical < 2) bandVertical = 2;

                            if (distance > band && Math.Abs(dx) <= bandVertical)
                            {
                                // Distance fading
                                double factor = (distance - band) / (maxRadius - band);
                                
                                if (factor < 0) factor = 0;
                                if (factor > 1) factor = 1;

                                double minFactor = 0.2; // <- Clamp to avoid complete suppression

                                double maxFactor = 1.0;

                                double mix = minFactor + (maxFactor - minFactor) * (1.0 - factor);

                                val = (float)mix;
                            }
                            else
                            {
                                val = 1.0f;
                            }
                            break;
                    }

                    // data is filled row by row (index = y × width + x), matching the row-major
                    // layout of the freshly allocated single-channel float Mat, so one
                    // Marshal.Copy fills the mask.
                    data[index++] = val;
                }
            }

            Marshal.Copy(data, 0, mask.DataPointer, data.Length);
            return mask;
        }


        /// <summary>
        /// Shifts the zero-frequency component of a DFT image to the center (cols / 2, rows / 2),
        /// or back with inverse; for odd sizes the two directions differ.
        /// </summary>
        private static void ShiftDft(Mat mat, bool inverse = false)
        {
            // A cyclic roll by (cx, cy): forward by the integer halves, inverse by the remainders.
            int cx = inverse ? mat.Cols - mat.Cols / 2 : mat.Cols / 2;
            // Example: 5 columns roll forward by 2 and back by 3, and 2 + 3 = 5 is a full turn, so
            // the round trip restores the original; for even sizes both rolls are half the size.
            int cy = inverse ? mat.Rows - mat.Rows / 2 : mat.Rows / 2;
            int w = mat.Cols - cx;
            int h = mat.Rows - cy;

            // Blocks are read from a clone because they overlap their destinations in mat, and
            // in-place copies would read data already moved. The four calls send the source blocks
            // at (0,0), (w,0), (0,h) and (w,h) to (cx,cy), (0,cy), (cx,0) and (0,0): a cyclic wrap
            // on both axes.
            using (Mat src = mat.Clone())
            {
                CopyBlock(src, new Rectangle(0, 0, w, h), mat, new Point(cx, cy));
                CopyBlock(src, new Rectangle(w, 0, cx, h), mat, new Point(0, cy));
                CopyBlock(src, new Rectangle(0, h, w, cy), mat, new Point(cx, 0));
                CopyBlock(src, new Rectangle(w, h, cx, cy), mat, new Point(0, 0));
            }
        }

        private static void CopyBlock(Mat src, Rectangle from, Mat dst, Point to)
        {
            // Zero-sized blocks occur when a dimension is 1, where one of the two roll amounts is
            // 0, and they are skipped.
            if (from.Width == 0 || from.Height == 0) return;
            // Both are region views that share data with src and dst, so CopyTo writes straight
            // into dst.
            using (Mat a = new Mat(src, from))
            using (Mat b = new Mat(dst, new Rectangle(to, from.Size)))
            {
                a.CopyTo(b);
            }
        }
    }
}
