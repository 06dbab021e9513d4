/*
 * Snapshot of CLAHE settings that CLAHEControl hands to its event subscribers.
 */
namespace ImageProcessingPipeline.Controls
{
    public class CLAHEParameters
    {
        public double ClipLimit { get; set; }
        public int TileGridSize { get; set; }

        public bool Enabled { get; set; }
    }
}
