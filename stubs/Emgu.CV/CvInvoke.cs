// Stand-in for Emgu.CV's CvInvoke, written for this project: only the functions the program
// calls, each handed on to the OpenCvSharp4 function of the same name. Results go to a new
// matrix first and are then taken by the output array, so an output may also be an input.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv2 = OpenCvSharp.Cv2;
using CvMat = OpenCvSharp.Mat;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        private static void Run(IOutputArray dst, Action<CvMat> op)
        {
            using (var r = new CvMat())
            {
                op(r);
                dst.SetOutput(r);
            }
        }

        private static CvMat In(IInputArray a)
        {
            return a?.GetInputMat();
        }

        private static int Dtype(DepthType d)
        {
            return d == DepthType.Default ? -1 : (int)d;
        }

        public static void Add(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null, DepthType dtype = DepthType.Default)
        {
            Run(dst, r => Cv2.Add(In(src1), In(src2), r, In(mask), Dtype(dtype)));
        }

        public static void Subtract(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null, DepthType dtype = DepthType.Default)
        {
            Run(dst, r => Cv2.Subtract(In(src1), In(src2), r, In(mask), Dtype(dtype)));
        }

        public static void Multiply(IInputArray src1, IInputArray src2, IOutputArray dst, double scale = 1, DepthType dtype = DepthType.Default)
        {
            Run(dst, r => Cv2.Multiply(In(src1), In(src2), r, scale, Dtype(dtype)));
        }

        public static void Divide(IInputArray src1, IInputArray src2, IOutputArray dst, double scale = 1, DepthType dtype = DepthType.Default)
        {
            Run(dst, r => Cv2.Divide(In(src1), In(src2), r, scale, Dtype(dtype)));
        }

        public static void AddWeighted(IInputArray src1, double alpha, IInputArray src2, double beta, double gamma, IOutputArray dst, DepthType dtype = DepthType.Default)
        {
            Run(dst, r => Cv2.AddWeighted(In(src1), alpha, In(src2), beta, gamma, r, Dtype(dtype)));
        }

        public static void Max(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Run(dst, r => Cv2.Max(In(src1), In(src2), r));
        }

        public static void Min(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            Run(dst, r => Cv2.Min(In(src1), In(src2), r));
        }

        public static void Pow(IInputArray src, double power, IOutputArray dst)
        {
            Run(dst, r => Cv2.Pow(In(src), power, r));
        }

        public static void Sqrt(IInputArray src, IOutputArray dst)
        {
            Run(dst, r => Cv2.Sqrt(In(src), r));
        }

        public static void Log(IInputArray src, IOutputArray dst)
        {
            Run(dst, r => Cv2.Log(In(src), r));
        }

        public static void Accumulate(IInputArray src, IInputOutputArray dst, IInputArray mask = null)
        {
            Cv2.Accumulate(In(src), In(dst), In(mask));
        }

        public static void CartToPolar(IInputArray x, IInputArray y, IOutputArray magnitude, IOutputArray angle, bool angleInDegrees = false)
        {
            using (var mag = new CvMat())
            using (var ang = new CvMat())
            {
                Cv2.CartToPolar(In(x), In(y), mag, ang, angleInDegrees);
                magnitude.SetOutput(mag);
                angle.SetOutput(ang);
            }
        }

        public static void Compare(IInputArray src1, IInputArray src2, IOutputArray dst, CmpType cmpOp)
        {
            Run(dst, r => Cv2.Compare(In(src1), In(src2), r, (OpenCvSharp.CmpTypes)cmpOp));
        }

        public static void InRange(IInputArray src, IInputArray lower, IInputArray upper, IOutputArray dst)
        {
            Run(dst, r => Cv2.InRange(In(src), In(lower), In(upper), r));
        }

        public static void BitwiseNot(IInputArray src, IOutputArray dst, IInputArray mask = null)
        {
            Run(dst, r => Cv2.BitwiseNot(In(src), r, In(mask)));
        }

        public static void BitwiseOr(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null)
        {
            Run(dst, r => Cv2.BitwiseOr(In(src1), In(src2), r, In(mask)));
        }

        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            double t = 0;
            Run(dst, r => t = Cv2.Threshold(In(src), r, threshold, maxValue, (OpenCvSharp.ThresholdTypes)thresholdType));
            return t;
        }

        public static void AdaptiveThreshold(IInputArray src, IOutputArray dst, double maxValue, AdaptiveThresholdType adaptiveType, ThresholdType thresholdType, int blockSize, double param1)
        {
            Run(dst, r => Cv2.AdaptiveThreshold(In(src), r, maxValue, (OpenCvSharp.AdaptiveThresholdTypes)adaptiveType, (OpenCvSharp.ThresholdTypes)thresholdType, blockSize, param1));
        }

        public static void Normalize(IInputArray src, IOutputArray dst, double alpha, double beta, NormType normType, DepthType dType = DepthType.Default, IInputArray mask = null)
        {
            Run(dst, r => Cv2.Normalize(In(src), r, alpha, beta, (OpenCvSharp.NormTypes)normType, Dtype(dType), In(mask)));
        }

        public static void ConvertScaleAbs(IInputArray src, IOutputArray dst, double scale, double shift)
        {
            Run(dst, r => Cv2.ConvertScaleAbs(In(src), r, scale, shift));
        }

        public static MCvScalar Mean(IInputArray src, IInputArray mask = null)
        {
            return MCvScalar.From(Cv2.Mean(In(src), In(mask)));
        }

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev, IInputArray mask = null)
        {
            Cv2.MeanStdDev(In(arr), out OpenCvSharp.Scalar m, out OpenCvSharp.Scalar s, In(mask));
            mean = MCvScalar.From(m);
            stdDev = MCvScalar.From(s);
        }

        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc, IInputArray mask = null)
        {
            Cv2.MinMaxLoc(In(arr), out minVal, out maxVal, out OpenCvSharp.Point mn, out OpenCvSharp.Point mx, In(mask));
            minLoc = new Point(mn.X, mn.Y);
            maxLoc = new Point(mx.X, mx.Y);
        }

        public static void MinMaxIdx(IInputArray arr, out double minVal, out double maxVal, int[] minIdx, int[] maxIdx, IInputArray mask = null)
        {
            Cv2.MinMaxIdx(In(arr), out minVal, out maxVal, minIdx, maxIdx, In(mask));
        }

        public static void Merge(VectorOfMat mv, IOutputArray dst)
        {
            Run(dst, r => Cv2.Merge(mv.ToCvMats(), r));
        }

        public static void Split(IInputArray src, VectorOfMat mv)
        {
            mv.SetAll(Cv2.Split(In(src)));
        }

        public static void ExtractChannel(IInputArray src, IOutputArray dst, int coi)
        {
            Run(dst, r => Cv2.ExtractChannel(In(src), r, coi));
        }

        /// <summary>Writes src into channel coi of dst, which keeps its other channels.</summary>
        public static void InsertChannel(IInputArray src, IInputOutputArray dst, int coi)
        {
            Cv2.InsertChannel(In(src), In(dst), coi);
        }

        /// <summary>
        /// The hint argument is ignored in this stub, while Emgu.CV passes it on to OpenCV's
        /// cvtColor.
        /// </summary>
        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code, int dstCn = 0, AlgorithmHint hint = AlgorithmHint.Default)
        {
            Run(dst, r => Cv2.CvtColor(In(src), r, (OpenCvSharp.ColorConversionCodes)code, dstCn));
        }

        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            Run(dst, r => Cv2.Resize(In(src), r, CvTypes.Size(dsize), fx, fy, (OpenCvSharp.InterpolationFlags)interpolation));
        }

        public static void Flip(IInputArray src, IOutputArray dst, FlipType flipType)
        {
            Run(dst, r => Cv2.Flip(In(src), r, (OpenCvSharp.FlipMode)flipType));
        }

        /// <summary>
        /// The hint argument is ignored in this stub, while Emgu.CV passes it on to OpenCV's
        /// GaussianBlur.
        /// </summary>
        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Default, AlgorithmHint hint = AlgorithmHint.Default)
        {
            Run(dst, r => Cv2.GaussianBlur(In(src), r, CvTypes.Size(ksize), sigmaX, sigmaY, (OpenCvSharp.BorderTypes)borderType));
        }

        public static void MedianBlur(IInputArray src, IOutputArray dst, int ksize)
        {
            Run(dst, r => Cv2.MedianBlur(In(src), r, ksize));
        }

        public static void BilateralFilter(IInputArray src, IOutputArray dst, int diameter, double sigmaColor, double sigmaSpace, BorderType borderType = BorderType.Default)
        {
            Run(dst, r => Cv2.BilateralFilter(In(src), r, diameter, sigmaColor, sigmaSpace, (OpenCvSharp.BorderTypes)borderType));
        }

        public static void Filter2D(IInputArray src, IOutputArray dst, IInputArray kernel, Point anchor, double delta = 0, BorderType borderType = BorderType.Default)
        {
            Run(dst, r => Cv2.Filter2D(In(src), r, -1, In(kernel), new OpenCvSharp.Point(anchor.X, anchor.Y), delta, (OpenCvSharp.BorderTypes)borderType));
        }

        public static void FastNlMeansDenoising(IInputArray src, IOutputArray dst, float h = 3, int templateWindowSize = 7, int searchWindowSize = 21)
        {
            Run(dst, r => Cv2.FastNlMeansDenoising(In(src), r, h, templateWindowSize, searchWindowSize));
        }

        public static void FastNlMeansDenoisingColored(IInputArray src, IOutputArray dst, float h = 3, float hColor = 3, int templateWindowSize = 7, int searchWindowSize = 21)
        {
            Run(dst, r => Cv2.FastNlMeansDenoisingColored(In(src), r, h, hColor, templateWindowSize, searchWindowSize));
        }

        public static Mat GetStructuringElement(MorphShapes shape, Size ksize, Point anchor)
        {
            return new Mat(Cv2.GetStructuringElement((OpenCvSharp.MorphShapes)shape, CvTypes.Size(ksize), new OpenCvSharp.Point(anchor.X, anchor.Y)));
        }

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            Run(dst, r => Cv2.MorphologyEx(In(src), r, (OpenCvSharp.MorphTypes)operation, In(kernel), new OpenCvSharp.Point(anchor.X, anchor.Y), iterations, (OpenCvSharp.BorderTypes)borderType, borderValue.ToScalar()));
        }

        public static void EqualizeHist(IInputArray src, IOutputArray dst)
        {
            Run(dst, r => Cv2.EqualizeHist(In(src), r));
        }

        public static void CLAHE(IInputArray src, double clipLimit, Size tileGridSize, IOutputArray dst)
        {
            using (OpenCvSharp.CLAHE clahe = Cv2.CreateCLAHE(clipLimit, CvTypes.Size(tileGridSize)))
            {
                Run(dst, r => clahe.Apply(In(src), r));
            }
        }

        public static void LUT(IInputArray src, IInputArray lut, IOutputArray dst)
        {
            Run(dst, r => Cv2.LUT(In(src), In(lut), r));
        }

        public static void ApplyColorMap(IInputArray src, IOutputArray dst, ColorMapType colorMapType)
        {
            Run(dst, r => Cv2.ApplyColorMap(In(src), r, (OpenCvSharp.ColormapTypes)colorMapType));
        }

        public static void Dft(IInputArray src, IOutputArray dst, DxtType flags = DxtType.Forward, int nonzeroRows = 0)
        {
            Run(dst, r => Cv2.Dft(In(src), r, (OpenCvSharp.DftFlags)flags, nonzeroRows));
        }

        public static int ConnectedComponentsWithStats(IInputArray image, IOutputArray labels, IOutputArray stats, IOutputArray centroids)
        {
            int n = 0;
            using (var l = new CvMat())
            using (var s = new CvMat())
            using (var c = new CvMat())
            {
                n = Cv2.ConnectedComponentsWithStats(In(image), l, s, c);
                labels.SetOutput(l);
                stats.SetOutput(s);
                centroids.SetOutput(c);
            }
            return n;
        }

        /// <summary>Fills in place the connected region around seedPoint; mask may be null.</summary>
        public static int FloodFill(IInputOutputArray src, IInputOutputArray mask, Point seedPoint, MCvScalar newVal, out Rectangle rect, MCvScalar loDiff, MCvScalar upDiff, Connectivity connectivity, FloodFillType flags)
        {
            int f = (int)connectivity | (int)flags;
            var seed = new OpenCvSharp.Point(seedPoint.X, seedPoint.Y);
            OpenCvSharp.Rect r;
            int area = mask == null
                ? Cv2.FloodFill(In(src), seed, newVal.ToScalar(), out r, loDiff.ToScalar(), upDiff.ToScalar(), (OpenCvSharp.FloodFillFlags)f)
                : Cv2.FloodFill(In(src), In(mask), seed, newVal.ToScalar(), out r, loDiff.ToScalar(), upDiff.ToScalar(), (OpenCvSharp.FloodFillFlags)f);
            rect = new Rectangle(r.X, r.Y, r.Width, r.Height);
            return area;
        }

        public static Mat Imread(string filename, ImreadModes loadType)
        {
            return new Mat(Cv2.ImRead(filename, (OpenCvSharp.ImreadModes)loadType));
        }
    }
}
