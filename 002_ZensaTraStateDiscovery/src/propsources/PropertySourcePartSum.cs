/*
 * Computes the sum of any number of child expressions for a device. Summands are built from the
 * element's child elements through the shared factory, and they are added in document order. Any
 * summand without a value makes the whole sum null.
 */
using ZensaTra.StateDiscovery.model;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.propsources
{
    class PropertySourcePartSum : IPropertySourcePart
    {
        private List<IPropertySourcePart> _summands;

        private PropertySourcePartSum()
        {
            _summands = new List<IPropertySourcePart>();
        }

        /// <summary>
        /// The given list is stored as is, not copied.
        /// </summary>
        private PropertySourcePartSum(List<IPropertySourcePart> summands)
        {
            _summands = summands;
        }

        public double? GetValue(S3DPBDevice dev)
        {
            // Starting at 0 makes an element with no usable children evaluate to 0 rather than
            // null.
            double sum = 0.0;
            double? value;

            foreach(var summand in _summands)
            {
                // With summands 1.5 and 2 the loop gives 0 + 1.5 + 2 = 3.5.
                value = summand.GetValue(dev);

                if(value.HasValue)
                {
                    sum += value.Value;
                }
                else
                {
                    // Evaluation stops at the first missing value, so later summands are not
                    // evaluated.
                    return null;
                }
            }

            return sum;
        }

        public static PropertySourcePartSum CreateFromXML(XElement el)
        {
            PropertySourcePartSum sum = new PropertySourcePartSum();
            IPropertySourcePart part;

            // Only element nodes are kept, so text, whitespace and comments between children are
            // skipped and the cast below always succeeds.
            foreach(var childNode in el.Nodes().Where((node) => { return node.NodeType == XmlNodeType.Element; }))
            {
                part = PropertySourcePart.CreateFromXML(childNode as XElement);

                // Null parts from the factory are dropped.
                if(part != null)
                {
                    sum._summands.Add(part);
                }
            }

            return sum;
        }
    }
}
