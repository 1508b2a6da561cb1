using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using FennoVex.helper;
using FennoVex.resolutions;
using ZensaTra.Patch;

namespace FennoVex.gui.drawingpanel
{
    /// <summary>
    /// The live view's mask, drawn in model units (LiveViewControl gives it the 1/Scale and Origin
    /// transform): opaque black over the selected source resolution with a hole at each pixel a LED
    /// samples, the screen twin of PixelPatchModel.CreatePatchMask.
    /// </summary>
    class LiveViewMaskControl : FrameworkElement
    {
        private PixelPatchModel _model;
        private Geometry _mask;

        public PixelPatchModel PixelPatchModel
        {
            set
            {
                _model = value;
                _model.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "SelectedSourceResolution" && IsVisible) UpdateMask();
                };
                UpdateMask();
            }
        }

        public void UpdateMask()
        {
            _mask = null;
            AbstractSourceResolution res = (_model != null) ? _model.SelectedSourceResolution : null;
            if (res != null)
            {
                // The group fills even-odd, so each pixel rectangle, added once, cuts a hole.
                GeometryGroup mask = new GeometryGroup();
                mask.Children.Add(new RectangleGeometry(CoordinateHelper.CalculateScreenRect(res, 1.0, new Point(0, 0))));
                HashSet<Rect> holes = new HashSet<Rect>();
                foreach (PatchedPixel pp in _model.GetPixelPatch(res, true))
                {
                    Rect hole = new Rect((pp.Position.X + res.TotalOffsetX - 0.5) * res.ScaleX,
                                         (pp.Position.Y + res.TotalOffsetY - 0.5) * res.ScaleY, res.ScaleX, res.ScaleY);
                    if (holes.Add(hole))
                        mask.Children.Add(new RectangleGeometry(hole));
                }
                mask.Freeze();
                _mask = mask;
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_mask != null)
                dc.DrawGeometry(Brushes.Black, null, _mask);
        }
    }
}
