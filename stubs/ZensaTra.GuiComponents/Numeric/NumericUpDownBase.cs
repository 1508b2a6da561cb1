// Replacement of the maker's ZensaTra.GuiComponents library (not available): the common part of
// the numeric spinners, a text box with an up and a down button.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ZensaTra.GuiComponents.Numeric {
    public abstract class NumericUpDownBase : ContentControl {
        private readonly TextBox _textBox = new TextBox();
        private bool _typing;
        private bool _showing;

        protected NumericUpDownBase() {
            // Tab and Focus() go on to the text box.
            IsTabStop = false;
            _textBox.MinWidth = 40;
            _textBox.VerticalContentAlignment = VerticalAlignment.Center;
            _textBox.TextChanged += TextChangedHandler;
            _textBox.LostKeyboardFocus += delegate { ShowValue(); };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            Grid.SetRowSpan(_textBox, 2);
            grid.Children.Add(_textBox);
            grid.Children.Add(CreateButton("\u25B2", 0, true));
            grid.Children.Add(CreateButton("\u25BC", 1, false));
            Content = grid;
            ShowValue();
        }

        /// <summary>The value as the text box shows it.</summary>
        protected abstract string FormatValue();

        /// <summary>Sets Value from the typed text if it is a number.</summary>
        protected abstract void TakeText(string text);

        /// <summary>Moves Value one step up or down.</summary>
        protected abstract void StepValue(bool up);

        /// <summary>
        /// Writes Value into the text box, except while the change comes from typing, so a number
        /// being typed is not replaced by its clamped value before the box is left.
        /// </summary>
        protected void ShowValue() {
            string text = FormatValue();
            if (_typing || _textBox.Text == text) {
                return;
            }
            _showing = true;
            _textBox.Text = text;
            _textBox.CaretIndex = text.Length;
            _showing = false;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this) {
                _textBox.Focus();
                _textBox.SelectAll();
            }
        }

        private void TextChangedHandler(object sender, TextChangedEventArgs e) {
            if (_showing) {
                return;
            }
            _typing = true;
            try {
                TakeText(_textBox.Text);
            } finally {
                _typing = false;
            }
        }

        private RepeatButton CreateButton(string arrow, int row, bool up) {
            RepeatButton button = new RepeatButton();
            button.Content = arrow;
            button.FontSize = 7;
            button.Width = 16;
            button.Padding = new Thickness(0);
            button.Focusable = false;
            button.Click += delegate { StepValue(up); };
            Grid.SetColumn(button, 1);
            Grid.SetRow(button, row);
            return button;
        }
    }
}
