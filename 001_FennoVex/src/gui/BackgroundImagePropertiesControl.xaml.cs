/*
 * Code-behind for a user control that lets the user pick a JPEG or PNG file and stores the chosen
 * path on the control's bound background image.
 */
using System.Windows.Controls;
using FennoVex.helper;
using Microsoft.Win32;
using System.Windows;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for BackgroundImagePropertiesControl.xaml
    /// </summary>
    public partial class BackgroundImagePropertiesControl : UserControl
    {
        public BackgroundImagePropertiesControl()
        {
            InitializeComponent();
        }

        private void BrowseImageClick(object sender,RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.DefaultExt=".jpg";
            ofd.Filter = "Image Files (*.jpg;*.png)|*.jpg;*.png|JPEG (*.jpg)|*.jpg|PNG (*.png)|*.png";
            if (ofd.ShowDialog() == true)
            {
                // Assumes the DataContext is a BackgroundImage; a cancelled dialog leaves the path
                // unchanged.
                BackgroundImage bi = DataContext as BackgroundImage;
                bi.FilePath = ofd.FileName;
            }
        }
    }
}
