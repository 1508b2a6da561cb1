using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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

        // 4.0.100 is kept and 3.0.530 dropped; the first device's 29 bytes come in two
        // fragments and are joined.
        [Fact]
        public void DiscoveryFindsNodesAndDevicesAndDropsOldFirmware() {
            SchnickSchnackNet.Port = 41400;
            StandInNodes nodes = new StandInNodes(XElement.Parse(NODES), SchnickSchnackNet.Port);
            try {
                S3StatesDiscoverer discoverer = new S3StatesDiscoverer(IPAddress.Loopback);
                discoverer.RunDiscovery();
                // The keys are compared as sorted strings, so the order in which the nodes
                // answered does not matter.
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

        // The node misses the 2 s timeout on port 0; its late reply for port 0 comes
        // after the query for port 1 has started and before that query's acknowledgement.
        [Fact]
        public void LateReplyOfATimedOutQueryIsNotTakenForTheNextQuery() {
            SchnickSchnackNet.Port = 41401;
            S3Node node = S3Node.CreateFromXML(IPAddress.Parse("127.0.0.9"), @"<S3Node Type='S3-Node4' FirmwareVersion='4.0.100'>
                <Port Number='0' Mode='DPB' StartUniverse='0' StartAddress='1'><DPBInfo DeviceCount='1' UniverseCount='1' ChannelCount='72' Speed='1 MBit'/></Port>
                <Port Number='1' Mode='DPB' StartUniverse='1' StartAddress='1'><DPBInfo DeviceCount='1' UniverseCount='1' ChannelCount='72' Speed='1 MBit'/></Port></S3Node>");
            using (UdpClient socket = new UdpClient(new IPEndPoint(node.IP, SchnickSchnackNet.Port))) {
                S3DeviceStatesQuerier querier = new S3DeviceStatesQuerier(node, IPAddress.Loopback);
                querier.Start();
                int writes = 0;
                // Poll waits up to 10 s (10,000,000 microseconds), so a querier that stops sending
                // ends the loop and fails the HasFinished check instead of blocking in Receive.
                while (!querier.HasFinished && socket.Client.Poll(10 * 1000 * 1000, SelectMode.SelectRead)) {
                    IPEndPoint remote = null;
                    S3NetS3DPBWritePacket write = (S3NetS3DPBWritePacket)S3NetPacket.FromBytes(socket.Receive(ref remote));
                    // The first write (port 0) gets no answer. On the second write, writes becomes
                    // 2, so Late goes out ahead of the acknowledgement. Each write then gets an
                    // acknowledgement and a reply named after its port. Since Bar is expected on
                    // port 0 and Panel on port 1, Late must land on neither.
                    if (writes++ == 0) {
                        continue;
                    }
                    if (writes == 2) {
                        Send(socket, remote, Reply("Late"));
                    }
                    Send(socket, remote, new S3NetS3DPBWriteReplyPacket(SchnickSchnackNet.ErrorCodes.None));
                    Send(socket, remote, Reply(write.Port == 0 ? "Bar" : "Panel"));
                    Thread.Sleep(200);
                }
                Assert.True(querier.HasFinished);
                Assert.Equal("Bar", ((S3DPBPort)node.Ports.First.Value).Devices[0].Type);
                Assert.Equal("Panel", ((S3DPBPort)node.Ports.Last.Value).Devices[0].Type);
            }
        }

        /// <summary>
        /// One field with id 0x6000 (bytes 00 60), the ProductString form of InfoBytesTests; for
        /// Bar the blob is 00 60 03 42 61 72. Fragment 0 of a count of 1 makes the reply whole.
        /// </summary>
        private static S3NetS3DPBReadReplyPacket Reply(string product) {
            byte[] blob = new byte[] { 0x00, 0x60, (byte)product.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(product)).ToArray();
            return new S3NetS3DPBReadReplyPacket(0, 0, 1, SchnickSchnackNet.ErrorCodes.ObjectListData, blob);
        }

        /// <summary>
        /// Answers go to the endpoint the write came from, the querier's socket bound to localIP:0.
        /// </summary>
        private static void Send(UdpClient socket, IPEndPoint remote, S3NetPacket packet) {
            byte[] data = packet.ToBytes();
            socket.Send(data, data.Length, remote);
        }

        // A reply whose middle fragment was lost must not complete.
        [Fact]
        public void LostMiddleFragmentSpoilsTheReply() {
            // Fragments 0 and 2 of a count of 3 arrive, the last among them, so reaching the last
            // index alone must not complete the reply.
            FragmentedBinaryReply reply = new FragmentedBinaryReply();
            reply.AddFragment(new S3NetS3DPBReadReplyPacket(0, 0, 3, SchnickSchnackNet.ErrorCodes.None, new byte[] { 1 }));
            reply.AddFragment(new S3NetS3DPBReadReplyPacket(0, 2, 3, SchnickSchnackNet.ErrorCodes.None, new byte[] { 3 }));
            Assert.False(reply.LockCompleted());
        }
    }
}
