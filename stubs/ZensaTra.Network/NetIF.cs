// Replacement of the maker's network interface class (not available): one IPv4 address of one
// of the machine's interfaces, with its directed broadcast.
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZensaTra.Network {
    public class NetIF {
        public string Name { get; private set; }
        public IPAddress IP { get; private set; }
        public IPAddress Mask { get; private set; }

        /// <summary>
        /// The address with every host bit set, e.g. 127.255.255.255 for 127.0.0.1/8.
        /// </summary>
        public IPAddress Broadcast {
            get {
                byte[] ip = this.IP.GetAddressBytes();
                byte[] mask = this.Mask.GetAddressBytes();
                for (int i = 0; i < ip.Length; i++) {
                    ip[i] |= (byte)~mask[i];
                }
                return new IPAddress(ip);
            }
        }

        private NetIF(string name, IPAddress ip, IPAddress mask) {
            this.Name = name;
            this.IP = ip;
            this.Mask = mask;
        }

        /// <summary>
        /// Every IPv4 address of the interfaces that are not down.
        /// </summary>
        public static List<NetIF> GetInterfaces() {
            List<NetIF> list = new List<NetIF>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus == OperationalStatus.Down) {
                    continue;
                }
                foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses) {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork) {
                        list.Add(new NetIF(ni.Name, addr.Address, addr.IPv4Mask));
                    }
                }
            }
            return list;
        }

        public override string ToString() {
            return this.IP + " (" + this.Name + ")";
        }
    }
}
