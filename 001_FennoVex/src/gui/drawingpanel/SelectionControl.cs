/*
 * Draws a translucent white rectangle with a white outline on a Canvas to mark a selection. The
 * selection rectangle is kept in unscaled coordinates; setting it divides by Scale, adds Origin to
 * get the element's Canvas position and size, then requests a redraw. Scale defaults to 10 through
 * overridden metadata.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;

namespace FennoVex.gui.drawingpanel
{
    class SelectionControl: FrameworkElement
    {
        public static DependencyProperty OriginProperty;
        public static DependencyProperty ScaleProperty;

        public Point Origin
        {
            get { return (Point)GetValue(OriginProperty); }
            set { SetValue(OriginProperty,value); }
        }
        
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        
        static SelectionControl()
        {
            OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(SelectionControl));
            ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(SelectionControl));
            FrameworkPropertyMetadata fpm = new FrameworkPropertyMetadata(10d);
            ScaleProperty.OverrideMetadata(typeof(SelectionControl), fpm);
        }
        
        private Pen SELECTION_PEN = new Pen(Brushes.White, 2);
        private Brush SELECTION_BRUSH = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
   
        private Rect _selRect = Rect.Empty;

        public SelectionControl()
        {
            // Frozen brush and pen become read-only, so WPF can render them without tracking
            // changes.
            SELECTION_BRUSH.Freeze();
            SELECTION_PEN.Freeze();
            this.Width = 3;
            this.Height = 3;
        }

        internal Rect SelectionRect
        {
            get { return _selRect; }
            set 
            {
                this._selRect = value;
                // E.g. Scale 10, Origin (5,5) and rect (100,200,50,30) give left 15, top 25, width
                // 5, height 3.
                double left = (value.Left / this.Scale +Origin.X);
                double top = value.Top / this.Scale + Origin.Y;
                double width = value.Width / this.Scale;
                double height = value.Height / this.Scale;
                Canvas.SetTop(this, top);
                Canvas.SetLeft(this, left);
                // Non-positive sizes, including the negative infinite width of Rect.Empty, become
                // 0 so the element collapses.
                if (value.Width > 0) this.Width = width;
                else this.Width = 0;
                if (value.Height > 0) this.Height = height;
                else this.Height = 0;
                this.InvalidateVisual();
            }
        }

        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            // Fills the whole render size, so the drawing follows the Width and Height set by
            // SelectionRect.
            dc.DrawRectangle(this.SELECTION_BRUSH, this.SELECTION_PEN, new Rect(0, 0, this.RenderSize.Width, this.RenderSize.Height));
        }
    }
}
