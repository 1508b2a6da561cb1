/*
 * Picks the IPropertySourcePart factory by element name, covering field, division, sum,
 * multiplication and subtraction parts.
 */
using System;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.propsources {
    static class PropertySourcePart {

        internal static IPropertySourcePart CreateFromXML(XElement node) {
            switch (node.Name.LocalName) {
                case "PropertyField":
                    return PropertySourcePartField.CreateFromXML(node);
                case "Division":
                    return PropertySourcePartDivision.CreateFromXML(node);
                case "Sum":
                    return PropertySourcePartSum.CreateFromXML(node);
                case "Multiplication":
                    return PropertySourcePartMultiplication.CreateFromXML(node);
                case "Subtraction":
                    return PropertySourcePartSubtraction.CreateFromXML(node);
                // An unknown element name throws, so a single bad part aborts loading the whole
                // property source and the StateAnalyzer that reads it.
                default:
                    throw new ArgumentException("found unknown source part " + node.Name.LocalName);
            }
        }

    }
}
