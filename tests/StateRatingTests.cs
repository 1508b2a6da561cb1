using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Xml.Linq;
using Xunit;
using ZensaTra.StateDiscovery;
using ZensaTra.StateDiscovery.model;
using ZensaTra.StateDiscovery.state;

namespace PixelPatch.Tests
{
    /// <summary>
    /// The rule file the program ships (001_FennoVex/DefaultStateDefines.xml) rates devices.
    /// </summary>
    public class StateRatingTests
    {
        private const string RULE_FILE = "DefaultStateDefines.xml";

        private static Color FileColor(string element, string id)
        {
            XElement el = XDocument.Load(RULE_FILE).Descendants(element)
                .Single(e => (string)e.Attribute(element == "State" ? "id" : "Percent") == id);
            return (Color)ColorConverter.ConvertFromString((string)el.Attribute("Color"));
        }

        /// <summary>
        /// A device's info blob: product string, CPU temperature (ADC: fraction, then integer
        /// part) and, if given, the LED error count.
        /// </summary>
        private static S3DPBDevice Device(ushort temperature, ushort? ledErrors)
        {
            List<byte> info = new List<byte>();
            byte[] product = Encoding.ASCII.GetBytes("LED Bar RGB 8");
            info.AddRange(new byte[] { 0x00, 0x60, (byte)product.Length });
            info.AddRange(product);
            info.AddRange(new byte[] { 0x01, 0x40, 4, 0, 0, (byte)temperature, (byte)(temperature >> 8) });
            if (ledErrors.HasValue)
                info.AddRange(new byte[] { 0x20, 0x20, 2, (byte)ledErrors.Value, (byte)(ledErrors.Value >> 8) });
            return S3DPBDevice.Create(info.ToArray());
        }

        [Fact]
        public void GeneralStateIsTheWorstStateOfTheDevicesProperties()
        {
            StateAnalyzer analyzer = new StateAnalyzer(RULE_FILE);

            DeviceState normal = analyzer.GetGeneralState(Device(40, 0));
            Assert.Equal("normal state", normal.Message);
            Assert.Equal(StateAnalyzer.DEFAULT_STATE.Color, normal.Color);

            DeviceState hot = analyzer.GetGeneralState(Device(75, 0));
            Assert.Equal("warning due to: CPU Temperature", hot.Message);
            Assert.Equal(FileColor("State", "warning"), hot.Color);

            DeviceState broken = analyzer.GetGeneralState(Device(75, 3));
            Assert.Equal("error due to: LED Errors", broken.Message);
            Assert.Equal(FileColor("State", "error"), broken.Color);
        }

        [Fact]
        public void ScalePropertyColoursByTheFilesScale()
        {
            StateAnalyzer analyzer = new StateAnalyzer(RULE_FILE);
            Assert.Equal(new[] { "CPU Temperature" }, analyzer.DefinedScaleProperties);

            // 55 lies halfway between the scale's bounds 20 and 90, on its 50 % stop.
            DeviceState state = analyzer.GetPropertyState("CPU Temperature", Device(55, null));
            Assert.Equal("CPU Temperature: 55.00", state.Message);
            Assert.Equal(FileColor("ColorStop", "50"), state.Color);

            DeviceState unrated = analyzer.GetPropertyState("LED Errors", Device(55, null));
            Assert.Equal("", unrated.Message);
            Assert.Equal(Colors.Gray, unrated.Color);
        }
    }
}
