/*
 * Models one network node built from the XML in its node reply: identity and name strings, a
 * firmware version split into three integers, and its ports in document order. CreateFromXML is
 * the only way to build one outside subclasses. It returns null for any input it cannot turn into
 * a node.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;

namespace ZensaTra.StateDiscovery.model {
    public class S3Node {
        private LinkedList<S3Port> _llPorts;

        public string Type { get; private set; }
        public String Mode { get; private set; }
        public IPAddress IP { get; private set; }
        public String ShortName { get; private set; }
        public String LongName { get; private set; }
        public String FirmwareVersion { get; private set; }
        /// <summary>
        /// These stay 0 when FirmwareVersion holds no three-number pattern, which puts such a node
        /// below any positive version.
        /// </summary>
        public int FirmwareVersionMajor { get; private set; }
        public int FirmwareVersionMinor { get; private set; }
        public int FirmwareVersionRevision { get; private set; }
        
        public LinkedList<S3Port> Ports {
            get { return this._llPorts; }
        }

        protected S3Node(IPAddress ip) {
            this._llPorts = new LinkedList<S3Port>();
            this.IP = ip;
        }

        /// <summary>
        /// Returns null when the root element is not S3Node, when Type or FirmwareVersion is
        /// missing, or when parsing throws. ShortName and LongName default to "- none -", and Mode
        /// defaults to an empty string.
        /// </summary>
        public static S3Node CreateFromXML(IPAddress ip, String xml) {
            S3Node node = null;
            try {
                XElement root;
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are rejected with an exception and no external resources are resolved, so a
                // reply containing a DTD yields null.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) {
                    root = XDocument.Load(reader).Root;
                }
                if (root.Name.LocalName.Equals("S3Node")) {
                    node = new S3Node(ip);
                    node.Type = root.Attribute("Type").Value;
                    node.ShortName = (root.Attribute("ShortName") == null) ? "- none -" : root.Attribute("ShortName").Value;
                    node.LongName = (root.Attribute("LongName") == null) ? "- none -" : root.Attribute("LongName").Value;
                    node.Mode = (root.Attribute("Mode") == null) ? "" : root.Attribute("Mode").Value;
                    node.FirmwareVersion = root.Attribute("FirmwareVersion").Value;
                    // Takes the first three digit runs, so "3.0.531" gives 3, 0 and 531. Each
                    // group is parsed separately, so a group too large for Int32 leaves only that
                    // component at 0.
                    Match match = Regex.Match(node.FirmwareVersion, @"(\d+).(\d+).(\d+)");
                    if (match.Success) {
                        int num = 0;
                        if (Int32.TryParse(match.Groups[1].Value, out num)) {
                            node.FirmwareVersionMajor = num;
                        }
                        if (Int32.TryParse(match.Groups[2].Value, out num)) {
                            node.FirmwareVersionMinor = num;
                        }
                        if (Int32.TryParse(match.Groups[3].Value, out num)) {
                            node.FirmwareVersionRevision = num;
                        }
                    }
                    // Ports that fail to parse are dropped rather than failing the whole node.
                    foreach (XElement portNode in root.Elements("Port")) {
                        S3Port port = S3Port.CreateFromXML(portNode);
                        if (port != null) {
                            node._llPorts.AddLast(port);
                        }
                    }
                }
            } catch {
                node = null;
            }
            return node;
        }

    }
}
