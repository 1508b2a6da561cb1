// Replacement of the maker's S3 network library (not available): finds nodes with a broadcast
// info request and talks to one node over an RX connection, on real UDP. Both bind localIP:0;
// the nodes listen on Port, which is this replacement's own choice and can be set.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZensaTra.Network.SchnickSchnackNet.Packets;

namespace ZensaTra.Network.SchnickSchnackNet {
    public class SchnickSchnackNet {
        public enum ErrorCodes { None = 0, ObjectListData = 8 }

        /// <summary>
        /// The UDP port the nodes listen on.
        /// </summary>
        public static int Port { get; set; } = 41331;

        private UdpPeer _peer;
        private IPAddress _broadcast;

        public event EventHandler<S3NetPacketReceivedEventArgs> PacketReceivedEvent;

        /// <summary>
        /// The two flags' meaning can't be told from the one caller (true, false); they are not used.
        /// The info request goes to the directed broadcast of the interface that holds localIP.
        /// </summary>
        public SchnickSchnackNet(IPAddress localIP, bool flag1, bool flag2) {
            NetIF nif = NetIF.GetInterfaces().Find(n => n.IP.Equals(localIP));
            if (nif == null) {
                throw new ArgumentException("no network interface holds " + localIP);
            }
            this._broadcast = nif.Broadcast;
            this._peer = new UdpPeer(localIP, eArgs => {
                EventHandler<S3NetPacketReceivedEventArgs> tmpE = this.PacketReceivedEvent;
                if (tmpE != null) {
                    tmpE(this, eArgs);
                }
            });
        }

        public void BroadcastInfoRequest() {
            this._peer.Send(new S3NetInfoRequestPacket(), this._broadcast);
        }

        public void Close() {
            this._peer.Close();
        }
    }

    /// <summary>
    /// A connection to one node: sends to it and hands on only what comes from it.
    /// </summary>
    public class SchnickSchnackNetRXConnection {
        private UdpPeer _peer;
        private IPAddress _remoteIP;

        public event EventHandler<S3NetPacketReceivedEventArgs> PacketReceived;

        public SchnickSchnackNetRXConnection(IPAddress localIP, IPAddress remoteIP) {
            this._remoteIP = remoteIP;
            this._peer = new UdpPeer(localIP, eArgs => {
                EventHandler<S3NetPacketReceivedEventArgs> tmpE = this.PacketReceived;
                if (tmpE != null && eArgs.RemoteIP.Equals(this._remoteIP)) {
                    tmpE(this, eArgs);
                }
            });
        }

        public void SendData(S3NetPacket packet) {
            this._peer.Send(packet, this._remoteIP);
        }

        public void Close() {
            this._peer.Close();
        }
    }

    public class S3NetPacketReceivedEventArgs : EventArgs {
        public S3NetPacket S3NetPacket { get; private set; }
        public IPAddress RemoteIP { get; private set; }

        public S3NetPacketReceivedEventArgs(S3NetPacket packet, IPAddress remoteIP) {
            this.S3NetPacket = packet;
            this.RemoteIP = remoteIP;
        }
    }

    /// <summary>
    /// A UDP socket on localIP:0 whose receive thread hands on every packet it can read.
    /// </summary>
    internal class UdpPeer {
        private UdpClient _client;
        private volatile bool _closed;
        private Action<S3NetPacketReceivedEventArgs> _received;

        internal UdpPeer(IPAddress localIP, Action<S3NetPacketReceivedEventArgs> received) {
            this._received = received;
            this._client = new UdpClient(new IPEndPoint(localIP, 0));
            this._client.EnableBroadcast = true;
            Thread thread = new Thread(ReceiveLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        internal void Send(S3NetPacket packet, IPAddress remoteIP) {
            byte[] data = packet.ToBytes();
            this._client.Send(data, data.Length, new IPEndPoint(remoteIP, SchnickSchnackNet.Port));
        }

        internal void Close() {
            this._closed = true;
            this._client.Close();
        }

        private void ReceiveLoop() {
            while (!this._closed) {
                IPEndPoint remote = null;
                S3NetPacket packet = null;
                try {
                    byte[] data = this._client.Receive(ref remote);
                    packet = data.Length > 0 ? S3NetPacket.FromBytes(data) : null;
                } catch (ObjectDisposedException) {
                    return;
                } catch (SocketException) {
                    // Windows reports an unreachable port on the next receive; a closed socket ends the loop.
                    continue;
                } catch (EndOfStreamException) {
                    continue;
                }
                if (packet != null) {
                    this._received(new S3NetPacketReceivedEventArgs(packet, remote.Address));
                }
            }
        }
    }
}
