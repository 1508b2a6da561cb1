/*
 * Window that shows a title and preset text given by the caller, with the text in its tbText box.
 */
namespace FennoVex.gui {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class TextBoxDialog : Window {
        public TextBoxDialog(String title, String text) {
            InitializeComponent();
            this.Title = title;
            this.tbText.Text = text;
        }
    }
}
