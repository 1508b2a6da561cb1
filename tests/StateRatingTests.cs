using System.Linq;
using System.Net;
using System.Windows.Media;
using System.Xml.Linq;
using S3NodeStandIn;
using Xunit;
using ZensaTra.Network.SchnickSchnackNet;
using ZensaTra.StateDiscovery;
using ZensaTra.StateDiscovery.model;
using ZensaTra.StateDiscovery.state;

namespace PixelPatch.Tests {
    /// <summary>
    /// The rule file the program ships (001_FennoVex/DefaultStateDefines.xml) rates the devices a
    /// discovery finds on stand-in nodes.
    /// </summary>
    [Collection("Stand-in nodes")]
    public class StateRatingTests {
        /// <summary>
        /// Read by relative name, here and by StateAnalyzer, so the file has to be in the directory
        /// the tests run in.
        /// </summary>
        private const string RULE_FILE = "DefaultStateDefines.xml";

        // Info: CPU temperature (field 0x4001, ADC: fraction, then integer part) and LED errors
        // (0x2020): 55 degrees; 75 degrees; 75 degrees and 3 LED errors; nothing.
        private const string NODES = @"<Nodes>
  <S3Node Type='S3-Node4' FirmwareVersion='4.0.100'>
    <Port Number='0' Mode='DPB' StartUniverse='0' StartAddress='1'>
      <DPBInfo DeviceCount='4' UniverseCount='1' ChannelCount='100' Speed='1 MBit'/>
      <Device Product='LED Bar RGB 8' Info='01 40 04 00 00 37 00  20 20 02 00 00'/>
      <Device Product='LED Bar RGB 8' Info='01 40 04 00 00 4B 00  20 20 02 00 00'/>
      <Device Product='LED Bar RGB 8' Info='01 40 04 00 00 4B 00  20 20 02 03 00'/>
      <Device Product='Spot W'/>
    </Port>
  </S3Node>
</Nodes>";

        /// <summary>
        /// Single throws unless exactly one such element has that attribute value, so a changed
        /// rule file fails here rather than on a colour comparison.
        /// </summary>
        private static Color FileColor(string element, string key, string id) {
            XElement el = XDocument.Load(RULE_FILE).Descendants(element).Single(e => (string)e.Attribute(key) == id);
            return (Color)ColorConverter.ConvertFromString((string)el.Attribute("Color"));
        }

        [Fact]
        public void ShippedRulesRateDiscoveredDevices() {
            // 41401 is also the port of a fact in DiscoveryTests; the shared collection keeps the
            // two from running at once.
            SchnickSchnackNet.Port = 41401;
            StandInNodes nodes = new StandInNodes(XElement.Parse(NODES), SchnickSchnackNet.Port);
            S3DPBDevice[] devices;
            try {
                S3StatesDiscoverer discoverer = new S3StatesDiscoverer(IPAddress.Loopback);
                discoverer.RunDiscovery();
                // The devices are kept after the nodes stop; the rating below uses only these
                // objects.
                devices = ((S3DPBPort)discoverer.Nodes.Values.Single().Ports.First.Value).Devices;
            } finally {
                nodes.Stop();
            }
            StateAnalyzer analyzer = new StateAnalyzer(RULE_FILE);

            DeviceState normal = analyzer.GetGeneralState(devices[0]);
            Assert.Equal("normal state", normal.Message);
            // A normal device gets the analyzer's default colour, not one from the file.
            Assert.Equal(StateAnalyzer.DEFAULT_STATE.Color, normal.Color);
            DeviceState hot = analyzer.GetGeneralState(devices[1]);
            Assert.Equal("warning due to: CPU Temperature", hot.Message);
            Assert.Equal(FileColor("State", "id", "warning"), hot.Color);
            // The error outranks the warning the temperature gives.
            DeviceState broken = analyzer.GetGeneralState(devices[2]);
            Assert.Equal("error due to: LED Errors", broken.Message);
            Assert.Equal(FileColor("State", "id", "error"), broken.Color);

            // 55 lies halfway between the scale's bounds 20 and 90, on its 50 % stop.
            Assert.Equal(new[] { "CPU Temperature" }, analyzer.DefinedScaleProperties);
            DeviceState scaled = analyzer.GetPropertyState("CPU Temperature", devices[0]);
            // Built with ToString("F2") in the current culture, so 55 appears as 55.00 or 55,00
            // depending on the culture.
            Assert.Equal("CPU Temperature: " + 55.0.ToString("F2"), scaled.Message);
            Assert.Equal(FileColor("ColorStop", "Percent", "50"), scaled.Color);
            // Spot W has no Info and so no CPU temperature; it is expected to get an empty message
            // and Gray, which the shim defines as #FF808080.
            DeviceState unrated = analyzer.GetPropertyState("CPU Temperature", devices[3]);
            Assert.Equal("", unrated.Message);
            Assert.Equal(Colors.Gray, unrated.Color);
        }
    }
}
