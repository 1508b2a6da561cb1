/*
 * Checks InfoByteParser and InfoByteToXmlConverter on one blob with a field of each value type,
 * two repeated fields and one unknown id. The parser gives one value per field, averaging repeats,
 * and null for an absent id. The converter writes one attribute per field, or one per repeated
 * value with an index suffix.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZensaTra.StateDiscovery;

namespace PixelPatch.Tests {
    // The device info blob: u16 LE id | u8 length | data; the id's top nibble is the type.
    public class InfoBytesTests {
        /// <summary>
        /// Splits on spaces and skips empty parts, so runs of spaces are allowed;
        /// PropertySourceTests reads its blob through this too.
        /// </summary>
        internal static byte[] Hex(string hex) {
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        private static readonly byte[] BLOB = Hex(
            "00 60 03 42 61 72 " +          // ProductString "Bar"
            "01 40 04 00 80 2D 00 " +       // CPUTemperature, ADC: fraction 0x8000, integer 45
            "20 20 04 0A 00 14 00 " +       // LEDError, two u16: 10, 20
            "07 30 04 70 11 01 00 " +       // Uptime, u32 70000
            "20 10 02 01 03 " +             // LedDriverOverTemp, two u8: 1, 3
            "00 70 04 01 02 2C 01 " +       // VersionDevice 1.2.300
            "FF 1F 01 05");                 // an unknown u8 field

        [Fact]
        public void ParserReadsStringsAndAveragesRepeatedValues() {
            Assert.Equal("Bar", InfoByteParser.GetInfoAsString(BLOB, InfoBytes.InfoIDs.ProductString));
            Assert.Null(InfoByteParser.GetInfoAsString(BLOB, InfoBytes.InfoIDs.BuildDateString));
            // 0x8000 is half of 0x10000, so the value is 45 + 0.5 = 45.5. Likewise 10 and 20
            // average to 15, and 1 and 3 average to 2.
            Assert.Equal(45.5, InfoByteParser.GetInfoAsDouble(BLOB, (ushort)InfoBytes.InfoIDs.CPUTemperature).Value, 3);
            Assert.Equal(15.0, InfoByteParser.GetInfoAsDouble(BLOB, (ushort)InfoBytes.InfoIDs.LEDError));
            Assert.Equal(70000.0, InfoByteParser.GetInfoAsDouble(BLOB, (ushort)InfoBytes.InfoIDs.Uptime));
            Assert.Equal(2.0, InfoByteParser.GetInfoAsDouble(BLOB, (ushort)InfoBytes.InfoIDs.LedDriverOverTemp));
            Assert.Null(InfoByteParser.GetInfoAsDouble(BLOB, (ushort)InfoBytes.InfoIDs.VMains));
        }

        [Fact]
        public void ConverterGivesOneAttributePerFieldOrRepeat() {
            XElement el = new XElement("Device");
            InfoByteToXmlConverter.Convert(el, BLOB);
            Assert.Equal("Bar", (string)el.Attribute("ProductString"));
            Assert.Equal(45.5, (double)el.Attribute("CPUTemperature"), 3);
            Assert.Equal(new[] { "10", "20" }, new[] { (string)el.Attribute("LEDError0"), (string)el.Attribute("LEDError1") });
            Assert.Equal("70000", (string)el.Attribute("Uptime"));
            Assert.Equal(new[] { "1", "3" }, new[] { (string)el.Attribute("LedDriverOverTemp0"), (string)el.Attribute("LedDriverOverTemp1") });
            Assert.Equal("1.2.300", (string)el.Attribute("VersionDevice"));
            // An unknown id is named by its hex value. Its top nibble 1 marks a u8, as with
            // LedDriverOverTemp, 0x1020.
            Assert.Equal("5", (string)el.Attribute("Field-1FFF"));
        }
    }
}
