/*
 * Port in DPB mode, holding bus settings read from a nested info element: start address, device,
 * universe and channel counts, and the bus speed in bits per second. The Devices array is sized
 * from DeviceCount, with every slot null at creation.
 */
using System;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.model {
    public class S3DPBPort : S3Port {

        public int StartAddress { get; private set; }
        public int DeviceCount { get; private set; }
        public int UniverseCount { get; private set; }
        public int ChannelCount { get; private set; }
        public int Speed { get; private set; }
        
        private S3DPBDevice[] _devices;
        public S3DPBDevice[] Devices {
            get { return this._devices; }
        }

        protected internal S3DPBPort(int portNr, int startUniverse)
            : base(S3PortMode.DPB, portNr, startUniverse) {
        }

        public static S3DPBPort CreateFromXML(int portNr, int startUniverse, XElement xmlPort) {
            S3DPBPort port = null;  //@DPB_Root "S3DBPInfo" or "DPBInfo"
            try {
                // The info element may be named S3DBPInfo or DPBInfo, and S3DBPInfo is tried
                // first. If neither exists, the method returns null without an exception.
                XElement dpbNode = xmlPort.Element("S3DBPInfo");
                if (dpbNode == null) {
                    dpbNode = xmlPort.Element("DPBInfo");
                }
                if (dpbNode != null) {
                    port = new S3DPBPort(portNr, startUniverse);
                    // StartAddress is read from the port element itself and the counts from the
                    // info element; any missing or non-integer attribute throws and yields null.
                    port.StartAddress = (int)xmlPort.Attribute("StartAddress");
                    port.DeviceCount = (int)dpbNode.Attribute("DeviceCount");
                    port.UniverseCount = (int)dpbNode.Attribute("UniverseCount");
                    port.ChannelCount = (int)dpbNode.Attribute("ChannelCount");
                    String speed = dpbNode.Attribute("Speed").Value;
                    int speedVal = 0;
                    // Speed text maps to bits per second, so "1.5 MBit" becomes 1500000. Any other
                    // text leaves 0, while a missing Speed attribute throws and yields null.
                    switch (speed) {
                        case "250 kBit": speedVal = 250000; break;
                        case "500 kBit": speedVal = 500000; break;
                        case "1 MBit": speedVal = 1000000; break;
                        case "1.5 MBit": speedVal = 1500000; break;
                        case "3 MBit": speedVal = 3000000; break;
                    }
                    port.Speed = speedVal;
                    port._devices = new S3DPBDevice[port.DeviceCount];
                }
            } catch {
                port = null;
            }
            return port;
        }

    }
}
