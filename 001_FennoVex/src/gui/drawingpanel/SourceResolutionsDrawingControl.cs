/*
 * Draws an outlined rectangle with a "width x height" label for each source resolution in the
 * model that is visible or selected, each as its own child visual. Setting the model moves the
 * event subscriptions from the old model to the new one. Any collection change or resolution
 * property change rebuilds every visual. A change to Origin only shifts the shared translate
 * transform, but a change to Scale also rebuilds the visuals, because line width and font size are
 * fixed at sizes that depend on Scale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using FennoVex.resolutions;




namespace FennoVex.gui.drawingpanel
{
    class SourceResolutionsDrawingControl : FrameworkElement
    {
        public static readonly DependencyProperty OriginProperty;
        public static readonly DependencyProperty ScaleProperty;

        PixelPatchModel _model;
        TransformGroup _tg;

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
        /// The old model's handlers are removed first so it no longer triggers rebuilds here. The
        /// new model is stored before UpdateVisuals, which reads it.
        /// </summary>
        public PixelPatchModel PixelPatchModel
        {
            set
            {
                if (_model != null) // unregister from events of old model controller
                {
                    _model.SourceResolutions.CollectionChanged -= SourceResolutions_CollectionChanged;
                    _model.SourceResolutions.ResolutionPropertyChanged -= ResolutionPropertyChanged;
                }
                _model = value;                    
                UpdateVisuals();
                _model.SourceResolutions.ResolutionPropertyChanged += ResolutionPropertyChanged;
                _model.SourceResolutions.CollectionChanged += SourceResolutions_CollectionChanged;
            }
        }


        static SourceResolutionsDrawingControl()
        {
            OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(SourceResolutionsDrawingControl));
            ScaleProperty = DependencyProperty.Register("Scale", typeof(Double), typeof(SourceResolutionsDrawingControl));

            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(new PropertyChangedCallback(ScaleChangedCB));
            metadata.AffectsRender = true;
            ScaleProperty.OverrideMetadata(typeof(SourceResolutionsDrawingControl), metadata);

            metadata = new FrameworkPropertyMetadata(new PropertyChangedCallback(OriginChangedCB));
            metadata.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(SourceResolutionsDrawingControl), metadata);

        }

        /// <summary>
        /// Label height in screen units is FONT_SIZE times the 10 in the transform, which is 20 at
        /// any zoom.
        /// </summary>
        double FONT_SIZE = 2.0;

        ScaleTransform _trScale = new ScaleTransform(1.0, 1.0);
        TranslateTransform _trTranslate = new TranslateTransform(0.0, 0.0);

        List<DrawingVisual> _visualList = new List<DrawingVisual>();

        public SourceResolutionsDrawingControl()
        {
            this.ClipToBounds = true;

            _tg = new TransformGroup();
            _tg.Children.Add(_trScale);
            _tg.Children.Add(_trTranslate);            
        }

        /// <summary>
        /// A hidden resolution that is selected is still drawn. Old children are removed first, so
        /// with no model the control ends up empty.
        /// </summary>
        private void UpdateVisuals()
        {
            foreach (DrawingVisual v in _visualList)
                RemoveVisualChild(v);
            _visualList.Clear();
            if (_model != null)
            {
                foreach (SourceResolution res in _model.SourceResolutions)
                    if (res.IsVisible || res.IsSelected)
                    {
                        DrawingVisual v = CreateResolutionVisual(res);
                        v.Transform = _tg;
                        _visualList.Add(v);
                        AddVisualChild(v);
                    }

            }
        }

        /// <summary>
        /// Geometry is in tenths of resolution units, and the 10/Scale transform undoes that. Width
        /// 1920, ScaleX 1 and OffsetX 0 give x = -0.05 and w = 192, which at Scale 10 is 192 screen
        /// units wide. The 0.5 shift moves the edge half a unit before OffsetX.
        /// </summary>
        private DrawingVisual CreateResolutionVisual(SourceResolution res)
        {
            double w = (res.Resolution.Width * res.ScaleX) / 10.0;
            double h = (res.Resolution.Height * res.ScaleY) / 10.0;
            double x = (res.OffsetX - 0.5) * res.ScaleX / 10.0;
            double y = (res.OffsetY - 0.5) * res.ScaleY / 10.0;


            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Scale*0.4 times the 10/Scale transform always comes to 4 screen units, so the
                // outline keeps the same thickness while zooming.
                double lineWidth = Scale*0.4;
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(res.Color), lineWidth), new Rect(x, y, w, h));

                double fontSize = FONT_SIZE * Scale;
                FormattedText text = new FormattedText(res.Resolution.Width + " x " + res.Resolution.Height, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Arial"), fontSize, new SolidColorBrush(res.Color));

                // The label sits 4 local units right of the corner and 2*Scale local units above
                // it, which is 20 screen units, just over the top edge.
                dc.DrawText(text, new Point(x + 4.0, y - 2.0*Scale));
            }
            return visual;
        }

        /// <summary>
        /// The visual tree is read from _visualList, so it must match the children added in
        /// UpdateVisuals.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return _visualList.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _visualList[index];
        }

        private void ResolutionPropertyChanged(object sender, EventArgs e)
        {
            UpdateVisuals();
        }

        private void SourceResolutions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateVisuals();
        }

        private static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            SourceResolutionsDrawingControl drawingControl = (SourceResolutionsDrawingControl)depObj;
            drawingControl.UpdateTranslateTransform();
        }

        private void UpdateTranslateTransform()
        {
            _trTranslate.X = Origin.X;
            _trTranslate.Y = Origin.Y;
        }

        /// <summary>
        /// The rebuild is needed because stroke and font sizes depend on Scale; with the transform
        /// alone they would grow and shrink with the zoom.
        /// </summary>
        private static void ScaleChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            SourceResolutionsDrawingControl drawingControl = depObj as SourceResolutionsDrawingControl;
            if (drawingControl != null)
            {
                drawingControl.UpdateVisuals();
               drawingControl.UpdateScaleTransform();
            }
        }

        private void UpdateScaleTransform()
        {
            // The factor is 10/Scale, so Scale 10 draws one local unit per screen unit and Scale
            // 20 halves that.
            _trScale.ScaleX = 10.0/Scale;
            _trScale.ScaleY = 10.0/Scale;
        }
    }
}
