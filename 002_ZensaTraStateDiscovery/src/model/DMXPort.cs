/*
 * Port in plain DMX512 mode, which adds a DMX start address to the base port data. CreateFromXML
 * returns null instead of throwing when the StartAddress attribute is missing or not an integer.
 */
using System;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.model {
    public class DMXPort : S3Port {
        public int StartAddress { get; private set; }

        protected internal DMXPort(int portNr, int startUniverse, int startAddress)
            : base(S3PortMode.DMX512, portNr, startUniverse) {
            this.StartAddress = startAddress;
        }

        public static DMXPort CreateFromXML(int portNr, int startUniverse, XElement xmlPort) {
            DMXPort port = null;
            try {
                port = new DMXPort(portNr, startUniverse, (int)xmlPort.Attribute("StartAddress"));
            } catch {
                port = null;
            }
            return port;
        }

    }
}
