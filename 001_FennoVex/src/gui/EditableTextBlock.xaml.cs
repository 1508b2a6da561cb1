/*
 * A text box that ignores mouse presses until a double click puts it into edit mode. It leaves
 * edit mode on Return or through LeaveEditMode, and IsInEditMode is the flag that both paths
 * share.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for EditableTextBlock.xaml
    /// </summary>
    public partial class EditableTextBlock : TextBox
    {
        /// <summary>
        /// Defaults to false, so a new box starts outside edit mode.
        /// </summary>
        public static readonly DependencyProperty IsInEditModeProperty
            = DependencyProperty.Register(
                "IsInEditMode", typeof(bool), typeof(EditableTextBlock),
                new FrameworkPropertyMetadata(false)
            );

        public bool IsInEditMode
        {
            get { return (bool)GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }

        /// <summary>
        /// Defaults to true; set to false, double clicks no longer switch the box into edit mode.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty
            = DependencyProperty.Register(
                "IsEditable", typeof(bool), typeof(EditableTextBlock),
                new FrameworkPropertyMetadata(true));

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        public EditableTextBlock()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Outside edit mode the base TextBox handling is skipped. A press with ClickCount above
        /// one on an editable box sets the mode and only then passes the press to the base.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (IsInEditMode)
                base.OnMouseDown(e);

            if (e.ClickCount > 1 && IsEditable)
            {
                IsInEditMode = true;
                base.OnMouseDown(e);
            }
        }

        /// <summary>
        /// Return ends editing and is marked handled, while the base handler is still called for
        /// every key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                IsInEditMode = false;
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        void LeaveEditMode(object sender, RoutedEventArgs e)
        {
            IsInEditMode = false;
        }

    }
}
