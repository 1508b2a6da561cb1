/*
 * Computes the difference of exactly two child expressions for a device, the first minus the
 * second. Construction from XML rejects any other child count, so both operand fields are set by
 * the factory before evaluation.
 */
using ZensaTra.StateDiscovery.model;
using System;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.propsources
{
    class PropertySourcePartSubtraction : IPropertySourcePart
    {
        private IPropertySourcePart _first;
        private IPropertySourcePart _second;

        private PropertySourcePartSubtraction()
        {
        }

        public double? GetValue(S3DPBDevice dev)
        {
            // Both operands are evaluated before checking, and order matters: with 10 and 4 the
            // result is 6, not -4.
            double? first = _first.GetValue(dev);
            double? second = _second.GetValue(dev);

            if (first.HasValue && second.HasValue)
            {
                return first.Value - second.Value;
            }

            return null;
        }

        public static PropertySourcePartSubtraction CreateFromXML(XElement el)
        {
            PropertySourcePartSubtraction sub = new PropertySourcePartSubtraction();
            int pos = 0;

            // The counter keeps running past the second child so that the count check below can
            // see extra children.
            foreach (var childNode in el.Elements())
            {
                IPropertySourcePart part = PropertySourcePart.CreateFromXML(childNode);
                if (pos == 0)
                {
                    sub._first = part;
                }
                else if (pos == 1)
                {
                    sub._second = part;
                }

                pos++;
            }

            // One, three or zero child elements all throw here, unlike division, which tolerates a
            // missing operand.
            if (pos != 2)
            {
                throw new ArgumentException("Subtraction excepts exactly two childs");
            }

            return sub;
        }

    }
}
