// Stand-in for S3 network nodes (devices, not rebuilt): plays the nodes of a description on
// 127.0.0.2, 127.0.0.3, ... over the network replacement, so that the discovery runs here. The
// description holds <S3Node> elements as the nodes send them; a DPB port lists its answering
// devices as <Device Product="..." Info="hex bytes"/>, which are left out of the sent XML. Each
// node binds 127.255.255.255:port (shared, for the broadcast) and 127.0.0.N:port (its replies and
// queries), so the replies tell the nodes apart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ZensaTra.Network.SchnickSchnackNet;
using ZensaTra.Network.SchnickSchnackNet.Packets;

namespace S3NodeStandIn {
    public class StandInNodes {
        private const uint S3DPB_COMMAND_GET_INFO_BINXML = 0x18;
        private const int FRAGMENT_SIZE = 16;

        private List<UdpClient> _sockets = new List<UdpClient>();
        private volatile bool _stopped;

        public List<IPAddress> IPs { get; private set; }

        public StandInNodes(XElement description, int port) {
            this.IPs = new List<IPAddress>();
            foreach (XElement nodeEl in description.Elements("S3Node")) {
                IPAddress ip = IPAddress.Parse("127.0.0." + (this.IPs.Count + 2));
                this.IPs.Add(ip);
                Dictionary<uint, List<byte[]>> devices = new Dictionary<uint, List<byte[]>>();
                foreach (XElement portEl in nodeEl.Elements("Port")) {
                    devices[(uint)portEl.Attribute("Number")] = portEl.Descendants("Device").Select(Blob).ToList();
                }
                XElement sent = new XElement(nodeEl);
                sent.Descendants("Device").Remove();
                UdpClient unicast = new UdpClient(new IPEndPoint(ip, port));
                UdpClient broadcast = new UdpClient();
                broadcast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                broadcast.Client.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), port));
                this.Listen(broadcast, unicast, sent.ToString(), devices);
                this.Listen(unicast, unicast, sent.ToString(), devices);
            }
        }

        public void Stop() {
            this._stopped = true;
            foreach (UdpClient socket in this._sockets) {
                socket.Close();
            }
        }

        private void Listen(UdpClient socket, UdpClient replySocket, string xml, Dictionary<uint, List<byte[]>> devices) {
            this._sockets.Add(socket);
            Thread thread = new Thread(() => {
                while (!this._stopped) {
                    try {
                        IPEndPoint remote = null;
                        S3NetPacket packet = S3NetPacket.FromBytes(socket.Receive(ref remote));
                        foreach (S3NetPacket reply in Answer(packet, xml, devices)) {
                            byte[] data = reply.ToBytes();
                            replySocket.Send(data, data.Length, remote);
                        }
                    } catch (Exception) {
                        // a closed socket ends the loop; anything else unreadable is dropped
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The node XML for an info request; for the DPB info command a write reply, then each
        /// asked device's blob in fragments, the query's last packet marked ObjectListData.
        /// </summary>
        private static List<S3NetPacket> Answer(S3NetPacket packet, string xml, Dictionary<uint, List<byte[]>> devices) {
            List<S3NetPacket> replies = new List<S3NetPacket>();
            S3NetS3DPBWritePacket write = packet as S3NetS3DPBWritePacket;
            if (packet is S3NetInfoRequestPacket) {
                replies.Add(new S3NetNodeReplyPacket(xml));
            } else if (write != null && write.Command == S3DPB_COMMAND_GET_INFO_BINXML && devices.ContainsKey(write.Port)) {
                replies.Add(new S3NetS3DPBWriteReplyPacket(SchnickSchnackNet.ErrorCodes.None));
                List<byte[]> blobs = devices[write.Port];
                for (int dev = 0; dev < blobs.Count; dev++) {
                    if (write.Device != uint.MaxValue && write.Device != dev) {
                        continue;
                    }
                    int count = (blobs[dev].Length + FRAGMENT_SIZE - 1) / FRAGMENT_SIZE;
                    for (int i = 0; i < count; i++) {
                        byte[] part = blobs[dev].Skip(i * FRAGMENT_SIZE).Take(FRAGMENT_SIZE).ToArray();
                        replies.Add(new S3NetS3DPBReadReplyPacket((uint)dev, i, count, SchnickSchnackNet.ErrorCodes.None, part));
                    }
                }
                S3NetS3DPBReadReplyPacket last = replies[replies.Count - 1] as S3NetS3DPBReadReplyPacket;
                replies[replies.Count - 1] = last == null
                    ? new S3NetS3DPBReadReplyPacket(0, 0, 0, SchnickSchnackNet.ErrorCodes.ObjectListData, new byte[0])
                    : new S3NetS3DPBReadReplyPacket(last.Device, last.FragmentIndex, last.NumFragments, SchnickSchnackNet.ErrorCodes.ObjectListData, last.Data);
            }
            return replies;
        }

        /// <summary>
        /// The info bytes: the product string as field 0x6000, then the Info bytes as written.
        /// </summary>
        private static byte[] Blob(XElement device) {
            List<byte> blob = new List<byte>();
            string product = (string)device.Attribute("Product");
            if (product != null) {
                blob.AddRange(new byte[] { 0x00, 0x60, (byte)product.Length });
                blob.AddRange(Encoding.ASCII.GetBytes(product));
            }
            string info = (string)device.Attribute("Info") ?? "";
            foreach (string hex in info.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                blob.Add(Convert.ToByte(hex, 16));
            }
            return blob.ToArray();
        }
    }
}
