/*
 * Draws two fixed filled rectangles as two DrawingVisual children that share one
 * scale-then-translate transform group, so both always move and zoom together. The Origin and
 * Scale dependency properties feed that group through change callbacks. Until a property first
 * changes, its transform keeps its initial identity value.
 */
using System.Windows;
using System.Windows.Media;

using ZensaTra.Patch;

namespace FennoVex.gui.drawingpanel
{
  class BarViewControl2 : FrameworkElement
  {
    private TransformGroup _tg;
    private DrawingVisual _visBarHor;
    private DrawingVisual _visBarVer;

    private SolidColorBrush _brushBarVer = new SolidColorBrush(Colors.Red);
    private SolidColorBrush _brushBarHor = new SolidColorBrush(Colors.Blue);
    private ScaleTransform _trScale = new ScaleTransform(1.0, 1.0);
    private TranslateTransform _trTranslate = new TranslateTransform(0, 0);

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

    public static DependencyProperty OriginProperty;
    public static DependencyProperty ScaleProperty;

    /// <summary>
    /// Registers both properties and then overrides their metadata for this type, which attaches
    /// the change callbacks and marks both as affecting rendering.
    /// </summary>
    static BarViewControl2()
    {
      OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(BarViewControl2));

      ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(BarViewControl2));

      FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(ScaleChangedCB);
      metadata.AffectsRender = true;
      ScaleProperty.OverrideMetadata(typeof(BarViewControl2), metadata);

      metadata = new FrameworkPropertyMetadata(OriginChangedCB);
      metadata.AffectsRender = true;
      OriginProperty.OverrideMetadata(typeof(BarViewControl2), metadata);
    }

    public BarViewControl2()
    {
      ClipToBounds = true;

      // Scale comes before translate in the group, so Origin is applied in unscaled units. With
      // Scale 20 and Origin (100,50), the point (50,200) becomes (25,100) and then (125,150).
      _tg = new TransformGroup();
      _tg.Children.Add(_trScale);
      _tg.Children.Add(_trTranslate);

      _visBarHor = new DrawingVisual();
      _visBarHor.Transform = _tg;
      _visBarVer = new DrawingVisual();
      _visBarVer.Transform = _tg;

      UpdateVisuals();

      AddVisualChild(_visBarHor);
      AddLogicalChild(_visBarHor);

      AddVisualChild(_visBarVer);
      AddLogicalChild(_visBarVer);
    }

    /// <summary>
    /// RenderOpen replaces each visual's previous content. Each rectangle is drawn in local units
    /// before the shared transform is applied.
    /// </summary>
    void UpdateVisuals()
    {
      using (var dc = _visBarHor.RenderOpen())
      {
        dc.DrawRectangle(_brushBarHor, null, new Rect(0, 0, 50, 200));
      }

      //second visuals
      using (var dc = _visBarVer.RenderOpen())
      {
        dc.DrawRectangle(_brushBarVer, null, new Rect(0, 0, 5, 20));
      }
    }

    static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
    {
      ((BarViewControl2)depObj).UpdateTranslateTransform();
    }

    void UpdateTranslateTransform()
    {
      _trTranslate.X = Origin.X;
      _trTranslate.Y = Origin.Y;
    }

    static void ScaleChangedCB(DependencyObject depObj,
        DependencyPropertyChangedEventArgs eArgs)
    {
      var c = depObj as BarViewControl2;
      if (c != null)
      {
        c.UpdateScaleTransform();
      }
    }

    /// <summary>
    /// Zoom is inversely proportional to Scale. Scale 10 gives a factor of 1, and Scale 20 gives
    /// 0.5.
    /// </summary>
    void UpdateScaleTransform()
    {
      _trScale.ScaleX = 10.0 / Scale;
      _trScale.ScaleY = 10.0 / Scale;
    }

    protected override int VisualChildrenCount
    {
      get
      {
        return 2;
      }
    }

    /// <summary>
    /// The indices must stay in step with VisualChildrenCount of 2. Children render in index order,
    /// so the vertical bar is drawn over the horizontal one.
    /// </summary>
    protected override Visual GetVisualChild(int index)
    {
      switch (index)
      {
        case 0:
          return _visBarHor;
        case 1:
          return _visBarVer;
        default:
          return null;
      }
    }
  }
}
