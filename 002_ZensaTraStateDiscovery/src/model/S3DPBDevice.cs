/*
 * Device found on a DPB port, described by raw info bytes. Create takes its type from the
 * product-string entry in those bytes and returns null when that entry is absent or parsing
 * throws; Info keeps the passed array itself.
 */
using System;

namespace ZensaTra.StateDiscovery.model {
    public class S3DPBDevice {

        public String Type { get; private set; }
        public byte[] Info { get; private set; }

        private S3DPBDevice(String type) {
            this.Type = type;
        }


        public static S3DPBDevice Create(byte[] info) {
            S3DPBDevice device = null;
            try {
                String type = InfoByteParser.GetInfoAsString(info, InfoBytes.InfoIDs.ProductString);
                if (type != null) {
                    device = new S3DPBDevice(type);
                    device.Info = info;
                }
            } catch {
                device = null;
            }
            return device;
        }
    }
}
