/*
 * Defines the field IDs of the info blocks and the byte helpers used to read them. Each ID packs a
 * data type into its top four bits and a number into its low twelve bits. Masking with
 * INFO_DATA_TYPE_MASK therefore recovers the type from any ID, known or not. GetDataTypeLength
 * gives the bytes one value of that type takes, which the parser and the XML converter use to
 * split a field into repeated values. GetUShort and GetUInt read little-endian integers at a byte
 * offset.
 */
using System;

namespace ZensaTra.StateDiscovery
{
    public static class InfoBytes
    {
        /// <summary>
        /// Type codes sit in bits 12 to 15, so 0x1 &lt;&lt; 12 is 0x1000 and the low twelve bits
        /// stay free for the field number.
        /// </summary>
        public enum InfoDataTypes : ushort
        {
            Uint8 = 0x1 << 12,
            Uint16 = 0x2 << 12,
            Uint32 = 0x3 << 12,
            ADC = 0x4 << 12,
            UUID = 0x5 << 12,
            String = 0x6 << 12,
            Version = 0x7 << 12
        }

        /// <summary>
        /// Equals 0xF000, the four type bits of an ID.
        /// </summary>
        public const ushort INFO_DATA_TYPE_MASK = 0xF << 12;

        /// <summary>
        /// Field numbers repeat across types: LedDriverOverTemp is 0x1020 and LEDError 0x2020,
        /// differing only in the type bits, which decide how readers decode the data.
        /// </summary>
        public enum InfoIDs : ushort
        {
            LedDriverOverTemp = (ushort)InfoDataTypes.Uint8 | 0x0020,
            CalibrationLoadStatus = (ushort)InfoDataTypes.Uint8 | 0x0021,

            ResetCause = (ushort)InfoDataTypes.Uint8 | 0x0800,

            LEDError = (ushort)InfoDataTypes.Uint16 | 0x0020,

            StatReceivedPackets = (ushort)InfoDataTypes.Uint32 | 0x0000,
            StatForwarededPackets = (ushort)InfoDataTypes.Uint32 | 0x0001,
            RXError = (ushort)InfoDataTypes.Uint32 | 0x0002,
            CRCError = (ushort)InfoDataTypes.Uint32 | 0x0003,
            InputUnsupportedState = (ushort)InfoDataTypes.Uint32 | 0x0004,
            TimerUnsupportedState = (ushort)InfoDataTypes.Uint32 | 0x0005,
            BadCommResets = (ushort)InfoDataTypes.Uint32 | 0x0006,
            Uptime = (ushort)InfoDataTypes.Uint32 | 0x0007,
            LastByteWaitTimeout = (ushort)InfoDataTypes.Uint32 | 0x0008,
            NoReceiveBuffer = (ushort)InfoDataTypes.Uint32 | 0x0009,
            Intensity = (ushort)InfoDataTypes.Uint32 | 0x000A,
            I2CReset = (ushort)InfoDataTypes.Uint32 | 0x000B,
            I2CBusBusy = (ushort)InfoDataTypes.Uint32 | 0x000C,
            I2CForceReleaseTimeout = (ushort)InfoDataTypes.Uint32 | 0x000D,
            Serial = (ushort)InfoDataTypes.Uint32 | 0x000E,

            VMains = (ushort)InfoDataTypes.ADC | 0x0000,
            CPUTemperature = (ushort)InfoDataTypes.ADC | 0x0001,
            VLed = (ushort)InfoDataTypes.ADC | 0x0100,

            UUIDDevice = (ushort)InfoDataTypes.UUID | 0x0000,
            UUIDS3Lib = (ushort)InfoDataTypes.UUID | 0x0001,
            UUIDLEDCalibrationLibrary = (ushort)InfoDataTypes.UUID | 0x0002,
            UUIDBootloader = (ushort)InfoDataTypes.UUID | 0x0003,

            ProductString = (ushort)InfoDataTypes.String | 0x0000,
            BuildDateString = (ushort)InfoDataTypes.String | 0x0001,

            VersionDevice = (ushort)InfoDataTypes.Version | 0x0000,
            VersionS3Lib = (ushort)InfoDataTypes.Version | 0x0001,
            VersionLEDCalibrationLibrary = (ushort)InfoDataTypes.Version | 0x0002,
            VersionBootloader = (ushort)InfoDataTypes.Version | 0x0003
        }

        /// <summary>
        /// Type bits that match no InfoDataTypes member, such as 0x0000 or 0x8000, give 0.
        /// </summary>
        public static byte GetDataTypeLength(ushort fieldID)
        {
            ushort type = (ushort)(fieldID & INFO_DATA_TYPE_MASK);
            if (Enum.IsDefined(typeof(InfoDataTypes), type))
                return GetDataTypeLength((InfoDataTypes)type);
            else
                return 0;
        }

        /// <summary>
        /// String returns 0 because its length varies; callers treat a length of 0 as one value
        /// spanning the whole field.
        /// </summary>
        public static byte GetDataTypeLength(InfoDataTypes type)
        {
            switch (type)
            {
                case InfoDataTypes.Uint8: return 1;
                case InfoDataTypes.Uint16: return 2;
                case InfoDataTypes.Uint32: return 4;
                case InfoDataTypes.ADC: return 4;
                case InfoDataTypes.UUID: return 20;
                case InfoDataTypes.String: return 0;
                case InfoDataTypes.Version: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Low byte first: bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        internal static ushort GetUShort(byte[] info, int pos)
        {
            return (ushort)(info[pos] + (info[pos + 1] << 8));
        }

        /// <summary>
        /// Four bytes low byte first: 01 00 00 00 gives 1, and 00 00 01 00 gives 65536.
        /// </summary>
        internal static uint GetUInt(byte[] info, int pos)
        {
            return (uint)(info[pos] + (info[pos + 1] << 8) + (info[pos + 2] << 16) + (info[pos + 3] << 24));
        }
    }
}
