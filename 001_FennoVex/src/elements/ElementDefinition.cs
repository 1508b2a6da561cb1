/*
 * Builds a description of an LED element template from an XML "ElementTemplate" node. The
 * constructor reads the name, version, outline polygon, anchor, colors, default offsets, LED type
 * and grabbing LEDs. From these it derives an ID, a channel count, a bounding rectangle relative
 * to the anchor, and the lowest- and highest-addressed LEDs. The fields are set only in the
 * constructor. Callers can then rotate the outline about the anchor, write the source XML back
 * out, compare two definitions, or test a device string against a literal or regular expression.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using ZensaTra.Patch;
using System.Linq;
using System.Text.RegularExpressions;
using Vector = System.Windows.Vector;
using FennoVex.helper;
using Point = System.Windows.Point;

namespace FennoVex.elements
{
	public class ElementDefinition
	{
		private string _ID;
		private Point[] _outlinePoints;
		private Vector _anchor;
		private int _version;
		private string _name;
		private string _manufacturer;
		private string _author;
		private DateTime _lastModified;
		private Color _outlineCol;
		private Color _fillCol;
		private Color _ledCol;
		private Vector _defaultPosOffset;
		private int _defaultUniverseOffset;
		private int _defaultChannelOffset;
		private LEDType _ledType;
		private LinkedList<GrabbingLED> _grabbingLEDs;
		private GrabbingLED _firstLED;
		private GrabbingLED _lastLED;
		private string _deviceInfoString;
		private Regex _regEx;
        XElement _xmlRepresentation;

        /// <summary>
        /// Stays Rect.Empty only if the helper finds no rectangle for the outline points.
        /// </summary>
        private Rect _outlineRect     = Rect.Empty;
		private int  _channelCount    = 0;
        private int  _maxFramerate    = 40;
		private bool _isRegEx         = false;
		
		public string                           ID                  { get { return _ID; } }
		public Rect                             OutlineRectangle    { get { return _outlineRect; } }
		public Point[]                          OutlinePoints       { get { return _outlinePoints; } }
		public Vector                           AnchorDisplacement  { get { return _anchor; } }
		public int                              Version             { get { return _version; } }
		public string                           Name                { get { return _name; } }
		public string                           Manufacturer        { get { return _manufacturer; } }
		public string                           Author              { get { return _author; } }
		public Color                            OutlineColor        { get { return _outlineCol; } }
		public Color                            FillColor           { get { return _fillCol; } }
		public Color                            LEDColor            { get { return _ledCol; } }
		public Vector                           DefaultPositionOffset{get { return _defaultPosOffset; } }
		public int                              DefaultUniverseOffset{get { return _defaultUniverseOffset; } }
		public int                              DefaultChannelOffset{get { return _defaultChannelOffset; } }
		public int                              ChannelCount        { get { return _channelCount; } }
		public LEDType                          LEDType             { get { return _ledType; } }
		public LinkedList<GrabbingLED>          GrabbingLEDs        { get { return _grabbingLEDs; } }
		public GrabbingLED                      FirstLED            { get { return _firstLED; } }
		public GrabbingLED                      LastLED             { get { return _lastLED; } }
        public int                              MaximumFramerate    { get{ return _maxFramerate; } }

		/// <summary>
		/// Any required element or attribute that is missing or malformed makes the constructor
		/// throw, so a half-filled definition is never returned.
		/// </summary>
		public ElementDefinition(XElement xmlNode)
		{
			// Only the local name is checked, so an XML namespace on the node does not matter.
			if(!xmlNode.Name.LocalName.Equals("ElementTemplate"))
				throw new ArgumentException("xml seems not be a valid element definition");
			
			try
			{
				XElement defCol, defOffset;
				_name               = xmlNode.Element("ElementTemplateName").Value;
				// The explicit XElement-to-Int32 conversion throws ArgumentNullException if the
				// element is missing and FormatException if its text is not an integer.
				_version            = (Int32)xmlNode.Element("ElementTemplateVersion");
				_manufacturer       = xmlNode.Element("ElementManufacturer").Value;
				_author             = xmlNode.Element("Author").Value;
				// The text must match "yyyy-MM-dd" exactly; time parts or other layouts throw.
				_lastModified       = XmlConvert.ToDateTime(xmlNode.Element("LastModified").Value, "yyyy-MM-dd");
				List<Point> points  = new List<Point>();
				foreach(XElement point in xmlNode.Element("Outline").Elements("Point"))
				{
					points.Add( new Point( (double)point.Attribute("x"), (double)point.Attribute("y") ) );
				}
				_outlinePoints      = points.ToArray();

				defOffset           = xmlNode.Element("Anchor");
				_anchor             = new Vector( (double)defOffset.Attribute("x"), (double)defOffset.Attribute("y"));

				defCol              = xmlNode.Element("DefaultDisplayColor");
				// ColorConverter accepts named colors or hex strings such as "#FF00FF00".
				_outlineCol         = (Color)ColorConverter.ConvertFromString( defCol.Element("OutlineColor").Value);
				_fillCol            = (Color)ColorConverter.ConvertFromString( defCol.Element("FillColor").Value);
				_ledCol             = (Color)ColorConverter.ConvertFromString( defCol.Element("LEDColor").Value);

				defOffset           = xmlNode.Element("DefaultPositionOffset");
				_defaultPosOffset   = new Vector( (double)defOffset.Attribute("x"), (double)defOffset.Attribute("y"));

				defOffset           = xmlNode.Element("DefaultDMXOffset");
				_defaultUniverseOffset  = (Int32)defOffset.Element("Universe");
				_defaultChannelOffset   = (Int32)defOffset.Element("Channel");

                // The nullable cast gives null when the element is absent, which falls back to 40;
                // non-numeric text still throws.
                _maxFramerate           = (int?)xmlNode.Element("MaximumFramerate") ?? 40;
                // The enum member names are matched ignoring case.
                _ledType                = (LEDType)Enum.Parse(typeof(LEDType), xmlNode.Element("LEDType").Value, true );

                _grabbingLEDs       = new LinkedList<GrabbingLED>();
                GrabbingLED led;
                // AddLast keeps document order, which Differs relies on when it pairs LEDs.
                foreach(XElement xelLED in xmlNode.Element("LEDforGrabbing").Elements("LED"))
                {
                    led = new GrabbingLED(
                            (double)xelLED.Attribute("x"),
                            (double)xelLED.Attribute("y"),
                            (int)xelLED.Element("Universe"),
                            (int)xelLED.Element("Channel") );
                    _grabbingLEDs.AddLast(led);
                }

				// Optional: without it _deviceInfoString stays null and MatchesDeviceString always
				// returns false.
				if( (defOffset=xmlNode.Element("DeviceInfoString")) != null)
				{
					_deviceInfoString  = defOffset.Value;
					_isRegEx           = (bool?)defOffset.Attribute("IsRegex") ?? false;
				}

                _xmlRepresentation     = xmlNode;
			}
			catch(Exception ex)
			{
				throw ex;
			}
			// For example, manufacturer "X" and name "Strip" give the ID "X#*#Strip".
			_ID = _manufacturer + "#*#" + _name;
			// Max throws InvalidOperationException on an empty LED list, so a template needs at
			// least one LED. Universes are ignored here. If the highest channel is 10 and
			// GetChannelCount returned 3, the count would be 13.
			int maxChan = _grabbingLEDs.Max(led => led.Channel);
			_channelCount = maxChan + LEDTypes.GetChannelCount(_ledType);
			
			// Shifting by the negative anchor puts the rectangle in the same anchor-origin space
			// as GetRotatedPoints. For example, a rectangle at (10,10) with anchor (5,5) moves to
			// (5,5).
			Rect rect = CoordinateHelper.DoPointsBuildARectangle(_outlinePoints);
			if (rect != Rect.Empty)
				rect.Offset(-AnchorDisplacement);
			_outlineRect = rect;

			// Ordering is by universe, then channel. Example: LEDs (1,5), (0,9), (1,2) seed
			// min=(1,5), max=(1,2). Then (1,5) raises max to (1,5) and (0,9) lowers min, giving
			// first (0,9) and last (1,5).
			GrabbingLED min = _grabbingLEDs.First.Value, 
			            max = _grabbingLEDs.Last.Value;
			foreach(GrabbingLED led in _grabbingLEDs)
			{
				if(led.Universe < min.Universe || (led.Universe == min.Universe && led.Channel < min.Channel))
					min = led;
				else if(led.Universe > max.Universe || (led.Universe == max.Universe && led.Channel > max.Channel))
					max = led;
			}
			_firstLED = min;
			_lastLED  = max;
			// The pattern is compiled once here, and an invalid pattern is reported with its own
			// message.
			if(_isRegEx)
			{
				try
				{
					_regEx = new Regex(_deviceInfoString, RegexOptions.Compiled);
				}
				catch(ArgumentException)
				{
					throw new ArgumentException("DeviceInfoString is not a valid regular expression");
				}
			}
		}
		
		/// <summary>
		/// Rotates each outline point about the anchor and returns anchor-relative coordinates
		/// without translating back. At 90°, anchor+(1,0) becomes (0,1), which is counter-clockwise
		/// in y-up space and clockwise on screen in WPF's y-down space.
		/// </summary>
		public Point[] GetRotatedPoints(double angleDeg)
		{
			double angleRad = 2 * Math.PI * angleDeg/360;
			Point[] newPoints = new Point[this.OutlinePoints.Length];
			for(int i=0; i<newPoints.Length; ++i)
			{
				newPoints[i].X = (_outlinePoints[i].X - _anchor.X) * Math.Cos(angleRad) - (_outlinePoints[i].Y - _anchor.Y) * Math.Sin(angleRad);
				newPoints[i].Y = (_outlinePoints[i].X - _anchor.X) * Math.Sin(angleRad) + (_outlinePoints[i].Y - _anchor.Y) * Math.Cos(angleRad);
			}
			return newPoints;
		}
		
		/// <summary>
		/// Emits the XML node kept from construction unchanged rather than rebuilding it from the
		/// fields.
		/// </summary>
		public void WriteToXML(XmlTextWriter writer)
		{
            this._xmlRepresentation.WriteTo(writer);
		}
		
		/// <summary>
		/// Returns true at the first field that differs, and false for the same instance. A null
		/// argument throws NullReferenceException at the name comparison. The device string and its
		/// regex flag are not compared.
		/// </summary>
		public bool Differs(ElementDefinition edef)
		{
			if(edef==this)
				return false;
			if(this._name != edef._name)
				return true;
			if(this._manufacturer != edef._manufacturer)
				return true;
			if(this._version != edef._version)
				return true;
			if(this._lastModified != edef._lastModified)
				return true;
			if(this._author != edef._author)
				return true;
			if(this._anchor != edef._anchor)
				return true;
			// Points are compared by index, so the same polygon starting at a different vertex
			// counts as different.
			if(this._outlinePoints.Length != edef._outlinePoints.Length)
				return true;
			else
			{
				for(int i=0; i<this._outlinePoints.Length; ++i)
				{
					if(this._outlinePoints[i] != edef._outlinePoints[i])
						return true;
				}
			}
            if (this._maxFramerate != edef._maxFramerate)
                return true;
			if(this._fillCol != edef._fillCol)
				return true;
			if(this._outlineCol != edef._outlineCol)
				return true;
			if(this._ledCol != edef._ledCol)
				return true;
			if(this._defaultPosOffset != edef._defaultPosOffset)
				return true;
			if(this._defaultUniverseOffset != edef._defaultUniverseOffset)
				return true;
			if(this._defaultChannelOffset != edef._defaultChannelOffset)
				return true;
			if(this._ledType != edef._ledType)
				return true;
			// The LEDs are compared by number, then pairwise by position and address.
			if(this._grabbingLEDs.Count() != edef._grabbingLEDs.Count() )
				return true;
			// The counts were checked equal just above, so Zip pairs every LED.
			if(this._grabbingLEDs.Zip(edef._grabbingLEDs, (a, b) => a.Position != b.Position || a.Universe != b.Universe || a.Channel != b.Channel).Any(d => d))
				return true;
			
			return false;
		}

		/// <summary>
		/// Returns false when no device string was stored. Both arms of the inner test evaluate the
		/// same expression. As a result, a literal string needs an exact, case-sensitive match, and
		/// a regex matches anywhere in the input unless the pattern anchors itself. A null input
		/// gives false for a literal, while IsMatch throws ArgumentNullException for a regex.
		/// </summary>
		public bool MatchesDeviceString(string deviceString)
		{
			return  (string.IsNullOrEmpty(_deviceInfoString)         ? false :
					(	(_isRegEx || !_deviceInfoString.Equals(deviceString)) ?
						(!_isRegEx && _deviceInfoString.Equals(deviceString))       ||
						(_isRegEx  && _regEx.IsMatch(deviceString))
					:
						(!_isRegEx && _deviceInfoString.Equals(deviceString))       ||
						(_isRegEx  && _regEx.IsMatch(deviceString))
					)
				   );
		}
	}
}
