// Replacement of the maker's ZensaTra.GuiComponents library (not available): a decimal spinner
// whose up and down steps a handler may change.
using System;

namespace ZensaTra.GuiComponents.Numeric {
    public class DoubleNumericCallbackUpDown : DoubleNumericUpDown {
        /// <summary>
        /// Raised on each up or down step with NewValue preset to the value one Step away; the
        /// value the handler leaves in NewValue is taken, kept within Minimum and Maximum.
        /// </summary>
        public event EventHandler<DoubleNumericUpDownEventArgs> UpDownEvent;

        protected override double NextValue(bool up) {
            DoubleNumericUpDownEventArgs eArgs = new DoubleNumericUpDownEventArgs(Value, up, base.NextValue(up));
            EventHandler<DoubleNumericUpDownEventArgs> handler = UpDownEvent;
            if (handler != null) {
                handler(this, eArgs);
            }
            return eArgs.NewValue;
        }
    }
}
