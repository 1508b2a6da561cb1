/*
 * Turns an info block into XML attributes on a given element, one attribute per field or per
 * repeated value. Convert walks the fields, each a two-byte little-endian ID, a length byte and
 * data. It names each field after its InfoIDs member, or "Field-" plus the hex ID for unknown IDs.
 * It splits the data into values by the byte length of the type in the ID and hands each value to
 * GetFieldValue, which formats it by that type.
 */
using System;
using System.Text;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery
{
    public static class InfoByteToXmlConverter
    {
        public static void Convert(XElement el, byte[] info)
        {
            int pos = 0;
            // Needs three bytes for ID and length; a shorter tail is left unread.
            while (pos + 2 < info.Length)
            {
                ushort fieldID = InfoBytes.GetUShort(info, pos);
                int fieldLength = info[pos + 2];

                string fieldName = "";
                if (Enum.IsDefined(typeof(InfoBytes.InfoIDs), fieldID))
                    fieldName = Enum.GetName(typeof(InfoBytes.InfoIDs), fieldID);
                else
                    fieldName = "Field-" + fieldID.ToString("X");

                // Empty fields still appear, as attributes with an empty value.
                if (fieldLength == 0) el.Add(new XAttribute(fieldName, ""));
                else
                {
                    int typeLength = InfoBytes.GetDataTypeLength(fieldID);
                    // String and unknown types report length 0 and stay one value; e.g. an 8-byte
                    // Uint32 field gives 2 repeats, written as "Intensity0" and "Intensity1".
                    int repeats = typeLength == 0 ? 1 : fieldLength / typeLength;
                    // XElement.Add throws InvalidOperationException when the element already has
                    // an attribute of that name, so a field ID can appear only once per block.
                    if (repeats > 1)
                        for (int rep = 0; rep < repeats; rep++)
                            el.Add(new XAttribute(fieldName + rep.ToString(), GetFieldValue(fieldID, info, pos + 3 + typeLength * rep, fieldLength)));
                    else
                        el.Add(new XAttribute(fieldName, GetFieldValue(fieldID, info, pos + 3, fieldLength)));
                }
                pos += fieldLength + 3;
            }
        }

        public static object GetFieldValue(ushort fieldID, byte[] binary, int pos, int length)
        {
            switch ((InfoBytes.InfoDataTypes)(fieldID & InfoBytes.INFO_DATA_TYPE_MASK))
            {
                case InfoBytes.InfoDataTypes.Uint8:
                    return binary[pos];
                case InfoBytes.InfoDataTypes.Uint16:
                    return InfoBytes.GetUShort(binary, pos);
                case InfoBytes.InfoDataTypes.Uint32:
                    return InfoBytes.GetUInt(binary, pos);
                case InfoBytes.InfoDataTypes.ADC:
                    // The second word is the whole part and the first word, divided by 65535, is
                    // the fraction.
                    return InfoBytes.GetUShort(binary, pos + 2) + InfoBytes.GetUShort(binary, pos) / 65535.0;
                case InfoBytes.InfoDataTypes.String:
                    return Encoding.ASCII.GetString(binary, pos, length);
                case InfoBytes.InfoDataTypes.UUID:
                    // Gives hyphenated hex of the given bytes, such as "0A-FF-10".
                    return BitConverter.ToString(binary, pos, length);
                case InfoBytes.InfoDataTypes.Version:
                    // Two bytes and a little-endian ushort joined by dots, e.g. bytes 1, 2, 0x00,
                    // 0x03 give "1.2.768".
                    return string.Format("{0}.{1}.{2}", binary[pos], binary[pos + 1], InfoBytes.GetUShort(binary, pos + 2));
                default:
                    // Unknown type bits give an empty string rather than an error.
                    return "";
            }
        }


    }
}
