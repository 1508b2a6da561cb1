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
            double? dividend = _dividend.GetValue(dev);
            double? divisor = _divisor.GetValue(dev);

            // Both operands are always evaluated first; the result is null if either is missing or
            // the divisor is exactly zero, so no infinity or NaN comes from this node.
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

            // Only the first two child elements are used and any further ones are ignored; fewer
            // than two makes the whole division null instead of throwing.
            if (pos < 2)
            {
                return null;
            }

            return division;
        }

    }
}
