/*
 * Maps a percentage to a color by linear interpolation between color stops loaded from XML and
 * kept sorted by percent.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Media;
using System.Collections.Generic;

namespace ZensaTra.StateDiscovery.state {
    public class PropertyColorScale {

        /// <summary>
        /// Keys are percentages. SortedList keeps them ascending, which GetColor relies on, and Add
        /// throws on a duplicate percent.
        /// </summary>
        private SortedList<double, Color> _lColorStops;

        public String ID { get; private set; }

        private PropertyColorScale(String id) {
            this.ID = id;
            this._lColorStops = new SortedList<double, Color>();
        }

        /// <summary>
        /// Needs at least one stop, or First throws. The loop leaves colLow at the last stop not
        /// above the value and colHigh at the first stop above it. With stops 0 red and 100 green,
        /// input 50 gives colLow 0, colHigh 100 and factor 0.5, so each channel lands halfway.
        /// Values outside the stops clamp: below the first stop both ends are the first stop, and
        /// above the last stop both are the last.
        /// </summary>
        internal Color GetColor(double percentage) {
            KeyValuePair<double, Color> colLow = this._lColorStops.First(); 
            KeyValuePair<double, Color> colHigh = this._lColorStops.Last();
            foreach (KeyValuePair<double, Color> kvp in this._lColorStops) {
                if (kvp.Key > percentage) {
                    colHigh = kvp;
                    break;
                }
                colLow = kvp;
            }
            if (colLow.Key == percentage) {
                return colLow.Value;
            }
            if (colHigh.Key == percentage) {
                return colHigh.Value;
            }
            if (colLow.Key == colHigh.Key) {
                return colLow.Value;
            }
            // Color arithmetic works channel by channel, alpha included.
            double interp = (percentage - colLow.Key) / (colHigh.Key - colLow.Key);
            return colLow.Value + (colHigh.Value - colLow.Value) * (float) interp;
        }

        /// <summary>
        /// Returns null for a wrong element name, while a missing id or a malformed stop throws
        /// instead.
        /// </summary>
        public static PropertyColorScale CreateFromXML(XElement xmlScale) {
            if (!xmlScale.Name.LocalName.Equals("PropertyColorScale")) {
                return null;
            }
            PropertyColorScale propScale = new PropertyColorScale(xmlScale.Attribute("id").Value);
            foreach (XElement xmlStop in xmlScale.Elements("ColorStop")) {
                double percent = (double)xmlStop.Attribute("Percent");
                Color col = (Color) ColorConverter.ConvertFromString(xmlStop.Attribute("Color").Value);
                propScale._lColorStops.Add(percent, col);
            }
            return propScale;
        }

    }
}
