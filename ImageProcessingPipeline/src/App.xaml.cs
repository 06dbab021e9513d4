using System.Windows;

namespace ImageProcessingPipeline
{
    public partial class App : Application
    {
    }
}
