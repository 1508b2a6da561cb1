/*
 * Places a horizontal and a vertical bar on a canvas. Each bar's thickness and offset are divided
 * by Scale and then shifted by Origin, and each bar spans the control's full width or height. Six
 * of the properties share one change callback, and a resize runs the same recalculation in
 * UpdateRectangleProps. A size of zero or less hides the bar.
 */
namespace FennoVex.gui.drawingpanel {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public partial class TestBarControl : UserControl {
        public static DependencyProperty OriginProperty;
        public static DependencyProperty ScaleProperty;
        public static DependencyProperty HorizontalBarPositionProperty;
        public static DependencyProperty HorizontalBarSizeProperty;
        public static DependencyProperty VerticalBarSizeProperty;
        public static DependencyProperty VerticalBarPositionProperty;
        public static DependencyProperty HorizontalBarColorProperty;
        public static DependencyProperty VerticalBarColorProperty;

        /// <summary>
        /// Shared callback attached to six of the properties below. The two color properties get
        /// none.
        /// </summary>
        private static PropertyChangedCallback ViewPropertyChangedDelegate;

        static TestBarControl() {
            OriginProperty = DependencyProperty.Register("Origin",
                typeof(Point), typeof(TestBarControl));
            ScaleProperty = DependencyProperty.Register("Scale",
                typeof(double), typeof(TestBarControl));
            HorizontalBarPositionProperty = DependencyProperty.Register("HorizontalBarPosition",
                typeof(double), typeof(TestBarControl));
            HorizontalBarSizeProperty = DependencyProperty.Register("HorizontalBarSize",
                typeof(double), typeof(TestBarControl));
            VerticalBarSizeProperty = DependencyProperty.Register("VerticalBarSize",
                typeof(double), typeof(TestBarControl));
            VerticalBarPositionProperty = DependencyProperty.Register("VerticalBarPosition",
                typeof(double), typeof(TestBarControl));
            HorizontalBarColorProperty = DependencyProperty.Register("HorizontalBarColor",
                typeof(Color), typeof(TestBarControl));
            VerticalBarColorProperty = DependencyProperty.Register("VerticalBarColor",
                typeof(Color), typeof(TestBarControl));

            // This PropertyChangedCallback will be called whenever a ViewProperty is changed
            ViewPropertyChangedDelegate = new PropertyChangedCallback(ViewPropertiesChangedCB);

            // A new metadata object is built for each property because WPF seals metadata once it
            // is applied and rejects reuse. AffectsRender makes a change also schedule a
            // re-render.
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(
                ViewPropertyChangedDelegate);
            metadata.AffectsRender = true;
            ScaleProperty.OverrideMetadata(typeof(TestBarControl),
                metadata);

            metadata = new FrameworkPropertyMetadata(
                ViewPropertyChangedDelegate);
            metadata.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(TestBarControl),
                metadata);
            
            metadata = new FrameworkPropertyMetadata(
                ViewPropertyChangedDelegate);
            metadata.AffectsRender = true;
            HorizontalBarPositionProperty.OverrideMetadata(typeof(TestBarControl),
                metadata);

            metadata = new FrameworkPropertyMetadata(
                ViewPropertyChangedDelegate);
            metadata.AffectsRender = true;
            HorizontalBarSizeProperty.OverrideMetadata(typeof(TestBarControl),
                metadata);

            metadata = new FrameworkPropertyMetadata(
                ViewPropertyChangedDelegate);
            metadata.AffectsRender = true;
            VerticalBarPositionProperty.OverrideMetadata(typeof(TestBarControl),
                metadata);

            metadata = new FrameworkPropertyMetadata(
                ViewPropertyChangedDelegate);
            metadata.AffectsRender = true;
            VerticalBarSizeProperty.OverrideMetadata(typeof(TestBarControl),
                metadata);
        }

        public Point Origin {
            get { return (Point)GetValue(OriginProperty); }
            set { SetValue(OriginProperty, value); }
        }

        public double Scale {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public double HorizontalBarPosition {
            get { return (double)GetValue(HorizontalBarPositionProperty); }
            set { SetValue(HorizontalBarPositionProperty, value); }
        }

        public double HorizontalBarSize {
            get { return (double)GetValue(HorizontalBarSizeProperty); }
            set { SetValue(HorizontalBarSizeProperty, value); }
        }

        public double VerticalBarSize {
            get { return (double)GetValue(VerticalBarSizeProperty); }
            set { SetValue(VerticalBarSizeProperty, value); }
        }

        public double VerticalBarPosition {
            get { return (double)GetValue(VerticalBarPositionProperty); }
            set { SetValue(VerticalBarPositionProperty, value); }
        }

        public Color HorizontalBarColor {
            get { return (Color)GetValue(HorizontalBarColorProperty); }
            set { SetValue(HorizontalBarColorProperty, value); }
        }

        public Color VerticalBarColor {
            get { return (Color)GetValue(VerticalBarColorProperty); }
            set { SetValue(VerticalBarColorProperty, value); }
        }

        public TestBarControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Static callback shared by the properties. It forwards to the TestBarControl instance
        /// that changed and ignores any other object.
        /// </summary>
        private static void ViewPropertiesChangedCB(DependencyObject depObj,
            DependencyPropertyChangedEventArgs eArgs) {

            TestBarControl tbc = depObj as TestBarControl;
            if (tbc != null) {
                tbc.UpdateRectangleProps();
            }
        }

        /// <summary>
        /// Bar lengths follow RenderSize, so both bars are recomputed whenever the control is
        /// resized.
        /// </summary>
        protected override void OnRenderSizeChanged(
            SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);

            UpdateRectangleProps();
        }

        /// <summary>
        /// Recomputes both bars from the current property values. It can be called repeatedly
        /// because it only assigns sizes, positions and visibility.
        /// </summary>
        private void UpdateRectangleProps() {
            double localScale = this.Scale;

            // A zero or negative size collapses the bar, so it takes no space and is not drawn.
            if (HorizontalBarSize <= 0) {
                this.rectHor.Visibility = Visibility.Collapsed;
            } else {
                // Only a collapsed bar is made visible again; any other visibility value is left
                // as it is.
                if (this.rectHor.Visibility == Visibility.Collapsed)
                    this.rectHor.Visibility = Visibility.Visible;

                // Example: Scale 2, HorizontalBarSize 10, HorizontalBarPosition 40 and Origin.Y 5
                // give a height of 5 and a top of 5 + 40 / 2 = 25.
                this.rectHor.Height = HorizontalBarSize / Scale;
                // The width comes from the current RenderSize, so the horizontal bar spans the
                // whole control.
                this.rectHor.Width = this.RenderSize.Width;
                Canvas.SetTop(this.rectHor, Origin.Y + HorizontalBarPosition / localScale);

            }

            // Vertikale Balken anpassen
            if (VerticalBarSize <= 0) {
                this.rectVer.Visibility = Visibility.Collapsed;
            } else {
                if (this.rectVer.Visibility == Visibility.Collapsed)
                    this.rectVer.Visibility = Visibility.Visible;

                // The same rule on the other axis: Scale 4, VerticalBarSize 8, VerticalBarPosition
                // 20 and Origin.X 3 give a width of 2 and a left of 3 + 20 / 4 = 8.
                this.rectVer.Width = VerticalBarSize / Scale;
                this.rectVer.Height = this.RenderSize.Height;
                Canvas.SetLeft(this.rectVer, Origin.X + VerticalBarPosition / localScale);
            }
        }
    }
}
