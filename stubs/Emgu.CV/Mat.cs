// Stand-in for Emgu.CV's Mat, written for this project: only the members the program calls. It
// wraps an OpenCvSharp4 matrix.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Mat : IInputOutputArray, IDisposable
    {
        private OpenCvSharp.Mat _mat;

        /// <summary>The image whose pixels this header shows, kept alive (and so its pinned array) as long as the header.</summary>
        private readonly object _owner;

        public Mat()
        {
            _mat = new OpenCvSharp.Mat();
        }

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            _mat = new OpenCvSharp.Mat(rows, cols, CvTypes.MatType(type, channels));
        }

        public Mat(Size size, DepthType type, int channels) : this(size.Height, size.Width, type, channels)
        {
        }

        /// <summary>A region of another matrix, sharing its data.</summary>
        public Mat(Mat mat, Rectangle roi)
        {
            _mat = new OpenCvSharp.Mat(mat._mat, CvTypes.Rect(roi));
        }

        internal Mat(OpenCvSharp.Mat mat, object owner = null)
        {
            _mat = mat;
            _owner = owner;
        }

        public int Rows => _mat.Rows;
        public int Cols => _mat.Cols;
        public int Width => _mat.Cols;
        public int Height => _mat.Rows;
        public Size Size => new Size(_mat.Cols, _mat.Rows);
        public DepthType Depth => (DepthType)_mat.Depth();
        public int NumberOfChannels => _mat.Channels();
        public IntPtr DataPointer => _mat.Data;
        public int Step => (int)_mat.Step();
        public bool IsEmpty => _mat.Empty();

        public OpenCvSharp.Mat GetInputMat()
        {
            return _mat;
        }

        public void SetOutput(OpenCvSharp.Mat result)
        {
            result.CopyTo(_mat);
        }

        public Mat Clone()
        {
            return new Mat(_mat.Clone());
        }

        public void ConvertTo(IOutputArray m, DepthType rtype, double alpha = 1, double beta = 0)
        {
            using (var r = new OpenCvSharp.Mat())
            {
                _mat.ConvertTo(r, rtype == DepthType.Default ? _mat.Type() : CvTypes.MatType(rtype, NumberOfChannels), alpha, beta);
                m.SetOutput(r);
            }
        }

        public void CopyTo(IOutputArray m)
        {
            using (var r = new OpenCvSharp.Mat())
            {
                _mat.CopyTo(r);
                m.SetOutput(r);
            }
        }

        public void SetTo(MCvScalar value, IInputArray mask = null)
        {
            _mat.SetTo(value.ToScalar(), mask?.GetInputMat());
        }

        /// <summary>Copies the values into the matrix, element after element.</summary>
        public void SetTo<T>(T[] data) where T : struct
        {
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                using (OpenCvSharp.Mat src = OpenCvSharp.Mat.FromPixelData(_mat.Rows, _mat.Cols, _mat.Type(), h.AddrOfPinnedObject()))
                {
                    src.CopyTo(_mat);
                }
            }
            finally
            {
                h.Free();
            }
        }

        /// <summary>
        /// The tryShareData argument is ignored in this stub, unlike Emgu.CV, where true asks the
        /// image to share this matrix's data where it can.
        /// </summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false) where TColor : struct, IColor where TDepth : new()
        {
            return new Image<TColor, TDepth>(_mat);
        }

        /// <summary>
        /// The tryDataSharing argument is ignored in this stub, unlike Emgu.CV, where true asks the
        /// bitmap to share the matrix's unmanaged data where it can.
        /// </summary>
        public Bitmap ToBitmap(bool tryDataSharing = false)
        {
            return CvTypes.ToBitmap(_mat);
        }

        public void Save(string fileName)
        {
            OpenCvSharp.Cv2.ImWrite(fileName, _mat);
        }

        public void Dispose()
        {
            _mat?.Dispose();
        }
    }
}
