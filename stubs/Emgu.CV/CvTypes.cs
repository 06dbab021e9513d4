// Part of the Emgu.CV stand-in written for this project: conversions between the Emgu.CV shapes
// the program uses and OpenCvSharp4's.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    internal static class CvTypes
    {
        internal static OpenCvSharp.MatType MatType(DepthType depth, int channels)
        {
            return OpenCvSharp.MatType.MakeType((int)depth, channels);
        }

        internal static DepthType DepthOf(Type t)
        {
            if (t == typeof(byte)) return DepthType.Cv8U;
            if (t == typeof(ushort)) return DepthType.Cv16U;
            if (t == typeof(int)) return DepthType.Cv32S;
            if (t == typeof(float)) return DepthType.Cv32F;
            throw new NotSupportedException("Unsupported image depth " + t.Name);
        }

        internal static OpenCvSharp.Rect Rect(Rectangle r)
        {
            return new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height);
        }

        internal static OpenCvSharp.Size Size(Size s)
        {
            return new OpenCvSharp.Size(s.Width, s.Height);
        }

        /// <summary>
        /// A matrix with the given depth and then channel count: depth converted without scaling, or
        /// with stretch as Emgu converts images into bytes (values that leave 0..255 go from their
        /// min..max onto 0..255, one scale for all channels), colour converted as OpenCV's CvtColor
        /// does. Returns src itself when nothing changes.
        /// </summary>
        internal static OpenCvSharp.Mat ToType(OpenCvSharp.Mat src, int channels, DepthType depth, bool stretch = false)
        {
            OpenCvSharp.Mat m = src;
            if (src.Depth() != (int)depth)
            {
                m = new OpenCvSharp.Mat();
                double min = 0, max = 0;
                if (stretch && depth == DepthType.Cv8U) OpenCvSharp.Cv2.MinMaxIdx(src, out min, out max);
                if (min < 0 || max > 255)
                {
                    double scale = 255 / (max - min);
                    OpenCvSharp.Cv2.ConvertScaleAbs(src, m, scale, -min * scale);
                }
                else
                {
                    src.ConvertTo(m, MatType(depth, src.Channels()));
                }
            }
            if (m.Channels() != channels)
            {
                var converted = new OpenCvSharp.Mat();
                OpenCvSharp.Cv2.CvtColor(m, converted, ColorCode(m.Channels(), channels));
                if (!ReferenceEquals(m, src)) m.Dispose();
                m = converted;
            }
            return m;
        }

        private static OpenCvSharp.ColorConversionCodes ColorCode(int from, int to)
        {
            if (from == 1 && to == 3) return OpenCvSharp.ColorConversionCodes.GRAY2BGR;
            if (from == 3 && to == 1) return OpenCvSharp.ColorConversionCodes.BGR2GRAY;
            throw new NotSupportedException("No colour conversion from " + from + " to " + to + " channels");
        }

        /// <summary>An 8-bit gray or BGR bitmap of the 8-bit matrix.</summary>
        internal static Bitmap ToBitmap(OpenCvSharp.Mat mat)
        {
            int ch = mat.Channels();
            PixelFormat format = ch == 1 ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb;
            var bmp = new Bitmap(mat.Cols, mat.Rows, format);
            if (ch == 1)
            {
                ColorPalette palette = bmp.Palette;
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bmp.Palette = palette;
            }
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, mat.Cols, mat.Rows), ImageLockMode.WriteOnly, format);
            try
            {
                int rowBytes = mat.Cols * ch;
                var row = new byte[rowBytes];
                for (int y = 0; y < mat.Rows; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(mat.Ptr(y), row, 0, rowBytes);
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, rowBytes);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }
    }
}
