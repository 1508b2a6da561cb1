/*
 * Evaluates property-source formulas against one device built from an info blob, covering
 * arithmetic, field ids in hex or decimal, and the null and exception cases.
 */
using System;
using System.Xml.Linq;
using Xunit;
using ZensaTra.StateDiscovery.model;
using ZensaTra.StateDiscovery.propsources;

namespace PixelPatch.Tests {
    // Property sources: formulas over a device's info fields, as the rule file gives them.
    public class PropertySourceTests {
        // VMains 24, CPUTemperature 45, Uptime 3600
        private static readonly S3DPBDevice DEVICE = S3DPBDevice.Create(InfoBytesTests.Hex(
            "00 60 03 42 61 72  00 40 04 00 00 18 00  01 40 04 00 00 2D 00  07 30 04 10 0E 00 00"));

        /// <summary>
        /// Wraps the formula in a PropertySource element named p and evaluates it on DEVICE.
        /// </summary>
        private static double? Value(string formula) {
            return PropertySource.CreateFromXML(XElement.Parse("<PropertySource PropertyName='p'>" + formula + "</PropertySource>")).GetValue(DEVICE);
        }

        /// <summary>
        /// 12295 is 0x3007, the Uptime field, so this gives (1080 - 3624) / 24 = -2544 / 24 = -106.
        /// </summary>
        [Fact]
        public void FormulasCombineFieldsGivenInHexOrDecimal() {
            // (45 * 24 - (3600 + 24)) / 24
            Assert.Equal(-106.0, Value(@"<Division><Subtraction>
                <Multiplication><PropertyField FieldID='0x4001'/><PropertyField FieldID='0x4000'/></Multiplication>
                <Sum><PropertyField FieldID='12295'/><PropertyField FieldID='0x4000'/></Sum>
              </Subtraction><PropertyField FieldID='0x4000'/></Division>"));
        }

        [Fact]
        public void MissingFieldsAndZeroDivisorsGiveNullAndMalformedFormulasThrow() {
            // 0x4100 is not in DEVICE, so a sum that uses it is null rather than the other field
            // alone.
            Assert.Null(Value("<Sum><PropertyField FieldID='0x4001'/><PropertyField FieldID='0x4100'/></Sum>"));
            Assert.Null(Value("<Multiplication><PropertyField FieldID='0x4100'/></Multiplication>"));
            // The divisor is 24 - 24 = 0.
            Assert.Null(Value(@"<Division><PropertyField FieldID='0x4001'/>
                <Subtraction><PropertyField FieldID='0x4000'/><PropertyField FieldID='0x4000'/></Subtraction></Division>"));
            // A division with one child has no value
            Assert.Null(Value("<Division><PropertyField FieldID='0x4001'/></Division>"));
            // A Subtraction with one child, or an empty Average, throws, whereas a Division with
            // one child gives null.
            Assert.Throws<ArgumentException>(() => Value("<Subtraction><PropertyField FieldID='0x4001'/></Subtraction>"));
            Assert.Throws<ArgumentException>(() => Value("<Average/>"));
        }
    }
}
