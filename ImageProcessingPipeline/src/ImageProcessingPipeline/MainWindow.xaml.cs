/*
 * Keeps a pipeline of step panels in the view model's PipelineItems and reruns it on the selected
 * image whenever a panel is added, removed, moved or adjusted, a new image is selected, or a crop
 * is drawn. RunPipeline copies the selected image, or its crop region, and ApplyPipeline walks the
 * panels in order. Display panels are shown the current image, flat-field panels are applied here,
 * and every other panel is turned into a snapshot by ControlParameter.FromControl and applied by
 * ApplySnapshot. Each step consumes its input through Replace. The window holds the decoded image,
 * the crop region, one loaded flat per flat-field panel and a cached stack illumination that is
 * cleared when the stack changes. The Output panel runs each stack image through the panels above
 * it and writes the results, TIFF through LibTiff.
 */
using BitMiracle.LibTiff.Classic;
using Databinding;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using ImageProcessingPipeline.Controls;
using Image_Pipeline_Creator;
using Microsoft.Win32;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace ImageProcessingPipeline
{
    /// <summary>
    /// The program's main window: the image stack of the view model, the pipeline of step panels
    /// and the result of applying them, in order, to the selected image.
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Snapshot of the DeconvolutionControl, read by ImageProcessing.ApplyDeconvolution.
        /// </summary>
        public class DeconvolutionClass : ControlParameter
        {
            public bool Enabled;
            public double Strength = 1.0;
            public DeconvMethod Method = DeconvMethod.RichardsonLucy;
            public PsfMode PsfMode = PsfMode.Gaussian;
            public int PsfSize = 9;
            public double Sigma = 1.8;
            public double Radius = 5.0;
            public bool NormalizePsf;
            public int Iterations = 15;
            public double StepSize = 0.15;
            public double RegularizationLambda = 0.01;
            public bool MatchInputBrightness;
            public double OutputGamma = 1.0;
            public DenoiseMethodUi Denoising = DenoiseMethodUi.Simple;
            public double DenoiseStrength = 8.0;
            public bool EnableClahe;
            public double ClaheClipLimit = 2.5;
            public int ClaheTileGridSize = 8;
            public double MicroContrastAmount;
            public bool ClampOutput;
        }

        // Output file formats and TIFF compressions, in the order of OutputControl's combo boxes.
        private static readonly string[] OutputExtensions = { ".tif", ".png", ".jpg", ".bmp" };
        /// <summary>
        /// Write clamps the index into 0..3, so a compression setting of 7 picks PACKBITS and -1
        /// picks NONE.
        /// </summary>
        private static readonly Compression[] TiffCompressions = { Compression.NONE, Compression.LZW, Compression.ADOBE_DEFLATE, Compression.PACKBITS };

        private readonly DataBindingImagePipeline _data = new DataBindingImagePipeline();
        /// <summary>
        /// One flat image per flat-field panel, owned here: it is disposed when SetLoadedFlat
        /// replaces it or when its panel is removed.
        /// </summary>
        private readonly Dictionary<FlatFieldCorrectionControl, Image<Gray, byte>> _loadedFlats = new Dictionary<FlatFieldCorrectionControl, Image<Gray, byte>>();
        /// <summary>
        /// Average of the stack, built on first need by StackIllumination; callers get clones or
        /// copies, so the cached image stays owned by the window.
        /// </summary>
        private Image<Gray, byte> _stackIllumination;
        /// <summary>
        /// The decoded selected image; the pipeline starts from a clone of it, so steps never
        /// change it.
        /// </summary>
        private Image<Bgr, byte> _selectedImage;
        /// <summary>
        /// Region of _selectedImage the pipeline starts from, in its pixel coordinates; Empty means
        /// the whole image. It is reset when an image is loaded and narrowed by each crop.
        /// </summary>
        private Rectangle _cropRoi = Rectangle.Empty;
        /// <summary>
        /// Pre-incremented in AddStep, so the first added panel gets ID 1 and 0 stays with the
        /// input panel.
        /// </summary>
        private int _nextControlId;
        // Shows the pipeline's input; placed by the window, not an added step.
        private readonly InputControl _inputControl = new InputControl(0);

        public MainWindow()
        {
            InitializeComponent();
            // The collection is created before DataContext is set, so bindings find it when they
            // attach.
            _data.PipelineItems = new System.Collections.ObjectModel.ObservableCollection<object>();
            DataContext = _data;
            inputHost.Content = _inputControl;
            // Selecting another image reloads it, resets the crop and reruns the pipeline.
            _data.SelectedImageChanged += (_, __) => LoadSelectedImage();
            // The stack's average illumination is computed again for a changed stack.
            _data.Images.CollectionChanged += (_, __) =>
            {
                // The cache is only dropped here; StackIllumination rebuilds it from the changed
                // stack on its next call.
                _stackIllumination?.Dispose();
                _stackIllumination = null;
            };
            zoomBorder.OnCropComplete += ZoomBorder_OnCropComplete;
        }

        /// <summary>
        /// The gray level (0..255) below which the given percentile (0..100) of the image's pixels lie.
        /// </summary>
        public static double PercentileGrayWhole(Image<Gray, byte> img, double percentile)
        {
            // Counts each gray level over every pixel of channel 0, so the result works for a
            // single-channel image of any size.
            var histogram = new long[256];
            byte[,,] data = img.Data;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                    histogram[data[y, x, 0]]++;

            long total = (long)img.Width * img.Height;
            // The percentile is clamped to 0..100 first. Example: a 100 x 100 image has 10000
            // pixels, so percentile 5 gives a target of 500, and the first level whose running
            // count reaches 500 is returned.
            double target = total * Math.Max(0.0, Math.Min(100.0, percentile)) / 100.0;
            long count = 0;
            for (int level = 0; level < 256; level++)
            {
                count += histogram[level];
                // The count > 0 test matters for percentile 0: the target is then 0, and without
                // it level 0 would be returned even when no pixel has it; with it, the lowest
                // level present is returned.
                if (count >= target && count > 0) return level;
            }
            // Reached only when no level's running count is positive, as for an image with no
            // pixels.
            return 255;
        }

        #region Image stack

        private void OpenImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open image",
                Filter = "Images|*.tif;*.tiff;*.jpg;*.jpeg;*.png;*.bmp;*.gif"
            };
            if (dialog.ShowDialog(this) == true)
            {
                _data.LoadImagesFromImagePath(dialog.FileName);
            }
        }

        /// <summary>
        /// Loads the selected image, fills in its size in pixels and, from the TIFF resolution,
        /// its pixel size and physical size, then runs the pipeline on it.
        /// </summary>
        private void LoadSelectedImage()
        {
            string path = _data.SelectedImage;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // The previous image is released before the new one replaces it.
                _selectedImage?.Dispose();
                _selectedImage = new Image<Bgr, byte>(path);
                // A crop holds coordinates of the old image, so it is cleared for the new one.
                _cropRoi = Rectangle.Empty;
                _data.ResultImageWidth = _selectedImage.Width;
                _data.ResultImageHeight = _selectedImage.Height;

                (float X, float Y) resolution = TiffResolutionHandler.Load(path);
                // The resolution unit is read only when the file reports a resolution; otherwise
                // every size below comes out 0.
                double micronsPerUnit = resolution.X > 0 || resolution.Y > 0 ? MicronsPerResolutionUnit(path) : 0;
                // Example: 300 pixels per inch gives 25400 / 300 ≈ 84.67 µm per pixel, and a
                // 3000-pixel-wide image is then about 254000 µm, 254 mm, wide.
                double pixelUm = resolution.X > 0 ? micronsPerUnit / resolution.X : 0;
                // Without a Y resolution the height uses the X pixel size, so square pixels are
                // assumed.
                double pixelUmY = resolution.Y > 0 ? micronsPerUnit / resolution.Y : pixelUm;
                _data.ResultImagePixelSizeum = pixelUm;
                _data.ResultImagePixelSizeMM = pixelUm / 1000.0;
                _data.ResultImageWidthum = _selectedImage.Width * pixelUm;
                _data.ResultImageHeightum = _selectedImage.Height * pixelUmY;
                _data.ResultImageWidthmm = _data.ResultImageWidthum / 1000.0;
                _data.ResultImageHeightmm = _data.ResultImageHeightum / 1000.0;
            }
            catch (Exception ex)
            {
                // On a load error the message goes to the status line and the pipeline is not
                // rerun.
                txtStatus.Text = ex.Message;
                return;
            }
            RunPipeline();
        }

        /// <summary>
        /// TIFF resolution is per inch unless the ResolutionUnit tag says centimetre; unit "none"
        /// has no physical size, so the pixel size stays unknown (0).
        /// </summary>
        private static double MicronsPerResolutionUnit(string tiffPath)
        {
            using (Tiff tiff = Tiff.Open(tiffPath, "r"))
            {
                // If the file can't be opened as a TIFF (null) or has no ResolutionUnit tag,
                // inches are assumed.
                FieldValue[] unit = tiff?.GetField(TiffTag.RESOLUTIONUNIT);
                ResUnit resUnit = unit != null ? (ResUnit)unit[0].ToInt() : ResUnit.INCH;
                // A centimetre is 10000 µm and an inch 25400 µm; unit "none" gives 0, which
                // LoadSelectedImage turns into a pixel size of 0.
                return resUnit == ResUnit.CENTIMETER ? 10000.0 : resUnit == ResUnit.NONE ? 0 : 25400.0;
            }
        }

        /// <summary>
        /// The stack's illumination for the flat field's stack mode: the average of its images, or
        /// the given region of it.
        /// </summary>
        private Image<Gray, byte> StackIllumination(Rectangle region)
        {
            if (_data.Images.Count == 0) return null;
            if (_stackIllumination == null)
            {
                // The average is built from a copy of the path list, once per stack, and reused by
                // every flat-field step and every output image until the stack changes.
                _stackIllumination = FlatFieldCorrection.AverageImages(new List<string>(_data.Images).ToArray());
            }
            // A clone or region copy is returned, so the caller may dispose it without touching
            // the cache.
            return region.IsEmpty ? _stackIllumination.Clone() : _stackIllumination.Copy(region);
        }

        #endregion

        #region Pipeline panels

        private void AddStep_Click(object sender, RoutedEventArgs e)
        {
            // The clicked menu item's Tag names the step kind; a click that isn't on a tagged item
            // adds nothing.
            if (!(e.OriginalSource is MenuItem item) || !(item.Tag is string kind)) return;
            // The counter advances before the kind is checked, so an unknown kind leaves a gap in
            // the IDs.
            int id = ++_nextControlId;
            UserControl control;
            switch (kind)
            {
                case "Brightness":
                    var brightness = new BrightnessControl(id);
                    // Both the live preview and the committed change rerun the whole pipeline
                    // through Adjusted.
                    brightness.AdjustmentChanged += Adjusted; brightness.ManipulationComplete += Adjusted;
                    brightness.RemoveRequested += Remove; brightness.MoveUp += MoveUp; brightness.MoveDown += MoveDown;
                    control = brightness;
                    break;
                case "Contrast":
                    var contrast = new ContrastControl(id);
                    contrast.AdjustmentChanged += Adjusted; contrast.ManipulationComplete += Adjusted;
                    contrast.RemoveRequested += Remove; contrast.MoveUp += MoveUp; contrast.MoveDown += MoveDown;
                    control = contrast;
                    break;
                case "Levels":
                    var levels = new LevelsControl(id);
                    levels.AdjustmentChanged += Adjusted; levels.ManipulationComplete += Adjusted;
                    levels.RemoveRequested += Remove; levels.MoveUp += MoveUp; levels.MoveDown += MoveDown;
                    control = levels;
                    break;
                case "LookupTable":
                    var lut = new LookupTableControl(id);
                    // The lookup table panel is wired only to ManipulationComplete, so it reruns
                    // on commit alone.
                    lut.ManipulationComplete += Adjusted;
                    lut.RemoveRequested += Remove; lut.MoveUp += MoveUp; lut.MoveDown += MoveDown;
                    control = lut;
                    break;
                case "CLAHE":
                    var clahe = new CLAHEControl(id);
                    clahe.AdjustmentChanged += Adjusted; clahe.ManipulationComplete += Adjusted;
                    clahe.RemoveRequested += Remove; clahe.MoveUp += MoveUp; clahe.MoveDown += MoveDown;
                    control = clahe;
                    break;
                case "Threshold":
                    var threshold = new ThresholdControl(id);
                    threshold.AdjustmentChanged += Adjusted; threshold.ManipulationComplete += Adjusted;
                    threshold.RemoveRequested += Remove; threshold.MoveUp += MoveUp; threshold.MoveDown += MoveDown;
                    control = threshold;
                    break;
                case "Denoise":
                    var denoise = new DenoiseControl(id);
                    denoise.AdjustmentChanged += Adjusted; denoise.ManipulationComplete += Adjusted;
                    denoise.RemoveRequested += Remove; denoise.MoveUp += MoveUp; denoise.MoveDown += MoveDown;
                    control = denoise;
                    break;
                case "Deconvolution":
                    var deconvolution = new DeconvolutionControl(id);
                    deconvolution.AdjustmentChanged += Adjusted; deconvolution.ManipulationComplete += Adjusted;
                    deconvolution.RemoveRequested += Remove; deconvolution.MoveUp += MoveUp; deconvolution.MoveDown += MoveDown;
                    control = deconvolution;
                    break;
                case "FlatField":
                    var flat = new FlatFieldCorrectionControl(id);
                    flat.AdjustmentChanged += Adjusted; flat.ManipulationComplete += Adjusted;
                    flat.RemoveRequested += Remove; flat.MoveUp += MoveUp; flat.MoveDown += MoveDown;
                    flat.LoadFlatField += FlatField_Load;
                    flat.CreateFlatField += FlatField_Create;
                    control = flat;
                    break;
                case "Shading":
                    var shading = new ShadingIntensityControl(id);
                    shading.AdjustmentChanged += Adjusted; shading.ManipulationComplete += Adjusted;
                    shading.RemoveRequested += Remove; shading.MoveUp += MoveUp; shading.MoveDown += MoveDown;
                    control = shading;
                    break;
                case "BGFGSeparation":
                    var bgfg = new BGFGSeparationControl(id);
                    bgfg.AdjustmentChanged += Adjusted; bgfg.ManipulationComplete += Adjusted;
                    bgfg.RemoveRequested += Remove; bgfg.MoveUp += MoveUp; bgfg.MoveDown += MoveDown;
                    control = bgfg;
                    break;
                case "FFT":
                    var fft = new FFTControl(id);
                    // The FFT panel has no adjustment events here; its change reaches the image
                    // when the mask editor closes with a result, in Fft_EditRequested.
                    fft.RemoveRequested += Remove; fft.MoveUp += MoveUp; fft.MoveDown += MoveDown;
                    fft.EditRequested += Fft_EditRequested;
                    control = fft;
                    break;
                case "ImageDimensions":
                    var dimensions = new ImageDimensions(id);
                    dimensions.AdjustmentChanged += Adjusted; dimensions.ManipulationComplete += Adjusted;
                    dimensions.RemoveRequested += Remove; dimensions.MoveUp += MoveUp; dimensions.MoveDown += MoveDown;
                    control = dimensions;
                    break;
                case "Histogram":
                    var histogram = new HistogramControl(id);
                    histogram.ManipulationComplete += Adjusted;
                    histogram.RemoveRequested += Remove; histogram.MoveUp += MoveUp; histogram.MoveDown += MoveDown;
                    control = histogram;
                    break;
                case "CheckImage":
                    var check = new CheckImageControl(id);
                    check.RemoveRequested += Remove; check.MoveUp += MoveUp; check.MoveDown += MoveDown;
                    control = check;
                    break;
                case "Output":
                    var output = new OutputControl(id);
                    // The Output panel is wired only to ProcessRequested; its place in the list
                    // sets how many steps the batch runs.
                    output.ProcessRequested += Output_ProcessRequested;
                    control = output;
                    break;
                default:
                    return;
            }
            // New panels go to the end of the list, so they act last on the image.
            _data.PipelineItems.Add(control);
            RunPipeline();
        }

        /// <summary>
        /// Generic so one handler fits both EventHandler&lt;int&gt; and EventHandler subscriptions,
        /// with T as int or EventArgs.
        /// </summary>
        private void Adjusted<T>(object sender, T e)
        {
            RunPipeline();
        }

        private void Remove(object sender, EventArgs e)
        {
            _data.PipelineItems.Remove(sender);
            // A removed flat-field panel's loaded flat is disposed and forgotten, so the
            // dictionary holds only flats of panels still in the list.
            if (sender is FlatFieldCorrectionControl flat && _loadedFlats.TryGetValue(flat, out Image<Gray, byte> loaded))
            {
                loaded.Dispose();
                _loadedFlats.Remove(flat);
            }
            RunPipeline();
        }

        private void MoveUp(object sender, EventArgs e)
        {
            int index = _data.PipelineItems.IndexOf(sender);
            // -1 (sender not in the list) and 0 (already first) both leave the order as it is.
            if (index <= 0) return;
            _data.PipelineItems.Move(index, index - 1);
            RunPipeline();
        }

        private void MoveDown(object sender, EventArgs e)
        {
            int index = _data.PipelineItems.IndexOf(sender);
            // Not in the list, or already last: nothing moves.
            if (index < 0 || index >= _data.PipelineItems.Count - 1) return;
            _data.PipelineItems.Move(index, index + 1);
            RunPipeline();
        }

        private void Fft_EditRequested(object sender, EventArgs e)
        {
            var fft = (FFTControl)sender;
            // The reference is the gray image that reached the FFT step in the last ApplyPipeline
            // run; it is null until a pipeline has run past that step.
            using (Image<Gray, byte> reference = fft.GetReferenceImageClone())
            {
                if (reference == null)
                {
                    MessageBox.Show("Open an image first: the mask is drawn on the spectrum of the image at the FFT step.");
                    return;
                }
                using (Mat mask = fft.GetMaskFloat01CenteredClone())
                {
                    // The editor opens modally over the window with the spectrum image and the
                    // current mask.
                    var editor = new FftMaskEditorWindow(reference, mask) { Owner = this };
                    editor.ShowDialog();
                    // OK sets the result and closes; Cancel leaves it null.
                    if (editor.ResultMaskFloat01Centered == null) return;
                    fft.SetMaskFloat01Centered(editor.ResultMaskFloat01Centered);
                    // The editor's result is disposed here once it has been handed to the panel.
                    editor.ResultMaskFloat01Centered.Dispose();
                }
            }
            RunPipeline();
        }

        private void FlatField_Load(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load flat field",
                Filter = "Images|*.tif;*.tiff;*.jpg;*.jpeg;*.png;*.bmp"
            };
            if (dialog.ShowDialog(this) != true) return;
            // The chosen file is loaded as 8-bit gray, whatever its colour format.
            SetLoadedFlat((FlatFieldCorrectionControl)sender, new Image<Gray, byte>(dialog.FileName));
        }

        private void FlatField_Create(object sender, EventArgs e)
        {
            // A null estimate leaves the panel's current flat in place.
            Image<Gray, byte> estimate = FlatFieldCorrection.GenerateFlatFieldCorrection();
            if (estimate != null) SetLoadedFlat((FlatFieldCorrectionControl)sender, estimate);
        }

        private void SetLoadedFlat(FlatFieldCorrectionControl flat, Image<Gray, byte> image)
        {
            // The dictionary owns each flat, so the one being replaced is disposed first.
            if (_loadedFlats.TryGetValue(flat, out Image<Gray, byte> old)) old.Dispose();
            _loadedFlats[flat] = image;
            RunPipeline();
        }

        #endregion

        #region Applying the pipeline

        /// <summary>Runs the pipeline on the selected image (or its cropped region) and shows the result.</summary>
        private void RunPipeline()
        {
            // Nothing runs before an image has been loaded.
            if (_selectedImage == null) return;
            try
            {
                // Start is a clone or a region copy, so the steps never change _selectedImage;
                // every panel in the list takes part.
                using (Image<Bgr, byte> start = _cropRoi.IsEmpty ? _selectedImage.Clone() : _selectedImage.Copy(_cropRoi))
                using (Image<Bgr, byte> result = ApplyPipeline(start, _data.PipelineItems.Count, _cropRoi))
                {
                    // The input panel shows what the pipeline started from, which is the crop
                    // region when one is set.
                    _inputControl.setImage(new System.Windows.Controls.Image { Source = ToBitmapSource(start) });
                    imgResult.Source = ToBitmapSource(result);
                }
                // A successful run clears an earlier error message.
                txtStatus.Text = "";
            }
            catch (Exception ex)
            {
                txtStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Applies the first stepCount panels of the pipeline, in order, to a copy of the input and
        /// returns the result; the display panels are shown the image as it stands at their place.
        /// A non-empty region says which part of the full frame the input is.
        /// </summary>
        public Image<Bgr, byte> ApplyPipeline(Image<Bgr, byte> input, int stepCount, Rectangle region = default)
        {
            // Works on a clone, so the caller still owns and disposes the input; each step then
            // consumes the image before it.
            Image<Bgr, byte> img = input.Clone();
            for (int i = 0; i < stepCount; i++)
            {
                object item = _data.PipelineItems[i];
                switch (item)
                {
                    // Display panels get the image as it stands at their place and skip the
                    // snapshot, so they don't change it.
                    case HistogramControl histogram:
                        histogram.UpdateHistogram(img);
                        continue;
                    case CheckImageControl check:
                        check.setImage(new System.Windows.Controls.Image { Source = ToBitmapSource(img) });
                        continue;
                    // The FFT step stores its input in gray as the reference for the mask editor,
                    // then falls through to the snapshot, which applies the mask.
                    case FFTControl fft:
                        using (Image<Gray, byte> gray = img.Convert<Gray, byte>())
                            fft.SetReferenceImage(gray);
                        break;
                    case FlatFieldCorrectionControl flat:
                        // Flat field is applied here, not in ApplySnapshot, because it needs the
                        // window's loaded flats and stack illumination.
                        img = ApplyFlatField(flat, img, region);
                        continue;
                }
                // Example: with Brightness, Histogram, Contrast in that order, the histogram shows
                // the brightened image and Contrast works on it.
                img = ApplySnapshot(img, ControlParameter.FromControl(item));
            }
            return img;
        }

        /// <summary>Disposes the step's input when the step returned a new image.</summary>
        private static Image<Bgr, byte> Replace(Image<Bgr, byte> input, Image<Bgr, byte> result)
        {
            // A step that returns its input unchanged, as a disabled step does, keeps that image
            // alive.
            if (!ReferenceEquals(input, result)) input.Dispose();
            return result;
        }

        /// <summary>Applies one panel's snapshot; the input is consumed.</summary>
        private static Image<Bgr, byte> ApplySnapshot(Image<Bgr, byte> img, ControlParameter p)
        {
            switch (p)
            {
                // The brightness options run in a fixed order, each on the result of the one
                // before: level, equalise, normalise, range, exposure, gray.
                case BrightnessClass b:
                    img = Replace(img, ImageProcessing.AdjustBrightness(img, b.BrightnessLevel));
                    if (b.EqualizeHistogram) img = Replace(img, ImageProcessing.EqualiseHistogram(img));
                    if (b.Normalize) img = Replace(img, ImageProcessing.NormalizePreserveBlackAndColor(img, b.NormaliseClipPercent));
                    if (b.NormalizeToRange) img = Replace(img, ImageProcessing.NormalizeToOutputRangePreserveBlackAndColor(img, b.RangeMin, b.RangeMax));
                    if (b.ExposureEnabled) img = Replace(img, ImageProcessing.ApplyExposureEvPreserveBlack(img, b.ExposureEv));
                    if (b.GrayOnly) img = Replace(img, ImageProcessing.ToGrayBgr(img));
                    return img;
                case ContrastClass c:
                    return Replace(img, ImageProcessing.AdjustContrast_(img, c.ContrastLevel));
                case LevelClass l:
                    return Replace(img, ImageProcessing.AdjustLevels(img, l.Black, l.White, l.Middle));
                case LUTClass l:
                    return Replace(img, ImageProcessing.AdjustLUT(img, l.IsInverted, l.SelectedColourMap));
                case CLAHEClass c:
                    return Replace(img, ImageProcessing.ApplyCLAHE(img, c.EnableCLAHE, c.ClipLimit, c.TileGridSize));
                case ThresholdClass t:
                    return Replace(img, ImageProcessing.ApplySegmentation(img, t));
                case DenoiseClass d:
                    return Replace(img, ImageProcessing.ApplyDenoise(img, d.Strength, d.Mode));
                case DeconvolutionClass d:
                    return Replace(img, ImageProcessing.ApplyDeconvolution(img, d));
                case BGFGSeparationClass s:
                    return Replace(img, ImageProcessing.ApplyBGFGSeparation(img, s));
                case ImageDimensionsClass d:
                    return Replace(img, ImageProcessing.AdjustResize(img, d.IsResized, d.Resize));
                case ShadingIntensityClass s:
                    // A disabled shading step passes the image on unchanged.
                    if (!s.ShadingEnabled) return img;
                    // Shading is corrected on a float gray copy, normalised between the given
                    // percentiles, and converted back to 8-bit with gray in all three channels.
                    using (Image<Gray, float> gray = img.Convert<Gray, float>())
                    using (Image<Gray, float> corrected = ImageProcessing.CorrectShadingMonoFloat(gray, s.BlurKernelSize, s.ShadingStrength))
                    using (Image<Gray, float> normalized = ImageProcessing.NormalizeMonoFloatByPercentiles(corrected, s.PercentileLow, s.PercentileHigh, s.MinScale, s.MaxScale))
                        return Replace(img, normalized.Convert<Bgr, byte>());
                case FFTClass f:
                    // Without a drawn mask the FFT step leaves the image as it is.
                    if (!f.HasMask) return img;
                    using (Mat drawn = new Mat(f.Height, f.Width, DepthType.Cv32F, 1))
                    using (Mat mask = new Mat())
                    using (Image<Gray, byte> gray = img.Convert<Gray, byte>())
                    {
                        // The mask is copied row by row into a newly allocated, hence continuous,
                        // float Mat at the size it was drawn.
                        Marshal.Copy(f.MaskFloat01Centered, 0, drawn.DataPointer, f.MaskFloat01Centered.Length);
                        // The mask was drawn at the size of the image the editor had; like
                        // LoadMaskFromFile, it is resized to the image at this step.
                        CvInvoke.Resize(drawn, mask, gray.Size, 0, 0, Inter.Linear);
                        using (Image<Gray, byte> filtered = FftFilter.ApplyMask(gray, mask))
                        using (Image<Bgr, byte> filteredBgr = filtered.Convert<Bgr, byte>())
                        {
                            Image<Bgr, byte> blended = img.CopyBlank();
                            // Blends by strength: 0 keeps the input, 1 gives the filtered image,
                            // and 0.3 gives 70% input plus 30% filtered.
                            CvInvoke.AddWeighted(img, 1.0 - f.Strength, filteredBgr, f.Strength, 0.0, blended);
                            return Replace(img, blended);
                        }
                    }
                // Panels with no snapshot case here pass the image on unchanged.
                default:
                    return img;
            }
        }

        /// <summary>
        /// The flat-field step: corrects by the panel's mode and strength, with its loaded flat or
        /// the stack's illumination, and shows the illumination used in the panel. Both are full
        /// frame: for a region of the frame the step gets the same region of them.
        /// </summary>
        private Image<Bgr, byte> ApplyFlatField(FlatFieldCorrectionControl flat, Image<Bgr, byte> img, Rectangle region)
        {
            // A flat-field panel that isn't enabled passes the image on unchanged.
            if (!flat.ApplyFlatField) return img;
            var p = new ImageProcessing.FlatFieldParams
            {
                Mode = (ImageProcessing.FlatFieldMode)flat.Mode,
                Strength = flat.Strength
            };
            _loadedFlats.TryGetValue(flat, out Image<Gray, byte> loaded);
            // For a cropped run the loaded flat is cut to the same region so it lines up with the
            // pixels; with no loaded flat this stays null.
            using (Image<Gray, byte> loadedRegion = region.IsEmpty ? null : loaded?.Copy(region))
            using (Image<Gray, byte> gray = img.Convert<Gray, byte>())
            using (Image<Gray, byte> corrected = ImageProcessing.ApplyFlatFieldByMode(gray, loadedRegion ?? loaded, p, () => StackIllumination(region), out Image<Gray, byte> preview))
            {
                // The preview is disposed once the panel has its bitmap.
                using (preview)
                    flat.SetIlluminationPreview(ToBitmapSource(preview));
                // The corrected gray result goes on as a three-channel image with equal channels.
                return Replace(img, corrected.Convert<Bgr, byte>());
            }
        }

        private static BitmapSource ToBitmapSource<TColor>(Image<TColor, byte> img) where TColor : struct, IColor
        {
            using (Mat m = img.Mat)
            {
                // One channel maps to Gray8, anything else to Bgr24, so a colour image must have
                // three 8-bit channels in BGR order.
                PixelFormat format = img.NumberOfChannels == 1 ? PixelFormats.Gray8 : PixelFormats.Bgr24;
                // The buffer size is row stride times height, and the stride comes from the Mat,
                // so padded rows are read correctly.
                BitmapSource bmp = BitmapSource.Create(img.Width, img.Height, 96, 96, format, null, m.DataPointer, m.Step * img.Height, m.Step);
                // Freezing makes the bitmap read-only, so it can be kept after the image is
                // disposed.
                bmp.Freeze();
                return bmp;
            }
        }

        #endregion

        #region Output

        /// <summary>
        /// Runs every image of the stack through the panels above the Output panel and writes it
        /// as the saved settings say: prefix, zero-padded index, format, gray or colour, TIFF
        /// compression.
        /// </summary>
        private async void Output_ProcessRequested(object sender, EventArgs e)
        {
            var output = (OutputControl)sender;
            if (_data.Images.Count == 0)
            {
                MessageBox.Show("No images are loaded: open an image of the stack first.");
                return;
            }
            // Saved before Settings.Default is read below, so the panel's current choices are the
            // ones used.
            output.Save();
            string folder;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Output folder" })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                folder = dialog.SelectedPath;
            }

            Volume_Pipeline_Creator.Properties.Settings settings = Volume_Pipeline_Creator.Properties.Settings.Default;
            string extension = OutputExtensions[Math.Max(0, settings.FileType)];
            // Only the panels above the Output panel run. Example: Output at index 3 applies steps
            // 0 to 2, and at index 0 the images are written unprocessed.
            int stepCount = _data.PipelineItems.IndexOf(output);
            var estimate = new EstimatedTime();
            // The loop works on a copy of the path list, so a change to the stack during the
            // awaits doesn't change this run.
            var paths = new List<string>(_data.Images);
            try
            {
                for (int i = 0; i < paths.Count; i++)
                {
                    // Example: prefix "img", padding 4 and index 7 with TIFF give img0007.tif.
                    string file = Path.Combine(folder, settings.Prefix + i.ToString().PadLeft(settings.Padding, '0') + extension);
                    // No region is passed, so each image is processed whole even when a crop is
                    // set in the view.
                    using (var source = new Image<Bgr, byte>(paths[i]))
                    using (Image<Bgr, byte> result = ApplyPipeline(source, stepCount))
                    {
                        if (settings.Monochrome)
                        {
                            using (Image<Gray, byte> gray = result.Convert<Gray, byte>())
                                Write(gray, file, settings.Compression);
                        }
                        else
                        {
                            Write(result, file, settings.Compression);
                        }
                    }
                    estimate.RecordTaskCompletion();
                    txtStatus.Text = $"Processed {i + 1} of {paths.Count}. {estimate.GetEstimatedTimeRemainingAsString(paths.Count - i - 1)}";
                    // Lets the window draw the progress before the next image.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                // The batch stops at the first error, and files already written stay.
                txtStatus.Text = ex.Message;
            }
        }

        /// <summary>Writes TIFF through LibTiff with the chosen compression, other formats by extension.</summary>
        private static void Write<TColor>(Image<TColor, byte> img, string file, int compression) where TColor : struct, IColor
        {
            // Only the .tif extension goes through LibTiff; other formats are written by Emgu CV
            // according to their extension.
            if (!file.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
            {
                img.Save(file);
                return;
            }
            int channels = img.NumberOfChannels;
            using (Tiff tiff = Tiff.Open(file, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, img.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, img.Height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, channels);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, channels == 1 ? Photometric.MINISBLACK : Photometric.RGB);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                // The whole image is one strip.
                tiff.SetField(TiffTag.ROWSPERSTRIP, img.Height);
                tiff.SetField(TiffTag.COMPRESSION, TiffCompressions[Math.Max(0, Math.Min(TiffCompressions.Length - 1, compression))]);
                byte[,,] data = img.Data;
                var row = new byte[img.Width * channels];
                for (int y = 0; y < img.Height; y++)
                {
                    for (int x = 0; x < img.Width; x++)
                        for (int c = 0; c < channels; c++)
                            // TIFF stores RGB; the image holds BGR.
                            row[x * channels + c] = data[y, x, channels == 1 ? 0 : 2 - c];
                    tiff.WriteScanline(row, y);
                }
            }
        }

        #endregion

        #region Main view tools

        private void Crop_Click(object sender, RoutedEventArgs e)
        {
            zoomBorder.BeginCropping(cnvOverlay, imgResult);
        }

        private void Measure_Click(object sender, RoutedEventArgs e)
        {
            zoomBorder.BeginCalibration(cnvOverlay, imgResult);
        }

        /// <summary>
        /// The crop is drawn on the shown result; it is mapped back onto the selected image (the
        /// result may be a resized or already cropped region of it), and the pipeline then starts
        /// from that region until another image is selected.
        /// </summary>
        private void ZoomBorder_OnCropComplete(object sender, ZoomBorder.CropCompleteEventArgs e)
        {
            if (_selectedImage == null || !(imgResult.Source is BitmapSource shown)) return;
            // The region the shown result was made from: the whole image, or the current crop.
            Rectangle current = _cropRoi.IsEmpty ? new Rectangle(0, 0, _selectedImage.Width, _selectedImage.Height) : _cropRoi;
            // Scale from shown pixels back to image pixels. Example: a 2000 x 1000 region shown at
            // 1000 x 500 gives sx = sy = 2, so a drawn box (100, 50, 200, 100) maps to (200, 100,
            // 400, 200) plus the region's offset.
            double sx = (double)current.Width / shown.PixelWidth;
            double sy = (double)current.Height / shown.PixelHeight;
            // Intersecting with the current region keeps a box dragged past the picture's edge
            // inside the image.
            Rectangle roi = Rectangle.Intersect(current, new Rectangle(
                current.X + (int)(e.X * sx), current.Y + (int)(e.Y * sy), (int)(e.Width * sx), (int)(e.Height * sy)));
            // A box that maps to less than one pixel in either direction leaves the crop
            // unchanged.
            if (roi.Width < 1 || roi.Height < 1) return;
            _cropRoi = roi;
            RunPipeline();
        }

        #endregion

        private void OpenSim_Click(object sender, RoutedEventArgs e)
        {
            new SIMPWindow { Owner = this }.Show();
        }
    }
}
