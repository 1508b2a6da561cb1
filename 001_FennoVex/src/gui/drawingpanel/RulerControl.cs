using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Globalization;

namespace FennoVex.gui.drawingpanel
{
    /// <summary>
    /// Draws a dark ruler strip with tick marks and numeric labels, horizontal or vertical, for a
    /// view described by Scale and Origin. Changes to Scale or Origin reach UpdateDrawingFields
    /// through VisualPropertyChangedCB, and Orientation calls it directly. That method picks a tick
    /// step of 1, 2 or 5 times a power of ten and stores the first tick position, step and label
    /// values in fields. OnRender then walks those fields across the control, and the vertical form
    /// is drawn rotated by −90 degrees.
    /// </summary>
    class RulerControl : FrameworkElement
    {

        public const int RULER_THICKNESS = 25;

        private const int MARKER_LENGTH = 15;


        #region dependency properties

        public static DependencyProperty ScaleProperty;
        public static DependencyProperty OriginProperty;

        /// <summary>Scaling Factor</summary>
        public double Scale
        {
            get
            {
                return (double)GetValue(ScaleProperty);
            }
            set
            {
                SetValue(ScaleProperty, value);
            }
        }

        public Point Origin
        {
            get
            {
                return (Point)GetValue(OriginProperty);
            }
            set
            {
                SetValue(OriginProperty, value);
            }
        }

        public Orientation Orientation
        {
            get
            {
                return _horizontal ? Orientation.Horizontal : Orientation.Vertical;
            }
            set
            {
                _horizontal = (value == Orientation.Horizontal);
                // The markers follow the other Origin coordinate, and the measured size changes too.
                UpdateDrawingFields();
                InvalidateMeasure();
                InvalidateVisual();
            }
        }
        #endregion

