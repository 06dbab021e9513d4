/*
 * Lets the user pick a named color map and an inversion flag for a lookup-table step. The choices
 * are stored in public fields, and ManipulationComplete is raised with ControlID after each
 * change. The remove and reorder buttons raise parameterless events for the owner to act on.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageProcessingPipeline.Controls
{
    /// <summary>
    /// Interaction logic for LookupTableControl.xaml
    /// </summary>
    public partial class LookupTableControl : UserControl
    {
        public int ControlID { get; set; }

        public event EventHandler RemoveRequested;
        public bool IsInverted = false;
        public string SelectedColorMap = "";

        public event EventHandler<int> ManipulationComplete;

        public LookupTableControl(int ID)
        {
            InitializeComponent();
            ControlID = ID;
        }

   

        private void OnRemoveButtonClicked(object sender, RoutedEventArgs e)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ColorMapComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Takes the text content of the chosen ComboBoxItem; a selected item of any other type
            // leaves SelectedColorMap null.
            SelectedColorMap = (ColorMapComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
            ManipulationComplete?.Invoke(this, ControlID);


        }

        private void InvertCheckBox_Checked(object sender, RoutedEventArgs e)
        {
  
        }

        private void InvertCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Only this click handler updates IsInverted; InvertCheckBox_Checked leaves it
            // untouched.
            IsInverted = (InvertCheckBox.IsChecked == true);
            ManipulationComplete?.Invoke(this, ControlID);

        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveDown?.Invoke(this, EventArgs.Empty);
        }

        // Declare events for MoveUp and MoveDown
        public event EventHandler MoveUp;
        public event EventHandler MoveDown;


        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveUp?.Invoke(this, EventArgs.Empty);
        }

    }
}
