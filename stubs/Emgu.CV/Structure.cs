// Stand-in for Emgu.CV's structures (Emgu.CV.Structure), written for this project: only the
// members the program calls. The work is handed on to OpenCvSharp4.
namespace Emgu.CV
{
    /// <summary>A colour type of an Image: its channel count and its value as a scalar.</summary>
    public interface IColor
    {
        int Dimension { get; }
        Structure.MCvScalar MCvScalar { get; }
    }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar()
        {
            return new OpenCvSharp.Scalar(V0, V1, V2, V3);
        }

        internal static MCvScalar From(OpenCvSharp.Scalar s)
        {
            return new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
        }
    }

    public struct Gray : IColor
    {
        public Gray(double intensity)
        {
            Intensity = intensity;
        }

        public double Intensity { get; set; }
        public int Dimension => 1;
        public MCvScalar MCvScalar => new MCvScalar(Intensity);
    }

    public struct Bgr : IColor
    {
        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }
        public int Dimension => 3;
        public MCvScalar MCvScalar => new MCvScalar(Blue, Green, Red);
    }

    public struct RangeF
    {
        public RangeF(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public float Min { get; set; }
        public float Max { get; set; }
    }
}
