/*
 * Bundles element components into one unit that moves, rotates, gets selected, prints and
 * serializes together. _components holds the direct children in insertion order, and _elements
 * holds a flattened list of leaf Elements, including those inside nested groups, which Layer and
 * Elements use. addComponent and Copy fill both lists, and _position tracks the smallest X and Y
 * of the added elements. The Position and Rotation setters push each change to the direct
 * children, and nested groups pass it on to their own children.
 */
namespace FennoVex.elements {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using helper;

    using ZensaTra.Patch;

    /// <summary>
    /// Erzeugt eine Gruppen von Elementen, 
    /// die als eine Einheit behandelt werden kann.
    /// </summary>
    internal class ElementGroup : ElementComponent {
        private double _rotation = 0.0;
        private bool _selected = false;
        private LinkedList<ElementComponent> _components;
        private LinkedList<Element> _elements;
        /// <summary>
        /// Reference point of the group: the smallest X and smallest Y over the added elements.
        /// Rotation also uses it as the pivot.
        /// </summary>
        private Point _position;

        public override Point Position {
            get { return _position; }
            set {
                // Only the offset is applied, so moving from (5,5) to (8,9) shifts every direct
                // child by (3,4).
                Vector diff = value - _position;
                foreach (ElementComponent c in _components) {
                    c.Position += diff;
                }
                _position = value;
            }
        }

        public override double Rotation {
            get { return _rotation; }
            set {
                // Only the change is applied: going from 10 to 30 rotates each child by 20 about
                // _position and keeps the children's layout relative to that pivot.
                double diff = value - _rotation;

                // Wichtig, Position muss für alle Komponenten entweder
                // vorher oder nachher aktualisiert werden.
                Vector posVec, posVecNew ,diffVec;
                foreach (ElementComponent c in _components) {
                    // Vektor vom alten Ursprung zur Komponente
                    posVec = c.Position - _position;

                    // Vektor rotieren
                    posVecNew = CoordinateHelper.RotateVector(posVec, diff);

                    // Differenz der Vektoren ist die Verschiebung
                    diffVec = posVecNew - posVec;

                    // Komponente um Verschiebung verlegen, dadurch Rotation
                    // um festen Punkt erreicht
                    c.Position += diffVec;
                    // Rotation kann setze werden
                    c.Rotation += diff;
                }
                _rotation = value;
            }
        }

        public override bool Selected {
            get { return _selected; }
            set { 
                _selected = value;
                foreach (ElementComponent c in _components) {
                    // Children take on the group's state, so a nested group also passes it to its
                    // own children.
                    c.Selected = _selected;
                }
            }
        }

        public override Layer Layer {
            get {
                // Returns the layer that all leaf elements share, or null when they differ or the
                // group has no elements. For example, layers A, A, B give null at the third
                // element.
                Layer l = null;
                foreach(Element el in _elements) {
                    if (l == null) l = el.Layer;
                    else
                        if (l != el.Layer) {
                            l = null;
                            break;
                        }
                }
                return l;
            }
            set {
                // Assigns the layer to every flattened leaf element, nested ones included, rather
                // than to the nested group objects.
                foreach(Element el in _elements) {
                    el.Layer = value;
                }
            }
        }

        public override IEnumerable<Element> Elements {
            get { return _elements; }
        }

        public IEnumerable<ElementComponent> Components {
            get { return _components; }
        }

        public ElementGroup() {
            _components = new LinkedList<ElementComponent>();
            _elements = new LinkedList<Element>();
        }

        /// <summary>
        /// An Element goes into both lists. For a group, its flattened elements are also added so
        /// that Layer and Elements see them. Any other component type is added only to _components
        /// and does not affect _position.
        /// </summary>
        public void addComponent(ElementComponent comp) {
            if (comp is Element) {
                _elements.AddLast((Element)comp);
                updatePos((Element)comp);
            } else if (comp is ElementGroup) {
                foreach (Element el in ((ElementGroup)comp).Elements) {
                    _elements.AddLast(el);
                    updatePos(el);
                }
            }
            _components.AddLast(comp);
        }

        public override bool IsHit(Point p) {
            foreach (ElementComponent comp in _components) {
                if (comp.IsHit(p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Every child must lie inside the bounds, so an empty group counts as within.
        /// </summary>
        public override bool IsWithin(Rect bounds) {
            foreach (ElementComponent comp in _components) {
                if (!comp.IsWithin(bounds)) return false;
            }
            return true;
        }

        public override bool HasIntersection(Rect bounds) {
            // Full containment is checked first, and after that one child touching the bounds is
            // enough. An empty group therefore returns true.
            if (IsWithin(bounds)) return true;
            foreach (ElementComponent comp in _components) {
                if (comp.HasIntersection(bounds)) return true;
            }
            return false;
        }

        public override bool IsWithinRange(Point pt, int distance) {
            foreach (ElementComponent comp in _components) {
                if (comp.IsWithinRange(pt, distance)) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after the element is appended, so Count is 1 only for the first one, which seeds
        /// _position. Later elements can only lower X or Y: (4,7) followed by (2,9) gives (2,7).
        /// </summary>
        private void updatePos(Element el) {
            // Position muss insofern korrigiert werden,
            // dass das Element ohne Rotation auf die Position
            // verweist. The first element gives the starting point.
            if (_elements.Count == 1) {
                _position = el.Position;
            }
            _position.X = Math.Min(_position.X, el.Position.X);
            _position.Y = Math.Min(_position.Y, el.Position.Y);
        }

        public override void writeXML(XmlTextWriter writer) {
            writer.WriteStartElement("ElementGroup");
            // XmlConvert writes the double independently of culture. The group's position is not
            // written, only the rotation and the nested components.
            writer.WriteAttributeString("Rotation",
                XmlConvert.ToString(_rotation));
            foreach (ElementComponent comp in _components) {
                comp.writeXML(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Builds a deep copy by copying each child and rebuilding _elements from those copies, so
        /// _elements refers to the copied children rather than the originals. _position is copied
        /// directly instead of being recomputed through addComponent.
        /// </summary>
        public override ElementComponent Copy() {
            ElementGroup newGroup = new ElementGroup();
            newGroup._rotation = this._rotation;
            newGroup._position = this._position;
            newGroup._selected = this._selected;
            ElementComponent compCopy;
            foreach (ElementComponent comp in _components) {
                compCopy = comp.Copy();
                newGroup._components.AddLast(compCopy);
                if (compCopy is Element) {
                    newGroup._elements.AddLast((Element)compCopy);
                } else if (compCopy is ElementGroup) {
                    foreach(Element el in ((ElementGroup)compCopy)._elements) {
                        newGroup._elements.AddLast(el);
                    }
                }
            }
            return newGroup;
        }

        public override Rect PrintVisual(DrawingContext dc, PrintingOptions printOpts) {
            // Because the rectangle starts as Rect.Empty, the first Union yields the first child's
            // rectangle. An empty group returns Rect.Empty.
            Rect r = Rect.Empty;
            foreach (var c in this.Components) {
                r.Union(c.PrintVisual(dc, printOpts));
            }
            return r;
        }
    }
}
