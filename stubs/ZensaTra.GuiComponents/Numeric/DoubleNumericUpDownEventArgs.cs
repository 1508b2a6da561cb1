// Replacement of the maker's ZensaTra.GuiComponents library (not available): the data of an up or
// down step of DoubleNumericCallbackUpDown.
using System;

namespace ZensaTra.GuiComponents.Numeric {
    public class DoubleNumericUpDownEventArgs : EventArgs {
        public DoubleNumericUpDownEventArgs(double oldValue, bool isUp, double newValue) {
            OldValue = oldValue;
            IsUp = isUp;
            NewValue = newValue;
        }

        public double OldValue { get; private set; }

        public bool IsUp { get; private set; }

        /// <summary>The value the step leads to; a handler may change it.</summary>
        public double NewValue { get; set; }
    }
}
