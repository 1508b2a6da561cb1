using System.Xml;

namespace FennoVex.resolutions
{
    /// <summary>
    /// A derived source resolution is derived from another (parent) source resolution by
    /// "multiplying" its own scale factors with those of its parent.
    /// </summary>
    public class DerivedSourceResolution : AbstractSourceResolution
    {
        
        /// <summary>
        /// The parent source resolution is the one, it is derived from.
        /// </summary>
        public SourceResolution ParentDisplay
        {
            // ParentDisplay is read by ScaleX, ScaleY and both TotalOffset getters; a null parent
            // makes them return 1.0 and 0.0.
            get { return _parent; }
            set { 
                if (value != null) {
                }
                // As the scale factor setters do, this raises the undo and change notifications,
                // and tells listeners on ScaleX, ScaleY and the offsets, which follow the parent.
                NotifyUndoablePropertyChanged("ParentDisplay", _parent, value);
                _parent = value;
                NotifyPropertyChanged("ParentDisplay");
                NotifyPropertyChanged("ScaleX");
                NotifyPropertyChanged("ScaleY");
                NotifyPropertyChanged("TotalOffsetX");
                NotifyPropertyChanged("TotalOffsetY");
            }
        }

        /// <summary>
        /// The derived scale factor relative to the parent source resolution.
        /// </summary>
        public double ScaleFactorX
        {
            get { return _scaleFactorX; }
            set
            {
                // The undo entry is recorded with the old value before the field is overwritten,
                // so undo restores the previous factor.
                NotifyUndoablePropertyChanged("ScaleFactorX", _scaleFactorX, value);
                _scaleFactorX = value;
                NotifyPropertyChanged("ScaleFactorX");
                // ScaleX is the parent's scale times this factor, so listeners on ScaleX are told
                // as well.
                NotifyPropertyChanged("ScaleX");
            }
        }

        /// <summary>
        /// The derived scale factor relative to the parent source resolution.
        /// </summary>
        public double ScaleFactorY
        {
            get { return _scaleFactorY; }
            set
            {
                NotifyUndoablePropertyChanged("ScaleFactorY", _scaleFactorY, value);
                _scaleFactorY = value;
                NotifyPropertyChanged("ScaleFactorY");
                // ScaleY is the parent's scale times this factor, so listeners on ScaleY are told
                // as well.
                NotifyPropertyChanged("ScaleY");
            }
        }

        /// <summary>
        /// The X scale factor relative to the origin.
        /// </summary>
        public override double ScaleX
        {
            get
            {
                // The absolute scale chains through the parent, e.g. parent ScaleX 0.5 and factor
                // 2.0 give 1.0.
                if(_parent!=null)
                    return _parent.ScaleX * _scaleFactorX;
                // Without a parent this resolution acts as the origin and keeps scale 1.0 whatever
                // its factor.
                return 1.0;
            }
            set
            {
                // Without a parent the assignment is ignored, since ScaleX is fixed at 1.0 then.
                if (_parent != null)
                {
                    NotifyUndoablePropertyChanged("ScaleX", ScaleX, value);
                    // The absolute scale is stored as a factor relative to the parent, e.g. value
                    // 1.5 with parent ScaleX 0.5 stores 3.0; a parent ScaleX of 0 gives an
                    // infinite or NaN factor.
                    _scaleFactorX = value / _parent.ScaleX;
                    NotifyPropertyChanged("ScaleX");
                    NotifyPropertyChanged("ScaleFactorX");
                }
            }
        }

        /// <summary>
        /// The Y scale factor relative to the origin.
        /// </summary>
        public override double ScaleY
        {
            get
            {
                if (_parent != null)
                    return _parent.ScaleY * _scaleFactorY;
                return 1.0;
            }
            set
            {
                if (_parent != null)
                {
                    NotifyUndoablePropertyChanged("ScaleY", ScaleY, value);
                    // The absolute scale is stored as a factor relative to the parent, e.g. value
                    // 1.5 with parent ScaleY 0.5 stores 3.0; a parent ScaleY of 0 gives an
                    // infinite or NaN factor.
                    _scaleFactorY = value / _parent.ScaleY;
                    NotifyPropertyChanged("ScaleY");
                    NotifyPropertyChanged("ScaleFactorY");
                }
            }
        }

        /// <summary>
        /// The X offset relative to the origin.
        /// </summary>
        public override double TotalOffsetX
        {
            get
            {
                // Only one level is added: the parent's own OffsetX plus this offset, not the
                // parent's TotalOffsetX.
                if(_parent != null)
                    return _parent.OffsetX + _offsetX;
                return 0.0; 
            }
        }

        /// <summary>
        /// The Y offset relative to the origin.
        /// </summary>
        public override double TotalOffsetY
        {
            get
            {
                // Only one level is added: the parent's own OffsetY plus this offset, not the
                // parent's TotalOffsetY.
                if (_parent != null)
                    return _parent.OffsetY + _offsetY;
                return 0.0;
            }
        }

        protected SourceResolution _parent = null;
        protected double _scaleFactorX = 1.0;
        protected double _scaleFactorY = 1.0;

        /// <summary>
        /// Constructor for creating a source resolution with a parent.
        /// </summary>
        public DerivedSourceResolution(SourceResolution parent, string name, int width, int height)
        {
            _parent = parent;
            _name = name;
            _resolution = new System.Drawing.Size(width, height);
        }

        /// <summary>
        /// Constructor for creating a parent source resolution.
        /// </summary>
        public DerivedSourceResolution(string name, int width, int height)
        {
            _name = name;
            _resolution = new System.Drawing.Size(width, height);
        }

        /// <summary>
        /// Creates a XML fragment representing the SourceResolution
        /// </summary>
        /// <param name="writer">the writer to write the XML code</param>
        public void writeXML(XmlTextWriter writer)
        {
            writer.WriteStartElement("DerivedSourceResolution");
            writer.WriteElementString("Name", _name);
            writer.WriteStartElement("Resolution");
            writer.WriteAttributeString("width", XmlConvert.ToString(_resolution.Width));
            writer.WriteAttributeString("height", XmlConvert.ToString(_resolution.Height));
            writer.WriteEndElement();
            writer.WriteStartElement("ScaleFactor");
            // XmlConvert writes culture-invariant numbers, so the file reads back the same under
            // any locale.
            writer.WriteAttributeString("x", XmlConvert.ToString(_scaleFactorX));
            writer.WriteAttributeString("y", XmlConvert.ToString(_scaleFactorY));
            writer.WriteEndElement();
            writer.WriteStartElement("Offset");
            writer.WriteAttributeString("x", XmlConvert.ToString(_offsetX));
            writer.WriteAttributeString("y", XmlConvert.ToString(_offsetY));
            writer.WriteEndElement();
            // The parent is not written, so the link to it has to be restored by whatever reads
            // this element.
            writer.WriteElementString("Color", _color.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Creates a copy of this source resolution.
        /// The parent is not copied.
        /// </summary>
        /// <returns>copy of this source resolution</returns>
        public override AbstractSourceResolution Copy()
        {
            // The parameterless-parent constructor is used on purpose so the copy has no parent
            // until one is assigned.
            DerivedSourceResolution copy = new DerivedSourceResolution(_name, _resolution.Width, _resolution.Height);
            copy._scaleFactorX = _scaleFactorX;
            copy._scaleFactorY = _scaleFactorY;
            copy._offsetX = _offsetX;
            copy._offsetY = _offsetY;
            copy._visible = _visible;
            copy._color = _color;
            return copy;
        }
    }
}
