/*
 * Shows the about window and fills tbVersion with Constants.VERSION_STRING once
 * InitializeComponent has created that text block.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaktionslogik für AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            
            tbVersion.Text = Constants.VERSION_STRING;
        }
    }
}
