/*
 * Reads single values out of an info block, a byte array of fields each laid out as a two-byte
 * little-endian ID, a one-byte data length and that many data bytes. Both methods walk the fields
 * from the start, jumping 3 plus the data length each time, and stop at the first field whose ID
 * matches. GetInfoAsString returns that field's data as ASCII text. GetInfoAsDouble reads the data
 * as values of the type coded in the ID's top four bits and returns their average. Both return
 * null when no usable field is found.
 */
using System;
using System.Text;

namespace ZensaTra.StateDiscovery
{
    public static class InfoByteParser
    {
        public static string GetInfoAsString(byte[] info, InfoBytes.InfoIDs field)
        {
            int pos = 0;
            // A field needs three bytes for its ID and length, so a trailing piece shorter than a
            // header ends the search.
            while (pos + 2 < info.Length)
            {
                ushort fieldID = (ushort)(info[pos] + (info[pos + 1] << 8));
                byte fieldLength = info[pos + 2];
                // A matching field with zero length is passed over, so the search goes on to a
                // later field with the same ID.
                if (Enum.IsDefined(typeof(InfoBytes.InfoIDs), fieldID)
                    && fieldID == (ushort)field && fieldLength > 0)
                {
                    return Encoding.ASCII.GetString(info, pos + 3, fieldLength);
                }
                pos += 3 + fieldLength;
            }
            return null;
        }

        public static double? GetInfoAsDouble(byte[] info, ushort field)
        {
            int pos = 0;
            // Unlike GetInfoAsString, the ID is not checked against InfoIDs, so any ushort can be
            // looked up; when the loop ends, pos is either at the matching header or past the last
            // readable header.
            while (pos + 2 < info.Length && InfoBytes.GetUShort(info, pos) != field)
            {
                pos += info[pos + 2] + 3;
            }
            double? value = null;
            if (pos + 2 < info.Length)
            {
                // Keeps only the type bits, e.g. Intensity 0x300A gives 0x3000 and takes the
                // Uint32 case.
                int fieldType = field & InfoBytes.INFO_DATA_TYPE_MASK;
                byte fieldLength = info[pos + 2];

                //is this field repeated? determine # of repeats
                int repeats = 1;
                // String, UUID and Version have no case here, so such fields give null.
                switch (fieldType)
                {
                    case InfoBytes.INFO_DATA_TYPE_MASK & (int)InfoBytes.InfoDataTypes.Uint8:
                        if (fieldLength > 0)
                        {
                            value = 0;
                            for (int i = 0; i < fieldLength; i++) value += info[pos + 3 + i];
                            // Every byte is one value and the result is their mean, e.g. data
                            // bytes 2 and 5 give 3.5.
                            value /= fieldLength;
                        }
                        break;
                    case InfoBytes.INFO_DATA_TYPE_MASK & (int)InfoBytes.InfoDataTypes.Uint16:
                        {
                            // An odd trailing byte is ignored; e.g. data 10 00 30 00 gives 16 and
                            // 48, averaging 32. With no whole value, value stays null and null / 0
                            // stays null.
                            repeats = fieldLength / 2;
                            if (repeats > 0) value = 0;
                            for (int rep = 0; rep < repeats; rep++)
                                value += InfoBytes.GetUShort(info, pos + 3 + rep * 2);
                            value /= repeats;
                        }
                        break;
                    case InfoBytes.INFO_DATA_TYPE_MASK & (int)InfoBytes.InfoDataTypes.Uint32:
                        {
                            repeats = fieldLength / 4;
                            if (repeats > 0) value = 0;
                            for (int rep = 0; rep < repeats; rep++)
                                value += InfoBytes.GetUInt(info, pos + 3 + rep * 4);
                            value /= repeats;
                        }
                        break;
                    case InfoBytes.INFO_DATA_TYPE_MASK & (int)InfoBytes.InfoDataTypes.ADC:
                        {
                            // Each ADC entry takes four bytes: the fraction word first, then the
                            // whole-number word, e.g. fraction 32768 with whole part 3 gives about
                            // 3.5.
                            repeats = fieldLength / (2 * sizeof(ushort));
                            if (repeats > 0) value = 0;
                            for (int rep = 0; rep < repeats; rep++)
                            {
                                value += InfoBytes.GetUShort(info, pos + 5 + rep * 4);
                                value += InfoBytes.GetUShort(info, pos + 3 + rep * 4) / 65535.0;
                            }
                            value /= repeats;
                        }
                        break;
                }
            }
            return value;
        }
    }

}
