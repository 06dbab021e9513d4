using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Windows;

namespace ImageProcessingPipeline
{
    public class FlatFieldCorrection
    {
        public static Image<Gray, byte> GenerateFlatFieldCorrection()
        {
            // Open file selection dialog
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Flat Field Images",
                Filter = "Image Files|*.tif;*.tiff;*.bmp;*.jpg;*.jpeg",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                string[] imagePaths = dialog.FileNames;
                // An empty selection yields no reference image.
                if (imagePaths.Length == 0) return null;

                return AverageImages(imagePaths);
            }

            return null;
        }

        /// <summary>
        /// The pixel-wise average of the image files, as 8-bit gray; all must have the size of the
        /// first.
        /// </summary>
        public static Image<Gray, byte> AverageImages(string[] imagePaths)
        {
            // Initialize the first image
            using Image<Gray, byte> firstImage = new Image<Gray, byte>(imagePaths[0]);
            // Float accumulator sized from the first image; every later image must match this
            // size or Accumulate throws.
            using Image<Gray, float> flatFieldAccumulator = new Image<Gray, float>(firstImage.Size);

            // Accumulate images
            foreach (string imagePath in imagePaths)
            {
                using (Image<Gray, byte> img = new Image<Gray, byte>(imagePath))
                using (var img32 = img.Convert<Gray, float>())
                {
                    // Sums in float so many 8-bit images never overflow. Example: 50 images at
                    // 255 reach 12750.
                    CvInvoke.Accumulate(img32, flatFieldAccumulator);
                }
                GC.Collect();
            }

            // Compute the average
            flatFieldAccumulator._Mul(1.0 / imagePaths.Length);

            // Example: three pixels of 100, 110 and 120 accumulate to 330, scale to 110.0,
            // then round to byte 110.
            using var average = flatFieldAccumulator.Convert<Gray, byte>();
            var toReturn = average.Clone();

            GC.Collect();

            return toReturn;
        }

        public static Image<TColor, TDepth> ApplyFlatFieldCorrection<TColor, TDepth>(Image<TColor, TDepth> inputImage, Image<TColor, TDepth> flatField) where TColor : struct, IColor where TDepth : struct
        {
            // Inputs are checked before any conversion so bad arguments fail fast.
            if (inputImage == null) throw new ArgumentNullException(nameof(inputImage), "Input image cannot be null.");
            if (flatField == null) throw new ArgumentNullException(nameof(flatField), "Flat-field correction image cannot be null.");
            if (inputImage.Size != flatField.Size) throw new ArgumentException("Input image and flat-field correction must have the same dimensions.");

            using Image<TColor, float> img32 = inputImage.Convert<TColor, float>();
            using Image<TColor, float> flatF32 = flatField.Convert<TColor, float>();

            // Normalize by the flat-field correction image
            using Image<TColor, float> corrected = new Image<TColor, float>(img32.Size);
            // Per-pixel division scaled by the reference's mean (over its channels); where the
            // reference pixel is zero, OpenCV writes zero rather than failing. Example: input 120
            // over reference 200 with a reference mean of 150 gives 90.
            MCvScalar reference = CvInvoke.Mean(flatF32);
            CvInvoke.Divide(img32, flatF32, corrected, (reference.V0 + reference.V1 + reference.V2 + reference.V3) / flatF32.NumberOfChannels);

            // Converting back to the input depth rounds, and values above 255 saturate.
            return corrected.Convert<TColor, TDepth>();
        }
    }
}
