/*
 * Draws the model's unselected elements that sit on visible layers as child visuals, and all of
 * them share one transform. Setting the controller wires up the model and rebuilds the visuals,
 * and the controller's VisualsNeedUpdate event triggers later rebuilds. A change to Scale or
 * Origin only adjusts the shared scale and translate transforms, so panning and zooming never
 * rebuild the visuals.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using FennoVex.elements;



namespace FennoVex.gui.drawingpanel
{   
    class ElementDrawingControl : FrameworkElement
    {


        public static DependencyProperty OriginProperty;
        public static DependencyProperty ScaleProperty;


        protected PixelPatchModel _model;
        protected PixelPatchController _controller;
        protected TransformGroup _tg;

    
        public Point Origin
        {
            get { return (Point)GetValue(OriginProperty);}
            set {SetValue(OriginProperty, value);}
        }
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value);}
        }
        /// <summary>
        /// The model is taken before UpdateVisuals because the rebuild reads _model.Components. The
        /// event hook then keeps the drawing in step with later edits.
        /// </summary>
        public PixelPatchController PixelPatchController
        {
            set
            {
                _controller = value;
                _model = value.Model;
                UpdateVisuals();
                _controller.VisualsNeedUpdate += VisualNeedUpdate;
            }
        }

        /// <summary>
        /// Registers both properties, then overrides their metadata for this type so that each
        /// change runs a callback that updates the matching transform and forces a re-render.
        /// </summary>
        static ElementDrawingControl()
        {
            OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(ElementDrawingControl));
            ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(ElementDrawingControl));

            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(new PropertyChangedCallback(ScaleChangedCB));
            metadata.AffectsRender = true;
            ScaleProperty.OverrideMetadata(typeof(ElementDrawingControl), metadata);

            metadata = new FrameworkPropertyMetadata(new PropertyChangedCallback(OriginChangedCB));
            metadata.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(ElementDrawingControl), metadata);

        }


        /// <summary>
        /// The initial factor 0.1 matches a Scale of 10, because UpdateScaleTransform sets the
        /// factor to 1/Scale.
        /// </summary>
        protected ScaleTransform _trScale = new ScaleTransform(0.1, 0.1);
        protected TranslateTransform _trTranslate = new TranslateTransform(0, 0);

        /// <summary>
        /// Must hold exactly the visuals added with AddVisualChild, because VisualChildrenCount and
        /// GetVisualChild read the visual tree from this list.
        /// </summary>
        protected List<Visual> _elementList = new List<Visual>();

        public ElementDrawingControl()
        {
            this.ClipToBounds = true;

            // Scale is applied first and the translation second, so Origin is in screen units and
            // is not itself scaled.
            _tg = new TransformGroup();
            _tg.Children.Add(_trScale);
            _tg.Children.Add(_trTranslate);
        }

        /// <summary>
        /// Detaches every earlier visual first, so the child list starts empty. Selected components
        /// are skipped. A single element needs its own layer to be visible, while a group is drawn
        /// element by element, each checked against its own layer.
        /// </summary>
        protected virtual void UpdateVisuals()
        {   
            DrawingVisual v;
            foreach (Visual vis in _elementList)
            {
                RemoveVisualChild(vis);
            }
            _elementList.Clear();

            foreach (ElementComponent c in _model.Components)
            {
                if (!c.Selected)
                {
                    if (c is Element && (c.Layer.IsVisible))
                    {
                        v = ((Element)c).Drawing;
                        v.Transform = _tg;
                        AddVisualChild(v);
                        _elementList.Add(v);
                    }
                    else if (c is ElementGroup)
                    {
                        foreach (Element e in (((ElementGroup)c).Elements))
                        {                        
                            if (e.Layer.IsVisible)
                            {
                                v = e.Drawing;
                                v.Transform = _tg;                                
                                _elementList.Add(v);
                                AddVisualChild(v);
                                
                            }
                        }
                    }
                }
            }

            this.InvalidateVisual();
        }
        

        private void VisualNeedUpdate(object sender)
        {
            UpdateVisuals();
        }


        protected override int VisualChildrenCount
        {
            get { return _elementList.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _elementList[index];
        }



        private static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ElementDrawingControl drawingControl = (ElementDrawingControl)depObj;
            drawingControl.UpdateTranslateTransform();
        }

        private void UpdateTranslateTransform()
        {
            _trTranslate.X = Origin.X;
            _trTranslate.Y = Origin.Y;
        }
        
        private static void ScaleChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ElementDrawingControl drawingControl = (ElementDrawingControl)depObj;

            drawingControl.UpdateScaleTransform();

        }

        /// <summary>
        /// Scale works as a zoom divisor: Scale 10 gives a factor of 0.1 and Scale 5 gives 0.2, so
        /// a smaller Scale draws larger.
        /// </summary>
        private void UpdateScaleTransform()
        {
            _trScale.ScaleX = 1.0 / Scale;
            _trScale.ScaleY = 1.0 / Scale;
            
        }
    }
}
