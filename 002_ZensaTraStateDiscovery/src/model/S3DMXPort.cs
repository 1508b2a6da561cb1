/*
 * Port in S3DMX mode that carries only its port number and start universe; its factory ignores the
 * XML element and always returns a port.
 */
using System.Xml.Linq;

namespace ZensaTra.StateDiscovery.model {
    public class S3DMXPort : S3Port {

        protected internal S3DMXPort(int portNr, int startUniverse)
            : base(S3PortMode.S3DMX, portNr, startUniverse) {
        }

        public static S3DMXPort CreateFromXml(int portNr, int startUniverse, XElement xmlPort) {
            return new S3DMXPort(portNr, startUniverse);
        }

    }
}
