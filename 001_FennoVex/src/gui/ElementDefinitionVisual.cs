/*
 * Draws an element definition's outline as a red, unfilled 1-pixel path and always measures itself
 * at 100 by 100. Until a definition is set, it draws a placeholder figure made of crossing lines.
 * Setting the ElementDefinition property runs ElementDefinitionChanged, which rebuilds the stored
 * geometry from the definition's outline points. Because the property is registered with
 * AffectsRender, the next OnRender picks up the new geometry.
 */
using System.Windows;
using System.Windows.Media;
using FennoVex.elements;
namespace FennoVex.gui
{
	class ElementDefinitionVisual : FrameworkElement
	{
		/// <summary>
		/// The change callback rebuilds the outline, and AffectsRender schedules a redraw, so the
		/// new shape appears without any further call.
		/// </summary>
		public static DependencyProperty ElementDefinitionProperty = DependencyProperty.Register("ElementDefinition", typeof(ElementDefinition),
					typeof(ElementDefinitionVisual), new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender,new PropertyChangedCallback(ElementDefinitionChanged)));
		private StreamGeometry outline;

		public ElementDefinition ElementDefinition {
			get { return (ElementDefinition) GetValue(ElementDefinitionProperty); }
			set { SetValue(ElementDefinitionProperty, value); }

		}


		/// <summary>
		/// The placeholder's figure is not filled; the definition's outline built later is filled
		/// and closed.
		/// </summary>
		public ElementDefinitionVisual() {
			outline = new StreamGeometry();
			using (StreamGeometryContext sgc = outline.Open()) {
				sgc.BeginFigure(new Point(0, 0), false, true);
				sgc.LineTo(new Point(100, 100), true, false);
				sgc.LineTo(new Point(0, 100), true, false);
				sgc.LineTo(new Point(100, 0), true, false);
			}
		}

		protected override void OnRender(DrawingContext dc) {
			base.OnRender(dc);
			dc.DrawGeometry(null, new Pen(Brushes.Red, 1.0), outline);
		}

		/// <summary>
		/// The fixed size ignores both the available space and the outline's real extent.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize) {
			return new Size(100,100);
		}

		private static void ElementDefinitionChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args) {
				ElementDefinitionVisual edv = depObj as ElementDefinitionVisual;
				if (edv != null) {
					edv.updateOutline();
				}
		}

		private void updateOutline() {
			ElementDefinition def = (ElementDefinition) GetValue(ElementDefinitionProperty);
			// Clearing the definition keeps the last outline that was drawn.
			if (def == null) return;
			StreamGeometry new_outline = new StreamGeometry();
			// draw the outline
			using (StreamGeometryContext sgc = new_outline.Open()) {
				sgc.BeginFigure(def.OutlinePoints[0], true, true);
				for (int i = 1; i < def.OutlinePoints.Length; i++) {
					sgc.LineTo(def.OutlinePoints[i], true, false);
				}
			}
			//scale mm to 1/10mm
			new_outline.Transform = new ScaleTransform(0.1, 0.1);
			// The geometry is replaced rather than edited, so OnRender always sees a complete
			// figure.
			outline = new_outline;
		}
	}
}
