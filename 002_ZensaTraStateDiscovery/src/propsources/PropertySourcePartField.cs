/*
 * Reads one numeric field from the device's info data, identified by a field ID given in XML as
 * decimal or hexadecimal text.
 */
using ZensaTra.StateDiscovery.model;
using System;
using System.Globalization;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.propsources
{
    class PropertySourcePartField : IPropertySourcePart
    {
        ushort _fieldID;

        private PropertySourcePartField(ushort fieldID)
        {
            _fieldID = fieldID;
        }

        public double? GetValue(S3DPBDevice dev)
        {
            // The lookup and conversion are left entirely to InfoByteParser, so a null here comes
            // from that parser.
            return InfoByteParser.GetInfoAsDouble(dev.Info, _fieldID);
        }

        public static PropertySourcePartField CreateFromXML(XElement el)
        {
            // A missing FieldID attribute makes this throw a NullReferenceException.
            string fieldIDString = el.Attribute("FieldID").Value;
            ushort fieldID = 0;
            
            // Only the lowercase "0x" prefix selects hexadecimal, so "0x1A" gives 26 and "26"
            // gives 26. Values above 65535 or non-numeric text make Parse throw.
            if (fieldIDString.StartsWith("0x"))
            {
                fieldID = UInt16.Parse(fieldIDString.Substring(2), NumberStyles.HexNumber);
            }
            else
            {
                fieldID = UInt16.Parse(fieldIDString);
            }

            return new PropertySourcePartField(fieldID);
        }
    }
}
