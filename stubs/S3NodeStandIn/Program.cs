// Stand-in for S3 network nodes: plays the nodes of a description file until it is stopped.
// Usage: S3NodeStandIn <nodes.xml> [udp port]
using System;
using System.Threading;
using System.Xml.Linq;
using ZensaTra.Network.SchnickSchnackNet;

namespace S3NodeStandIn {
    class Program {
        static void Main(string[] args) {
            int port = args.Length > 1 ? int.Parse(args[1]) : SchnickSchnackNet.Port;
            StandInNodes nodes = new StandInNodes(XElement.Load(args[0]), port);
            Console.WriteLine("stand-in nodes on UDP " + port + ": " + string.Join(", ", nodes.IPs));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
