/*
 * Holds the settings for one deconvolution stage of an image pipeline and exposes them as
 * read-only properties. When an element is missing, each property falls back to a fixed default,
 * and some values are clamped or forced odd. Change handlers for checkboxes, sliders and combos
 * refresh which panels show and which inputs are enabled, switch the preset to Custom when a value
 * is edited by hand, and raise AdjustmentChanged. ManipulationComplete marks a finished slider
 * drag or preset choice. Choosing a named preset writes its values into the inputs while
 * _isLoadedAndReady is cleared, so those writes raise no events of their own, and nothing is
 * raised until the Loaded handler has filled and defaulted the combos.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageProcessingPipeline.Controls
{
    public partial class DeconvolutionControl : UserControl
    {
        /// <summary>
        /// Gate for all change events: false until the first Loaded pass finishes, and cleared
        /// again while a preset is written, so handler runs triggered by code neither mark the
        /// preset Custom nor raise AdjustmentChanged.
        /// </summary>
        private bool _isLoadedAndReady;

        /// <summary>
        /// Fixed at construction and never read inside this control; it only identifies the
        /// instance to code that holds it.
        /// </summary>
        public int ControlID { get; }

        /// <summary>
        /// Raised by the remove and move buttons with no state checks; the control never removes or
        /// moves itself.
        /// </summary>
        public event EventHandler RemoveRequested;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;
        /// <summary>
        /// Raised on each edit once ready, so it can fire many times during one slider drag;
        /// ManipulationComplete fires once at mouse-up or after a preset is applied.
        /// </summary>
        public event EventHandler AdjustmentChanged;
        public event EventHandler ManipulationComplete;

        public DeconvolutionControl(int id)
        {
            InitializeComponent();
            ControlID = id;

            _isLoadedAndReady = false;

            // Loaded can run again if the control is re-added to a visual tree, so the init step
            // only fills what is still empty; setting the flag last keeps the default selections
            // from raising events.
            Loaded += (_, __) =>
            {
                InitCombosIfNeeded();
                RefreshVisibility();
                _isLoadedAndReady = true;
            };
        }

        private void InitCombosIfNeeded()
        {
            // ItemsSource and SelectedItem are only assigned when empty, so a repeated Loaded
            // keeps the user's current choices.
            if (MethodCombo != null && MethodCombo.ItemsSource == null)
                MethodCombo.ItemsSource = Enum.GetValues(typeof(DeconvMethod));

            if (PsfModeCombo != null && PsfModeCombo.ItemsSource == null)
                PsfModeCombo.ItemsSource = Enum.GetValues(typeof(global::ImageProcessingPipeline.Controls.PsfMode));

            if (PresetCombo != null && PresetCombo.ItemsSource == null)
                PresetCombo.ItemsSource = Enum.GetValues(typeof(DeconvPreset));

            if (DenoiseModeCombo != null && DenoiseModeCombo.ItemsSource == null)
                DenoiseModeCombo.ItemsSource = Enum.GetValues(typeof(DenoiseMethodUi));

            // Assigning these defaults fires selection handlers, but the ready flag is still
            // false, so those handlers only refresh visibility.
            if (MethodCombo != null && MethodCombo.SelectedItem == null)
                MethodCombo.SelectedItem = DeconvMethod.RichardsonLucy;

            if (PsfModeCombo != null && PsfModeCombo.SelectedItem == null)
                PsfModeCombo.SelectedItem = global::ImageProcessingPipeline.Controls.PsfMode.Gaussian;

            if (PresetCombo != null && PresetCombo.SelectedItem == null)
                PresetCombo.SelectedItem = DeconvPreset.BalancedDetail;

            if (DenoiseModeCombo != null && DenoiseModeCombo.SelectedItem == null)
                DenoiseModeCombo.SelectedItem = DenoiseMethodUi.Simple;
        }

        // -------- Properties (read by pipeline) --------

        public bool Enabled => EnabledCheck != null && EnabledCheck.IsChecked == true;

        /// <summary>
        /// Falls back to BalancedDetail when the combo is missing or its selection isn't a
        /// DeconvPreset.
        /// </summary>
        public DeconvPreset Preset => (PresetCombo != null && PresetCombo.SelectedItem is DeconvPreset p) ? p : DeconvPreset.BalancedDetail;

        public double Strength => StrengthSlider != null ? StrengthSlider.Value : 1.0;

        public bool ClampOutput => ClampCheck != null && ClampCheck.IsChecked == true;

        public DeconvMethod Method => (MethodCombo != null && MethodCombo.SelectedItem is DeconvMethod m) ? m : DeconvMethod.RichardsonLucy;

        public PsfMode PsfMode => (PsfModeCombo != null && PsfModeCombo.SelectedItem is global::ImageProcessingPipeline.Controls.PsfMode m) ? m : global::ImageProcessingPipeline.Controls.PsfMode.Gaussian;

        /// <summary>
        /// The slider value is truncated toward zero, then MakeOddClamp forces an odd kernel width
        /// in 3..101: 8.7 becomes 8, then 9; 102 becomes 101.
        /// </summary>
        public int PsfSize => MakeOddClamp((int)(PsfSizeSlider != null ? PsfSizeSlider.Value : 9), 3, 101);

        public double Sigma => SigmaSlider != null ? SigmaSlider.Value : 1.8;

        public double Radius => RadiusSlider != null ? RadiusSlider.Value : 5.0;

        public bool NormalizePsf => NormalizePsfCheck != null && NormalizePsfCheck.IsChecked == true;

        /// <summary>
        /// Truncated, not rounded, and not clamped here: 15.9 gives 15.
        /// </summary>
        public int Iterations => (int)(IterationsSlider != null ? IterationsSlider.Value : 15);

        public double StepSize => StepSizeSlider != null ? StepSizeSlider.Value : 0.15;

        public double RegularizationLambda => RegLambdaSlider != null ? RegLambdaSlider.Value : 0.01;

        /// <summary>
        /// Fixed values with no backing input: brightness matching is always off and output gamma
        /// is always 1.0.
        /// </summary>
        public bool MatchInputBrightness => false;
        public double OutputGamma => 1.0;

        public DenoiseMethodUi Denoising => (DenoiseModeCombo != null && DenoiseModeCombo.SelectedItem is DenoiseMethodUi m) ? m : DenoiseMethodUi.Simple;

        public double DenoiseStrength => DenoiseStrengthSlider != null ? DenoiseStrengthSlider.Value : 8.0;

        public bool EnableClahe => EnableClaheCheck != null && EnableClaheCheck.IsChecked == true;

        public double ClaheClipLimit => ClaheClipSlider != null ? ClaheClipSlider.Value : 2.5;

        public int ClaheTileGridSize
        {
            get
            {
                // Truncated, then held in 2..64; 1.5 becomes 1 and then 2.
                int v = (int)(ClaheTilesSlider != null ? ClaheTilesSlider.Value : 8);
                if (v < 2) v = 2;
                if (v > 64) v = 64;
                return v;
            }
        }

        public double MicroContrastAmount
        {
            get
            {
                // Held in 0..2.0 whatever range the slider itself allows.
                double v = (MicroContrastSlider != null ? MicroContrastSlider.Value : 0.0);
                if (v < 0) v = 0;
                if (v > 2.0) v = 2.0;
                return v;
            }
        }

        // -------- Events --------

        private void AnySettingChanged(object sender, RoutedEventArgs e)
        {
            // The flag check keeps load-time and preset-driven changes from forcing Custom or
            // notifying listeners, while visibility is refreshed on every call.
            if (_isLoadedAndReady)
                MaybeSetPresetCustom(sender);

            RefreshVisibility();

            if (_isLoadedAndReady)
                AdjustmentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same steps as AnySettingChanged for slider value changes; a drag raises
        /// AdjustmentChanged on every step and leaves ManipulationComplete to Slider_MouseUp.
        /// </summary>
        private void AnyValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoadedAndReady)
                MaybeSetPresetCustom(sender);

            RefreshVisibility();

            if (_isLoadedAndReady)
                AdjustmentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ComboChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a preset counts as a complete edit: values are written, then one
            // AdjustmentChanged and one ManipulationComplete are raised. Before ready, a preset
            // change takes the else branch and only refreshes visibility.
            if (sender == PresetCombo && _isLoadedAndReady)
            {
                // Custom has no case in ApplyPreset, so selecting it keeps the current values.
                if (PresetCombo.SelectedItem is DeconvPreset p)
                    ApplyPreset(p);

                RefreshVisibility();
                AdjustmentChanged?.Invoke(this, EventArgs.Empty);
                ManipulationComplete?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Any other combo, such as method or PSF mode, counts as a manual edit.
                if (_isLoadedAndReady)
                    MaybeSetPresetCustom(sender);

                RefreshVisibility();
                if (_isLoadedAndReady)
                    AdjustmentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks the end of a slider drag; nothing is raised before the first Loaded pass
        /// completes.
        /// </summary>
        private void Slider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isLoadedAndReady)
                ManipulationComplete?.Invoke(this, EventArgs.Empty);
        }

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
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

        private void MaybeSetPresetCustom(object sender)
        {
            if (PresetCombo == null) return;
            // Skipped for the preset combo itself, which would otherwise overwrite the user's
            // preset choice with Custom.
            if (sender == PresetCombo) return;

            // Only assigns when the selection isn't already Custom, so later slider steps cause no
            // further selection change; when it does assign and the preset combo routes to
            // ComboChanged, that run raises AdjustmentChanged and ManipulationComplete for the
            // switch.
            if (!(PresetCombo.SelectedItem is DeconvPreset p) || p != DeconvPreset.Custom)
                PresetCombo.SelectedItem = DeconvPreset.Custom;
        }

        private void ApplyPreset(DeconvPreset preset)
        {
            // Saves and clears the flag so each value written below passes through the change
            // handlers without flipping the preset to Custom or raising events; finally restores
            // it even if a setter throws.
            bool old = _isLoadedAndReady;
            _isLoadedAndReady = false;

            try
            {
                // Presets without a case, such as Custom, write nothing.
                switch (preset)
                {
                    case DeconvPreset.BalancedDetail:
                        SetPresetBalanced();
                           break;
                    case DeconvPreset.Gentle:
                        SetPresetGentle();
                        break;
                    case DeconvPreset.Strong:
                        SetPresetStrong();
                        break;

                }
            }
            finally
            {
                _isLoadedAndReady = old;
            }
        }

        /// <summary>
        /// Sets method, PSF, iteration, denoise, CLAHE, micro-contrast, step size, regularization
        /// and strength; Radius, NormalizePsf and the clamp checkbox keep their current state.
        /// </summary>
        private void SetPresetBalanced()
        {
            if (EnabledCheck != null) EnabledCheck.IsChecked = true;

            if (MethodCombo != null) MethodCombo.SelectedItem = DeconvMethod.RichardsonLucy;
            if (PsfModeCombo != null) PsfModeCombo.SelectedItem = global::ImageProcessingPipeline.Controls.PsfMode.Gaussian;

            if (IterationsSlider != null) IterationsSlider.Value = 15;
            if (PsfSizeSlider != null) PsfSizeSlider.Value = 9;
            if (SigmaSlider != null) SigmaSlider.Value = 1.8;

            if (DenoiseModeCombo != null) DenoiseModeCombo.SelectedItem = DenoiseMethodUi.Simple;
            if (DenoiseStrengthSlider != null) DenoiseStrengthSlider.Value = 8.0;

            if (EnableClaheCheck != null) EnableClaheCheck.IsChecked = false;
            if (ClaheClipSlider != null) ClaheClipSlider.Value = 2.5;
            if (ClaheTilesSlider != null) ClaheTilesSlider.Value = 8;

            if (MicroContrastSlider != null) MicroContrastSlider.Value = 0.0;

            if (StepSizeSlider != null) StepSizeSlider.Value = 0.15;
            if (RegLambdaSlider != null) RegLambdaSlider.Value = 0.01;

            if (StrengthSlider != null) StrengthSlider.Value = 1.0;
        }

        /// <summary>
        /// Unlike the balanced preset, this leaves step size, regularization and the CLAHE clip and
        /// tile sliders at their current positions.
        /// </summary>
        private void SetPresetGentle()
        {
            if (EnabledCheck != null) EnabledCheck.IsChecked = true;

            if (MethodCombo != null) MethodCombo.SelectedItem = DeconvMethod.RichardsonLucy;
            if (PsfModeCombo != null) PsfModeCombo.SelectedItem = global::ImageProcessingPipeline.Controls.PsfMode.Gaussian;

            if (IterationsSlider != null) IterationsSlider.Value = 8;
            if (PsfSizeSlider != null) PsfSizeSlider.Value = 7;
            if (SigmaSlider != null) SigmaSlider.Value = 1.4;

            if (DenoiseModeCombo != null) DenoiseModeCombo.SelectedItem = DenoiseMethodUi.Simple;
            if (DenoiseStrengthSlider != null) DenoiseStrengthSlider.Value = 6.0;

            if (EnableClaheCheck != null) EnableClaheCheck.IsChecked = false;
            if (MicroContrastSlider != null) MicroContrastSlider.Value = 0.0;

            if (StrengthSlider != null) StrengthSlider.Value = 0.8;
        }

        /// <summary>
        /// Also leaves step size, regularization and the CLAHE clip and tile sliders unchanged, so
        /// their values depend on what was set before.
        /// </summary>
        private void SetPresetStrong()
        {
            if (EnabledCheck != null) EnabledCheck.IsChecked = true;

            if (MethodCombo != null) MethodCombo.SelectedItem = DeconvMethod.RichardsonLucy;
            if (PsfModeCombo != null) PsfModeCombo.SelectedItem = global::ImageProcessingPipeline.Controls.PsfMode.Gaussian;

            if (IterationsSlider != null) IterationsSlider.Value = 25;
            if (PsfSizeSlider != null) PsfSizeSlider.Value = 11;
            if (SigmaSlider != null) SigmaSlider.Value = 2.2;

            if (DenoiseModeCombo != null) DenoiseModeCombo.SelectedItem = DenoiseMethodUi.Simple;
            if (DenoiseStrengthSlider != null) DenoiseStrengthSlider.Value = 10.0;

            if (EnableClaheCheck != null) EnableClaheCheck.IsChecked = false;
            if (MicroContrastSlider != null) MicroContrastSlider.Value = 0.2;

            if (StrengthSlider != null) StrengthSlider.Value = 1.0;
        }

        private void SetPresetHremAuto()
        {
            // Iterations=15, PSFSize=9x9, Sigma=1.8, Denoising=Simple(8), no CLAHE, no micro contrast
            if (EnabledCheck != null) EnabledCheck.IsChecked = true;

            if (MethodCombo != null) MethodCombo.SelectedItem = DeconvMethod.RichardsonLucy;
            if (PsfModeCombo != null) PsfModeCombo.SelectedItem = global::ImageProcessingPipeline.Controls.PsfMode.Gaussian;

            if (IterationsSlider != null) IterationsSlider.Value = 15;
            if (PsfSizeSlider != null) PsfSizeSlider.Value = 9;
            if (SigmaSlider != null) SigmaSlider.Value = 1.8;

            if (DenoiseModeCombo != null) DenoiseModeCombo.SelectedItem = DenoiseMethodUi.Simple;
            if (DenoiseStrengthSlider != null) DenoiseStrengthSlider.Value = 8.0;

            if (EnableClaheCheck != null) EnableClaheCheck.IsChecked = false;

            if (MicroContrastSlider != null) MicroContrastSlider.Value = 0.0;

            if (StrengthSlider != null) StrengthSlider.Value = 1.0;
        }

        private void RefreshVisibility()
        {
            // Without these four elements no layout decision can be made, so the method returns
            // before touching any enabled state.
            if (MethodCombo == null || PsfModeCombo == null || RLPanel == null || WienerPanel == null)
                return;

            bool enabled = Enabled;

            // Any method other than RichardsonLucy shows the Wiener panel instead.
            bool rl = (Method == DeconvMethod.RichardsonLucy);
            RLPanel.Visibility = rl ? Visibility.Visible : Visibility.Collapsed;
            WienerPanel.Visibility = rl ? Visibility.Collapsed : Visibility.Visible;

            // PSF modes other than Gaussian and Disk hide both the sigma and radius rows.
            bool gaussian = (PsfMode == global::ImageProcessingPipeline.Controls.PsfMode.Gaussian);
            bool disk = (PsfMode == global::ImageProcessingPipeline.Controls.PsfMode.Disk);

            if (SigmaRow != null) SigmaRow.Visibility = gaussian ? Visibility.Visible : Visibility.Collapsed;
            if (RadiusRow != null) RadiusRow.Visibility = disk ? Visibility.Visible : Visibility.Collapsed;

            // enable/disable groups everywhere
            if (PresetCombo != null) PresetCombo.IsEnabled = enabled;
            // Every input follows the stage checkbox; the CLAHE clip and tile sliders additionally
            // require CLAHE to be checked.
            if (MethodCombo != null) MethodCombo.IsEnabled = enabled;
            if (StrengthSlider != null) StrengthSlider.IsEnabled = enabled;
            if (ClampCheck != null) ClampCheck.IsEnabled = enabled;

            if (PsfModeCombo != null) PsfModeCombo.IsEnabled = enabled;
            if (PsfSizeSlider != null) PsfSizeSlider.IsEnabled = enabled;
            if (SigmaSlider != null) SigmaSlider.IsEnabled = enabled;
            if (RadiusSlider != null) RadiusSlider.IsEnabled = enabled;
            if (NormalizePsfCheck != null) NormalizePsfCheck.IsEnabled = enabled;

            if (IterationsSlider != null) IterationsSlider.IsEnabled = enabled;
            if (StepSizeSlider != null) StepSizeSlider.IsEnabled = enabled;
            if (RegLambdaSlider != null) RegLambdaSlider.IsEnabled = enabled;

            if (DenoiseModeCombo != null) DenoiseModeCombo.IsEnabled = enabled;
            if (DenoiseStrengthSlider != null) DenoiseStrengthSlider.IsEnabled = enabled;

            if (EnableClaheCheck != null) EnableClaheCheck.IsEnabled = enabled;
            if (ClaheClipSlider != null) ClaheClipSlider.IsEnabled = enabled && EnableClahe;
            if (ClaheTilesSlider != null) ClaheTilesSlider.IsEnabled = enabled && EnableClahe;

            if (MicroContrastSlider != null) MicroContrastSlider.IsEnabled = enabled;
        }

        /// <summary>
        /// Clamps first, then bumps an even value up by one; if that passes maxOdd it steps down by
        /// two, e.g. v=100 with maxOdd=100 gives 101, then 99. With the odd bounds used here, 10
        /// gives 11 and 200 gives 101.
        /// </summary>
        private static int MakeOddClamp(int v, int minOdd, int maxOdd)
        {
            if (v < minOdd) v = minOdd;
            if (v > maxOdd) v = maxOdd;
            if ((v & 1) == 0) v++;
            if (v > maxOdd) v -= 2;
            // Final guard for narrow ranges where stepping down by two drops below the minimum.
            if (v < minOdd) v = minOdd;
            return v;
        }
    }

}
