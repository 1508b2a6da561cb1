// Replacement of the maker's ZensaTra.StreamingFile library (not available): writes a stream
// file (.s3s) in this replacement's own layout. The head holds the meta as XML, padded with
// spaces up to ContentOffset (the program's SER_INITIAL_OFFSET), so the whole head reads as one
// XML document. From there each writeDMXData call adds one little-endian record: uint32 time in
// ms, uint16 universe, uint16 byte count, then the DMX bytes.
using System;
using System.IO;
using System.Xml.Serialization;

namespace ZensaTra.StreamingFile {
    public class StreamingFileWriter {
        private const int ContentOffset = 512;

        private readonly object _lock = new object();
        private BinaryWriter _writer;

        public StreamingFileWriter(string path, StreamingFileXmlMeta meta) {
            FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            try {
                new XmlSerializer(typeof(StreamingFileXmlMeta)).Serialize(stream, meta);
                if (stream.Position > ContentOffset) {
                    throw new ArgumentException("The meta data does not fit in the stream file head.", "meta");
                }
                byte[] padding = new byte[ContentOffset - stream.Position];
                for (int i = 0; i < padding.Length; i++) {
                    padding[i] = (byte)' ';
                }
                stream.Write(padding, 0, padding.Length);
            }
            catch {
                stream.Dispose();
                throw;
            }
            _writer = new BinaryWriter(stream);
        }

        public void writeDMXData(uint timeMs, ushort universe, byte[] data, int start, int count) {
            lock (_lock) {
                _writer.Write(timeMs);
                _writer.Write(universe);
                _writer.Write((ushort)count);
                _writer.Write(data, start, count);
            }
        }

        public void Close() {
            lock (_lock) {
                _writer.Close();
            }
        }
    }
}
