/*
 * Computes the quotient of two child expressions for a device, built from the first two child
 * elements of an XML node. Each child is built by the shared PropertySourcePart factory, so
 * operands can be any node type, nested arbitrarily. A null result means an operand was missing,
 * produced no value, or the divisor was zero.
 */
using ZensaTra.StateDiscovery.model;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.propsources
{
    class PropertySourcePartDivision : IPropertySourcePart
    {
        IPropertySourcePart _dividend;
        IPropertySourcePart _divisor;

        private PropertySourcePartDivision()
        {
        }

        private PropertySourcePartDivision(IPropertySourcePart dividend, IPropertySourcePart divisor)
        {
            _dividend = dividend;
            _divisor = divisor;
        }

        public double? GetValue(S3DPBDevice dev)
        {
            // An operand that was never assigned counts the same as one that yields no value.
            double? dividend = _dividend != null ? _dividend.GetValue(dev) : null;
            double? divisor = _divisor != null ? _divisor.GetValue(dev) : null;

            // A zero divisor gives null instead of infinity or NaN: 6/3 returns 2, but 6/0 returns
            // null.
            if (dividend.HasValue && divisor.HasValue && divisor.Value != 0)
            {
                return dividend / divisor;
            }

            return null;
        }

        public static PropertySourcePartDivision CreateFromXML(XElement node)
        {
            PropertySourcePartDivision division = new PropertySourcePartDivision();
            int pos = 0;

            foreach (var childNode in node.Elements())
            {
                IPropertySourcePart part = PropertySourcePart.CreateFromXML(childNode);
                if (pos == 0)
                {
                    division._dividend = part;
                }
                else if (pos == 1)
                {
                    division._divisor = part;
                }

                pos++;
            }

            // Only the first two child elements are used and any further ones are ignored; with
            // fewer than two, a missing operand makes the division's value null instead of throwing.
            return division;
        }

    }
}
