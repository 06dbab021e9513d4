// Stand-in for Emgu.CV's DenseHistogram, written for this project: a one-dimensional histogram
// of gray images, counted by OpenCvSharp4's CalcHist.
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class DenseHistogram : Mat
    {
        private readonly int _binSize;
        private readonly RangeF _range;

        public DenseHistogram(int binSize, RangeF range) : base(new OpenCvSharp.Mat(binSize, 1, OpenCvSharp.MatType.CV_32FC1, OpenCvSharp.Scalar.All(0)))
        {
            _binSize = binSize;
            _range = range;
        }

        /// <summary>
        /// In this stub accumulate is ignored, so each call replaces the bins; in Emgu.CV, true
        /// adds the new counts to the bins already held.
        /// </summary>
        public void Calculate<TDepth>(Image<Gray, TDepth>[] imgs, bool accumulate, Image<Gray, byte> mask) where TDepth : new()
        {
            var mats = System.Array.ConvertAll(imgs, i => i.GetInputMat());
            using (var hist = new OpenCvSharp.Mat())
            {
                OpenCvSharp.Cv2.CalcHist(mats, new[] { 0 }, mask?.GetInputMat(), hist, 1, new[] { _binSize },
                    new[] { new OpenCvSharp.Rangef(_range.Min, _range.Max) });
                SetOutput(hist);
            }
        }

        public float[] GetBinValues()
        {
            var values = new float[_binSize];
            using (var m = new OpenCvSharp.Mat())
            {
                GetInputMat().ConvertTo(m, OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < _binSize; i++)
                {
                    values[i] = m.At<float>(i, 0);
                }
            }
            return values;
        }
    }
}
