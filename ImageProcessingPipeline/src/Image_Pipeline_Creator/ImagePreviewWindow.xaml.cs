using System.Windows.Media.Imaging;
using Syncfusion.Windows.Shared;

namespace Image_Pipeline_Creator
{
    /// <summary>
    /// Shows one converted image at full size, zoomable with the wheel and pannable by dragging.
    /// </summary>
    public partial class ImagePreviewWindow : ChromelessWindow
    {
        public ImagePreviewWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the image and uses the name as the window title. Call before Show.
        /// </summary>
        public void Init(BitmapSource full, string name)
        {
            PreviewImage.Source = full;
            Title = string.IsNullOrEmpty(name) ? "Preview" : name;
        }
    }
}
