// Replacement of the maker's ZensaTra.GuiComponents library (not available): a text box for a
// whole number.
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZensaTra.GuiComponents.Numeric {
    public class IntegerNumericTextBox : TextBox {
        /// <summary>The number in the text as it stands; 0 while the text is no number.</summary>
        public int Value {
            get {
                int value;
                return int.TryParse(Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value) ? value : 0;
            }
            set { Text = value.ToString(CultureInfo.CurrentCulture); }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e) {
            // Only digits can be typed.
            foreach (char c in e.Text) {
                if (!char.IsDigit(c)) {
                    e.Handled = true;
                }
            }
            base.OnPreviewTextInput(e);
        }
    }
}
