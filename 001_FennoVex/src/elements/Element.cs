/*
 * Models one placed element on a layout. It holds the element's position, rotation, outline
 * geometry, colours, status display and universe/start address, and reads its shape, LED
 * positions, default offsets and default colours from a shared ElementDefinition. Setting Position
 * or Rotation rebuilds the frozen outline through UpdateOutline, which also drops the two visuals
 * that Drawing builds lazily. Fill colour, status and address state all paint into one three-stop
 * gradient brush: the outer stops show the fill or status colour, and the middle stop marks
 * address validity. In Relative mode, Universe and StartAddress are derived from the predecessor
 * chain, and StartAddress stays cached until InvalidateAddress or a predecessor change raises the
 * flag again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;

using ZensaTra.GuiComponents.Helper;

using FennoVex.enums;
using FennoVex.helper;

namespace FennoVex.elements
{
    public class Element : ElementComponent
    {
        /// <summary>
        /// Grey stands for a status that is active but has not reported a colour; setting
        /// StatusActive to false restores it together with the "not found" text.
        /// </summary>
        private static readonly Color DEFAULT_STATE_COLOR = Colors.Gray;

        #region Private variables

        private ElementDefinition _elementDefinition = null;
        private bool _selected = false;
        private double _rotAngle = 0;
        private StreamGeometry _outline = null;
        private Layer _layer = null;
        private string _name = null;
        private Point _pos;

        /// <summary>
        /// In Fixed mode, _universe and _startAddress are the address itself. In Relative mode both
        /// are computed from _predecessor, and _universe is used only while no predecessor is set.
        /// </summary>
        private AddressingModes _addrMode = AddressingModes.Fixed;
        private Element _predecessor = null;
        private int _universe = 0;

        /// <summary>
        /// Starts true, so the first StartAddress read in Relative mode with a predecessor computes
        /// the value; the getter clears it once it has computed.
        /// </summary>
        private bool _addressInvalidated = true;
        private int _startAddress = 1;

        /// <summary>
        /// One-element array holding this element, returned by Elements so that callers enumerating
        /// a component's elements get this element.
        /// </summary>
        private Element[] _selfAsList = null;

        /// <summary>
        /// Per-element colour overrides; null means the definition's colour is used, and only
        /// non-null overrides are written by writeXML.
        /// </summary>
        private Color? _fillColor = null;
        private Color? _outlineColor = null;
        private Color? _ledColor = null;

        /// <summary>
        /// A three-stop LinearGradientBrush built in the constructor and edited in place by every
        /// setter that changes colours, so each of them casts it to GradientBrush and indexes stops
        /// 0 to 2.
        /// </summary>
        private Brush _brFill = null;

        private AddressStates _addressState = AddressStates.Unknown;
        private InvalidAddress.InvalidReasons _invalidAddressReason;

        private bool _statusActive = false;
        private Color _statusColor = DEFAULT_STATE_COLOR;
        private String _statusText = "not found";

        /// <summary>
        /// Lazily built visuals for the unselected and the selected look; UpdateOutline sets both
        /// back to null.
        /// </summary>
        private DrawingVisual _cached = null;
        private DrawingVisual _cachedSelected = null;

        #endregion

        public String ElementType
        {
            get { return _elementDefinition.ID; }
        }

        public StreamGeometry Outline
        {
            get { return _outline; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        
        public override Point Position
        {
            get { return _pos; }
            set
            {
                _pos = value;
                UpdateOutline();
            }
        }

        public override bool Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        public override double Rotation
        {
            get { return _rotAngle; }
            set
            {
                // Wraps the angle into [0, 360): -90 becomes 270 and 725 becomes 5, so the rest of
                // the class can treat any value above zero as rotated.
                double r = value;
                while (r >= 360d)
                    r -= 360d;

                while (r < 0d)
                    r += 360d;

                _rotAngle = r;
                UpdateOutline();
            }
        }
        
        public Vector AnchorDisplacement
        {
            get { return _elementDefinition.AnchorDisplacement; }
        }

        public Vector DefaultPositionOffset
        {
            get { return _elementDefinition.DefaultPositionOffset; }
        }

        public Rect Bounds
        {
            get { return Outline.Bounds; }
        }

        public override Layer Layer
        {
            get { return _layer; }
            set { _layer = value; }
        }

        public String TypeManufacturer
        {
            get { return _elementDefinition.Manufacturer; }
        }

        public String TypeName
        {
            get { return _elementDefinition.Name; }
        }

        public override IEnumerable<Element> Elements
        {
            get { return _selfAsList; }
        }

        public AddressingModes AddressingMode
        {
            get { return _addrMode; }
            set
            {
                // Assigning the current mode again does nothing. Switching to Fixed resets the
                // start address to 1 and drops the predecessor, but keeps _universe.
                if (_addrMode != value)
                {
                    _addrMode = value;
                    if (value == AddressingModes.Fixed)
                    {
                        _startAddress = 1;
                        _predecessor = null;
                    }
                }
            }
        }

        public Element Predecessor
        {
            get { return _predecessor; }
            set
            {
                // Assigning the element itself or the current predecessor is ignored.
                if (value != this && _predecessor != value)
                {
                    // The effective address is read while the old predecessor is still set and
                    // then stored as a fixed address, so unlinking keeps the element on the
                    // address it had.
                    if (value == null)
                    {
                        int u = this.Universe;
                        int c = this.StartAddress;
                        _addrMode = AddressingModes.Fixed;
                        _universe = u;
                        _startAddress = c;
                    }
                    _predecessor = value;
                    // The cached start address came from the old predecessor.
                    _addressInvalidated = true;
                }
            }
        }

        public int Universe
        {
            get
            {
                // Relative with a predecessor: start from the predecessor's universe plus its
                // default universe offset, and move one universe on when the channels would run
                // past the bound below.
                if (_addrMode == AddressingModes.Relative && _predecessor != null)
                {
                    int u = _predecessor.Universe + _predecessor.DefaultUniverseOffset;
                    int c = _predecessor.StartAddress + _predecessor.DefaultChannelOffset;
                    // The % applies only to this element's offset. Example: the predecessor starts
                    // at 500 with offset 10, giving c = 510; an own offset of 8 gives 518 > 513,
                    // so u is incremented. StartAddress applies the same test to wrap to channel
                    // 1.
                    if (c + _elementDefinition.DefaultChannelOffset % 512 > 513)
                    {
                        u++;
                    }
                    return u;
                }
                return _universe;
            }
            set { _universe = value; }
        }

        public void InvalidateAddress()
        {
            _addressInvalidated = true;
        }

        public int StartAddress
        {
            get {
                // The cached value is returned when it is still current, in Fixed mode, or when
                // there is no predecessor to derive from.
                if (!_addressInvalidated || _addrMode == AddressingModes.Fixed || _predecessor == null)
                    return _startAddress;

                if (_predecessor != null)
                {
                    // Follows on after the predecessor, which may itself recurse up its own chain.
                    // Example: predecessor start 100 with offset 12 gives 112, and an own offset
                    // of 6 gives 118, so it stays 112. Predecessor start 505 with offset 4 gives
                    // 509, and 509 + 6 = 515 > 513, so it becomes 1.
                    _startAddress = _predecessor.StartAddress + _predecessor.DefaultChannelOffset;
                    if (_startAddress + _elementDefinition.DefaultChannelOffset % 512 > 513)
                    {
                        _startAddress = 1;
                    }
                    _addressInvalidated = false;
                }
                return _startAddress;
            }
            set { _startAddress = value; }
        }

        public AddressStates AddressState {
            get { return _addressState; }
            set
            {
                _addressState = value;

                // Only the middle stop carries the address state. Unknown leaves it as it was, and
                // Valid restores the fill colour even while a status colour is shown on the outer
                // stops.
                if (value == AddressStates.Invalid)
                {
                    ((GradientBrush)_brFill).GradientStops[1].Color = Constants.COL_INVALID_DMX;
                }
                else if (value == AddressStates.Valid)
                {
                    ((GradientBrush)_brFill).GradientStops[1].Color = FillColor;
                }
            }
        }

        public InvalidAddress.InvalidReasons InvalidAddressReason {
            get => _invalidAddressReason;
            set => _invalidAddressReason = value;
        }

        public enum AddressStates
        {
            Valid, Invalid, Unknown
        }        

        public int DefaultChannelOffset
        {
            get { return _elementDefinition.DefaultChannelOffset; }
        }

        public int DefaultUniverseOffset
        {
            get { return _elementDefinition.DefaultUniverseOffset; }
        }
        
        public int ChannelCount
        {
            get { return _elementDefinition.ChannelCount; }
        }

        public Color FillColor
        {
            get
            {
                // Without an override, the definition's colour is returned, so a changed
                // definition takes effect without any per-element update.
                if (_fillColor == null)
                    return _elementDefinition.FillColor;
                return _fillColor.Value;
            }
            set
            {
                _fillColor = value;
                // The outer stops always take the new colour, even while a status is active. The
                // middle stop changes only when the address is Valid, so an invalid-address marker
                // stays visible.
                GradientBrush grb = (GradientBrush)_brFill;
                grb.GradientStops[0].Color = value;
                if (_addressState == AddressStates.Valid)
                    grb.GradientStops[1].Color = value;
                grb.GradientStops[2].Color = value;
            }
        }

        public Color OutlineColor
        {
            get
            {
                if (_outlineColor == null)
                    return _elementDefinition.OutlineColor;
                return _outlineColor.Value;
            }
            set
            {
                _outlineColor = value;
            }
        }

        public Color LEDColor
        {
            get
            {
                if (_ledColor == null)
                    return _elementDefinition.LEDColor;
                return _ledColor.Value;
            }
            set
            {
                _ledColor = value;
            }
        }

        public Point FirstLEDPosition
        {
            get
            {
                // Rotated case: the LED's offset from the anchor is turned into distance and
                // angle, the rotation is added in radians, and the result is turned back into x
                // and y. Example: an offset of (10, 0) rotated by 90 gives (0, 10), which is below
                // the anchor on screen because WPF's y axis points down.
                if (_rotAngle > 0)
                {
                    Point firstLEDVector = _elementDefinition.FirstLED.Position - _elementDefinition.AnchorDisplacement;
                    double d = Math.Sqrt(firstLEDVector.X * firstLEDVector.X + firstLEDVector.Y * firstLEDVector.Y);
                    double angle = Math.Atan2(firstLEDVector.Y, firstLEDVector.X) + (Math.PI * _rotAngle / 180d);

                    // The sum can exceed 2π; Cos and Sin give the same result either way, so this
                    // only keeps the angle smaller.
                    if (angle > 2 * Math.PI)
                        angle -= 2 * Math.PI;

                    return _pos + new Vector(d * Math.Cos(angle), d * Math.Sin(angle));
                }
                else
                {
                    return _pos + (Vector)_elementDefinition.FirstLED.Position - _elementDefinition.AnchorDisplacement;
                }
            }
        }

        public Point LastLEDPosition
        {
            get
            {
                // Same polar rotation as FirstLEDPosition, applied to the definition's last LED.
                if (_rotAngle > 0)
                {
                    Point lastLEDVector = _elementDefinition.LastLED.Position - _elementDefinition.AnchorDisplacement;
                    double d = Math.Sqrt(lastLEDVector.X * lastLEDVector.X + lastLEDVector.Y * lastLEDVector.Y);
                    double angle = Math.Atan2(lastLEDVector.Y, lastLEDVector.X) + (Math.PI * _rotAngle / 180d);

                    if (angle > 2 * Math.PI)
                        angle -= 2 * Math.PI;

                    return _pos + new Vector(d * Math.Cos(angle), d * Math.Sin(angle));
                }
                else
                {
                    return _pos + (Vector)_elementDefinition.LastLED.Position - _elementDefinition.AnchorDisplacement;
                }
            }
        }

        public bool StatusActive
        {
            get { return _statusActive; }
            set
            {
                // Activating paints the current status colour into the outer stops, and into the
                // middle stop only when the address is Valid, mirroring the FillColor setter.
                if (value)
                {
                    GradientBrush grb = (GradientBrush)_brFill;
                    grb.GradientStops[0].Color = _statusColor;
                    if (_addressState == AddressStates.Valid)
                        grb.GradientStops[1].Color = _statusColor;
                    grb.GradientStops[2].Color = _statusColor;
                }
                else
                {
                    // Deactivating resets the colour and text to their defaults before repainting
                    // with the fill colour, so the next activation starts from grey and "not
                    // found".
                    _statusColor = DEFAULT_STATE_COLOR;
                    _statusText = "not found";
                    GradientBrush grb = (GradientBrush)_brFill;
                    grb.GradientStops[0].Color = FillColor;
                    if (_addressState == AddressStates.Valid)
                        grb.GradientStops[1].Color = FillColor;
                    grb.GradientStops[2].Color = FillColor;
                }
                _statusActive = value;
            }
        }

        public Color StatusColor
        {
            get { return _statusColor; }
            set {
                // While no status is active, the colour is only stored; StatusActive paints it on
                // the next activation.
                _statusColor = value;
                if (_statusActive)
                {
                    GradientBrush grb = (GradientBrush)_brFill;
                    grb.GradientStops[0].Color = value;
                    if (_addressState == AddressStates.Valid)
                        grb.GradientStops[1].Color = value;
                    grb.GradientStops[2].Color = value;
                }
            }
        }

        public String StatusText
        {
            get { return _statusText; }
            set { _statusText = value; }
        }

        public DrawingVisual Drawing
        {
            get
            {
                // && binds tighter than ||, so a new visual is built only when the cache for the
                // current selection state is empty. Colour changes edit _brFill in place and do
                // not clear these caches.
                if (!_selected && _cached == null || _selected && _cachedSelected == null)
                {
                    DrawingVisual dv = new DrawingVisualFX();
                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        // A plain rectangle is drawn only when the definition supplies one and the
                        // element is unrotated; otherwise the stored outline geometry is used.
                        if (_elementDefinition.OutlineRectangle == Rect.Empty || _rotAngle != 0d)
                        {
                            if (_selected)
                            {
                                dc.DrawGeometry(_brFill, Constants.SELECTION_PEN, _outline);
                            }
                            else
                            {
                                dc.DrawGeometry(_brFill, Constants.OUTLINE_PEN, _outline);
                            }
                        }
                        else
                        {
                            Rect r = _elementDefinition.OutlineRectangle;
                            r.Offset((Vector)_pos);

                            if (_selected)
                                dc.DrawRectangle(_brFill, Constants.SELECTION_PEN, r);
                            else
                                dc.DrawRectangle(_brFill, Constants.OUTLINE_PEN, r);
                        }

                        // A 4 by 4 marker centred on the point position + FirstLED.Position -
                        // AnchorDisplacement, drawn without an outline pen.
                        Rect firstLEDRect = new Rect(-2, -2, 4, 4);
                        firstLEDRect.Offset((Vector)_pos + (Vector)_elementDefinition.FirstLED.Position - _elementDefinition.AnchorDisplacement);

                        dc.DrawRectangle(Constants.LED_COLOR_BRUSH, null, firstLEDRect);
                    }

                    if (_selected)
                        _cachedSelected = dv;
                    else
                        _cached = dv;
                }

                if (_selected)
                    return _cachedSelected;
                return _cached;
            }
        }

        public Element(ElementDefinition elDef, String name, Point pos)
        {
            _selfAsList = new Element[] { this };
            _elementDefinition = elDef;
            _name = name;
            _pos = pos;
            // UpdateOutline reads _elementDefinition and _pos, so both must be set before this
            // call.
            UpdateOutline();

            // The three stops at 0.2, 0.5 and 0.8 along the diagonal from (0,0) to (1,1) are the
            // slots that the colour, status and address-state setters overwrite by index.
            GradientStopCollection gsc = new GradientStopCollection();
            gsc.Add(new GradientStop(FillColor, 0.2));
            gsc.Add(new GradientStop(FillColor, 0.5));
            gsc.Add(new GradientStop(FillColor, 0.8));

            _brFill = new LinearGradientBrush(gsc, new Point(0, 0), new Point(1, 1));
        }

        public Element(ElementDefinition elDef, String name, Point pos, Layer ly)
            : this(elDef, name, pos)
        {
            _layer = ly;
        }

        public override bool IsHit(Point p)
        {
            // Hidden or locked layers make the element unpickable. _layer is dereferenced here, so
            // it must have been assigned, either by the four-argument constructor or by the Layer
            // setter.
            if (!_layer.IsVisible || _layer.IsLocked)
                return false;
            return _outline.FillContains(p);
        }


        public override bool IsWithin(Rect bounds)
        {
            if (!_layer.IsVisible || _layer.IsLocked)
                return false;
            // Rectangle selection needs the whole outline bounding box inside bounds, whereas
            // HasIntersection below accepts any overlap of the boxes.
            return bounds.Contains(_outline.Bounds);
        }


        public override bool HasIntersection(Rect bounds)
        {
            if (!_layer.IsVisible || _layer.IsLocked)
                return false;
            return bounds.IntersectsWith(_outline.Bounds);
        }


        public override bool IsWithinRange(Point pt, int distance)
        {
            if (!_layer.IsVisible || _layer.IsLocked)
                return false;
            // True only for IntersectionDetail.Intersects, which means the circle of radius
            // distance crosses the outline. A circle wholly inside the outline, an outline wholly
            // inside the circle, or no overlap all return false.
            return _outline.FillContainsWithDetail(new EllipseGeometry(pt, distance, distance)) ==  IntersectionDetail.Intersects;
        }


        private void UpdateOutline()
        {
            Point[] pts;

            // The rotated points come from the definition. Otherwise each outline point is shifted
            // by the anchor displacement, so that the anchor lands on _pos.
            if (_rotAngle > 0)
            {
                pts = _elementDefinition.GetRotatedPoints(_rotAngle);
            }
            else
            {
                pts = new Point[_elementDefinition.OutlinePoints.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = _elementDefinition.OutlinePoints[i] - _elementDefinition.AnchorDisplacement;
                }
            }

            Vector anchorPosition = new Vector(_pos.X, _pos.Y);
            StreamGeometry sg = new StreamGeometry();

            using (StreamGeometryContext sgc = sg.Open())
            {
                // pts[0] requires at least one outline point. The figure is filled and closed, so
                // the last point joins back to the first.
                sgc.BeginFigure(pts[0] + anchorPosition, true, true);
                for (int i = 1; i < pts.Length; i++)
                {
                    sgc.LineTo(pts[i] + anchorPosition, true, false);
                }
            }
            // Freezing makes the geometry immutable; any change to position, rotation or
            // definition therefore builds a new geometry here.
            sg.Freeze();

            _outline = sg;

            // Both cached visuals were drawn from the old outline, so they are discarded and
            // Drawing rebuilds them on demand.
            _cached = null;
            _cachedSelected = null;
        }

        /// <summary>
        /// Returns a 6 by 6 square around each grabbing LED, in the definition's order, with the
        /// same polar rotation as FirstLEDPosition when the element is rotated.
        /// </summary>
        public LinkedList<Geometry> getLEDOutlines() {
            LinkedList<Geometry> outlines = new LinkedList<Geometry>();

            if (Rotation != 0)
            {
                Point pos;
                
                foreach (GrabbingLED led in _elementDefinition.GrabbingLEDs)
                {
                    pos = led.Position - AnchorDisplacement;
                    double d = Math.Sqrt(pos.X * pos.X + pos.Y * pos.Y);
                    double angle = Math.Atan2(pos.Y, pos.X) + (Math.PI * Rotation / 180d);

                    if (angle > 2 * Math.PI)
                        angle -= 2 * Math.PI;

                    Point r = Position + new Vector(d * Math.Cos(angle), d * Math.Sin(angle));
                    outlines.AddLast(new RectangleGeometry(new Rect(r.X - 3, r.Y - 3, 6, 6)));
                }                
            }
            else
            {
                Point centerPoint;

                foreach (GrabbingLED led in _elementDefinition.GrabbingLEDs)
                {
                    centerPoint = Position + (Vector)led.Position - AnchorDisplacement;
                    outlines.AddLast(new RectangleGeometry(new Rect(centerPoint.X - 3, centerPoint.Y - 3, 6, 6)));
                }
            }
            return outlines;
        }

        public override void writeXML(XmlTextWriter writer)
        {
            writer.WriteStartElement("Element");
            
            writer.WriteElementString("ElementName", _name);
            writer.WriteElementString("ElementTemplateName", _elementDefinition.ID);
            writer.WriteElementString("ElementTemplateVersion", XmlConvert.ToString(_elementDefinition.Version));
            writer.WriteElementString("Layer", XmlConvert.ToString(_layer.ID));

            writer.WriteStartElement("Position");
            writer.WriteAttributeString("x", XmlConvert.ToString(_pos.X));
            writer.WriteAttributeString("y", XmlConvert.ToString(_pos.Y));
            writer.WriteEndElement();

            writer.WriteElementString("Rotation", XmlConvert.ToString(_rotAngle));

            writer.WriteElementString("AddressMode", Enum.GetName(typeof(AddressingModes), _addrMode));
            // An empty Predecessor element marks no predecessor; otherwise the predecessor is
            // written by its Name.
            if (_predecessor == null)
            {
                writer.WriteStartElement("Predecessor");
                writer.WriteEndElement();
            }
            else
            {
                writer.WriteElementString("Predecessor", _predecessor.Name);
            }
            // Written through the computed getters, so a Relative element stores its effective
            // universe and channel, not just the raw fields.
            writer.WriteElementString("Universe", XmlConvert.ToString(this.Universe));
            writer.WriteElementString("Channel", XmlConvert.ToString(this.StartAddress));

            // Only overridden colours are written, so elements without overrides keep following
            // their definition's colours.
            if (_fillColor != null)
                writer.WriteElementString("FillColor", _fillColor.Value.ToString());
            if (_outlineColor != null)
                writer.WriteElementString("OutlineColor", _outlineColor.Value.ToString());
            if (_ledColor != null)
                writer.WriteElementString("LEDColor", _ledColor.Value.ToString());

            writer.WriteEndElement();
        }

        internal void UpdateElementDefinition(ElementDefinition edef)
        {
            _elementDefinition = edef;
            // An element without its own fill colour takes the new definition's; the middle stop
            // follows with the next address state.
            if (_fillColor == null && !_statusActive)
            {
                GradientBrush grb = (GradientBrush)_brFill;
                grb.GradientStops[0].Color = grb.GradientStops[2].Color = FillColor;
            }
            // Outline points come from the definition, so the outline and both cached visuals are
            // rebuilt for the new type.
            UpdateOutline();
        }

        public override ElementComponent Copy()
        {
            // The copy shares the definition, name and position. It does not receive the
            // predecessor, layer, status or address state, so a Relative copy falls back to its
            // own _universe and _startAddress.
            Element e = new Element(_elementDefinition, _name, _pos);
            e._rotAngle = _rotAngle;
            e._selected = _selected;
            e._addrMode = _addrMode;
            e._universe = _universe;
            e._startAddress = _startAddress;
            // Through the setter, so the copy's fill brush shows the element's own colour.
            if (_fillColor != null) e.FillColor = _fillColor.Value;
            e._outlineColor = _outlineColor;
            e._ledColor = _ledColor;
            // _rotAngle was assigned directly, bypassing the Rotation setter, so the outline built
            // by the constructor has to be rebuilt with the rotation.
            e.UpdateOutline();
            return e;
        }

        internal void SetAddress(ElementAddress adr)
        {
            // All four fields are written directly, without the setters' side effects.
            // _addressInvalidated is not raised, so a previously cached StartAddress remains in
            // use until InvalidateAddress is called.
            _addrMode = adr.AddressingMode;
            _predecessor = adr.Predecessor;
            _universe = adr.Universe;
            _startAddress = adr.StartAddress;
        }

        public override Rect PrintVisual(DrawingContext dc, PrintingOptions printOpts)
        {
            Pen outlinePen = null;
            Brush fill = null;
            Brush ledBrush = null;

            // Coloured prints use solid brushes and a 5-wide outline pen. Monochrome prints draw a
            // black outline with no fill, and black LEDs.
            if (printOpts.Colored)
            {
                outlinePen = new Pen(new SolidColorBrush(OutlineColor), 5);
                fill = new SolidColorBrush(FillColor);
                if (printOpts.WithLEDs)
                    ledBrush = new SolidColorBrush(LEDColor);
            }
            else
            {
                outlinePen = new Pen(Brushes.Black, 5);
                if (printOpts.WithLEDs)
                    ledBrush = Brushes.Black;
            }


            Rect r = Rect.Empty;

            // Uses the same choice between rectangle and geometry as Drawing, but with the print
            // pen and brushes instead of the cached visual.
            if (_elementDefinition.OutlineRectangle == Rect.Empty || _rotAngle != 0d)
            {
                dc.DrawGeometry(fill, outlinePen, _outline);
                r = _outline.Bounds;
            }
            else
            {
                r = _elementDefinition.OutlineRectangle;
                r.Offset((Vector)_pos);
                dc.DrawRectangle(fill, outlinePen, r);
            }

            // LED squares match getLEDOutlines in size and rotation. With WithLEDs off, ledBrush
            // stays null and nothing is drawn.
            if (printOpts.WithLEDs)
            {
                Point pos;

                if (Rotation != 0)
                {
                    foreach (GrabbingLED led in _elementDefinition.GrabbingLEDs)
                    {
                        pos = led.Position - AnchorDisplacement;
                        double d = Math.Sqrt(pos.X * pos.X + pos.Y * pos.Y);
                        double angle = Math.Atan2(pos.Y, pos.X) + (Math.PI * Rotation / 180d);

                        if (angle > 2 * Math.PI)
                            angle -= 2 * Math.PI;

                        Point center = Position + new Vector(d * Math.Cos(angle), d * Math.Sin(angle));
                        dc.DrawRectangle(ledBrush, null, new Rect(center.X - 3, center.Y - 3, 6, 6));
                    }                
                }
                else
                {
                    Point center;
                    foreach (GrabbingLED led in _elementDefinition.GrabbingLEDs)
                    {
                        center = Position + (Vector)led.Position - AnchorDisplacement;
                        dc.DrawRectangle(ledBrush, null, new Rect(center.X - 3, center.Y - 3, 6, 6));
                    }
                }
            }
            // The returned rectangle covers only the outline or the rectangle drawn above, not the
            // LED squares.
            return r;
        }

        public void ChangeElementType(ElementDefinition def)
        {
            UpdateElementDefinition(def);
            // No address check follows here, so a valid element's middle stop takes the new
            // type's colour at once.
            if (_fillColor == null && !_statusActive && _addressState == AddressStates.Valid)
                ((GradientBrush)_brFill).GradientStops[1].Color = FillColor;
        }

        public bool MatchesDevice(string dev)
        {
            // Device matching is left entirely to the definition.
            return _elementDefinition.MatchesDeviceString(dev);
        }


        
    }
}
