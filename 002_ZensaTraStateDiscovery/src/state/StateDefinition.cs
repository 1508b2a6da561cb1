/*
 * A named state with a display color and a priority; the string constructor parses a color such as
 * "#00FF00". CreateFromXML takes the id and Color attributes, accepting any string ColorConverter
 * understands, and receives the priority from its caller. A missing attribute or an unknown color
 * throws.
 */
using System;
using System.Windows.Media;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.state {

    public class StateDefinition {

        public String ID { get; private set; }
        public Color Color { get; private set; }
        public int Priority { get; private set; }

        public StateDefinition(String name, String colString, int priority)
            : this(name, (Color)ColorConverter.ConvertFromString(colString), priority) {
        }

        public StateDefinition(String id, Color col, int priority) {
            this.ID = id;
            this.Color = col;
            this.Priority = priority;
        }

        /// <summary>
        /// Parameterless constructor used by CreateFromXML's object initializer.
        /// </summary>
        private StateDefinition() {}

        public static StateDefinition CreateFromXML(XElement xmlState, int priority) {
            return new StateDefinition() {
                ID = xmlState.Attribute("id").Value,
                Color = (Color) ColorConverter.ConvertFromString(
                    xmlState.Attribute("Color").Value),
                Priority = priority
            };
        }
    }
}
