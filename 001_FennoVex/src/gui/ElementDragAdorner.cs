/*
 * Shows a translucent polygon of an element definition that follows the pointer during a drag. Its
 * only visual child is the polygon, whose points are the definition's outline divided by 10.
 * GetDesiredTransform places the polygon in three steps: it applies the zoom scale, then the
 * adorned element's transform, then a shift by the offsets minus the scaled anchor displacement.
 * Setting LeftOffset or TopOffset asks the adorner layer to update, and that update recomputes the
 * transform.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using FennoVex.elements;

namespace FennoVex.gui
{
	class ElementDragAdorner : Adorner
	{
		protected UIElement mChild;
		private double mLeftOffset;
		private double mTopOffset;
		private Vector mAnchorDisplacement;
		private ElementDefinition elemDefinition;

		public double LeftOffset
		{
			get { return mLeftOffset; }
			set { mLeftOffset = value; UpdatePosition(); }
		}

		public double TopOffset
		{
			get { return mTopOffset; }
			set { mTopOffset = value; UpdatePosition(); }
		}
		
		private double mScale = 10.0;
		/// <summary>
		/// With the default of 10 the zoom factor is 1. A Scale of 20 gives 10/20 = 0.5, so the
		/// polygon is drawn at half size.
		/// </summary>
		public double Scale {
			get { return mScale; }
			set {
				mScale = value;
				transScale.ScaleX = 10.0/value;
				transScale.ScaleY = 10.0/value;
			}
		}
		private ScaleTransform transScale = new ScaleTransform(1.0,1.0);

		public ElementDragAdorner(UIElement owner)
			: base(owner)
		{
			// With no definition there is no outline to show; an empty one is the single child.
			mChild = new Polygon();
		}

		/// <summary>
		/// The anchor displacement keeps the grab point under the pointer. With the constructor
		/// that takes only an owner, it stays zero.
		/// </summary>
		public ElementDragAdorner(UIElement owner, ElementDefinition edef)
			: base(owner)
		{
			elemDefinition = edef;
			mAnchorDisplacement = edef.AnchorDisplacement;
			Polygon poly = new Polygon();
			foreach (Point p in edef.OutlinePoints) {
				poly.Points.Add(new Point(p.X/10.0,p.Y/10.0));
			}
			poly.Fill = new SolidColorBrush(edef.FillColor);
			poly.Fill.Opacity = 0.6;
			poly.Stroke = new SolidColorBrush(edef.OutlineColor);
			poly.StrokeThickness = 1.0;
			mChild = poly;
		}

		#region implementing VisualChildrenCollection

		/// <summary>
		/// The index is ignored because VisualChildrenCount reports exactly one child.
		/// </summary>
		protected override Visual GetVisualChild(int index)
		{
			return mChild;
		}
		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		#endregion
		
		private void UpdatePosition()
		{
			// Until the adorner has been added to an adorner layer, changing an offset does not
			// reposition it.
			AdornerLayer adornerLayer = this.Parent as AdornerLayer;

			if (adornerLayer != null)
			{
				adornerLayer.Update(this.AdornedElement);
			}
		}

		protected override Size MeasureOverride(Size constraint)
		{
			mChild.Measure(constraint);
			return mChild.DesiredSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			mChild.Arrange(new Rect(mChild.DesiredSize));
			return finalSize;
		}

		/// <summary>
		/// Example: with offsets (300, 200), an anchor of (40, 60) and a Scale of 20, the final
		/// translation is (300 - 2, 200 - 3) = (298, 197).
		/// </summary>
		public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
		{
			GeneralTransformGroup result = new GeneralTransformGroup();
			result.Children.Add(transScale);
            result.Children.Add(base.GetDesiredTransform(transform));
			result.Children.Add(
					new TranslateTransform(mLeftOffset - mAnchorDisplacement.X/mScale,
					                       mTopOffset - mAnchorDisplacement.Y/mScale));
			return result;
		}
	}
}
