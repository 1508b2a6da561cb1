/*
 * Checks how S3Node.CreateFromXML reads a node's reply: the firmware split into three numbers, a
 * default for an absent long name, and a port of each mode. A node without Type or
 * FirmwareVersion, or malformed XML, gives null. A port that cannot be read is left out.
 */
using System.Linq;
using System.Net;
using Xunit;
using ZensaTra.StateDiscovery.model;

namespace PixelPatch.Tests {
    // A node's reply XML as S3Node and S3Port read it.
    public class ModelTests {
        private static readonly IPAddress IP = IPAddress.Parse("127.0.0.2");

        [Fact]
        public void NodeReadsFirmwareAndEveryPortKind() {
            S3Node node = S3Node.CreateFromXML(IP, @"<S3Node Type='S3-Node4' FirmwareVersion='3.2.600' ShortName='n2' Mode='Normal'>
  <Port Number='0' Mode='DPB' StartUniverse='0' StartAddress='0'>
    <DPBInfo DeviceCount='3' UniverseCount='1' ChannelCount='216' Speed='1 MBit'/>
  </Port>
  <Port Number='1' Mode='DMX512' StartUniverse='1' StartAddress='5'/>
  <Port Number='2' Mode='S3DMX' StartUniverse='2'/>
  <Port Number='3' Mode='S3DPB' StartUniverse='3' StartAddress='0'>
    <S3DBPInfo DeviceCount='1' UniverseCount='1' ChannelCount='3' Speed='fast'/>
  </Port>
</S3Node>");
            Assert.Equal("S3-Node4", node.Type);
            Assert.Equal(new[] { 3, 2, 600 }, new[] { node.FirmwareVersionMajor, node.FirmwareVersionMinor, node.FirmwareVersionRevision });
            Assert.Equal("- none -", node.LongName);
            S3Port[] ports = node.Ports.ToArray();
            S3DPBPort dpb = (S3DPBPort)ports[0];
            // Devices has DeviceCount entries though the XML lists no Device, and '1 MBit' reads
            // as 1000000.
            Assert.Equal(new[] { 3, 216, 1000000, 3 }, new[] { dpb.DeviceCount, dpb.ChannelCount, dpb.Speed, dpb.Devices.Length });
            Assert.Equal(5, ((DMXPort)ports[1]).StartAddress);
            Assert.Equal(S3Port.S3PortMode.S3DMX, ports[2].PortMode);
            Assert.Equal(2, ports[2].StartUniverse);
            // This port's info element is S3DBPInfo with Speed 'fast', and its speed is expected
            // to be 0.
            Assert.Equal(0, ((S3DPBPort)ports[3]).Speed);
        }

        [Fact]
        public void FaultyNodesGiveNullAndFaultyPortsAreLeftOut() {
            Assert.Null(S3Node.CreateFromXML(IP, "<S3Node Type='S3-Node4'/>"));
            Assert.Null(S3Node.CreateFromXML(IP, "<S3Node FirmwareVersion='3.2.600'/>"));
            Assert.Null(S3Node.CreateFromXML(IP, "<S3Node"));
            // Firmware 'beta' still gives a node, with version 0. The DPB port lacks DPBInfo, and
            // the DMX512 port lacks StartAddress, unlike the S3DMX port above, which was kept
            // without one.
            S3Node node = S3Node.CreateFromXML(IP, @"<S3Node Type='S3-Node4' FirmwareVersion='beta'>
  <Port Number='0' Mode='Art-Net' StartUniverse='0'/>
  <Port Number='1' Mode='DPB' StartUniverse='0' StartAddress='0'/>
  <Port Number='2' Mode='DMX512' StartUniverse='0'/>
</S3Node>");
            Assert.Empty(node.Ports);
            Assert.Equal(0, node.FirmwareVersionMajor);
        }
    }
}
