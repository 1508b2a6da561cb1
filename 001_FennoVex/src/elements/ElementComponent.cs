/*
 * Defines the common contract for single elements and element groups, so that selecting, moving,
 * rotating, layer assignment, hit testing, XML output, copying and printing can handle both kinds
 * the same way.
 */
namespace FennoVex.elements {
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml;

    using helper;

    /// <summary>
    /// Gemeinsame Basis für einzelne Elemente und Elementgruppen.
    /// </summary>
    public abstract class ElementComponent {
        public abstract bool Selected { get; set; }

        public abstract Point Position { get; set; }

        public abstract double Rotation { get; set; }

        public abstract Layer Layer { get; set; }

        public abstract bool IsHit(Point p);

        public abstract bool IsWithin(Rect bounds);

        public abstract bool HasIntersection(Rect bounds);

        public abstract bool IsWithinRange(Point pt, int distance);

        public abstract void writeXML(XmlTextWriter writer);

        public abstract ElementComponent Copy();

        public abstract Rect PrintVisual(DrawingContext dc, PrintingOptions printOpts);

        /// <summary>
        /// In ElementGroup this yields the flattened leaf elements, including those of nested
        /// groups.
        /// </summary>
        public abstract IEnumerable<Element> Elements { get; }

        protected ElementComponent() {
        }
    }
}
