/*
 * Holds one named source resolution with pixel size, display scale, offset, colour and visibility,
 * and writes it out as XML. Each scale change is reported to the undo mechanism first and then as
 * an ordinary property change. The total offsets are simply this resolution's own offsets. Copy
 * builds a separate instance with the same field values.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows;
using System.Drawing;
using System.Xml;
using FennoVex.elements;

namespace FennoVex.resolutions
{
    /// <summary>
    /// Nicht-statische Aufloesung
    /// </summary>
    public class SourceResolution : AbstractSourceResolution
    {
        private double _scaleX = 25.0;
        private double _scaleY = 25.0;

        private PropertyChangedEventHandler visibilityChangedHandler;

        public override double ScaleX
        {
            get
            {
                return _scaleX;
            }
            set
            {
                // The old value is passed before the field is overwritten, so the undo record gets
                // the previous scale. The change notification comes after the assignment, so
                // listeners read the new value.
                this.NotifyUndoablePropertyChanged("ScaleX", _scaleX, value);
                _scaleX = value;
                this.NotifyPropertyChanged("ScaleX");
            }
        }

        public override double ScaleY
        {
            get
            {
                return _scaleY;
            }
            set
            {
                this.NotifyUndoablePropertyChanged("ScaleY", _scaleY, value);
                _scaleY = value;
                this.NotifyPropertyChanged("ScaleY");
            }
        }

        /// <summary>
        /// The total offset equals this resolution's own OffsetX and OffsetY, with nothing added.
        /// </summary>
        public override double TotalOffsetX { get { return OffsetX; } }
        public override double TotalOffsetY {get { return OffsetY; } }

        public SourceResolution(string name, int width, int height)
        {
            _name = name;
            _resolution = new System.Drawing.Size(width, height);
            // The handler is kept in a field so one delegate instance can be reused.
            // VisibilityChanged raises each forwarded property change again as a change of this
            // object.
            visibilityChangedHandler = new PropertyChangedEventHandler(VisibilityChanged);
        }

        /// <summary>
        /// Writes a SourceResolution element holding Name, Resolution width and height,
        /// DisplayScale x and y, Offset x and y, and Color. XmlConvert formats the numbers, so the
        /// output does not depend on the current culture.
        /// </summary>
        public void writeXML(XmlTextWriter writer)
        {
            writer.WriteStartElement("SourceResolution");

            writer.WriteElementString("Name", _name);
            writer.WriteStartElement("Resolution");            
                writer.WriteAttributeString("width", XmlConvert.ToString(_resolution.Width));
                writer.WriteAttributeString("height", XmlConvert.ToString(_resolution.Height));
            writer.WriteEndElement();
            
            writer.WriteStartElement("DisplayScale");
                writer.WriteAttributeString("x", XmlConvert.ToString(_scaleX));
                writer.WriteAttributeString("y", XmlConvert.ToString(_scaleY));
            writer.WriteEndElement();

            writer.WriteStartElement("Offset");
                writer.WriteAttributeString("x", XmlConvert.ToString(_offsetX));
                writer.WriteAttributeString("y", XmlConvert.ToString(_offsetY));
            writer.WriteEndElement();

            writer.WriteElementString("Color", _color.ToString());
            writer.WriteEndElement();
        }

        private void VisibilityChanged(object sender, PropertyChangedEventArgs eArgs)
        {
            NotifyPropertyChanged(eArgs.PropertyName);
        }

        public override AbstractSourceResolution Copy()
        {
            // The object initializer sets the fields directly, so the copy takes the same values
            // without raising undo or change notifications.
            return new SourceResolution(this._name, this._resolution.Width,
                this._resolution.Height)
            {
                _scaleX = this._scaleX,
                _scaleY = this._scaleY,
                _offsetX = this._offsetX,
                _offsetY = this._offsetY,
                _color = this._color,
                _visible = this._visible
            };
        }
    }
}
