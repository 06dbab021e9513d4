using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Contrast_Runs()
        {
            using (var img = new Image<Bgr, byte>(8, 8))
            {
                img.SetValue(new Bgr(100, 100, 100));
                var r = ImageProcessing.AdjustContrast_(img, 50);
                Assert.Equal(8, r.Width);
            }
        }
    }
}
