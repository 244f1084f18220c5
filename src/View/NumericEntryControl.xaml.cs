using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DMXRecorder.View
{
    /// <summary>
    /// A number typed by the user, taken on Enter and on leaving the box, clamped to
    /// MinValue..MaxValue and rounded to DecimalPlaces.
    /// </summary>
    public partial class NumericEntryControl : UserControl
    {
        public delegate void ValueChangedHandler(NumericEntryControl control);
        /// <summary>
        /// Raised only when Value really changes, so handlers may set Value again.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        private double m_value;

        public NumericEntryControl()
        {
            InitializeComponent();

            MinValue = 0;
            MaxValue = 512;
            DecimalPlaces = 0;
            showValue();

            valueBox.KeyDown += ValueBox_KeyDown;
            valueBox.LostFocus += ValueBox_LostFocus;
        }

        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public int DecimalPlaces { get; set; }

        public double Value
        {
            get { return m_value; }
            set
            {
                double newValue = Math.Round(Math.Max(MinValue, Math.Min(MaxValue, value)), DecimalPlaces);
                bool isChanged = newValue != m_value;
                m_value = newValue;
                showValue();
                if (isChanged && ValueChanged != null)
                    ValueChanged(this);
            }
        }

        private void showValue()
        {
            valueBox.Text = m_value.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Text that isn't a number puts the current value back.
        /// </summary>
        private void takeTypedValue()
        {
            double typed;
            if (Double.TryParse(valueBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out typed))
                Value = typed;
            else
                showValue();
        }

        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                takeTypedValue();
        }

        private void ValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            takeTypedValue();
        }
    }
}
