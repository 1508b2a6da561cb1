// Replacement of the maker's S3 network library (not available): the packets. The byte layout is
// this replacement's own: one opcode byte, then the fields as little-endian numbers, the variable
// data (XML text, info bytes) last.
using System.IO;
using System.Text;

namespace ZensaTra.Network.SchnickSchnackNet.Packets {
    public enum OpCode : byte { NodeReply, InfoRequest, S3DPBWrite, S3DPBWriteReply, S3DPBReadReply }

    public abstract class S3NetPacket {
        public abstract OpCode OpCode { get; }

        protected virtual void WriteFields(BinaryWriter writer) {
        }

        public byte[] ToBytes() {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)this.OpCode);
            this.WriteFields(writer);
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Null for an unknown opcode; a cut packet throws EndOfStreamException.
        /// </summary>
        public static S3NetPacket FromBytes(byte[] data) {
            BinaryReader reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
            switch ((OpCode)data[0]) {
                case OpCode.InfoRequest:
                    return new S3NetInfoRequestPacket();
                case OpCode.NodeReply:
                    return new S3NetNodeReplyPacket(Encoding.UTF8.GetString(data, 1, data.Length - 1));
                case OpCode.S3DPBWrite:
                    return new S3NetS3DPBWritePacket(reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadInt32());
                case OpCode.S3DPBWriteReply:
                    return new S3NetS3DPBWriteReplyPacket((SchnickSchnackNet.ErrorCodes)reader.ReadInt32());
                case OpCode.S3DPBReadReply:
                    return new S3NetS3DPBReadReplyPacket(reader.ReadUInt32(), reader.ReadInt32(), reader.ReadInt32(),
                        (SchnickSchnackNet.ErrorCodes)reader.ReadInt32(), reader.ReadBytes(data.Length - 17));
                default:
                    return null;
            }
        }
    }

    public class S3NetInfoRequestPacket : S3NetPacket {
        public override OpCode OpCode { get { return OpCode.InfoRequest; } }
    }

    public class S3NetNodeReplyPacket : S3NetPacket {
        public override OpCode OpCode { get { return OpCode.NodeReply; } }
        public string XMLInfo { get; private set; }

        public S3NetNodeReplyPacket(string xmlInfo) {
            this.XMLInfo = xmlInfo;
        }

        protected override void WriteFields(BinaryWriter writer) {
            writer.Write(Encoding.UTF8.GetBytes(this.XMLInfo));
        }
    }

    /// <summary>
    /// A command for the devices of a DPB port: one device, or all of them with uint.MaxValue.
    /// </summary>
    public class S3NetS3DPBWritePacket : S3NetPacket {
        public override OpCode OpCode { get { return OpCode.S3DPBWrite; } }
        public uint Port { get; private set; }
        public uint Device { get; private set; }
        public uint Command { get; private set; }
        public int Timeout { get; private set; }

        public S3NetS3DPBWritePacket(uint port, uint device, uint command, int timeout) {
            this.Port = port;
            this.Device = device;
            this.Command = command;
            this.Timeout = timeout;
        }

        protected override void WriteFields(BinaryWriter writer) {
            writer.Write(this.Port);
            writer.Write(this.Device);
            writer.Write(this.Command);
            writer.Write(this.Timeout);
        }
    }

    public class S3NetS3DPBWriteReplyPacket : S3NetPacket {
        public override OpCode OpCode { get { return OpCode.S3DPBWriteReply; } }
        public SchnickSchnackNet.ErrorCodes ErrorCode { get; private set; }

        public S3NetS3DPBWriteReplyPacket(SchnickSchnackNet.ErrorCodes errorCode) {
            this.ErrorCode = errorCode;
        }

        protected override void WriteFields(BinaryWriter writer) {
            writer.Write((int)this.ErrorCode);
        }
    }

    /// <summary>
    /// One fragment of a device's reply: FragmentIndex counts from 0 to NumFragments - 1.
    /// </summary>
    public class S3NetS3DPBReadReplyPacket : S3NetPacket {
        public override OpCode OpCode { get { return OpCode.S3DPBReadReply; } }
        public uint Device { get; private set; }
        public int FragmentIndex { get; private set; }
        public int NumFragments { get; private set; }
        public SchnickSchnackNet.ErrorCodes ErrorCode { get; private set; }
        public byte[] Data { get; private set; }

        public S3NetS3DPBReadReplyPacket(uint device, int fragmentIndex, int numFragments, SchnickSchnackNet.ErrorCodes errorCode, byte[] data) {
            this.Device = device;
            this.FragmentIndex = fragmentIndex;
            this.NumFragments = numFragments;
            this.ErrorCode = errorCode;
            this.Data = data;
        }

        protected override void WriteFields(BinaryWriter writer) {
            writer.Write(this.Device);
            writer.Write(this.FragmentIndex);
            writer.Write(this.NumFragments);
            writer.Write((int)this.ErrorCode);
            writer.Write(this.Data);
        }
    }
}
