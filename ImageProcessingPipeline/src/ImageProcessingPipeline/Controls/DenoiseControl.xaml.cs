using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ImageProcessingPipeline.Controls.DenoiseControl;
using static ImageProcessingPipeline.MainWindow;

namespace ImageProcessingPipeline.Controls
{
    /// <summary>
    /// Interaction logic for DenoiseControl.xaml
    /// </summary>
    public partial class DenoiseControl : UserControl
    {
        public event EventHandler RemoveRequested;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;

        public int ControlID { get; set; }

        // Fires while dragging (live preview). Send this up to MainWindow so it can
        // run the same pipeline logic it uses for slider/checkbox changes.
        public event EventHandler<int> AdjustmentChanged;

        // Fires when user finishes editing (on mouse up or data box change).
        public event EventHandler<int> ManipulationComplete;

        // Strength/size of blur (0..100)
        public int Strength => (int)StrengthSlider.Value;

        public DenoiseMode Mode { get; private set; } = DenoiseMode.Simple;


        public DenoiseControl(int id)
        {
            InitializeComponent();
            ControlID = id;

            updnStrength.ValueChanged += UpdnStrength_ValueChanged;

            // Default
            cmbMode.SelectedIndex = 0;

            UpdateHeader();
        }

        private void UpdateHeader()
        {
            // Header is the only visible cue of the mode, so it is refreshed after every mode
            // change.
            grpHeader.Header = Mode == DenoiseMode.Simple
                ? "De-noise (Simple)"
                : "De-noise (Advanced)";
        }

        private void StrengthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Live preview while dragging
            AdjustmentChanged?.Invoke(this, ControlID);
        }

        private void StrengthSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Commit on mouse up
            updnStrength.ValueChanged -= UpdnStrength_ValueChanged;
            updnStrength.Value = (int)StrengthSlider.Value;
            ManipulationComplete?.Invoke(this, ControlID);
            // Reattached after the event, so handlers run while the box still ignores its own
            // change.
            updnStrength.ValueChanged += UpdnStrength_ValueChanged;
        }

        private void UpdnStrength_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Commit on data box change
            StrengthSlider.Value = (int)(updnStrength.Value ?? StrengthSlider.Value);
            // Setting the slider also raises StrengthSlider_ValueChanged, so a box edit sends
            // AdjustmentChanged before this commit.
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void cmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only index 1 is Advanced; any other index, including -1 for no selection, counts as
            // Simple.
            Mode = cmbMode.SelectedIndex == 1 ? DenoiseMode.Advanced : DenoiseMode.Simple;
            UpdateHeader();

            // Re-run pipeline with new mode
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            // Bubble the event up to whoever owns the control (InputWindow / MainWindow)
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        // ---------------------------------------------------------------------
        // Processing API
        // ---------------------------------------------------------------------

        /// <summary>
        /// Applies de-noise to a single-slice Gray slice.
        /// Expected to return a NEW image (clone) - the caller will dispose the previous image.
        /// </summary>
        public Image<Gray, byte> Apply(Image<Gray, byte> input)
        {
            if (input == null) return null;

            int s = Clamp(Strength, 0, 100);
            // Zero strength is a pass-through, but still a clone so the caller can dispose the
            // result independently of the input.
            if (s == 0) return input.Clone();

            if (Mode == DenoiseMode.Simple)
            {
                // Odd kernel size required by MedianBlur
                int k = StrengthToOddKernel(s, minOdd: 3, maxOdd: 31);

                var dst = input.CopyBlank();
                CvInvoke.MedianBlur(input, dst, k);
                return dst;
            }
            else
            {
                // Advanced: OpenCV FastNlMeans denoising (works best for single-channel here).
                // Tune a few params from Strength.
                // h: filter strength (bigger = more denoise)
                float h = MapRange(s, 0, 100, 2f, 25f);
                int templateWindow = 7;  // common: 7
                // Above strength 40 the search window grows from 21 to 31, which makes the filter
                // markedly slower.
                int searchWindow = s < 40 ? 21 : 31; // local search window

                var dst = input.CopyBlank();
                // Example: strength 50 gives h = 2 + 0.5 * 23 = 13.5.
                CvInvoke.FastNlMeansDenoising(input, dst, h, templateWindow, searchWindow);
                return dst;
            }
        }

        private static int StrengthToOddKernel(int strength, int minOdd, int maxOdd)
        {
            // Map 0..100 -> [minOdd..maxOdd], then force odd.
            int raw = (int)Math.Round(MapRange(strength, 0, 100, minOdd, maxOdd));

            // Ensure odd and within range
            if (raw < minOdd) raw = minOdd;
            if (raw > maxOdd) raw = maxOdd;
            // MedianBlur needs an odd kernel; bumping an even value up can pass maxOdd, so it is
            // stepped back by 2. Example: strength 50 maps to 17, already odd; strength 97 maps to
            // 30.1, rounds to 30 and becomes 31.
            if (raw % 2 == 0) raw++;
            if (raw > maxOdd) raw -= 2;

            return Math.Max(minOdd, Math.Min(maxOdd, raw));
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        private static float MapRange(int v, int inMin, int inMax, float outMin, float outMax)
        {
            // A zero-width input range would divide by zero, so the lower output bound is
            // returned.
            if (inMax == inMin) return outMin; // avoid div by zero
            float t = (float)(v - inMin) / (float)(inMax - inMin);
            return outMin + t * (outMax - outMin);
        }


        /// <summary>
        /// Returns the same type image: Image&lt;TColor, byte&gt;.
        /// </summary>
        public Image<Bgr, byte> Apply(Image<Bgr, byte> input)
        {
            if (input == null) return null;

            int s = Clamp(Strength, 0, 100);
            if (s == 0) return input.Clone();

            if (Mode == DenoiseMode.Simple)
            {
                int k = StrengthToOddKernel(s, 3, 31);
                var dst = input.CopyBlank();
                CvInvoke.MedianBlur(input, dst, k);
                return dst;
            }
            else
            {
                float hLum = MapRange(s, 0, 100, 2f, 20f);
                float hColor = MapRange(s, 0, 100, 2f, 20f);
                int templateWindow = 7;
                int searchWindow = s < 40 ? 21 : 31;

                var dst = input.CopyBlank();
                CvInvoke.FastNlMeansDenoisingColored(input, dst, hLum, hColor, templateWindow, searchWindow);
                return dst;
            }
        }


        /// <summary>
        /// Order matters: the values match the combo box items by index.
        /// </summary>
        public enum DenoiseMode
        {
            Simple,
            Advanced
        }
    }
}
