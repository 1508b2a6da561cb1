// Replacement of the maker's ZensaTra.GuiComponents library (not available): a spinner for whole
// numbers.
using System;
using System.Globalization;
using System.Windows;

namespace ZensaTra.GuiComponents.Numeric {
    public class IntegerNumericUpDown : NumericUpDownBase {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int),
            typeof(IntegerNumericUpDown), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            ValueChangedHandler, CoerceValueHandler));

        private int _minimum = int.MinValue;
        private int _maximum = int.MaxValue;

        public int Value {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int Minimum {
            get { return _minimum; }
            set {
                _minimum = value;
                CoerceValue(ValueProperty);
            }
        }

        public int Maximum {
            get { return _maximum; }
            set {
                _maximum = value;
                CoerceValue(ValueProperty);
            }
        }

        protected override string FormatValue() {
            return Value.ToString(CultureInfo.CurrentCulture);
        }

        protected override void TakeText(string text) {
            int value;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)) {
                SetCurrentValue(ValueProperty, value);
            }
        }

        protected override void StepValue(bool up) {
            long value = (long)Value + (up ? 1 : -1);
            SetCurrentValue(ValueProperty, (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value)));
        }

        private static void ValueChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((IntegerNumericUpDown)d).ShowValue();
        }

        private static object CoerceValueHandler(DependencyObject d, object value) {
            IntegerNumericUpDown nud = (IntegerNumericUpDown)d;
            return Math.Max(nud._minimum, Math.Min(nud._maximum, (int)value));
        }
    }
}
