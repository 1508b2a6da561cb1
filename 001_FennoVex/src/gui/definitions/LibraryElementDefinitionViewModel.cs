/*
 * Wraps an ElementDefinition, loaded from an XML file or passed in, for display in the library.
 * Both constructors compute the outline preview and the width and height texts once, in
 * CalculateOutline. The other properties forward the definition's fields or combine them into
 * display strings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Xml.Linq;
using FennoVex.elements;

namespace FennoVex.gui.definitions
{
	public class LibraryElementDefinitionViewModel : LibraryItemViewModel
	{
		private ElementDefinition _definition;
		private string _sWidth = "";
		private string _sHeight = "";
		private PointCollection _outline;

		public LibraryElementDefinitionViewModel(String file) {
			XDocument d = XDocument.Load(file);
			_definition = new ElementDefinition(d.Root);
			this.CalculateOutline();
		}

		public LibraryElementDefinitionViewModel(ElementDefinition def) {
			_definition = def;
			this.CalculateOutline();
		}

		public ElementDefinition ElementDefinition {
			get { return _definition; }
		}
		public override String Name {
			get { return _definition.Name; }
		}
		public String Manufacturer {
			get { return _definition.Manufacturer; }
		}
		public String FullName {
			get { return _definition.Manufacturer+" "+_definition.Name; }
		}
		public String ID {
			get { return _definition.ID; }
		}
		public String Width {
			get { return _sWidth; }
		}
		public String Height {
			get { return _sHeight; }
		}
		public String Dimensions {
			get { return _sWidth + " x " + _sHeight; }
		}
		public Color FillColor {
			get { return _definition.FillColor; }
		}
		public Color OutlineColor {
			get { return _definition.OutlineColor; }
		}
		public String ChannelCount {
			// Each universe offset counts as 512 channels, so a universe offset of 1 with a
			// channel offset of 10 shows "Channels: 522".
			get { return "Channels: "+(_definition.DefaultUniverseOffset*512+_definition.DefaultChannelOffset); }
		}
		public PointCollection Outline {
			get { return _outline; }
		}

		/// <summary>
		/// First it finds the outline's bounding box. Then it formats the box's width and height,
		/// picks a preview scale, and finally moves the points so the box's top-left corner is at
		/// (0, 0) before scaling them.
		/// </summary>
		private void CalculateOutline() {
			_outline = new PointCollection();
			double minX = Double.MaxValue;
			double minY = Double.MaxValue;
			double maxX = Double.MinValue;
			double maxY = Double.MinValue;
			foreach (Point p in _definition.OutlinePoints) {
				minX = Math.Min(minX, p.X);
				minY = Math.Min(minY, p.Y);
				maxX = Math.Max(maxX, p.X);
				maxY = Math.Max(maxY, p.Y);
			}
			double dX = maxX - minX;
			// The "#" format rounds to a whole number, so 123.6 becomes "124 mm". A zero extent
			// prints no digits and gives just " mm".
			_sWidth = dX.ToString("# mm");
			double dY = maxY - minY;
			_sHeight = dY.ToString("# mm");
			double scale = 1.0;
			// Very large elements are fitted to 100 pixels on their larger side.
			if (dX > 1000.0 && dX >= dY) {
				// For example, a 2000 by 500 outline gets a scale of 0.05, which makes it 100 by
				// 25 pixels.
				scale = 100.0/dX;
			} else if (dY > 1000.0) {
				// This branch also covers the case where dX is over 1000 but smaller than dY. For
				// example, 1500 by 1600 gets a scale of 100/1600.
				scale = 100.0/dY;
			} else {
				// Smaller ones grow slowly with the larger side, e.g. 200 mm gives 60 pixels.
				double sizePx = Math.Max(dX, dY)/20.0+50.0;
				// At a larger side of 1000 this formula gives 1000/20 + 50 = 100 pixels, the same
				// size the branches above produce, so the preview size has no jump at the
				// boundary.
				scale = sizePx/Math.Max(dX, dY);
			}
			foreach (Point p in _definition.OutlinePoints) {
				_outline.Add(new Point((p.X-minX)*scale, (p.Y-minY)*scale));
			}
		}
	}
}
