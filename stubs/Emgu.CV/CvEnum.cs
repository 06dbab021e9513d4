// Stand-in for Emgu.CV's enums (Emgu.CV.CvEnum), written for this project: only the members the
// program uses, with OpenCV's own numbers so that they pass straight to OpenCvSharp4.
namespace Emgu.CV.CvEnum
{
    public enum DepthType { Default = -1, Cv8U = 0, Cv16U = 2, Cv32S = 4, Cv32F = 5 }

    public enum ThresholdType { Binary = 0, Otsu = 8 }

    public enum AdaptiveThresholdType { MeanC = 0 }

    public enum BorderType { Reflect = 2, Default = 4, Reflect101 = 4 }

    public enum Inter { Nearest = 0, Linear = 1, Area = 3 }

    public enum NormType { Inf = 1, MinMax = 32 }

    public enum ColorConversion { Bgr2Gray = 6, Gray2Bgr = 8 }

    public enum MorphOp { Open = 2, Close = 3 }

    public enum MorphShapes { Ellipse = 2 }

    public enum DxtType { Forward = 0, InvScale = 3 }

    public enum CmpType { Equal = 0 }

    public enum ImreadModes { Grayscale = 0 }

    public enum FloodFillType { FixedRange = 1 << 16 }

    public enum Connectivity { EightConnected = 8 }

    public enum AlgorithmHint { Default = 0 }

    public enum FlipType { Both = -1 }

    public enum ColorMapType { Autumn = 0, Bone = 1, Jet = 2, Winter = 3, Rainbow = 4, Ocean = 5, Summer = 6, Spring = 7, Cool = 8, Hsv = 9, Pink = 10, Hot = 11 }
}
