/*
 * Base port type shared by the DMX512, S3DMX and DPB port classes. Its static factory reads the
 * common attributes and hands the element to the subclass factory for the port's mode. A failure
 * anywhere results in null rather than an exception.
 */
using System;
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.model {
    public class S3Port {

        public enum S3PortMode { DMX512, S3DMX, DPB }

        public S3PortMode PortMode { get; private set; }
        public int StartUniverse { get; private set; }
        public int PortNumber { get; private set; }
        

        protected S3Port(S3PortMode mode, int portNr, int startUniverse) {
            this.PortNumber = portNr;
            this.PortMode = mode;
            this.StartUniverse = startUniverse;
        }

        public static S3Port CreateFromXML(XElement xmlPort) {
            S3Port port = null; 
            try {
                // StartUniverse and Number must be integers; a missing or malformed attribute is
                // swallowed by the catch and yields null.
                int startUniverse = (int)xmlPort.Attribute("StartUniverse");
                int portNr = (int)xmlPort.Attribute("Number");
                // Mode is compared upper-cased, so "dmx512" selects DMX512. "S3DPB" and "DPB" both
                // map to DPB; any other name must match an enum member, or Enum.Parse throws and
                // the port is null.
                String portModeStr = xmlPort.Attribute("Mode").Value.ToUpperInvariant();
                S3PortMode mode = S3PortMode.DMX512;
                if (portModeStr == "S3DPB" || portModeStr == "DPB") {
                    mode = S3PortMode.DPB;
                } else {
                    mode = (S3PortMode)Enum.Parse(typeof(S3PortMode), portModeStr);
                }
                switch (mode) {
                    case S3PortMode.DMX512:
                        port = DMXPort.CreateFromXML(portNr, startUniverse, xmlPort);
                        break;
                    case S3PortMode.S3DMX:
                        port = S3DMXPort.CreateFromXml(portNr, startUniverse, xmlPort);
                        break;
                    case S3PortMode.DPB:
                        port = S3DPBPort.CreateFromXML(portNr, startUniverse, xmlPort);
                        break;
                }
            } catch (Exception) {
            }
            return port;
        }
    }
}