        static RulerControl()
        {
            ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(RulerControl));
            OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(RulerControl));
            // Scale defaults to 10; the changed callback does not run for defaults, so until Scale
            // or Origin first changes, rendering uses the field initializers, whose values match
            // what Scale 10 with origin 0 would produce.
            FrameworkPropertyMetadata sM = new FrameworkPropertyMetadata(10d, new PropertyChangedCallback(VisualPropertyChangedCB));
            sM.AffectsRender = true;
            ScaleProperty.OverrideMetadata(typeof(RulerControl), sM);
            FrameworkPropertyMetadata oM = new FrameworkPropertyMetadata(new PropertyChangedCallback(VisualPropertyChangedCB));
            oM.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(RulerControl), oM);
        }

        private readonly Brush BRUSH_BG = new SolidColorBrush(Color.FromRgb(51, 51, 51));
        private readonly Brush BRUSH_TEXT = Brushes.White.GetAsFrozen() as Brush;
        private readonly Pen PEN_MARKER;

        private double _tagStart = 0;
        private double _tagDelta = 0.5;

        private double _markerStartPos = 0;
        private double _markerDelta = 50;

        private bool _horizontal = true;

        public RulerControl()
        {
            PEN_MARKER = new Pen(Brushes.White, 1);
            PEN_MARKER.Freeze();
            // Clips labels that start near the end and extend past the control's edge.
            ClipToBounds = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Draw Background of Ruler
            dc.DrawRectangle(BRUSH_BG, null, new Rect(0, 0, this.RenderSize.Width, this.RenderSize.Height));

            // Draw Line at Border between ruler and zoom control
            if (_horizontal)
                dc.DrawLine(PEN_MARKER, new Point(RulerControl.RULER_THICKNESS - 1, RulerControl.RULER_THICKNESS - 1), new Point(RenderSize.Width, RulerControl.RULER_THICKNESS - 1));
            else
                dc.DrawLine(PEN_MARKER, new Point(RulerControl.RULER_THICKNESS - 1, 0), new Point(RulerControl.RULER_THICKNESS - 1, RenderSize.Height));

            double curTagValue = _tagStart;

            if (_horizontal)
            {
                // Horizontal ticks are shifted right by RULER_THICKNESS; the vertical loop adds no
                // such offset.
                for (double pos = _markerStartPos + RulerControl.RULER_THICKNESS; pos < RenderSize.Width; pos += _markerDelta)
                {
                    // Ticks rise from the bottom edge (y 25) to y 10.
                    dc.DrawLine(PEN_MARKER, new Point(pos, RulerControl.RULER_THICKNESS), new Point(pos, RulerControl.RULER_THICKNESS - MARKER_LENGTH));
                    FormattedText tag = new FormattedText(curTagValue.ToString("F2"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 12, BRUSH_TEXT);
                    dc.DrawText(tag, new Point(pos + 4, 7));
                    curTagValue += _tagDelta;
                }
            }
            else
            {
                // Rotating by −90 about (0,0) maps (x, y) to (y, −x), so drawing at (−pos, 10…25)
                // lands at x 10…25, y pos, and the labels read bottom to top.
                RotateTransform rt = new RotateTransform(-90, 0, 0);
                dc.PushTransform(rt);
                for (double pos = _markerStartPos; pos < RenderSize.Height; pos += _markerDelta)
                {
                    dc.DrawLine(PEN_MARKER, new Point(-pos, RulerControl.RULER_THICKNESS - MARKER_LENGTH), new Point(-pos, RulerControl.RULER_THICKNESS));
                    FormattedText tag = new FormattedText(curTagValue.ToString("F2"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 12, BRUSH_TEXT);
                    dc.DrawText(tag, new Point(-pos+4, 7));
                    curTagValue += _tagDelta;
                }
                // Pops the rotation pushed above so the pushes and pops stay balanced.
                dc.Pop();
            }

        }

        protected override Size MeasureOverride(Size availableSize) 
        {
            if (_horizontal)
                return new Size(availableSize.Width == Double.PositiveInfinity ? 500 : availableSize.Width, RulerControl.RULER_THICKNESS);
            else
                return new Size(RulerControl.RULER_THICKNESS, availableSize.Height == Double.PositiveInfinity ? 500 : availableSize.Height);
        }

        private static void VisualPropertyChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            (depObj as RulerControl).UpdateDrawingFields();
        }

        /// <summary>
        /// Worked example: Scale 10 gives 500, reduced to 5.0 with exp10 2, so mult 5, markerScale
        /// 500, a 50 px tick step and a label step of 0.5. With Scale 2 the result is 1.0, so mult
        /// 1, markerScale 100, again 50 px, and a label step of 0.1. Overall the step stays between
        /// about 29 and 71 px.
        /// </summary>
        private void UpdateDrawingFields()
        {
            double scale = Scale * 50; // scaled min marker distance of 50 pixels
            double originPos = (_horizontal ? Origin.X : Origin.Y);

            int exp10 = 0;
            // Normalizes scale into the range (0.75, 7.5] and counts the powers of ten removed in
            // exp10.
            while (scale > 7.5)
            {
                scale /= 10;
                exp10++;
            }
            while (scale <= 0.75)
            {
                scale *= 10;
                exp10--;
            }

            int mult = 0;
            if (scale < 1.5)
                mult = 1;
            else if (scale < 3.5)
                mult = 2;
            else
                mult = 5;


            double markerScale = mult * Math.Pow(10, exp10);
            _markerDelta = markerScale / Scale;
            _tagDelta = markerScale / 1000;

            // Counts whole ticks from pixel 0 to the origin, e.g. origin 120 with step 50 gives 2,
            // so the first tick is at 20 with label −1.00 and the origin shows 0.00; origin −30
            // gives −1, so the first tick is at 20 with label 0.50.
            int markersFromZero = (int)Math.Floor(originPos / _markerDelta);

            _tagStart = (-markersFromZero) * _tagDelta;
            // Because of the floor, this always lies in [0, _markerDelta), so rendering starts at
            // the first tick inside the control.
            _markerStartPos = originPos - markersFromZero * _markerDelta;

        }


    }
}
