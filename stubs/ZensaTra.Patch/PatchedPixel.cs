// Replacement of the maker's ZensaTra.Patch library (not available): one LED of the drawing
// mapped to a pixel of a source resolution and to its DMX universe and first channel.
using System;
using System.Drawing;
using System.Xml;

namespace ZensaTra.Patch {
    public class PatchedPixel {
        private Point _position;
        public Point Position { get { return _position; } }

        private int _universe;
        public int Universe { get { return _universe; } }

        private int _channel;
        public int Channel { get { return _channel; } }

        private LEDType _type;
        public LEDType Type { get { return _type; } }

        private int _maxFramerate;
        public int MaxFramerate { get { return _maxFramerate; } }

        public int LastChannel { get { return _channel + LEDTypes.GetChannelCount(_type) - 1; } }

        public PatchedPixel(int x, int y, int universe, int channel, LEDType type, int maxFramerate) {
            _position = new Point(x, y);
            _universe = universe;
            _channel = channel;
            _type = type;
            _maxFramerate = maxFramerate;
        }

        public void WriteToXml(XmlTextWriter writer) {
            writer.WriteStartElement("Pixel");
            writer.WriteAttributeString("x", XmlConvert.ToString(_position.X));
            writer.WriteAttributeString("y", XmlConvert.ToString(_position.Y));
            writer.WriteAttributeString("universe", XmlConvert.ToString(_universe));
            writer.WriteAttributeString("channel", XmlConvert.ToString(_channel));
            writer.WriteAttributeString("LEDType", Enum.GetName(typeof(LEDType), _type));
            writer.WriteEndElement();
        }
    }
}
