/*
 * Dialog for choosing a rotation. The user picks one of three fixed radio choices or, when none of
 * them is checked, a free value from the nudRot control. Clicking OK or pressing Return sets
 * DialogResult to true, which closes the window, and the caller then reads Rotation. Focus starts
 * on the numeric control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for RotateDialog.xaml
    /// </summary>
    public partial class RotateDialog : Window
    {
        /// <summary>
        /// The radio buttons are tested in the order 90, -90, 180. IsChecked is nullable, so a null
        /// state counts as unchecked and falls through to nudRot.Value.
        /// </summary>
        public double Rotation 
        {
            get
            {
                if (rb90CW.IsChecked.HasValue && rb90CW.IsChecked.Value)
                    return 90;
                else if (rb90CCW.IsChecked.HasValue && rb90CCW.IsChecked.Value)
                    return -90;
                else if (rb180.IsChecked.HasValue && rb180.IsChecked.Value)
                    return 180;
                else
                    return nudRot.Value;
            }
        }

        public RotateDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void WindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return is caught in the preview phase, so it confirms the dialog even while the
            // numeric control has focus.
            if (e.Key == Key.Return)
            {
                this.DialogResult = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            nudRot.Focus();
        }
    }
}
