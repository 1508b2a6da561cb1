/*
 * Modal dialog collecting integer universe and channel offsets, both defaulting to 0, as
 * dependency properties readable after it closes. It follows the move dialog's pattern: it moves
 * up by its own height on first layout, focuses nudMoveX on load, and accepts with OK or Return.
 */
using System.Windows;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for OffsetAddressDialog.xaml
    /// </summary>
    public partial class OffsetAddressDialog : Window
    {
        public static readonly DependencyProperty DeltaUniverseProperty =
            DependencyProperty.Register("DeltaUniverse", typeof(int),
            typeof(OffsetAddressDialog), new FrameworkPropertyMetadata(0));

        public int DeltaUniverse
        {
            get { return (int)GetValue(DeltaUniverseProperty); }
            set { SetValue(DeltaUniverseProperty, value); }
        }

        public static readonly DependencyProperty DeltaChannelProperty =
            DependencyProperty.Register("DeltaChannel", typeof(int),
            typeof(OffsetAddressDialog), new FrameworkPropertyMetadata(0));

        public int DeltaChannel
        {
            get { return (int)GetValue(DeltaChannelProperty); }
            set { SetValue(DeltaChannelProperty, value); }
        }
        public OffsetAddressDialog()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Runs once, when the first layout replaces an empty or zero-height size; e.g. Top 400
            // with height 100 becomes 302.
            if (sizeInfo.PreviousSize.IsEmpty || sizeInfo.PreviousSize.Height == 0)
            {
                this.Top = this.Top - sizeInfo.NewSize.Height + 2;
            }
        }
        
        private void OkClickHandler(object sender,RoutedEventArgs e)
        {
            DialogResult = true;
        }
        private void DialogLoadedHandler(object sender,RoutedEventArgs e)
        {
            nudMoveX.Focus();
        }
        private void WindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Setting DialogResult on the modal window closes it and makes ShowDialog return true.
            if (e.Key == System.Windows.Input.Key.Return) this.DialogResult = true;
        }
    }
}
