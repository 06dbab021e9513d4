using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Drawing;

namespace ImageProcessingPipeline
{
    public class FluorescenceImageEnhancer
    {
        // Dark Channel Prior (DCP) for haze removal
        public static Image<Gray, byte> RemoveHazeAndNoise(Image<Gray, byte> inputImage)
        {
            // Step 1: Compute the Dark Channel Prior (DCP)
            using Image<Gray, byte> darkChannel = ComputeDarkChannel(inputImage, 15);

            // Step 2: Estimate the transmission map
            using Image<Gray, byte> transmissionMap = ComputeTransmissionMap(darkChannel);

            // Step 3: Apply the dehazing model
            using Image<Gray, byte> dehazedImage = ApplyDehazing(inputImage, transmissionMap);

            // Step 4: Apply Non-Local Means Denoising (NLM)
            using Image<Gray, byte> denoisedImage = new Image<Gray, byte>(inputImage.Size);
            // Filter strength h=10, template window 7, search window 21; larger h smooths more but
            // erases faint detail.
            CvInvoke.FastNlMeansDenoising(dehazedImage, denoisedImage, 10, 7, 21);

            // Step 5: Enhance local contrast using CLAHE
            using Image<Gray, byte> clahe = ApplyCLAHE(denoisedImage);

            // Step 6: Apply Unsharp Masking for edge enhancement
            return ApplyUnsharpMask(clahe);
        }

        // Compute Dark Channel
        private static Image<Gray, byte> ComputeDarkChannel(Image<Gray, byte> img, int windowSize)
        {
            Image<Gray, byte> darkChannel = img.CopyBlank();
            int pad = windowSize / 2;

            // Every pixel gets a value; near the edges the window is cut to the image.
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    // Starts at the byte maximum so any pixel in the window replaces it; with
                    // windowSize 15 each inner output is the minimum of 225 pixels.
                    double minVal = 255;
                    for (int dy = Math.Max(-pad, -y); dy <= Math.Min(pad, img.Height - 1 - y); dy++)
                    {
                        for (int dx = Math.Max(-pad, -x); dx <= Math.Min(pad, img.Width - 1 - x); dx++)
                        {
                            double pixelVal = img.Data[y + dy, x + dx, 0];
                            if (pixelVal < minVal)
                            {
                                minVal = pixelVal;
                            }
                        }
                    }
                    darkChannel.Data[y, x, 0] = (byte)minVal;
                }
            }

            return darkChannel;
        }

        // Compute Transmission Map
        private static Image<Gray, byte> ComputeTransmissionMap(Image<Gray, byte> darkChannel)
        {
            Image<Gray, byte> transmissionMap = darkChannel.Copy();

            // Scale the dark channel by 255 / max before smoothing
            CvInvoke.Normalize(transmissionMap, transmissionMap, 255, 0, NormType.Inf);

            // Apply Gaussian blur to smooth the transmission map
            CvInvoke.GaussianBlur(transmissionMap, transmissionMap, new Size(15, 15), 5.0);

            return transmissionMap;
        }

        /// <summary>
        /// Computes img * 255 / transmission, saturated to 0..255; for example 100 over 200 gives
        /// 127, and OpenCV yields 0 where transmission is 0.
        /// </summary>
        private static Image<Gray, byte> ApplyDehazing(Image<Gray, byte> img, Image<Gray, byte> transmission)
        {
            Image<Gray, byte> outputImage = img.Copy();
            CvInvoke.Divide(img, transmission, outputImage, scale: 255.0);
            return outputImage;
        }

        private static Image<Gray, byte> ApplyCLAHE(Image<Gray, byte> img)
        {
            Image<Gray, byte> claheImg = img.Copy();
            // Clip limit 4.0 over a 3x3 tile grid; the tiles are counted across the image, not
            // measured in pixels.
            CvInvoke.CLAHE(img, 4.0, new Size(3, 3), claheImg);
            return claheImg;
        }

        private static Image<Gray, byte> ApplyUnsharpMask(Image<Gray, byte> img)
        {
            using Image<Gray, byte> smoothed = img.SmoothGaussian(3);
            Image<Gray, byte> sharpened = new Image<Gray, byte>(img.Size);
            // Result is 1.5*img - 0.5*blur, so a pixel of 100 over a blur of 80 becomes 110,
            // saturated to the byte range.
            CvInvoke.AddWeighted(img, 1.5, smoothed, -0.5, 0, sharpened);
            return sharpened;
        }
    }
}
