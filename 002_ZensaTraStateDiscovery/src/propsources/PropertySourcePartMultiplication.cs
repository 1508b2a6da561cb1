/*
 * Computes the product of any number of child expressions for a device. Children are built from
 * every child element through the shared factory and are multiplied in document order.
 */
using ZensaTra.StateDiscovery.model;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.propsources
{
    class PropertySourcePartMultiplication : IPropertySourcePart
    {
        List<IPropertySourcePart> _factors;

        private PropertySourcePartMultiplication()
        {
            _factors = new List<IPropertySourcePart>();
        }

        public double? GetValue(S3DPBDevice dev)
        {
            // Starting at 1 makes an element with no children evaluate to 1 rather than null.
            double value = 1;
            foreach(var factor in _factors)
            {
                // With factors 2 and 3.5 the loop gives 1 * 2 * 3.5 = 7.
                double? partialValue = factor.GetValue(dev);
                if (partialValue.HasValue)
                {
                    value *= partialValue.Value;
                }
                else
                {
                    // A single factor without a value makes the whole product null, and later
                    // factors are not evaluated.
                    return null;
                }
            }

            return value;
        }

        public static PropertySourcePartMultiplication CreateFromXML(XElement el)
        {
            PropertySourcePartMultiplication mul = new PropertySourcePartMultiplication();

            foreach(var child in el.Elements())
            {
                IPropertySourcePart part = PropertySourcePart.CreateFromXML(child);
                mul._factors.Add(part);
            }

            return mul;
        }
    }
}
