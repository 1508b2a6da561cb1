/*
 * Stores one LED's position, DMX universe and channel, which are set once in the constructor and
 * exposed read-only. WriteToXML writes them as an LED element with x and y attributes and Universe
 * and Channel child elements.
 */
using System.Windows;
using System.Xml;

namespace FennoVex.elements
{
	public class GrabbingLED
	{
		private Point _pos;
		private int _universe;
		private int _channel;

		public Point Position {
			get { return _pos; }
		}
		public int Universe {
			get { return _universe; }
		}
		public int Channel {
			get { return _channel; }
		}

		public GrabbingLED(double posX, double posY, int universe, int channel)
		{
			_pos = new Point(posX,posY);
			_universe = universe;
			_channel = channel;
		}

		/// <summary>
		/// XmlConvert formats numbers independently of culture, so an x of 2.5 is written as "2.5"
		/// in every locale.
		/// </summary>
		internal void WriteToXML(XmlTextWriter writer)
		{
			writer.WriteStartElement("LED");
			writer.WriteAttributeString("x",XmlConvert.ToString(_pos.X));
			writer.WriteAttributeString("y",XmlConvert.ToString(_pos.Y));
			writer.WriteElementString("Universe", XmlConvert.ToString(_universe));
			writer.WriteElementString("Channel", XmlConvert.ToString(_channel));
			writer.WriteEndElement();
		}
	}
}
