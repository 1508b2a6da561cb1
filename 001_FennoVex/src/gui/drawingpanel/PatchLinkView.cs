/*
 * Draws a link line from each relatively addressed element to its predecessor, and an outline
 * around each element with a fixed address, for every element on a visible layer. Assigning a
 * PixelPatchController builds the visuals from its model and subscribes to the controller's update
 * event, which rebuilds them all. Each element gets its own DrawingVisual, hosted through
 * VisualChildrenCount and GetVisualChild. Every visual shares one scale-then-translate transform,
 * so changes to the Origin and Scale dependency properties pan and zoom the drawing without
 * rebuilding it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using ZensaTra.GuiComponents.Helper;
using FennoVex.elements;
using FennoVex.enums;

namespace FennoVex.gui.drawingpanel
{
    /// <summary>
    /// Draws the address links and fixed address outlines of the elements.
    /// </summary>
    class PatchLinkView : FrameworkElement
    {
        protected static Pen PEN_FIXED_ADDRESS, PEN_ADDRESS_LINK;

        static PatchLinkView()
        {
            // The 10-unit width is in model coordinates, because the shared transform scales each
            // drawing before it is shown.
            PEN_FIXED_ADDRESS = new Pen(Brushes.DarkGray.GetAsFrozen() as Brush, 10);
            PEN_ADDRESS_LINK = new Pen(Brushes.Red.GetAsFrozen() as Brush, 10);

            // Register Dependency Properties for Origin and Scale
            OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(PatchLinkView));
            ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(PatchLinkView));

            // register property changed CBs
            FrameworkPropertyMetadata fpmScale = new FrameworkPropertyMetadata(new PropertyChangedCallback(ScaleChangedCB));
            // Without AffectsRender a new Scale would change the transform but not force a redraw.
            fpmScale.AffectsRender = true;
            // OverrideMetadata attaches the change callbacks that copy the property values into
            // the shared transforms.
            ScaleProperty.OverrideMetadata(typeof(PatchLinkView), fpmScale);

            FrameworkPropertyMetadata fpmOrigin = new FrameworkPropertyMetadata(new PropertyChangedCallback(OriginChangedCB));
            fpmOrigin.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(PatchLinkView), fpmOrigin);
            //- register property changed CBs

            PEN_ADDRESS_LINK.EndLineCap = PenLineCap.Flat;
            PEN_ADDRESS_LINK.StartLineCap = PenLineCap.Triangle;

            // Freezing makes the static pens immutable, so one instance can be used by every
            // visual of every view.
            PEN_ADDRESS_LINK.Freeze();
            PEN_FIXED_ADDRESS.Freeze();
        }




        // Registering of Dependency Properties
        public static DependencyProperty OriginProperty;
        public static DependencyProperty ScaleProperty;

        // Properties
        public Point Origin { get { return (Point)GetValue(OriginProperty); } set { SetValue(OriginProperty, value); } }
        public double Scale { get { return (double)GetValue(ScaleProperty); } set { SetValue(ScaleProperty, value); } }


        protected PixelPatchModel _model = null;
        protected PixelPatchController _controller = null;
        /// <summary>
        /// The start value 0.1 equals 1/Scale for a Scale of 10; it applies until the Scale
        /// callback first runs.
        /// </summary>
        protected ScaleTransform _trScale = new ScaleTransform(0.1, 0.1);
        protected TranslateTransform _trTranslate = new TranslateTransform(0, 0);
        protected TransformGroup _tg;

        protected List<Visual> _elementList = new List<Visual>();

        public PatchLinkView()
        {
            this.ClipToBounds = true;
            _tg = new TransformGroup();
            _tg.Children.Add(_trScale);
            // Children are applied in order: scale first, then translate, so Origin is in view
            // units and is not scaled.
            _tg.Children.Add(_trTranslate);
        }

        /// <summary>
        /// Needs to be set by the model provider to start observing the model
        /// </summary>
        public PixelPatchController PixelPatchController
        {
            set
            {
                _controller = value;
                _model = _controller.Model;

                // Visuals are built at once from the current model, and rebuilt later on each
                // VisualsNeedUpdate event.
                UpdateVisuals();

                _controller.VisualsNeedUpdate += new PixelPatchController.VisualsNeedUpdateHandler(VisualNeedUpdate);
            }
        }

        /// <summary>
        /// Recreates the link visuals for all elements of the model
        /// </summary>
        protected void UpdateVisuals()
        {
            // cleanup
            foreach (Visual v in _elementList)
            {
                // Children must be taken out of the visual tree before the list is cleared, or
                // they would stay parented to this view.
                this.RemoveVisualChild(v);
            }

            _elementList.Clear();

            // now process all elements
            foreach (ElementComponent e in _model.Components)
            {
                if (e is Element)
                {
                    createVisual((Element)e);
                }
                else if (e is ElementGroup)
                {
                    // Groups are flattened one level; each member element gets its own visual.
                    foreach (Element eIg in ((ElementGroup)e).Elements)
                    {
                        createVisual(eIg);
                    }                    
                }
            }

            // Forces the view to render again with the new set of children.
            InvalidateVisual();
        }

        private void createVisual(Element el)
        {
            // element not visible
            if (!(el.Layer.IsVisible)) { return; }

            ElementDefinition def = _model.GetElementDefinition(el.ElementType);
            DrawingVisualFX visual = new DrawingVisualFX();

            // A relative element with no predecessor, and any mode other than Relative or Fixed,
            // still gets an empty visual that draws nothing.
            if (el.AddressingMode == AddressingModes.Relative && el.Predecessor != null)
            {
                using (DrawingContext dc = visual.RenderOpen()) {
                    dc.DrawLine(PEN_ADDRESS_LINK, el.FirstLEDPosition, el.Predecessor.LastLEDPosition);
                }
            }
            else if (el.AddressingMode != AddressingModes.Relative)
            {
                if (el.AddressingMode == AddressingModes.Fixed)
                {
                    // The definition's rectangle has no rotation, so a rotated element, or one
                    // whose definition has no rectangle, uses its own outline geometry.
                    if (def.OutlineRectangle == Rect.Empty || el.Rotation != 0)
                    { // use outline
                        using (DrawingContext dc = visual.RenderOpen()) {
                            dc.DrawGeometry(null, PEN_FIXED_ADDRESS, el.Outline);
                        }
                    }
                    else
                    {
                        Rect r = def.OutlineRectangle;
                        // Example: an outline rectangle at (0,0) sized 100x50 and an element at
                        // (200,300) give a rectangle at (200,300) sized 100x50.
                        r.Offset((Vector)el.Position);

                        using (DrawingContext dc = visual.RenderOpen()) {
                            dc.DrawRectangle(null, PEN_FIXED_ADDRESS, r);
                        }
                    }
                }
            }

            // Sharing one transform lets the Origin and Scale callbacks move all visuals at once.
            visual.Transform = _tg;

            _elementList.Add(visual);
            this.AddVisualChild(visual);
        }

        /// <summary>
        /// Registered at the controller so that this
        /// view is notified when its visuals need an update
        /// </summary>
        /// <param name="sender"></param>
        private void VisualNeedUpdate(object sender)
        {
            UpdateVisuals();
        }

        //==========================================================================
        // Implementation of Visuals
        protected override int VisualChildrenCount
        {
            get
            {
                // WPF finds the children added with AddVisualChild through this count and
                // GetVisualChild, so both must read the same list.
                return _elementList.Count;
            }
        }
 
        protected override Visual GetVisualChild(int index)
        {
            return _elementList[index];
        }
        //===================== Scaling/Translating ============================
        private static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ((PatchLinkView)depObj).UpdateTranslateTransform();
        }

        private void UpdateTranslateTransform()
        {
            _trTranslate.X = Origin.X;
            _trTranslate.Y = Origin.Y;
        }

        private static void ScaleChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ((PatchLinkView)depObj).UpdateScaleTransform();
        }

        private void UpdateScaleTransform()
        {
            // Scale acts as a zoom-out factor: Scale 10 gives ScaleX and ScaleY of 0.1, drawing
            // the model at a tenth of its size.
            _trScale.ScaleX = 1.0 / Scale;
            _trScale.ScaleY = 1.0 / Scale;
        }
        //- Scaling/Translating
        //- Implementation of Visuals
    }
}
