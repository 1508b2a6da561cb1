/*
 * A WPF element that draws the currently selected elements by adding their drawing visuals as its
 * own visual children. All of them share one transform group: a scale of 1/Scale, then a shift by
 * Origin, then a shift by SelectionMoveVector while the selection is dragged. Assigning
 * PixelPatchController builds the visuals and subscribes to VisualsNeedUpdate, which rebuilds them
 * from the model's SelectedComponents, and Reset clears the drag offset and rebuilds. Changes to
 * Origin and Scale reach the transforms through callbacks attached in the static constructor.
 */
using FennoVex.elements;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FennoVex.gui.drawingpanel
{
    class SelectedElementsDrawingControl : FrameworkElement
    {
        #region Origin DependencyProperty
        /// <summary>
        /// Registered without metadata; the static constructor adds the change callback and
        /// AffectsRender for this type.
        /// </summary>
        public static DependencyProperty OriginProperty =
            DependencyProperty.Register("Origin",
                typeof(Point),
                typeof(SelectedElementsDrawingControl));

        public Point Origin
        {
            get { return (Point)GetValue(OriginProperty); }
            set { SetValue(OriginProperty, value); }
        }
        #endregion

        #region Scale DependencyProperty
        public static DependencyProperty ScaleProperty =
            DependencyProperty.Register("Scale",
                typeof(double),
                typeof(SelectedElementsDrawingControl));

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }
        #endregion

        #region Class constructor
        /// <summary>
        /// Overriding the metadata for this type attaches the callbacks that keep _trScale and
        /// _trTranslate in step with Scale and Origin, and marks both properties as affecting
        /// rendering.
        /// </summary>
        static SelectedElementsDrawingControl()
        {
            // register OnScaleChanged Callback
            FrameworkPropertyMetadata fpm = new FrameworkPropertyMetadata(
                new PropertyChangedCallback(ScaleChangedCB));
            fpm.AffectsRender = true;
            ScaleProperty.OverrideMetadata(typeof(SelectedElementsDrawingControl), fpm);

            // register OnOriginChanged Callback
            fpm = new FrameworkPropertyMetadata(
                new PropertyChangedCallback(OriginChangedCB));
            fpm.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(SelectedElementsDrawingControl), fpm);
        }
        #endregion

        #region privatemebers
        private PixelPatchModel _model;
        private PixelPatchController _controller;

        private Vector _vSelectionMove = new Vector(0, 0);

        /// <summary>
        /// Holds 0.1 until Scale first changes and UpdateScaleTransform replaces it.
        /// </summary>
        private ScaleTransform _trScale = new ScaleTransform(0.1, 0.1);
        private TranslateTransform _trTranslate = new TranslateTransform(0, 0);
        private TranslateTransform _trTranslateMoving = new TranslateTransform(0, 0);
        /// <summary>
        /// The order is scale, Origin, then move offset, so both shifts are in scaled units: at
        /// Scale 2 a point at (100,0) goes to (50,0), and an Origin of (10,0) puts it at (60,0).
        /// </summary>
        private TransformGroup _tg;

        private List<DrawingVisual> elementList = new List<DrawingVisual>();
        #endregion

        #region public properties
        /// <summary>
        /// Only a setter; each assignment builds the visuals and subscribes another
        /// VisualsNeedUpdate handler.
        /// </summary>
        public PixelPatchController PixelPatchController
        {
            set
            {
                _controller = value;
                _model = _controller.Model;

                UpdateVisuals();

                _controller.VisualsNeedUpdate += new PixelPatchController.VisualsNeedUpdateHandler(VisualNeedUpdate);
            }
        }

        /// <summary>
        /// Moves every selected visual at once through _trTranslateMoving, without rebuilding the
        /// children.
        /// </summary>
        public Vector SelectionMoveVector
        {
            get { return _vSelectionMove; }
            set
            {
                _vSelectionMove = value;
                _trTranslateMoving.X = value.X;
                _trTranslateMoving.Y = value.Y;
            }
        }
        #endregion
        
        public SelectedElementsDrawingControl()
        {
            ClipToBounds = true;

            _tg = new TransformGroup();
            _tg.Children.Add(_trScale);
            _tg.Children.Add(_trTranslate);
            _tg.Children.Add(_trTranslateMoving);
        }

        /// <summary>
        /// Old children are removed before rebuilding so VisualChildrenCount and GetVisualChild
        /// stay in line with elementList. Groups are expanded one level, components that are
        /// neither Element nor ElementGroup are skipped, and every visual gets the shared _tg so
        /// one transform change moves them all.
        /// </summary>
        private void UpdateVisuals()
        {
            DrawingVisual drVisual;

            foreach (DrawingVisual v in elementList)
            {
                this.RemoveVisualChild(v);
            }
            elementList.Clear();

            foreach (ElementComponent c in _model.SelectedComponents)
            {
                if (c is Element)
                {
                    drVisual = ((Element)c).Drawing;
                    drVisual.Transform = _tg;
                    elementList.Add(drVisual);
                    AddVisualChild(drVisual);
                }
                else if (c is ElementGroup)
                {
                    foreach (Element e in ((ElementGroup)c).Elements)
                    {
                        drVisual = e.Drawing;
                        drVisual.Transform = _tg;
                        elementList.Add(drVisual);
                        AddVisualChild(drVisual);
                    }
                }
            }

            InvalidateVisual();
        }

        private void VisualNeedUpdate(object sender)
        {
            UpdateVisuals();
        }

        /// <summary>
        /// Clears only the drag offset; Origin and Scale are kept.
        /// </summary>
        public void Reset()
        {
            _trTranslateMoving.X = 0;
            _trTranslateMoving.Y = 0;
            UpdateVisuals();
        }

        #region Update Operations

        #region Translate and Scale

        private static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ((SelectedElementsDrawingControl)depObj).UpdateTranslateTransform();
        }

        private void UpdateTranslateTransform()
        {
            _trTranslate.X = Origin.X;
            _trTranslate.Y = Origin.Y;
        }

        private static void ScaleChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ((SelectedElementsDrawingControl)depObj).UpdateScaleTransform();
        }

        private void UpdateScaleTransform()
        {
            // Inverse scaling: a Scale of 4 draws the elements at a quarter of their size.
            _trScale.ScaleX = 1 / Scale;
            _trScale.ScaleY = 1 / Scale;
        }

        #endregion

        #endregion

        #region Visual container overrides
        /// <summary>
        /// The visual tree sees exactly the visuals collected by UpdateVisuals, in the same order.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return elementList.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return elementList[index];
        }
        #endregion
    }
}
