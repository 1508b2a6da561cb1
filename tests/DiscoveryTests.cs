using System.Linq;
using System.Net;
using System.Xml.Linq;
using S3NodeStandIn;
using Xunit;
using ZensaTra.Network.SchnickSchnackNet;
using ZensaTra.Network.SchnickSchnackNet.Packets;
using ZensaTra.StateDiscovery;
using ZensaTra.StateDiscovery.model;

namespace PixelPatch.Tests {
    // Discovery through the network replacement against stand-in nodes on loopback, on a port of
    // its own. The classes that set SchnickSchnackNet.Port share the "Stand-in nodes" collection,
    // so that xunit runs them in turn.
    [Collection("Stand-in nodes")]
    public class DiscoveryTests {
        private const string NODES = @"<Nodes>
  <S3Node Type='S3-Node4' FirmwareVersion='4.0.100'>
    <Port Number='0' Mode='DPB' StartUniverse='0' StartAddress='1'>
      <DPBInfo DeviceCount='2' UniverseCount='1' ChannelCount='216' Speed='1 MBit'/>
      <Device Product='LED-Bar 24 RGB long' Info='01 40 04 00 00 2D 00'/>
      <Device Product='LED-Spot'/>
    </Port>
    <Port Number='1' Mode='DMX512' StartUniverse='1' StartAddress='1'/>
  </S3Node>
  <S3Node Type='S3-Node1' FirmwareVersion='3.0.531'>
    <Port Number='0' Mode='DPB' StartUniverse='2' StartAddress='1'>
      <DPBInfo DeviceCount='1' UniverseCount='1' ChannelCount='72' Speed='500 kBit'/>
      <Device Product='LED-Panel'/>
    </Port>
  </S3Node>
  <S3Node Type='S3-Node1' FirmwareVersion='3.0.530'/>
</Nodes>";

        // 4.0.100 is kept (slip #1) and 3.0.530 dropped; the first device's 29 bytes come in two
        // fragments and are joined.
        [Fact]
        public void DiscoveryFindsNodesAndDevicesAndDropsOldFirmware() {
            SchnickSchnackNet.Port = 41400;
            StandInNodes nodes = new StandInNodes(XElement.Parse(NODES), SchnickSchnackNet.Port);
            try {
                S3StatesDiscoverer discoverer = new S3StatesDiscoverer(IPAddress.Loopback);
                discoverer.RunDiscovery();
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, discoverer.Nodes.Keys.Select(ip => ip.ToString()).OrderBy(s => s));
                S3DPBDevice[] bar = ((S3DPBPort)discoverer.Nodes[IPAddress.Parse("127.0.0.2")].Ports.First.Value).Devices;
                Assert.Equal("LED-Bar 24 RGB long", bar[0].Type);
                Assert.Equal(45.0, InfoByteParser.GetInfoAsDouble(bar[0].Info, (ushort)InfoBytes.InfoIDs.CPUTemperature));
                Assert.Equal("LED-Spot", bar[1].Type);
                Assert.Equal("LED-Panel", ((S3DPBPort)discoverer.Nodes[IPAddress.Parse("127.0.0.3")].Ports.First.Value).Devices[0].Type);
            } finally {
                nodes.Stop();
            }
        }

        // Slip #2: a reply whose middle fragment was lost must not complete.
        [Fact]
        public void LostMiddleFragmentSpoilsTheReply() {
            FragmentedBinaryReply reply = new FragmentedBinaryReply();
            reply.AddFragment(new S3NetS3DPBReadReplyPacket(0, 0, 3, SchnickSchnackNet.ErrorCodes.None, new byte[] { 1 }));
            reply.AddFragment(new S3NetS3DPBReadReplyPacket(0, 2, 3, SchnickSchnackNet.ErrorCodes.None, new byte[] { 3 }));
            Assert.False(reply.LockCompleted());
        }
    }
}
