// Stand-in for Syncfusion's UpDown, written for this project (own code, written from the program's
// XAML and code-behind, not Syncfusion's source): a numeric box made of a TextBox and two repeat
// buttons. Typed text is committed on Enter or when the box loses keyboard focus; the value is kept
// within MinValue..MaxValue and rounded to NumberDecimalDigits; every change of Value raises
// ValueChanged.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// A numeric up-down box.
    /// </summary>
    public class UpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(UpDown),
            new FrameworkPropertyMetadata((double?)0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValuePropertyChanged, CoerceValueProperty));

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            "MinValue", typeof(double), typeof(UpDown),
            new FrameworkPropertyMetadata(double.MinValue, OnLimitChanged));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            "MaxValue", typeof(double), typeof(UpDown),
            new FrameworkPropertyMetadata(double.MaxValue, OnLimitChanged));

        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
            "Step", typeof(double), typeof(UpDown),
            new FrameworkPropertyMetadata(1.0));

        public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(
            "NumberDecimalDigits", typeof(int), typeof(UpDown),
            new FrameworkPropertyMetadata(2, OnLimitChanged));

        private readonly Grid root;
        private readonly TextBox textBox;

        /// <summary>
        /// Raised after every change of <see cref="Value"/>; the sender is this control.
        /// </summary>
        public event PropertyChangedCallback ValueChanged;

        public UpDown()
        {
            Focusable = false;
            IsTabStop = false;

            textBox = new TextBox();
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            textBox.HorizontalContentAlignment = HorizontalAlignment.Right;
            textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            Grid.SetRowSpan(textBox, 2);

            RepeatButton upButton = CreateStepButton("M0,4 L4,0 L8,4 Z");
            upButton.Click += UpButton_Click;
            Grid.SetColumn(upButton, 1);

            RepeatButton downButton = CreateStepButton("M0,0 L8,0 L4,4 Z");
            downButton.Click += DownButton_Click;
            Grid.SetColumn(downButton, 1);
            Grid.SetRow(downButton, 1);

            root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(textBox);
            root.Children.Add(upButton);
            root.Children.Add(downButton);
            AddVisualChild(root);

            UpdateText();
        }

        /// <summary>
        /// The number shown; null when there is none.
        /// </summary>
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// The smallest value allowed.
        /// </summary>
        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        /// <summary>
        /// The largest value allowed.
        /// </summary>
        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        /// <summary>
        /// The amount the up and down buttons (and arrow keys) add or subtract.
        /// </summary>
        public double Step
        {
            get { return (double)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        /// <summary>
        /// The number of decimal places the value is rounded to and shown with.
        /// </summary>
        public int NumberDecimalDigits
        {
            get { return (int)GetValue(NumberDecimalDigitsProperty); }
            set { SetValue(NumberDecimalDigitsProperty, value); }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return root;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            root.Measure(constraint);
            return root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        /// <summary>
        /// Enter commits the typed text and the arrow keys step. This runs before the handlers
        /// attached to the control, so a PreviewKeyDown handler that marks Enter handled already
        /// reads the committed Value.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Return)
            {
                CommitText();
            }
            else if (e.Key == Key.Up)
            {
                StepBy(Step);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                StepBy(-Step);
                e.Handled = true;
            }
        }

        private static RepeatButton CreateStepButton(string geometry)
        {
            Path arrow = new Path();
            arrow.Data = Geometry.Parse(geometry);
            arrow.Fill = SystemColors.ControlTextBrush;
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
            arrow.VerticalAlignment = VerticalAlignment.Center;

            RepeatButton button = new RepeatButton();
            button.Content = arrow;
            button.Width = 16;
            button.Padding = new Thickness(0);
            // The buttons do not take focus, so a click leaves the caret in the text box.
            button.Focusable = false;
            return button;
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            CommitText();
            StepBy(Step);
        }

        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            CommitText();
            StepBy(-Step);
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitText();
        }

        private void StepBy(double amount)
        {
            double current = Value.HasValue ? Value.Value : 0.0;
            Value = current + amount;
        }

        /// <summary>
        /// Takes the typed number as the new Value (coercion clamps and rounds it); text that is not
        /// a number leaves Value as it was. The box then shows the resulting Value.
        /// </summary>
        private void CommitText()
        {
            double parsed;
            if (double.TryParse(textBox.Text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture, out parsed) && !double.IsNaN(parsed))
            {
                Value = parsed;
            }
            UpdateText();
        }

        private void UpdateText()
        {
            double? value = Value;
            textBox.Text = value.HasValue
                ? value.Value.ToString("F" + ClampDigits(NumberDecimalDigits), CultureInfo.CurrentCulture)
                : string.Empty;
        }

        private static int ClampDigits(int digits)
        {
            return Math.Max(0, Math.Min(15, digits));
        }

        private static object CoerceValueProperty(DependencyObject d, object baseValue)
        {
            UpDown upDown = (UpDown)d;
            double? value = (double?)baseValue;
            if (!value.HasValue)
            {
                return baseValue;
            }

            double v = value.Value;
            if (v < upDown.MinValue)
            {
                v = upDown.MinValue;
            }
            if (v > upDown.MaxValue)
            {
                v = upDown.MaxValue;
            }
            return (double?)Math.Round(v, ClampDigits(upDown.NumberDecimalDigits));
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDown upDown = (UpDown)d;
            upDown.CoerceValue(ValueProperty);
            upDown.UpdateText();
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDown upDown = (UpDown)d;
            upDown.UpdateText();
            PropertyChangedCallback handler = upDown.ValueChanged;
            if (handler != null)
            {
                handler(d, e);
            }
        }
    }
}
