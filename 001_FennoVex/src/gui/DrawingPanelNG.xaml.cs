/*
 * Turns the mouse, the keys, drag-and-drop and routed commands on the drawing into calls on the
 * PixelPatchController, and keeps the view transform in the Scale and Origin dependency
 * properties. A left press with the select tool starts a small state machine: BeginDrag captures
 * the mouse and starts the border scroll timer, UpdateDrag turns Press into Move, Bar or Rubber
 * once the mouse passes the system drag distance, MouseUpHandler commits by mode, and CancelDrag
 * rolls the preview back. EndDrag clears _drag before it releases the capture, because
 * LostMouseCaptureHandler calls CancelDrag. Every input handler returns early until the
 * PixelPatchController setter has run. Dropped definitions are read from tagged text and inserted
 * at the nearest grid point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

using FennoVex.elements;
using FennoVex.enums;
using FennoVex.gui.drawingpanel;
using FennoVex.helper;

namespace FennoVex.gui
{
    /// <summary>
    /// The drawing: hosts the drawing controls of gui/drawingpanel, all given the same Scale (mm per
    /// pixel) and Origin (pixels), so screen = model / Scale + Origin. The panel takes the mouse,
    /// the keys, the drops and the edit commands and hands each to the PixelPatchController.
    /// </summary>
    public partial class DrawingPanelNG : UserControl
    {
        #region commands

        /// <summary>
        /// CommandCanExecute enables Group only while more than one component is selected, and
        /// Ungroup only while the selected component is an ElementGroup.
        /// </summary>
        public static readonly RoutedUICommand GroupCommand = new RoutedUICommand("Group", "Group", typeof(DrawingPanelNG));
        public static readonly RoutedUICommand UngroupCommand = new RoutedUICommand("Ungroup", "Ungroup", typeof(DrawingPanelNG));
        /// <summary>
        /// Enabled only while SelectedElement is set, because the dialog takes its default offset
        /// from that element.
        /// </summary>
        public static readonly RoutedUICommand InsertFurtherCommand = new RoutedUICommand("Insert Further Elements...", "InsertFurther", typeof(DrawingPanelNG));
        /// <summary>
        /// The parameter "duplicate" starts the dialog with Duplicate checked; "move" without.
        /// </summary>
        public static readonly RoutedUICommand DuplicateMoveCommand = new RoutedUICommand("Move / Duplicate...", "DuplicateMove", typeof(DrawingPanelNG));
        /// <summary>
        /// Rotate, OffsetAddress and ReplaceDefinition fall to the last branch of
        /// CommandCanExecute, so they are enabled whenever the selection is not empty.
        /// </summary>
        public static readonly RoutedUICommand RotateCommand = new RoutedUICommand("Rotate...", "Rotate", typeof(DrawingPanelNG));
        public static readonly RoutedUICommand OffsetAddressCommand = new RoutedUICommand("Offset Addresses...", "OffsetAddress", typeof(DrawingPanelNG));
        public static readonly RoutedUICommand ReplaceDefinitionCommand = new RoutedUICommand("Replace Definition...", "ReplaceDefinition", typeof(DrawingPanelNG));

        #endregion

        #region dependency properties

        /// <summary>
        /// The coerce callback clamps the value before it is stored, so reading Scale right after
        /// setting it may give a different number; ZoomAt and ZoomFit read it back on purpose, so
        /// the origin matches the clamped scale.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(DrawingPanelNG),
            new FrameworkPropertyMetadata(Constants.SCALE_DEFAULT, null, (d, v) => Math.Max(Constants.SCALE_MIN, Math.Min(Constants.SCALE_MAX, (double)v))));
        /// <summary>
        /// Until ZoomFit or a pan moves it, the model's zero point sits 50 pixels right of and
        /// below the drawing space's top left corner.
        /// </summary>
        public static readonly DependencyProperty OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(DrawingPanelNG),
            new FrameworkPropertyMetadata(new Point(50, 50)));
        /// <summary>
        /// The default grid is 50 mm; arrow keys, moves, bar drags and drops all snap to this
        /// value.
        /// </summary>
        public static readonly DependencyProperty GridSizeProperty = DependencyProperty.Register("GridSize", typeof(double), typeof(DrawingPanelNG),
            new FrameworkPropertyMetadata(50d, null, (d, v) => Math.Max(Constants.GRID_SIZE_MIN, Math.Min(Constants.GRID_SIZE_MAX, (double)v))));
        /// <summary>
        /// The change callback gets both the old and the new view, so OnViewChanged can pass them
        /// on to ViewChanged.
        /// </summary>
        public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View", typeof(DrawingView), typeof(DrawingPanelNG),
            new FrameworkPropertyMetadata(DrawingView.Select, (d, e) => ((DrawingPanelNG)d).OnViewChanged((DrawingView)e.OldValue, (DrawingView)e.NewValue)));
        /// <summary>
        /// Any tool change, including the one OnViewChanged makes, cancels a drag in progress; with
        /// no drag running the call does nothing.
        /// </summary>
        public static readonly DependencyProperty ToolProperty = DependencyProperty.Register("Tool", typeof(DrawingTool), typeof(DrawingPanelNG),
            new FrameworkPropertyMetadata(DrawingTool.Select, (d, e) => ((DrawingPanelNG)d).CancelDrag()));

        /// <summary>mm per screen pixel, within Constants.SCALE_MIN..SCALE_MAX</summary>
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>screen position of the model's zero point</summary>
        public Point Origin
        {
            get { return (Point)GetValue(OriginProperty); }
            set { SetValue(OriginProperty, value); }
        }

        /// <summary>grid distance in mm, within Constants.GRID_SIZE_MIN..GRID_SIZE_MAX</summary>
        public double GridSize
        {
            get { return (double)GetValue(GridSizeProperty); }
            set { SetValue(GridSizeProperty, value); }
        }

        public DrawingView View
        {
            get { return (DrawingView)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }

        public DrawingTool Tool
        {
            get { return (DrawingTool)GetValue(ToolProperty); }
            set { SetValue(ToolProperty, value); }
        }

        #endregion

        /// <summary>
        /// Raised at the end of OnViewChanged, after the drag is cancelled and the tool has been
        /// adjusted.
        /// </summary>
        public delegate void ViewChangedHandler(object sender, DrawingView oldView, DrawingView newView);
        public event ViewChangedHandler ViewChanged;

        /// <summary>
        /// Press is the undecided state between button down and the first move past the drag
        /// distance; it turns into Move, Bar or Rubber. Pan and Link start directly from
        /// MouseDownHandler.
        /// </summary>
        private enum DragMode { None, Press, Move, Rubber, Pan, Link, Bar }

        private PixelPatchController _controller;
        private PixelPatchModel _model;

        private DragMode _drag = DragMode.None;
        /// <summary>
        /// A drag only ends when this same button is released; other buttons are ignored until
        /// then.
        /// </summary>
        private MouseButton _dragButton;
        private Point _downScreen;
        /// <summary>
        /// The press point in model units, computed with the origin at press time. It stays fixed
        /// while the border timer scrolls, so a move or rubber band keeps growing as the view
        /// scrolls.
        /// </summary>
        private Point _downModel;
        /// <summary>
        /// Panning adds the screen distance from the press to this value, not to the current
        /// origin, so the pan does not build up errors.
        /// </summary>
        private Point _originDown;
        /// <summary>the component pressed on, null on empty space</summary>
        private ElementComponent _pressHit;
        /// <summary>a click without move on an already selected component selects it alone</summary>
        private bool _pressReselect;
        /// <summary>
        /// The grid-snapped model offset of the current move, previewed while dragging and
        /// committed on release when its length is not zero.
        /// </summary>
        private Vector _moveVector;
        /// <summary>
        /// The element that a Patch-tool link starts from; the link is only applied if the release
        /// lands on a different element.
        /// </summary>
        private Element _linkFrom;
        /// <summary>bar part pressed per axis: 0 none, 1 the bar (moves it), 2 its far edge (sizes it)</summary>
        private int _barX, _barY;
        /// <summary>
        /// Bar positions and sizes at press time, X from the vertical bar and Y from the horizontal
        /// one; DragBars adds the drag offset to these, so a zero offset restores them.
        /// </summary>
        private Vector _barStart0, _barSize0;
        private DispatcherTimer _scrollTimer;
        private ElementDragAdorner _dragAdorner;
        /// <summary>
        /// The element whose StatusText is shown as the tooltip in the Status view; comparing
        /// against it keeps the tooltip from being reset on every mouse move.
        /// </summary>
        private Element _tipElement;

        public DrawingPanelNG()
        {
            InitializeComponent();
            // Dragging near the border scrolls the view, also while the mouse stands still.
            _scrollTimer = new DispatcherTimer();
            // Each tick scrolls by at most one BorderStep, so this interval together with
            // MOVE_BORDER_SPEED_DIV sets the scroll speed.
            _scrollTimer.Interval = TimeSpan.FromMilliseconds(Constants.MOVE_BORDER_STEP);
            _scrollTimer.Tick += ScrollTick;
        }

        /// <summary>
        /// Hands the controller and its models to every drawing control; set once.
        /// </summary>
        public PixelPatchController PixelPatchController
        {
            // Without a getter, the panel can only read the controller through the field it stores
            // here.
            set
            {
                _controller = value;
                _model = value.Model;
                // The test bars bind to the PatchTestModel, which the bar drag in DragBars writes
                // to directly.
                _testBars.DataContext = value.PatchTestModel;
                _drawingSpace.DataContext = _model;
                _cbViewProperty.DataContext = value.StatusDiscoverModel;
                _resolutions.PixelPatchModel = _model;
                _elements.PixelPatchController = value;
                _links.PixelPatchController = value;
                _selected.PixelPatchController = value;
                _liveView.PixelPatchModel = _model;
                // The mask's holes follow the elements' edits while the Live view is shown.
                value.VisualsNeedUpdate += sender => { if (_liveView.IsVisible) _liveView._mask.UpdateMask(); };
            }
        }

        public LiveViewControl LiveView
        {
            get { return _liveView; }
        }

        public void LiveViewPlay()
        {
            _liveView.Play();
        }

        public void LiveViewPause()
        {
            _liveView.Pause();
        }

        #region zoom

        /// <summary>
        /// Fits all elements into the drawing space with a margin; an empty drawing gets the default
        /// scale. Before the first layout the fit waits for it.
        /// </summary>
        public void ZoomFit()
        {
            // ActualWidth and ActualHeight are zero until the first layout pass, and fitting
            // against zero would divide by zero.
            double w = _drawingSpace.ActualWidth;
            double h = _drawingSpace.ActualHeight;
            if (w == 0 || h == 0)
            {
                // Removing before adding keeps just one subscription, even if ZoomFit is called
                // several times before the first layout.
                _drawingSpace.SizeChanged -= FirstLayoutHandler;
                _drawingSpace.SizeChanged += FirstLayoutHandler;
                return;
            }
            // Union with Rect.Empty yields the other rectangle, so the first element's bounds
            // become the start of the union.
            Rect bounds = Rect.Empty;
            if (_model != null)
                foreach (ElementComponent ec in _model.Components)
                    foreach (Element el in ec.Elements)
                        bounds.Union(el.Bounds);
            if (bounds.IsEmpty)
            {
                Scale = Constants.SCALE_DEFAULT;
                return;
            }
            // The larger mm-per-pixel ratio decides, plus 10 percent of margin. For an 800x600
            // pixel space and bounds of 4000x1500 mm at (0,0): max(5, 2.5) * 1.1 gives 5.5 mm per
            // pixel.
            Scale = Math.Max(bounds.Width / w, bounds.Height / h) * 1.1;
            // Centres the bounds using the scale as read back after coercion. In the example: X =
            // 400 - 2000/5.5 ≈ 36.4 and Y = 300 - 750/5.5 ≈ 163.6 pixels.
            Origin = new Point(w / 2 - (bounds.X + bounds.Width / 2) / Scale, h / 2 - (bounds.Y + bounds.Height / 2) / Scale);
        }

        private void FirstLayoutHandler(object sender, SizeChangedEventArgs e)
        {
            _drawingSpace.SizeChanged -= FirstLayoutHandler;
            // Unsubscribing first makes the fit run only once, on the first size change; later
            // resizes keep the user's zoom.
            ZoomFit();
        }

        public void ZoomIn()
        {
            // Halving mm per pixel makes everything twice as large, centred on the middle of the
            // drawing space.
            ZoomAt(new Point(_drawingSpace.ActualWidth / 2, _drawingSpace.ActualHeight / 2), Scale / 2);
        }

        public void ZoomOut()
        {
            ZoomAt(new Point(_drawingSpace.ActualWidth / 2, _drawingSpace.ActualHeight / 2), Scale * 2);
        }

        /// <summary>
        /// Sets a new scale (clamped) keeping the model point under the screen point in place.
        /// </summary>
        private void ZoomAt(Point screen, double scale)
        {
            // Takes the model point under the screen point before the scale changes, then solves
            // screen = p / Scale + Origin for Origin. Example: screen (100,100), Origin (0,0),
            // Scale 2 gives p (200,200); a new scale of 1 gives Origin (-100,-100), and 200/1 -
            // 100 is again 100.
            Point p = ToModel(screen);
            Scale = scale;
            Origin = new Point(screen.X - p.X / Scale, screen.Y - p.Y / Scale);
        }

        private Point ToModel(Point screen)
        {
            // The inverse of ToScreen; the two must stay in step, or presses, drops and previews
            // land in the wrong place.
            return new Point((screen.X - Origin.X) * Scale, (screen.Y - Origin.Y) * Scale);
        }

        private Point ToScreen(Point model)
        {
            return new Point(model.X / Scale + Origin.X, model.Y / Scale + Origin.Y);
        }

        #endregion

        private void OnViewChanged(DrawingView oldView, DrawingView newView)
        {
            CancelDrag();
            // The link lines are shown only in the Patch view, and the live view and its bar only
            // in the Live view.
            _links.Visibility = (newView == DrawingView.Patch) ? Visibility.Visible : Visibility.Collapsed;
            _liveView.Visibility = _liveBar.Visibility = (newView == DrawingView.Live) ? Visibility.Visible : Visibility.Collapsed;
            _cbViewProperty.Visibility = (newView == DrawingView.Status) ? Visibility.Visible : Visibility.Collapsed;
            // Clearing both the tooltip and the remembered element means that coming back to
            // Status shows the tooltip again for the element under the mouse.
            _drawingSpace.ToolTip = null;
            _tipElement = null;
            // The Patch view links with the left button; leaving it gives the select tool back.
            if (newView == DrawingView.Patch)
                Tool = DrawingTool.Patch;
            else if (Tool == DrawingTool.Patch)
                Tool = DrawingTool.Select;
            if (ViewChanged != null)
                ViewChanged(this, oldView, newView);
        }

        #region mouse and keys

        private void MouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            // Taking the focus lets KeyDownHandler get the arrow keys and Escape after a click.
            Focus();
            // A press of a second button during a drag is ignored, so the drag in progress keeps
            // its own button.
            if (_controller == null || _drag != DragMode.None)
                return;
            Point s = e.GetPosition(_drawingSpace);
            Point p = ToModel(s);
            // && binds tighter than ||, so the middle button always pans, and the left button pans
            // only with the Hand tool.
            if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Left && Tool == DrawingTool.Hand)
            {
                BeginDrag(DragMode.Pan, s, e.ChangedButton);
            }
            else if (e.ChangedButton != MouseButton.Left || View == DrawingView.Live)
            {
                return;
            }
            else if (Tool == DrawingTool.ZoomIn)
            {
                // A left click with ZoomIn halves the scale at the mouse; a right click with the
                // same tool doubles it on release.
                ZoomAt(s, Scale / 2);
            }
            else if (Tool == DrawingTool.Patch)
            {
                // A press on empty space with the Patch tool starts no drag.
                _linkFrom = _model.GetElementAt(p);
                if (_linkFrom != null)
                {
                    // The rubber link line runs from the source element's last LED to the mouse.
                    _link.StartPoint = _linkFrom.LastLEDPosition;
                    _link.EndPoint = p;
                    _link.Visibility = Visibility.Visible;
                    BeginDrag(DragMode.Link, s, e.ChangedButton);
                }
            }
            else
            {
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                // When components overlap, the first one in Components order that reports a hit
                // wins.
                ElementComponent hit = _model.Components.FirstOrDefault(c => c.IsHit(p));
                _pressReselect = false;
                _barX = _barY = 0;
                if (hit != null)
                {
                    // Ctrl+Alt removes the component from the selection and starts no drag, so the
                    // release that follows finds _drag at None.
                    if (ctrl && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                    {
                        _controller.RemoveFromSelection(hit);
                        return;
                    }
                    // Ctrl adds to the selection, a plain press on an unselected component selects
                    // it alone, and a press on an already selected one keeps the selection so a
                    // drag can move all of it.
                    if (ctrl)
                        _controller.AddToSelection(hit);
                    else if (!hit.Selected)
                        _controller.Select(hit);
                    else
                        _pressReselect = true;
                }
                else if (_controller.PatchTestModel.Running)
                {
                    // While the patch test runs, empty space inside a test bar drags that bar.
                    PatchTestModel test = _controller.PatchTestModel;
                    // X holds the vertical bar and Y the horizontal one, matching the axis each
                    // bar is dragged along.
                    _barStart0 = new Vector(test.VerticalBarStart, test.HorizontalBarStart);
                    _barSize0 = new Vector(test.VerticalBarSize, test.HorizontalBarSize);
                    _barX = BarPart(p.X, _barStart0.X, _barSize0.X);
                    _barY = BarPart(p.Y, _barStart0.Y, _barSize0.Y);
                }
                // Every left press with the select tool becomes a Press, whether or not it hit
                // something; the first real move decides what the drag is.
                _pressHit = hit;
                BeginDrag(DragMode.Press, s, e.ChangedButton);
            }
            e.Handled = true;
        }

        /// <summary>1 inside the bar, 2 within 4 pixels of its far edge, else 0</summary>
        private int BarPart(double v, double start, double size)
        {
            // The 4 pixels become mm through Scale, and the edge test comes first, so near the far
            // edge sizing wins over moving. Example: start 100, size 200, Scale 2: v from 292 to
            // 308 gives 2, v from 100 below 292 gives 1, v 310 gives 0.
            if (Math.Abs(v - (start + size)) <= 4 * Scale)
                return 2;
            return (v >= start && v <= start + size) ? 1 : 0;
        }

        private void BeginDrag(DragMode mode, Point screen, MouseButton button)
        {
            _drag = mode;
            _dragButton = button;
            _downScreen = screen;
            _downModel = ToModel(screen);
            _originDown = Origin;
            _moveVector = new Vector(0, 0);
            // The capture keeps mouse moves and the release coming after the mouse leaves the
            // drawing space.
            _drawingSpace.CaptureMouse();
            // Pan does not scroll at the border, because the view already follows the mouse.
            if (mode != DragMode.Pan)
                _scrollTimer.Start();
        }

        private void MouseMoveHandler(object sender, MouseEventArgs e)
        {
            Point s = e.GetPosition(_drawingSpace);
            if (_drag != DragMode.None)
            {
                // During a drag, no tooltip update happens, in any view.
                UpdateDrag(s);
            }
            else if (View == DrawingView.Status && _model != null)
            {
                // The tooltip follows the element under the mouse.
                Element el = _model.GetElementAt(ToModel(s));
                if (el != _tipElement)
                {
                    _tipElement = el;
                    _drawingSpace.ToolTip = (el != null) ? el.StatusText : null;
                }
            }
        }

        private void UpdateDrag(Point s)
        {
            Point p = ToModel(s);
            switch (_drag)
            {
                case DragMode.Press:
                    // The threshold is in screen pixels, so a short press never moves anything, at
                    // any zoom.
                    if (Math.Abs(s.X - _downScreen.X) < SystemParameters.MinimumHorizontalDragDistance &&
                        Math.Abs(s.Y - _downScreen.Y) < SystemParameters.MinimumVerticalDragDistance)
                        return;
                    if (_pressHit != null)
                        _drag = DragMode.Move;
                    else if (_barX != 0 || _barY != 0)
                        _drag = DragMode.Bar;
                    else
                    {
                        _drag = DragMode.Rubber;
                        _selection.Visibility = Visibility.Visible;
                    }
                    // The call again runs the first update in the new mode, so the preview appears
                    // on the same mouse move.
                    UpdateDrag(s);
                    break;
                case DragMode.Move:
                    // The move snaps to the grid; the patch test follows it live.
                    _moveVector = CoordinateHelper.roundToInterval(p - _downModel, GridSize);
                    // The preview control works in screen pixels, so the model offset is divided
                    // by the mm-per-pixel scale.
                    _selected.SelectionMoveVector = _moveVector / Scale;
                    _model.NotifySelectionMoved(_moveVector);
                    break;
                case DragMode.Rubber:
                    // A Rect built from two points is normalised, so a rubber band can be dragged
                    // in any direction.
                    _selection.SelectionRect = new Rect(_downModel, p);
                    break;
                case DragMode.Link:
                    _link.EndPoint = p;
                    break;
                case DragMode.Pan:
                    // Uses the screen distance from the press point, so the model point under the
                    // mouse stays under it.
                    Origin = _originDown + (s - _downScreen);
                    break;
                case DragMode.Bar:
                    DragBars(CoordinateHelper.roundToInterval(p - _downModel, GridSize));
                    break;
            }
        }

        private void DragBars(Vector v)
        {
            PatchTestModel test = _controller.PatchTestModel;
            // A value of 1 moves the start; 2 sizes the bar only while the result stays positive,
            // so dragging the edge past the start keeps the last positive size.
            if (_barY == 1)
                test.HorizontalBarStart = _barStart0.Y + v.Y;
            else if (_barY == 2 && _barSize0.Y + v.Y > 0)
                test.HorizontalBarSize = _barSize0.Y + v.Y;
            if (_barX == 1)
                test.VerticalBarStart = _barStart0.X + v.X;
            else if (_barX == 2 && _barSize0.X + v.X > 0)
                test.VerticalBarSize = _barSize0.X + v.X;
        }

        private void ScrollTick(object sender, EventArgs e)
        {
            // Reads the mouse directly, because the timer also fires when no mouse event arrives.
            Point s = Mouse.GetPosition(_drawingSpace);
            Vector v = new Vector(BorderStep(s.X, _drawingSpace.ActualWidth), BorderStep(s.Y, _drawingSpace.ActualHeight));
            // Press is left out, since a press not yet turned into a drag must not scroll the
            // view.
            if (_drag != DragMode.None && _drag != DragMode.Press && v.Length > 0)
            {
                // Adding the step moves the content, and UpdateDrag then recomputes the preview
                // for the same mouse pixel, which now lies over another model point.
                Origin = Origin + v;
                UpdateDrag(s);
            }
        }

        /// <summary>the faster, the deeper the mouse is in (or beyond) the border zone</summary>
        private static double BorderStep(double pos, double size)
        {
            // Inside the left or top border zone the step is positive; beyond the edge it keeps
            // growing, e.g. 10 pixels outside gives (MOVE_BORDER_SIZE + 10) /
            // MOVE_BORDER_SPEED_DIV.
            if (pos < Constants.MOVE_BORDER_SIZE)
                return (Constants.MOVE_BORDER_SIZE - pos) / Constants.MOVE_BORDER_SPEED_DIV;
            // Near the right or bottom edge the result is negative, so the content moves the other
            // way.
            if (pos > size - Constants.MOVE_BORDER_SIZE)
                return (size - Constants.MOVE_BORDER_SIZE - pos) / Constants.MOVE_BORDER_SPEED_DIV;
            return 0;
        }

        private void MouseUpHandler(object sender, MouseButtonEventArgs e)
        {
            if (_controller == null)
                return;
            Point p = ToModel(e.GetPosition(_drawingSpace));
            if (_drag == DragMode.None && e.ChangedButton == MouseButton.Right)
            {
                // Other tools than select use the right button themselves, without context menu.
                if (Tool == DrawingTool.ZoomIn)
                    ZoomAt(e.GetPosition(_drawingSpace), Scale * 2);
                else if (Tool == DrawingTool.Patch && View != DrawingView.Live)
                    FixPatch(_model.GetElementAt(p));
                // With the select tool the right release stays unhandled and goes on to the rest
                // of the element tree.
                e.Handled = Tool != DrawingTool.Select;
                return;
            }
            // A drag ends with the release of the button that began it.
            if (_drag == DragMode.None || e.ChangedButton != _dragButton)
                return;
            // The mode is saved first, because EndDrag resets _drag.
            DragMode drag = _drag;
            EndDrag();
            e.Handled = true;
            switch (drag)
            {
                case DragMode.Press:
                    // A click on empty space clears the selection unless Ctrl is held; a bar drag
                    // has no case, since DragBars already wrote the bars live.
                    if (_pressHit == null && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                        _controller.ClearSelection();
                    else if (_pressReselect)
                        _controller.Select(_pressHit);
                    break;
                case DragMode.Move:
                    // The preview is cleared, the move is committed as one controller call, and
                    // then the zero vector tells the patch test that the live offset is gone.
                    _selected.Reset();
                    if (_moveVector.Length > 0)
                        _controller.MoveSelection(_moveVector);
                    _model.NotifySelectionMoved(new Vector(0, 0));
                    break;
                case DragMode.Rubber:
                    Rect r = new Rect(_downModel, p);
                    // Only components fully within the rectangle are taken, as decided by
                    // IsWithin; with Ctrl they are added to the current selection.
                    LinkedList<ElementComponent> within = new LinkedList<ElementComponent>(_model.Components.Where(c => c.IsWithin(r)));
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        _controller.AddToSelection(within);
                    else
                        _controller.Select(within);
                    break;
                case DragMode.Link:
                    Element to = _model.GetElementAt(p);
                    // Releasing on empty space, on the start element, or on an element already in
                    // the start element's chain makes no link.
                    if (to != null && to != _linkFrom && !ChainReaches(_linkFrom, to))
                        _controller.SetRelativeAddress(to, _linkFrom);
                    break;
            }
        }

        /// <summary>
        /// True when the element's predecessor chain already reaches the target, so that linking
        /// the target behind it would make the chain a loop.
        /// </summary>
        private static bool ChainReaches(Element el, Element target)
        {
            // Walks from el through each Predecessor until the chain ends with null.
            for (Element e = el; e != null; e = e.Predecessor)
                if (e == target)
                    return true;
            return false;
        }

        private void FixPatch(Element el)
        {
            // A right click on empty space opens no dialog.
            if (el == null)
                return;
            FixPatchDialog dlg = new FixPatchDialog();
            // The dialog starts with the model's next free universe; the channel is whatever the
            // dialog gives by default.
            dlg.Universe = _model.GetNextFreeUniverse();
            PlaceAtMouse(dlg);
            if (dlg.ShowDialog() == true)
                _controller.SetFixedAddress(el, dlg.Universe, dlg.Channel);
        }

        private void MouseWheelHandler(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Wheel up divides the scale by 1.25, which zooms in around the mouse; without
                // Ctrl the event is left to scroll other controls.
                ZoomAt(e.GetPosition(_drawingSpace), (e.Delta > 0) ? Scale / 1.25 : Scale * 1.25);
                e.Handled = true;
            }
        }

        private void LostMouseCaptureHandler(object sender, MouseEventArgs e)
        {
            // Losing the capture, for example to another window, ends the drag as a cancel; during
            // EndDrag this finds _drag already at None.
            CancelDrag();
        }

        /// <summary>
        /// Ends a drag without committing it: a move, a bar drag and a rubber band are undone.
        /// </summary>
        private void CancelDrag()
        {
            DragMode drag = _drag;
            EndDrag();
            // A pan is not undone, and the origin stays where it was dragged; a rubber band and a
            // link are only hidden by EndDrag.
            if (drag == DragMode.Move)
            {
                _selected.Reset();
                _model.NotifySelectionMoved(new Vector(0, 0));
            }
            else if (drag == DragMode.Bar)
            {
                // A zero offset writes back the start and size saved at the press.
                DragBars(new Vector(0, 0));
            }
        }

        private void EndDrag()
        {
            if (_drag == DragMode.None)
                return;
            // The mode is cleared first, so the capture loss below cancels nothing.
            _drag = DragMode.None;
            // The timer is stopped so no later tick scrolls or updates a drag that has ended.
            _scrollTimer.Stop();
            _selection.Visibility = Visibility.Collapsed;
            _link.Reset();
            _drawingSpace.ReleaseMouseCapture();
        }

        private void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (_controller == null)
                return;
            Vector v = new Vector(0, 0);
            switch (e.Key)
            {
                case Key.Escape:
                    CancelDrag();
                    e.Handled = true;
                    return;
                // Each arrow key moves by one grid step in model units, independent of the zoom.
                case Key.Left: v.X = -GridSize; break;
                case Key.Right: v.X = GridSize; break;
                case Key.Up: v.Y = -GridSize; break;
                case Key.Down: v.Y = GridSize; break;
                default: return;
            }
            // The move is skipped during a drag, but the key is still marked handled, so arrows
            // never reach the parent's scrolling.
            if (_drag == DragMode.None && !_model.IsSelectionEmpty)
                _controller.MoveSelection(v);
            e.Handled = true;
        }

        #endregion

        #region drag and drop of element definitions

        /// <summary>
        /// Reads the dragged definition: "#LBRY#"+id from the library tree, "#USED#"+id from the list
        /// of used definitions; null for any other data.
        /// </summary>
        private ElementDefinition DropDefinition(IDataObject data, out string id, out bool fromLibrary)
        {
            // The definition is carried as plain text; any other payload gives null text and no
            // drop.
            string text = data.GetDataPresent(DataFormats.Text) ? data.GetData(DataFormats.Text) as string : null;
            // Both tags are six characters long, so a text of six characters or fewer has no id.
            // Example: "#LBRY#spot" gives the id "spot" and fromLibrary true.
            id = (text != null && text.Length > 6) ? text.Substring(6) : null;
            fromLibrary = text != null && text.StartsWith("#LBRY#");
            if (id == null || _model == null)
                return null;
            if (fromLibrary)
                return _model.ElementLibrary.Contains(id) ? _model.ElementLibrary[id] : null;
            // Text without either tag gets its id cut all the same, but finds no definition here
            // and returns null.
            if (text.StartsWith("#USED#") && _model.UsedDefinitions.ContainsKey(id))
                return _model.UsedDefinitions[id].ElementDefinition;
            return null;
        }

        private void DragOverHandler(object sender, DragEventArgs e)
        {
            string id;
            bool fromLibrary;
            ElementDefinition def = DropDefinition(e.Data, out id, out fromLibrary);
            // Only a known definition shows the Move effect; anything else is refused.
            e.Effects = (def != null) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (def == null)
                return;
            // The adorner is built once per drag-over sequence, and its scale is taken at
            // creation.
            if (_dragAdorner == null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(_drawingSpace);
                // Without an adorner layer, the drop still works; only the preview is missing.
                if (layer == null)
                    return;
                _dragAdorner = new ElementDragAdorner(_drawingSpace, def);
                _dragAdorner.Scale = Scale;
                _dragAdorner.IsHitTestVisible = false;
                layer.Add(_dragAdorner);
            }
            // The preview sits where the drop will put the element: on the nearest grid point.
            Point s = ToScreen(CoordinateHelper.findNearestGridPoint(ToModel(e.GetPosition(_drawingSpace)), GridSize));
            _dragAdorner.LeftOffset = s.X;
            _dragAdorner.TopOffset = s.Y;
        }

        private void DragLeaveHandler(object sender, DragEventArgs e)
        {
            RemoveDragAdorner();
        }

        private void DropHandler(object sender, DragEventArgs e)
        {
            // The preview is removed before any check, so even a refused drop leaves no adorner.
            RemoveDragAdorner();
            string id;
            bool fromLibrary;
            ElementDefinition def = DropDefinition(e.Data, out id, out fromLibrary);
            if (def == null || _controller == null)
                return;
            // A library definition that differs from the one this patch uses replaces it only
            // when the user agrees.
            bool update = false;
            // The question comes only for a library drop whose id this patch already uses with a
            // different definition; a drop from the used list never asks.
            if (fromLibrary && _model.UsedDefinitions.ContainsKey(id) && def.Differs(_model.UsedDefinitions[id].ElementDefinition))
            {
                update = MessageBox.Show(Window.GetWindow(this), "The library's definition of '" + def.Name + "' differs from the one used in this patch.\nUpdate all elements of this type to the library's definition?",
                    "Element Definition", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
            Point p = CoordinateHelper.findNearestGridPoint(ToModel(e.GetPosition(_drawingSpace)), GridSize);
            // The controller gets the id, not the definition, and update tells it whether to take
            // the library version for all elements of that type.
            _controller.InsertElement(id, p, update);
            e.Handled = true;
        }

        private void RemoveDragAdorner()
        {
            // Setting the field to null lets the next drag over build a fresh adorner.
            if (_dragAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(_drawingSpace);
                if (layer != null)
                    layer.Remove(_dragAdorner);
                _dragAdorner = null;
            }
        }

        #endregion

        #region commands

        private void CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Without a controller, CanExecute keeps its default false, which disables every
            // command routed here.
            if (_controller == null)
                return;
            ICommand cmd = e.Command;
            // Paste depends on the clipboard holding data under the application's own format id.
            if (cmd == ApplicationCommands.Paste)
                e.CanExecute = Clipboard.ContainsData(Constants.CLIPBOARD_ID);
            else if (cmd == ApplicationCommands.Undo)
                e.CanExecute = _controller.IsUndoAvailable;
            else if (cmd == ApplicationCommands.Redo)
                e.CanExecute = _controller.IsRedoAvailable;
            else if (cmd == ApplicationCommands.SelectAll)
                e.CanExecute = true;
            else if (cmd == GroupCommand)
                e.CanExecute = _model.SelectionCount > 1;
            else if (cmd == UngroupCommand)
                e.CanExecute = _model.SelectedComponent is ElementGroup;
            else if (cmd == InsertFurtherCommand)
                e.CanExecute = _model.SelectedElement != null;
            else
                e.CanExecute = !_model.IsSelectionEmpty;
        }

        private void CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ICommand cmd = e.Command;
            if (cmd == ApplicationCommands.Cut)
                _controller.ClipboardCut();
            else if (cmd == ApplicationCommands.Copy)
                _controller.ClipboardCopy();
            else if (cmd == ApplicationCommands.Paste)
                _controller.ClipboardPaste();
            else if (cmd == ApplicationCommands.Delete)
                _controller.DeleteSelected();
            else if (cmd == ApplicationCommands.Undo)
                _controller.Undo();
            else if (cmd == ApplicationCommands.Redo)
                _controller.Redo();
            else if (cmd == ApplicationCommands.SelectAll)
                _controller.SelectAll();
            else if (cmd == GroupCommand)
                _controller.Group();
            else if (cmd == UngroupCommand)
                _controller.Ungroup();
            else if (cmd == InsertFurtherCommand)
            {
                InsertFurtherElementsDialog dlg = new InsertFurtherElementsDialog();
                dlg.Owner = Window.GetWindow(this);
                // The dialog takes its default spacing from the single selected element, which
                // CommandCanExecute requires.
                dlg.DefaultOffset = _model.SelectedElement.DefaultPositionOffset;
                if (dlg.ShowDialog() == true)
                    _controller.InsertFurtherElements(dlg.NumberX, dlg.NumberY, dlg.Displacement, dlg.AddressingDirection,
                        dlg.AlternateAddressing, dlg.RestartAfterFixturesCount, dlg.RestartAtNewLineCol);
            }
            else if (cmd == DuplicateMoveCommand)
            {
                DuplicateMoveDialog dlg = new DuplicateMoveDialog();
                // Any parameter other than the string "duplicate", null included, opens the dialog
                // for moving.
                dlg.Duplicate = "duplicate".Equals(e.Parameter);
                PlaceAtMouse(dlg);
                // The controller gets the dialog's move distances and whether to keep the
                // originals.
                if (dlg.ShowDialog() == true)
                    _controller.MoveSelected(dlg.MoveX, dlg.MoveY, dlg.Duplicate);
            }
            else if (cmd == RotateCommand)
            {
                RotateDialog dlg = new RotateDialog();
                dlg.Owner = Window.GetWindow(this);
                if (dlg.ShowDialog() == true)
                    _controller.Rotate(dlg.Rotation);
            }
            else if (cmd == OffsetAddressCommand)
            {
                OffsetAddressDialog dlg = new OffsetAddressDialog();
                PlaceAtMouse(dlg);
                if (dlg.ShowDialog() == true)
                    _controller.SelectionOffsetAddress(dlg.DeltaUniverse, dlg.DeltaChannel);
            }
            else if (cmd == ReplaceDefinitionCommand)
            {
                Window1 wnd = Window.GetWindow(this) as Window1;
                // The element library is offered only when the host window is a Window1; otherwise
                // the dialog gets null for it.
                SelectElementDefinitionDialog dlg = new SelectElementDefinitionDialog(_model.UsedDefinitions, (wnd != null) ? wnd._elemLib : null);
                dlg.Owner = wnd;
                if (dlg.ShowDialog() == true)
                    _controller.ReplaceSelectedElements(dlg.SelectedElement);
            }
        }

        /// <summary>
        /// Opens the dialog at the mouse; the small dialogs then lift themselves above that point.
        /// </summary>
        private void PlaceAtMouse(Window dlg)
        {
            dlg.Owner = Window.GetWindow(this);
            // PointToScreen gives device pixels, while Window.Left and Top take device-independent
            // units, so the transform below converts them; at 150 percent scaling, device pixel
            // 300 becomes 200.
            Point pt = PointToScreen(Mouse.GetPosition(this));
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null)
                pt = source.CompositionTarget.TransformFromDevice.Transform(pt);
            // Manual placement is needed, or the window would ignore Left and Top and use its own
            // startup position.
            dlg.WindowStartupLocation = WindowStartupLocation.Manual;
            dlg.Left = pt.X;
            dlg.Top = pt.Y;
        }

        #endregion
    }
}
