/*
 * Edits three levels values, black point, midtone and white point, each shown by a slider and a
 * paired up-down that mirror each other. Moving a slider raises AdjustmentChanged for live
 * updates, and releasing the mouse on it raises ManipulationComplete. Typing into an up-down
 * pushes the value into its slider and raises ManipulationComplete. Each mirroring handler
 * detaches its partner's handler while it copies the value, so one edit is not echoed back as a
 * second event. All value events carry ControlID, and the move and remove buttons only notify the
 * owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ImageProcessingPipeline.Controls
{
    public partial class LevelsControl : UserControl
    {
        public int ControlID { get; set; }
        public event EventHandler<int> AdjustmentChanged;
        public event EventHandler<int> ManipulationComplete;
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;
        public event EventHandler RemoveRequested;

        public LevelsControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;


            // Sync handlers are attached in code so they can be detached and reattached around
            // each value copy.
            BlackPointSlider.ValueChanged += BlackPointSlider_ValueChanged;
            MidtoneSlider.ValueChanged += MidtoneSlider_ValueChanged;
            WhitePointSlider.ValueChanged += WhitePointSlider_ValueChanged;

            BlackPointUpDown.ValueChanged += BlackPointUpDown_ValueChanged;
            MidtoneUpDown.ValueChanged += MidtoneUpDown_ValueChanged;
            WhitePointUpDown.ValueChanged += WhitePointUpDown_ValueChanged;


        }
        /// <summary>
        /// The public values are read from the sliders; the up-downs only mirror them.
        /// </summary>
        public double BlackPoint => BlackPointSlider.Value;
        public double Midtone => MidtoneSlider.Value;
        public double WhitePoint => WhitePointSlider.Value;


        #region Eventhandlers 

        private void BlackPointSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Without detaching, setting the up-down would run its handler and raise
            // ManipulationComplete on every drag tick.
            BlackPointUpDown.ValueChanged -= BlackPointUpDown_ValueChanged;
            BlackPointUpDown.Value = BlackPoint;

            // Raised after the copy, so a listener sees the slider and up-down already in
            // agreement.
            AdjustmentChanged?.Invoke(this, ControlID);

            BlackPointUpDown.ValueChanged += BlackPointUpDown_ValueChanged;
        }


        private void MidtoneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            MidtoneUpDown.ValueChanged -= MidtoneUpDown_ValueChanged;
            // Here the event fires before the up-down is updated, so during the handler only the
            // slider, and Midtone, hold the new value.
            AdjustmentChanged?.Invoke(this, ControlID);
            MidtoneUpDown.Value = MidtoneSlider.Value;
            MidtoneUpDown.ValueChanged += MidtoneUpDown_ValueChanged;

        }

        private void WhitePointSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WhitePointUpDown.ValueChanged -= WhitePointUpDown_ValueChanged;
            WhitePointUpDown.Value = WhitePointSlider.Value;
            AdjustmentChanged?.Invoke(this, ControlID);
            WhitePointUpDown.ValueChanged += WhitePointUpDown_ValueChanged;

        }


        private void BlackPointUpDown_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Detaching the slider handler means a typed value raises only ManipulationComplete,
            // not AdjustmentChanged as well.
            BlackPointSlider.ValueChanged -= BlackPointSlider_ValueChanged;
            // An up-down cleared to empty keeps the slider's value.
            BlackPointSlider.Value = BlackPointUpDown.Value ?? BlackPointSlider.Value;
            ManipulationComplete?.Invoke(this, ControlID);
            BlackPointSlider.ValueChanged += BlackPointSlider_ValueChanged;
        }

        /// <summary>
        /// Same pattern as the black point: a cleared up-down leaves the slider unchanged, and only
        /// ManipulationComplete is raised.
        /// </summary>
        private void MidtoneUpDown_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MidtoneSlider.ValueChanged -= MidtoneSlider_ValueChanged;
            MidtoneSlider.Value = MidtoneUpDown.Value ?? MidtoneSlider.Value;
            ManipulationComplete?.Invoke(this, ControlID);
            MidtoneSlider.ValueChanged += MidtoneSlider_ValueChanged;
        }

        private void WhitePointUpDown_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
           
            WhitePointSlider.ValueChanged -= WhitePointSlider_ValueChanged;
            WhitePointSlider.Value = WhitePointUpDown.Value ?? WhitePointSlider.Value;
            ManipulationComplete?.Invoke(this, ControlID);
            WhitePointSlider.ValueChanged += WhitePointSlider_ValueChanged;
        }


        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion




        private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

       

        }





        /// <summary>
        /// Mouse-up at the end of a slider drag is the commit point that follows the stream of
        /// AdjustmentChanged events.
        /// </summary>
        private void BlackPointSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void MidtoneSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void WhitePointSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ManipulationComplete?.Invoke(this, ControlID);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            //Move down in the Pipeline
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            //Move up in the Pipeline
            MoveUp?.Invoke(this, EventArgs.Empty);
        }
    }
}
