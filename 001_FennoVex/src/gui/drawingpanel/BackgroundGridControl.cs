/*
 * Paints the drawing panel's background: a dark gray fill, then optionally a tiled grid of 1-pixel
 * white dots, then a red cross at Origin. The dot spacing is GridSize divided by Scale, doubled
 * until it is at least 10 pixels. The tiles are shifted so that a dot lines up with Origin. A
 * change to Scale or GridSize rebuilds the whole grid brush. A change to Origin only moves the
 * translate transform that the current brush shares, so UpdateGridPosition depends on _transTl
 * being the transform attached to _brushGrid.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FennoVex.gui.drawingpanel
{
	class BackgroundGridControl : FrameworkElement
	{
		private readonly Brush BRUSH_BG = new SolidColorBrush(Color.FromRgb(51,51,51));
		private readonly Brush BRUSH_GRID_POINTS = (Brush) Brushes.White.GetAsFrozen();

		public static DependencyProperty ScaleProperty;
		public static DependencyProperty OriginProperty;
		public static DependencyProperty GridSizeProperty;
		public static readonly DependencyProperty IsGridVisibleProperty;

		public double Scale {
			get { return (double) GetValue(ScaleProperty); }
			set { SetValue(ScaleProperty,value); }
		}
		public Point Origin {
			get { return (Point) GetValue(OriginProperty); }
			set { SetValue(OriginProperty,value); }
		}
		public double GridSize {
			get { return (double) GetValue(GridSizeProperty); }
			set { SetValue(GridSizeProperty,value); }
		}
		public bool IsGridVisible {
			get { return (bool) GetValue(IsGridVisibleProperty); }
			set { SetValue(IsGridVisibleProperty, value); }
		}

		/// <summary>
		/// Each property is registered without metadata and then overridden for this type. The
		/// overrides supply the defaults (Scale 10, GridSize 100, visible true; Origin has no
		/// default and starts at 0,0), the change callbacks, and AffectsRender, so any change
		/// causes a repaint.
		/// </summary>
		static BackgroundGridControl() {
			ScaleProperty = DependencyProperty.Register("Scale",typeof(double),typeof(BackgroundGridControl));
			OriginProperty = DependencyProperty.Register("Origin",typeof(Point),typeof(BackgroundGridControl));
			GridSizeProperty = DependencyProperty.Register("GridSize",typeof(double),typeof(BackgroundGridControl));
			IsGridVisibleProperty = DependencyProperty.Register("IsGridVisible", typeof(bool),typeof(BackgroundGridControl));
			
			FrameworkPropertyMetadata md = new FrameworkPropertyMetadata(10.0,VisualPropertyChangedCB);
			md.AffectsRender = true;
			ScaleProperty.OverrideMetadata(typeof(BackgroundGridControl),md);
			md = new FrameworkPropertyMetadata(OriginChangedCB);
			md.AffectsRender = true;
			OriginProperty.OverrideMetadata(typeof(BackgroundGridControl),md);
			md = new FrameworkPropertyMetadata(100.0,VisualPropertyChangedCB);
			md.AffectsRender = true;
			GridSizeProperty.OverrideMetadata(typeof(BackgroundGridControl), md);
			md = new FrameworkPropertyMetadata(true);
			md.AffectsRender = true;
			IsGridVisibleProperty.OverrideMetadata(typeof(BackgroundGridControl),md);
		}

		/// <summary>
		/// The starting brush uses a fixed 10-pixel tile. That matches the defaults of 100 / 10,
		/// and Origin starts at (0, 0), so no offset is needed. _transTl already exists here
		/// because field initializers run before the constructor body.
		/// </summary>
		public BackgroundGridControl() {
			this.SnapsToDevicePixels = true;
			GeometryDrawing rectDC = new GeometryDrawing(BRUSH_GRID_POINTS, null,
					new RectangleGeometry(new Rect(0,0,1.0,1.0)));
			DrawingBrush db = new DrawingBrush(rectDC);
			db.Stretch = Stretch.None;
			db.TileMode = TileMode.Tile;
			db.ViewportUnits = BrushMappingMode.Absolute;
			db.Viewport = new Rect(0,0,10.0,10.0);
			db.AlignmentX = AlignmentX.Left;
			db.AlignmentY = AlignmentY.Top;
			db.Transform = _transTl;
			_brushGrid = db;
		}

		/// <summary>
		/// The order of the draw calls sets the stacking: the fill is at the bottom, the dots are
		/// drawn over it, and the origin cross is on top.
		/// </summary>
		protected override void OnRender(DrawingContext dc) {
			dc.DrawRectangle(BRUSH_BG, null, new Rect(0, 0, this.RenderSize.Width, this.RenderSize.Height));
			if (IsGridVisible)
			dc.DrawRectangle(_brushGrid, null, new Rect(0, 0, this.RenderSize.Width, this.RenderSize.Height));
			dc.DrawLine(new Pen(Brushes.Red,1.0), new Point(Origin.X, Origin.Y - 5.0), new Point(Origin.X, Origin.Y + 5.0));
			dc.DrawLine(new Pen(Brushes.Red, 1.0), new Point(Origin.X - 5.0, Origin.Y), new Point(Origin.X + 5.0, Origin.Y));
		}

		public static void VisualPropertyChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			((BackgroundGridControl) depObj).UpdateDrawingFields();
		}
		public static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			((BackgroundGridControl) depObj).UpdateGridPosition();
		}

		private void UpdateDrawingFields() {
			// Example: a GridSize of 100 at a Scale of 40 gives 2.5, which doubles to 5 and then
			// to 10, so dots are never closer than 10 pixels.
			double w = GridSize/Scale;
			while (w < 10.0) w *= 2.0;
			// Using Floor keeps the offset between 0 and w, even for a negative origin. For
			// example, an Origin.X of -7 with w = 10 gives cells = -1 and an offset of 3.
			double cells = Math.Floor(Origin.X/w);
			double offsetX = Origin.X-cells*w;
			cells = Math.Floor(Origin.Y/w);
			double offsetY = Origin.Y-cells*w;
			GeometryDrawing rectDC = new GeometryDrawing(new SolidColorBrush(Colors.White), null,
				new RectangleGeometry(new Rect(0, 0, 1.0, 1.0)));
			DrawingBrush db = new DrawingBrush(rectDC);
			db.Stretch = Stretch.None;
			db.TileMode = TileMode.Tile;
			db.ViewportUnits = BrushMappingMode.Absolute;
			db.Viewport = new Rect(0, 0, w, w);
			db.AlignmentX = AlignmentX.Left;
			db.AlignmentY = AlignmentY.Top;
			// A new transform is created together with the new brush. Later Origin changes modify
			// this transform, not the one from an earlier brush.
			_transTl = new TranslateTransform(offsetX-1,offsetY-1);
			db.Transform = _transTl;
			_brushGrid = db;
		}

		private void UpdateGridPosition() {
			double w = GridSize/Scale;
			while (w < 10.0) w *= 2.0;
			double cells = Math.Floor(Origin.X/w);
			double offsetX = Origin.X-cells*w;
			cells = Math.Floor(Origin.Y/w);
			double offsetY = Origin.Y-cells*w;
			// Changing the existing transform in place moves the dot tiles without building a new
			// brush.
			_transTl.X = offsetX-1;
			_transTl.Y = offsetY-1;
		}
 
		private Brush _brushGrid;
		private TranslateTransform _transTl = new TranslateTransform(0,0);
	}
}
