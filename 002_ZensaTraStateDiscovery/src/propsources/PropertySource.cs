/*
 * A named numeric value computed from a device through a tree of parts loaded from XML. GetValue
 * passes the device to the root part and returns its nullable result unchanged.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using ZensaTra.StateDiscovery.model;

namespace ZensaTra.StateDiscovery.propsources {
    internal class PropertySource {

        public String Name { get; private set; }
        private IPropertySourcePart _content;

        internal PropertySource(String name, IPropertySourcePart content) {
            this.Name = name;
            this._content = content;
        }

        public double? GetValue(S3DPBDevice device) {
            return this._content.GetValue(device);
        }

        public static PropertySource CreateFromXML(XElement el) {
            String name = el.Attribute("PropertyName").Value;
            // Only the first child element becomes the root part; an element without children
            // makes First throw.
            IPropertySourcePart content = PropertySourcePart.CreateFromXML(el.Elements().First());
            return new PropertySource(name, content);
        }
    }
}
