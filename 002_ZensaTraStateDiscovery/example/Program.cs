// Example of the state-discovery library: finds the nodes reachable from a local IP, then prints
// each node with its ports and each DPB device with its info as XML.
using System;
using System.Net;
using System.Xml.Linq;
using ZensaTra.StateDiscovery.model;

namespace ZensaTra.StateDiscovery.Example {
    class Program {
        static void Main(string[] args) {
            // Exactly one argument is required; IPAddress.Parse on the next line throws
            // FormatException if it is not a valid address.
            if (args.Length != 1) {
                Console.WriteLine("usage: example.exe <local IP>");
                return;
            }
            S3StatesDiscoverer discoverer = new S3StatesDiscoverer(IPAddress.Parse(args[0]));
            discoverer.RunDiscovery();
            foreach (S3Node node in discoverer.Nodes.Values) {
                Console.WriteLine(node.IP + "  " + node.Type + "  firmware " + node.FirmwareVersion + "  " + node.LongName);
                foreach (S3Port port in node.Ports) {
                    Console.WriteLine("  port " + port.PortNumber + ": " + port.PortMode + ", start universe " + port.StartUniverse);
                    S3DPBPort dpb = port as S3DPBPort;
                    // dpb is null for ports that are not DPB ports, so the loop condition skips
                    // those ports without a separate if.
                    for (int i = 0; dpb != null && i < dpb.Devices.Length; i++) {
                        // An empty slot is still printed with its index, so the printed numbers
                        // match the device positions in the array.
                        if (dpb.Devices[i] == null) {
                            Console.WriteLine("    device " + i + ": no answer");
                            continue;
                        }
                        // The info bytes are written into this empty Info element, which then
                        // prints as its XML text.
                        XElement info = new XElement("Info");
                        InfoByteToXmlConverter.Convert(info, dpb.Devices[i].Info);
                        Console.WriteLine("    device " + i + ": " + dpb.Devices[i].Type + "  " + info);
                    }
                }
            }
        }
    }
}
