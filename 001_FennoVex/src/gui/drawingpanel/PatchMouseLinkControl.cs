/*
 * Draws a link line from a start point to an end point, both given in patch coordinates, as a
 * small element placed on a Canvas. Setting EndPoint or changing Origin converts both points to
 * screen coordinates, then moves and sizes the element to their bounding box and redraws it.
 * OnRender then draws the diagonal of that box from the start corner to the end corner. Reset
 * hides the element and shrinks it to a point.
 */
using FennoVex.elements;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FennoVex.gui.drawingpanel
{
    class PatchMouseLinkControl : FrameworkElement
    {
        public static DependencyProperty OriginProperty;
        public static DependencyProperty ScaleProperty;

        public Point Origin
        {
            get { return (Point)GetValue(OriginProperty); }
            set { SetValue(OriginProperty, value); }
        }
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// One white pen, 5 units wide, shared by all instances and frozen once built. Its triangle
        /// end cap marks the end point and its flat cap marks the start.
        /// </summary>
        static protected Pen PEN_LINK;

        static PatchMouseLinkControl()
        {
            OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(PatchMouseLinkControl));
            ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(PatchMouseLinkControl));

            PEN_LINK = new Pen((Brush)Brushes.White.GetAsFrozen(), 5.0);

            // Scale defaults to 10 for this type, and Origin gets a callback that repositions the
            // line.
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(10.0);
            ScaleProperty.OverrideMetadata(typeof(PatchMouseLinkControl), metadata);

            metadata = new FrameworkPropertyMetadata(new PropertyChangedCallback(OriginChangedHandler));
            OriginProperty.OverrideMetadata(typeof(PatchMouseLinkControl), metadata);

            PEN_LINK.EndLineCap = PenLineCap.Triangle;
            PEN_LINK.StartLineCap = PenLineCap.Flat;
            PEN_LINK.Freeze();

        }

        Point _ptStart = new Point(0.0, 0.0);
        Point _ptEnd = new Point(0.0,0.0);

        Point _ptStartScreen = new Point(0.0, 0.0);
        Point _ptEndScreen = new Point(0.0, 0.0);

        public PatchMouseLinkControl()
        {            


            PEN_LINK.Freeze();
            // A black shadow with zero depth and blur 10 forms a dark halo around the white line
            // instead of an offset shadow.
            DropShadowEffect effect = new DropShadowEffect();
            effect.BlurRadius = 10.0;
            effect.Direction = 0.0;
            effect.ShadowDepth = 0.0;
            effect.Color = Colors.Black;
            effect.Freeze();
            this.Effect = effect;
            this.Width = 3.0;
            this.Height = 3.0;
            
        }

        /// <summary>
        /// Setting StartPoint alone repositions nothing, so it must be set before EndPoint for the
        /// line to appear in its new place.
        /// </summary>
        internal Point StartPoint
        {
            get { return _ptStart; }
            set { _ptStart = value; }
        }
        internal Point EndPoint
        {
            get { return _ptEnd; }
            set 
            {                 
                _ptEnd = value;
                UpdateScreenPoints();
            }
        }

        /// <summary>
        /// Each screen point is the patch point divided by Scale, plus Origin. For example, start
        /// (100,50) and end (300,250) with Scale 10 and Origin (20,30) give (30,35) and (50,55), so
        /// the element sits at left 30, top 35 and is 20 by 20.
        /// </summary>
        private void UpdateScreenPoints()
        {
            _ptStartScreen.X = _ptStart.X/Scale + Origin.X;
            _ptStartScreen.Y = _ptStart.Y/Scale + Origin.Y;
            _ptEndScreen.X = _ptEnd.X/Scale + Origin.X;
            _ptEndScreen.Y = _ptEnd.Y/Scale + Origin.Y;
            Rect bounds = new Rect(_ptStartScreen, _ptEndScreen);
            Canvas.SetLeft(this, bounds.X);
            Canvas.SetTop(this, bounds.Y);
            if (bounds.Width>0)
                this.Width = bounds.Width;
            else this.Width = 0.0;
            if (bounds.Height > 0)
                this.Height = bounds.Height;
            else this.Height = 0.0;
              this.InvalidateVisual();
        }

          
        protected override void OnRender(DrawingContext dc)
        {            
            // delta points from the end to the start, so its signs show which corner holds the
            // start. When delta.X and delta.Y are both positive, the start is bottom-right and the
            // line runs from (Width, Height) to (0, 0), which puts the arrow cap at the end.
            Vector delta = _ptStart - _ptEnd;

            if (delta.X > 0.0)
            {
                if (delta.Y > 0.0)
                    dc.DrawLine(PEN_LINK, new Point(RenderSize.Width, RenderSize.Height), new Point(0.0, 0.0));
                else dc.DrawLine(PEN_LINK, new Point(RenderSize.Width, 0.0), new Point(0.0, RenderSize.Height));
            }
            else
            {
                if (delta.Y > 0.0)
                    dc.DrawLine(PEN_LINK, new Point(0.0, RenderSize.Height), new Point(RenderSize.Width, 0.0));
                else dc.DrawLine(PEN_LINK, new Point(0.0, 0.0), new Point(RenderSize.Width, RenderSize.Height));
            }                
        }


        static void OriginChangedHandler(DependencyObject depObj, DependencyPropertyChangedEventArgs depArgs)
        {
            PatchMouseLinkControl patchLink = depObj as PatchMouseLinkControl;
            patchLink.UpdateScreenPoints();
        }

        /// <summary>
        /// Goes through the EndPoint setter so the screen position and size are recomputed for the
        /// zeroed points.
        /// </summary>
        public void Reset()
        {
            Visibility = Visibility.Collapsed;
            _ptStart = new Point(0.0, 0.0);
            EndPoint = new Point(0.0, 0.0);
        }
    }
}
