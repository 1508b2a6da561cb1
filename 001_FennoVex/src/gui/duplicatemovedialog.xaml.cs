/*
 * Modal dialog holding a move offset in X and Y and a duplicate flag as dependency properties,
 * defaulting to 0, 0 and false. OK or the Return key sets DialogResult to true, which closes the
 * window; the X field gets focus on load. On its first layout the window shifts itself upward by
 * its own height.
 */
using System.Windows;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for DuplicateMoveDialog.xaml
    /// </summary>
    public partial class DuplicateMoveDialog : Window
    {
        public static readonly DependencyProperty MoveXProperty =
            DependencyProperty.Register("MoveX", typeof(double),
            typeof(DuplicateMoveDialog), new FrameworkPropertyMetadata(0d));

        public double MoveX
        {
            get { return (double)GetValue(MoveXProperty); }
            set { SetValue(MoveXProperty, value); }
        }

        public static readonly DependencyProperty MoveYProperty =
            DependencyProperty.Register("MoveY", typeof(double),
            typeof(DuplicateMoveDialog), new FrameworkPropertyMetadata(0d));

        public double MoveY
        {
            get { return (double)GetValue(MoveYProperty); }
            set { SetValue(MoveYProperty, value); }
        }

        public static readonly DependencyProperty DuplicateProperty =
            DependencyProperty.Register("Duplicate", typeof(bool),
            typeof(DuplicateMoveDialog), new FrameworkPropertyMetadata(false));

        public bool Duplicate
        {
            get { return (bool)GetValue(DuplicateProperty); }
            set { SetValue(DuplicateProperty, value); }
        }

        public DuplicateMoveDialog()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Only the first size change, from an empty or zero-height size, triggers the shift,
            // so later resizes keep the position.
            if (sizeInfo.PreviousSize.IsEmpty || sizeInfo.PreviousSize.Height == 0)
            {
                // E.g. Top 300 and height 120 give Top 182, so the bottom edge sits 2 below the
                // original top.
                this.Top = this.Top - sizeInfo.NewSize.Height + 2;
            }
        }

        private void OkClickHandler(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        private void DialogLoadedHandler(object sender, RoutedEventArgs e)
        {
            nudMoveX.Focus();
        }
        private void WindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The preview event arrives before the focused field handles the key, so Enter
            // confirms from any input.
            if (e.Key == System.Windows.Input.Key.Return) this.DialogResult = true;
        }
    }
}
