/*
 * Modal prompt for one line of text: the static ShowDialog builds the window with a default text
 * and a title, shows it, and returns the trimmed entry or null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for TextInputDialog.xaml
    /// </summary>
    public partial class TextInputDialog : Window
    {
        private string Text { get { return tBText.Text; } }

        private TextInputDialog(string defaultText)
        {
            InitializeComponent();
            tBText.Text = defaultText;
            this.Activated += new EventHandler(TextInputDialog_Activated);
        }

        /// <summary>
        /// Runs on every activation, so the whole text is reselected whenever the window regains
        /// focus and typing replaces it.
        /// </summary>
        void TextInputDialog_Activated(object sender, EventArgs e)
        {
            tBText.SelectAll();
            tBText.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public static string ShowDialog(string windowText, string defaultText) {
            TextInputDialog newTextInputDialog = new TextInputDialog(defaultText);
            newTextInputDialog.Title = windowText;

            bool? res = newTextInputDialog.ShowDialog();

            // Cancelling, or entering only whitespace such as two spaces, returns null.
            if(res==true && newTextInputDialog.Text.Trim().Length>0){
                return newTextInputDialog.Text.Trim();
            }

            return null;
        }
    }
}
