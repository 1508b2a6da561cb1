// Replacement of the maker's Art-Net sender (not available): sends ArtDmx packets of the public
// Art-Net protocol on UDP 6454 to the directed broadcast of the given interface.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZensaTra.Network.ArtNet {
    public class ArtNet {
        private const int ARTNET_PORT = 6454;

        private UdpClient _client;
        private IPEndPoint _target;

        /// <summary>
        /// The flag and the universe count (the caller gives true and its highest universe) are not
        /// needed for sending.
        /// </summary>
        public ArtNet(NetIF nif, bool flag, int universes) {
            this._client = new UdpClient(new IPEndPoint(nif.IP, 0));
            this._client.EnableBroadcast = true;
            this._target = new IPEndPoint(nif.Broadcast, ARTNET_PORT);
        }

        /// <summary>
        /// data[0] is the DMX start code, data[1..] the channels; the universe is the 15-bit
        /// port-address (net, sub-net, universe).
        /// </summary>
        public void SendArtDMX(uint universe, byte[] data) {
            int length = data.Length - 1;
            byte[] packet = new byte[18 + length];
            Encoding.ASCII.GetBytes("Art-Net").CopyTo(packet, 0);
            packet[9] = 0x50;                                   // OpDmx 0x5000, low byte first
            packet[11] = 14;                                    // protocol version 14, high byte first
            packet[14] = (byte)(universe & 0xFF);               // SubUni
            packet[15] = (byte)((universe >> 8) & 0x7F);        // Net
            packet[16] = (byte)(length >> 8);                   // length, high byte first
            packet[17] = (byte)length;
            Array.Copy(data, 1, packet, 18, length);
            this._client.Send(packet, packet.Length, this._target);
        }

        public void Close() {
            this._client.Close();
        }
    }
}
