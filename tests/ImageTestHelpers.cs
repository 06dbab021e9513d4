using System;
using Emgu.CV;
using Emgu.CV.Structure;

namespace ImageProcessingPipeline.Tests
{
    /// <summary>Small images made in the tests, and the statistics the assertions compare.</summary>
    internal static class Img
    {
        public static Image<Gray, byte> Gray(int w, int h, Func<int, int, double> f)
        {
            var img = new Image<Gray, byte>(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The value is rounded, then clamped to 0..255 before the byte cast, so f may
                    // return anything. For example, 300 gives 255, -4 gives 0, and 127.5 gives
                    // 128, because midpoints round to even.
                    img.Data[y, x, 0] = (byte)Math.Max(0, Math.Min(255, Math.Round(f(x, y))));
                }
            }
            return img;
        }

        public static Image<Bgr, byte> Bgr(int w, int h, Func<int, int, double> f)
        {
            using (var g = Gray(w, h, f))
            {
                // The gray value goes into all three channels. g is disposed here, and the
                // converted image returned is a separate one.
                return g.Convert<Bgr, byte>();
            }
        }

        public static Image<Bgr, byte> Bgr(int w, int h, byte b, byte g, byte r)
        {
            var img = new Image<Bgr, byte>(w, h);
            img.SetValue(new Bgr(b, g, r));
            return img;
        }

        public static Image<Gray, float> Float(int w, int h, Func<int, int, double> f)
        {
            var img = new Image<Gray, float>(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // No rounding or clamping here, so negative values and values above 255 stay
                    // as they are.
                    img.Data[y, x, 0] = (float)f(x, y);
                }
            }
            return img;
        }

        public static double Mean<TColor, TDepth>(Image<TColor, TDepth> img, int channel = 0)
            where TColor : struct, IColor where TDepth : new()
        {
            MCvScalar m = CvInvoke.Mean(img);
            // Any channel above 1 reads V2, so 3 and up fall through to the third channel.
            return channel == 0 ? m.V0 : channel == 1 ? m.V1 : m.V2;
        }

        public static double Std<TColor, TDepth>(Image<TColor, TDepth> img)
            where TColor : struct, IColor where TDepth : new()
        {
            var m = new MCvScalar();
            var s = new MCvScalar();
            CvInvoke.MeanStdDev(img, ref m, ref s);
            // Only channel 0's deviation is returned, whatever the colour type.
            return s.V0;
        }

        /// <summary>Std of the column means of channel 0: how strongly brightness changes from left to right.</summary>
        public static double ColumnMeanStd(Image<Gray, byte> img)
        {
            // Each column's mean is taken over every row of channel 0.
            return ColumnMeanStd(x => { double s = 0; for (int y = 0; y < img.Height; y++) s += img.Data[y, x, 0]; return s / img.Height; }, img.Width);
        }

        public static double ColumnMeanStd(Image<Gray, float> img)
        {
            return ColumnMeanStd(x => { double s = 0; for (int y = 0; y < img.Height; y++) s += img.Data[y, x, 0]; return s / img.Height; }, img.Width);
        }

        private static double ColumnMeanStd(Func<int, double> colMean, int w)
        {
            var m = new double[w];
            double avg = 0;
            for (int x = 0; x < w; x++)
            {
                m[x] = colMean(x);
                // Each mean is divided by w as it is added, so avg is the plain average once the
                // loop ends.
                avg += m[x] / w;
            }
            double v = 0;
            // This is the population deviation, dividing by w. Column means 0 and 100 give avg 50
            // and std 50. Width 0 returns 0.
            for (int x = 0; x < w; x++) v += (m[x] - avg) * (m[x] - avg) / w;
            return Math.Sqrt(v);
        }
    }
}
