/*
 * A user control that holds a Color and opens a modal color picker when clicked. A confirmed
 * choice updates the Color property and then raises the bubbling ColorSelected routed event, so
 * ancestors can react to it.
 */
namespace FennoVex.gui {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using ZensaTra.GuiComponents.ColorPicker;

    /// <summary>
    /// Interaktionslogik für ColorPropertyBox.xaml
    /// </summary>
    public partial class ColorPropertyBox : UserControl {
        public delegate void ColorSelectedEventHandler(object o, ColorSelectedEventArgs args);

        /// <summary>
        /// Ereignistoken für das ColorSelectedEvent
        /// </summary>
        public static readonly RoutedEvent ColorSelectedEvent = EventManager.RegisterRoutedEvent(
            "ColorSelected", RoutingStrategy.Bubble, typeof(ColorSelectedEventHandler), typeof(ColorPropertyBox));

        /// <summary>
        /// Fügt einen Ereignisbehandler für das ColorSelected-Ereignis hinzu.
        /// </summary>
        public event ColorSelectedEventHandler ColorSelected {
            add { AddHandler(ColorSelectedEvent, value); }
            remove { RemoveHandler(ColorSelectedEvent, value); }
        }

        /// <summary>
        /// Löst das ColorSelected-Ereignis aus
        /// </summary>
        protected void RaiseColorSelectedEvent(Color col) {
            RaiseEvent(new ColorSelectedEventArgs(ColorPropertyBox.ColorSelectedEvent, col));
        }

        public static DependencyProperty ColorProperty;

        static ColorPropertyBox() {
            ColorProperty =
                DependencyProperty.Register("Color", typeof(Color),
                typeof(ColorPropertyBox));
            // Color defaults to black, triggers a re-render when it changes, and binds two-way
            // unless a binding says otherwise.
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(
                Colors.Black);
            metadata.AffectsRender = true;
            metadata.BindsTwoWayByDefault = true;
            ColorProperty.OverrideMetadata(typeof(ColorPropertyBox), metadata);
        }

        public Color Color {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        /// <summary>
        /// Argument des ColorSelectedEventHandler.
        /// </summary>
        public class ColorSelectedEventArgs : RoutedEventArgs {
            private Color _col;

            public Color SelectedColor {
                get { return _col; }
                // The setter is protected, so consumers of the args see the color the constructor
                // set.
                protected set { _col = value; }
            }

            public ColorSelectedEventArgs(RoutedEvent re, Color col) : base(re) {
                SelectedColor = col;
            }
        }

        public ColorPropertyBox() {
            InitializeComponent();
        }

        private void OnMouseDown(Object sender, MouseButtonEventArgs e) {
            ColorPicker cp = new ColorPicker();
            // Making the window the owner keeps the dialog on top of it. The picker starts at the
            // current Color.
            cp.Owner = Window.GetWindow(this);
            cp.Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            cp.SelectedColor = Color;

            // ShowDialog returns a nullable bool, so cancelling or closing (false or null) leaves
            // Color unchanged and raises nothing. Color is set before the event so that handlers
            // read the new value.
            if (cp.ShowDialog() == true) {
                Color = cp.SelectedColor;
                RaiseColorSelectedEvent(cp.SelectedColor);
            }

            // The event is marked handled in every case, so the mouse-down goes no further up the
            // tree.
            e.Handled = true;
        }
    }
}
