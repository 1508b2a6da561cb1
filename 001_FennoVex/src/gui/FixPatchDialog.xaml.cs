/*
 * A modal window that takes a universe and a channel number, held in dependency properties that
 * default to 0 and 1. Clicking OK or pressing Return sets DialogResult to true, and the caller
 * reads Universe and Channel afterwards. On its first layout the window moves itself up by its own
 * height, and it focuses the universe field once loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FennoVex.helper;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaktionslogik für FixPatchDialog.xaml
    /// </summary>
    public partial class FixPatchDialog : Window
    {

        public static readonly DependencyProperty UniverseProperty = DependencyProperty.Register("Universe", typeof(int), typeof(FixPatchDialog), new FrameworkPropertyMetadata(0));
        public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register("Channel", typeof(int), typeof(FixPatchDialog), new FrameworkPropertyMetadata(1));

        /// <summary>Adapted Universe</summary>
        public int Universe
        {
            get
            {
                return (int)GetValue(UniverseProperty);
            }
            set
            {
                SetValue(UniverseProperty, value);
            }
        }

        /// <summary>Adapted Channel</summary>
        public int Channel
        {
            get
            {
                return (int)GetValue(ChannelProperty);
            }
            set
            {
                SetValue(ChannelProperty, value);
            }
        }

        public FixPatchDialog()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Only the first size change has an empty or zero-height previous size, so the shift
            // happens once and not on later resizes.
            if (sizeInfo.PreviousSize.IsEmpty || sizeInfo.PreviousSize.Height == 0)
            {
                // Moves the window so its bottom sits near the original Top, e.g. Top 400 and
                // height 150 give 252.
                this.Top = (this.Top - sizeInfo.NewSize.Height) + 2; 
            }
        }

        private void OkClickHandler(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also closes it.
            this.DialogResult = true;
        }

        private void DialogLoadedHandler(object sender, RoutedEventArgs e)
        {
            nudUniverse.Focus();
        }

        private void WindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase, so Return confirms the dialog even while a child
            // control has focus.
            if (e.Key == Key.Return)
                this.DialogResult = true;
        }
        

    }
}
