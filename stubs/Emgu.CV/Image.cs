// Stand-in for Emgu.CV's Image<TColor, TDepth> and CvArray<TDepth>, written for this project: only
// the members the program calls. The pixels live in the managed array Data[rows, cols, channels],
// pinned, and the OpenCvSharp4 matrix that the OpenCV calls read and write shares that memory.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public abstract class CvArray<TDepth> : IInputOutputArray, IDisposable where TDepth : new()
    {
        /// <summary>A new matrix header over this array's pixels (or its ROI); disposing it leaves the pixels.</summary>
        public abstract Mat Mat { get; }

        public abstract OpenCvSharp.Mat GetInputMat();

        public abstract void SetOutput(OpenCvSharp.Mat result);

        public abstract void Dispose();
    }

    public class Image<TColor, TDepth> : CvArray<TDepth> where TColor : struct, IColor where TDepth : new()
    {
        private static readonly int Channels = default(TColor).Dimension;
        private static readonly DepthType Depth = CvTypes.DepthOf(typeof(TDepth));

        private TDepth[,,] _array;
        private GCHandle _handle;
        private OpenCvSharp.Mat _full;
        private OpenCvSharp.Mat _roiView;
        private Rectangle _roi = Rectangle.Empty;

        public Image(int width, int height)
        {
            Allocate(height, width);
        }

        public Image(Size size) : this(size.Width, size.Height)
        {
        }

        /// <summary>
        /// Loads an image file in its own colour and depth, then converts it to this depth and colour;
        /// into bytes, deeper values that leave 0..255 are stretched from min..max onto 0..255.
        /// </summary>
        public Image(string fileName)
        {
            using (OpenCvSharp.Mat loaded = OpenCvSharp.Cv2.ImRead(fileName, OpenCvSharp.ImreadModes.AnyColor | OpenCvSharp.ImreadModes.AnyDepth))
            {
                if (loaded.Empty()) throw new ArgumentException("Unable to load image from file " + fileName);
                Assign(loaded, true);
            }
        }

        internal Image(OpenCvSharp.Mat mat, bool stretch = false)
        {
            Assign(mat, stretch);
        }

        public TDepth[,,] Data => _array;

        public int Width => _roi.IsEmpty ? _full.Cols : _roi.Width;
        public int Height => _roi.IsEmpty ? _full.Rows : _roi.Height;
        public Size Size => new Size(Width, Height);
        public int Rows => Height;
        public int Cols => Width;
        public int NumberOfChannels => Channels;

        /// <summary>The region that operations read and write; Rectangle.Empty means the whole image.</summary>
        public Rectangle ROI
        {
            get => _roi;
            set
            {
                _roiView?.Dispose();
                _roiView = null;
                _roi = value;
                if (!value.IsEmpty)
                {
                    _roiView = new OpenCvSharp.Mat(_full, CvTypes.Rect(value));
                }
            }
        }

        public override Mat Mat => new Mat(new OpenCvSharp.Mat(GetInputMat(), new OpenCvSharp.Rect(0, 0, Width, Height)), this);

        public override OpenCvSharp.Mat GetInputMat()
        {
            return _roiView ?? _full;
        }

        public override void SetOutput(OpenCvSharp.Mat result)
        {
            OpenCvSharp.Mat m = CvTypes.ToType(result, Channels, Depth);
            try
            {
                if (m.Rows == Height && m.Cols == Width)
                {
                    m.CopyTo(GetInputMat());
                }
                else if (_roi.IsEmpty)
                {
                    Assign(m);
                }
                else
                {
                    throw new ArgumentException("The result does not fit the image's ROI");
                }
            }
            finally
            {
                if (!ReferenceEquals(m, result)) m.Dispose();
            }
        }

        private void Allocate(int rows, int cols)
        {
            Release();
            _array = new TDepth[rows, cols, Channels];
            _handle = GCHandle.Alloc(_array, GCHandleType.Pinned);
            int elementSize = Marshal.SizeOf<TDepth>();
            _full = OpenCvSharp.Mat.FromPixelData(rows, cols, CvTypes.MatType(Depth, Channels), _handle.AddrOfPinnedObject(), cols * Channels * elementSize);
        }

        /// <summary>Reallocates to the matrix's size and copies it in, converted to this depth and colour.</summary>
        private void Assign(OpenCvSharp.Mat mat, bool stretch = false)
        {
            Allocate(mat.Rows, mat.Cols);
            OpenCvSharp.Mat m = CvTypes.ToType(mat, Channels, Depth, stretch);
            m.CopyTo(_full);
            if (!ReferenceEquals(m, mat)) m.Dispose();
        }

        private void Release()
        {
            _roiView?.Dispose();
            _roiView = null;
            _roi = Rectangle.Empty;
            _full?.Dispose();
            _full = null;
            if (_handle.IsAllocated) _handle.Free();
            _array = null;
        }

        public Image<TColor, TDepth> Clone()
        {
            return new Image<TColor, TDepth>(GetInputMat());
        }

        public Image<TColor, TDepth> Copy()
        {
            return Clone();
        }

        public Image<TColor, TDepth> Copy(Rectangle roi)
        {
            using (var region = new OpenCvSharp.Mat(GetInputMat(), CvTypes.Rect(roi)))
            {
                return new Image<TColor, TDepth>(region);
            }
        }

        public void CopyTo(Image<TColor, TDepth> dest)
        {
            dest.SetOutput(GetInputMat());
        }

        public Image<TColor, TDepth> CopyBlank()
        {
            return new Image<TColor, TDepth>(Width, Height);
        }

        /// <summary>Into bytes, deeper values that leave 0..255 are stretched from min..max onto 0..255.</summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct, IColor where TOtherDepth : new()
        {
            return new Image<TOtherColor, TOtherDepth>(GetInputMat(), true);
        }

        public Image<TColor, TDepth> Resize(double scale, Inter interpolationType)
        {
            return Resize((int)(Width * scale), (int)(Height * scale), interpolationType);
        }

        public Image<TColor, TDepth> Resize(int width, int height, Inter interpolationType)
        {
            using (var r = new OpenCvSharp.Mat())
            {
                OpenCvSharp.Cv2.Resize(GetInputMat(), r, new OpenCvSharp.Size(width, height), 0, 0, (OpenCvSharp.InterpolationFlags)interpolationType);
                return new Image<TColor, TDepth>(r);
            }
        }

        /// <summary>With preserveScale the image fits inside width x height and keeps its aspect ratio.</summary>
        public Image<TColor, TDepth> Resize(int width, int height, Inter interpolationType, bool preserveScale)
        {
            if (!preserveScale) return Resize(width, height, interpolationType);
            double scale = Math.Min((double)width / Width, (double)height / Height);
            return Resize(scale, interpolationType);
        }

        public void SetValue(TColor color)
        {
            SetValue(color.MCvScalar);
        }

        public void SetValue(MCvScalar value)
        {
            GetInputMat().SetTo(value.ToScalar());
        }

        public void SetValue(double value)
        {
            SetValue(new MCvScalar(value, value, value, value));
        }

        public void SetZero()
        {
            SetValue(0);
        }

        public void _Mul(double scale)
        {
            OpenCvSharp.Mat m = GetInputMat();
            m.ConvertTo(m, m.Type(), scale);
        }

        /// <summary>Multiplies element by element, in place.</summary>
        public void _Mul(Image<TColor, TDepth> img2)
        {
            OpenCvSharp.Mat m = GetInputMat();
            OpenCvSharp.Cv2.Multiply(m, img2.GetInputMat(), m);
        }

        public Image<TColor, TDepth> Mul(double scale)
        {
            Image<TColor, TDepth> r = Clone();
            r._Mul(scale);
            return r;
        }

        public Image<TColor, TDepth> Mul(Image<TColor, TDepth> img2)
        {
            return Binary(img2, (a, b, d) => OpenCvSharp.Cv2.Multiply(a, b, d));
        }

        public void _Min(double value)
        {
            OpenCvSharp.Mat m = GetInputMat();
            OpenCvSharp.Cv2.Min(m, value, m);
        }

        public void _Max(double value)
        {
            OpenCvSharp.Mat m = GetInputMat();
            OpenCvSharp.Cv2.Max(m, value, m);
        }

        public void _Not()
        {
            OpenCvSharp.Mat m = GetInputMat();
            OpenCvSharp.Cv2.BitwiseNot(m, m);
        }

        public Image<TColor, TDepth> Not()
        {
            Image<TColor, TDepth> r = Clone();
            r._Not();
            return r;
        }

        public Image<TColor, TDepth> SmoothGaussian(int kernelSize)
        {
            using (var r = new OpenCvSharp.Mat())
            {
                OpenCvSharp.Cv2.GaussianBlur(GetInputMat(), r, new OpenCvSharp.Size(kernelSize, kernelSize), 0, 0);
                return new Image<TColor, TDepth>(r);
            }
        }

        /// <summary>Per channel: the smallest and largest values and where they first stand.</summary>
        public void MinMax(out double[] minValues, out double[] maxValues, out Point[] minLocations, out Point[] maxLocations)
        {
            minValues = new double[Channels];
            maxValues = new double[Channels];
            minLocations = new Point[Channels];
            maxLocations = new Point[Channels];
            for (int c = 0; c < Channels; c++)
            {
                using (var channel = new OpenCvSharp.Mat())
                {
                    OpenCvSharp.Cv2.ExtractChannel(GetInputMat(), channel, c);
                    OpenCvSharp.Cv2.MinMaxLoc(channel, out minValues[c], out maxValues[c], out OpenCvSharp.Point minLoc, out OpenCvSharp.Point maxLoc);
                    minLocations[c] = new Point(minLoc.X, minLoc.Y);
                    maxLocations[c] = new Point(maxLoc.X, maxLoc.Y);
                }
            }
        }

        /// <summary>
        /// This stub copies the matrix as 8-bit gray or BGR pixels and converts no depth, unlike
        /// Emgu.CV, which converts an image of another depth to bytes before making the bitmap.
        /// </summary>
        public Bitmap ToBitmap()
        {
            return CvTypes.ToBitmap(GetInputMat());
        }

        public void Save(string fileName)
        {
            OpenCvSharp.Cv2.ImWrite(fileName, GetInputMat());
        }

        private Image<TColor, TDepth> Binary(Image<TColor, TDepth> other, Action<OpenCvSharp.Mat, OpenCvSharp.Mat, OpenCvSharp.Mat> op)
        {
            using (var r = new OpenCvSharp.Mat())
            {
                op(GetInputMat(), other.GetInputMat(), r);
                return new Image<TColor, TDepth>(r);
            }
        }

        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> a, Image<TColor, TDepth> b)
        {
            return a.Binary(b, (x, y, d) => OpenCvSharp.Cv2.Add(x, y, d));
        }

        public static Image<TColor, TDepth> operator -(Image<TColor, TDepth> a, Image<TColor, TDepth> b)
        {
            return a.Binary(b, (x, y, d) => OpenCvSharp.Cv2.Subtract(x, y, d));
        }

        public static Image<TColor, TDepth> operator *(Image<TColor, TDepth> a, double scale)
        {
            return a.Mul(scale);
        }

        public static Image<TColor, TDepth> operator *(double scale, Image<TColor, TDepth> a)
        {
            return a.Mul(scale);
        }

        public override void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        ~Image()
        {
            Release();
        }
    }
}
