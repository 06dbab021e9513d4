// Stand-in for Emgu.CV's array interfaces, ScalarArray and VectorOfMat, written for this project:
// only the members the program calls. Each array hands OpenCvSharp4 a matrix to read, and takes
// the matrix that an OpenCV call wrote as its new content.
using System;
using System.Collections.Generic;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public interface IInputArray
    {
        /// <summary>The OpenCvSharp matrix to read; it stays owned by the array.</summary>
        OpenCvSharp.Mat GetInputMat();
    }

    public interface IOutputArray : IInputArray
    {
        /// <summary>Takes an OpenCV result as this array's content (copied in place when the size and type match).</summary>
        void SetOutput(OpenCvSharp.Mat result);
    }

    public interface IInputOutputArray : IOutputArray
    {
    }

    /// <summary>A scalar passed where OpenCV takes an array: a 4 x 1 matrix of doubles, as OpenCV reads scalars.</summary>
    public class ScalarArray : IInputArray, IDisposable
    {
        private readonly OpenCvSharp.Mat _mat;

        public ScalarArray(double value) : this(new MCvScalar(value))
        {
        }

        public ScalarArray(MCvScalar value)
        {
            _mat = new OpenCvSharp.Mat(4, 1, OpenCvSharp.MatType.CV_64FC1);
            _mat.Set(0, 0, value.V0);
            _mat.Set(1, 0, value.V1);
            _mat.Set(2, 0, value.V2);
            _mat.Set(3, 0, value.V3);
        }

        public OpenCvSharp.Mat GetInputMat()
        {
            return _mat;
        }

        public void Dispose()
        {
            _mat.Dispose();
        }
    }
}

namespace Emgu.CV.Util
{
    public class VectorOfMat : IDisposable
    {
        private readonly List<Mat> _mats = new List<Mat>();

        public VectorOfMat()
        {
        }

        public VectorOfMat(params Mat[] mats)
        {
            Push(mats);
        }

        public int Size => _mats.Count;

        public Mat this[int index] => _mats[index];

        public void Push(Mat mat)
        {
            _mats.Add(new Mat(mat.GetInputMat().Clone()));
        }

        public void Push(Mat[] mats)
        {
            foreach (Mat m in mats)
            {
                Push(m);
            }
        }

        internal OpenCvSharp.Mat[] ToCvMats()
        {
            return _mats.ConvertAll(m => m.GetInputMat()).ToArray();
        }

        internal void SetAll(OpenCvSharp.Mat[] mats)
        {
            Clear();
            foreach (OpenCvSharp.Mat m in mats)
            {
                _mats.Add(new Mat(m));
            }
        }

        public void Clear()
        {
            foreach (Mat m in _mats)
            {
                m.Dispose();
            }
            _mats.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
