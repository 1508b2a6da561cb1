// Replacement of the maker's ZensaTra.GuiComponents library (not available): a spinner for
// decimal numbers that moves by Step.
using System;
using System.Globalization;
using System.Windows;

namespace ZensaTra.GuiComponents.Numeric {
    public class DoubleNumericUpDown : NumericUpDownBase {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double),
            typeof(DoubleNumericUpDown), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            ValueChangedHandler, CoerceValueHandler));

        private double _minimum = double.MinValue;
        private double _maximum = double.MaxValue;
        private double _step = 1d;

        public double Value {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum {
            get { return _minimum; }
            set {
                _minimum = value;
                CoerceValue(ValueProperty);
            }
        }

        public double Maximum {
            get { return _maximum; }
            set {
                _maximum = value;
                CoerceValue(ValueProperty);
            }
        }

        public double Step {
            get { return _step; }
            set { _step = value; }
        }

        /// <summary>The value one step up or down from Value, before it is kept within the bounds.</summary>
        protected virtual double NextValue(bool up) {
            return up ? Value + _step : Value - _step;
        }

        protected override string FormatValue() {
            return Value.ToString(CultureInfo.CurrentCulture);
        }

        protected override void TakeText(string text) {
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) {
                SetCurrentValue(ValueProperty, value);
            }
        }

        protected override void StepValue(bool up) {
            SetCurrentValue(ValueProperty, NextValue(up));
        }

        private static void ValueChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((DoubleNumericUpDown)d).ShowValue();
        }

        private static object CoerceValueHandler(DependencyObject d, object value) {
            DoubleNumericUpDown nud = (DoubleNumericUpDown)d;
            return Math.Max(nud._minimum, Math.Min(nud._maximum, (double)value));
        }
    }
}
