// Stand-in for DirectShowLib, the Windows media host's interfaces (not available here): reads
// the one format the stand-in plays, uncompressed 24-bit AVI (RIFF AVI, BI_RGB, bottom-up B,G,R
// rows padded to 4 bytes). Anything else is InvalidDataException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DirectShowLib {
    internal class AviFile {
        internal readonly string Path;
        internal int Width;
        internal int Height;
        internal int FrameSize;

        private int _streamCount;
        private int _videoStream = -1;
        private uint _scale;
        private uint _rate;
        private short _bitCount;
        private uint _compression;
        private readonly List<long> _frameOffsets = new List<long>();
        private readonly List<uint> _frameSizes = new List<uint>();

        internal int FrameCount { get { return _frameOffsets.Count; } }

        internal AviFile(string path) {
            Path = path;
            using (BinaryReader reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))) {
                if (ReadFourCC(reader) != "RIFF") {
                    throw new InvalidDataException("no RIFF file");
                }
                long end = 8 + reader.ReadUInt32();
                if (ReadFourCC(reader) != "AVI ") {
                    throw new InvalidDataException("no AVI file");
                }
                ReadChunks(reader, Math.Min(end, reader.BaseStream.Length), false);
            }
            if (_videoStream < 0 || _scale == 0 || _rate == 0 || _bitCount != 24 || _compression != 0 || Width <= 0 || Height <= 0) {
                throw new InvalidDataException("no uncompressed bottom-up 24-bit video stream");
            }
            FrameSize = ((Width * 3 + 3) & ~3) * Height;
            foreach (uint size in _frameSizes) {
                if (size != 0 && size < FrameSize) {
                    throw new InvalidDataException("short frame");
                }
            }
        }

        /// <summary>
        /// The start time of a frame in seconds, from the video stream's rate / scale.
        /// </summary>
        internal double FrameTime(int frame) {
            return (double)frame * _scale / _rate;
        }

        /// <summary>
        /// An empty frame chunk repeats the previous frame, so frame is left as it is then.
        /// </summary>
        internal void ReadFrame(Stream stream, int frame, byte[] buffer) {
            if (_frameSizes[frame] == 0) {
                return;
            }
            stream.Position = _frameOffsets[frame];
            int read = 0;
            while (read < FrameSize) {
                int n = stream.Read(buffer, read, FrameSize - read);
                if (n == 0) {
                    throw new EndOfStreamException();
                }
                read += n;
            }
        }

        private void ReadChunks(BinaryReader reader, long end, bool inMovi) {
            Stream stream = reader.BaseStream;
            while (stream.Position + 8 <= end) {
                string id = ReadFourCC(reader);
                uint size = reader.ReadUInt32();
                long start = stream.Position;
                if (id == "LIST") {
                    string type = ReadFourCC(reader);
                    if (type == "strl") {
                        _streamCount++;
                    }
                    if (type == "hdrl" || type == "strl" || type == "movi" || (inMovi && type == "rec ")) {
                        ReadChunks(reader, Math.Min(start + size, end), inMovi || type == "movi");
                    }
                }
                else if (inMovi) {
                    if (_videoStream >= 0 && (id == _videoStream.ToString("00") + "db" || id == _videoStream.ToString("00") + "dc")) {
                        _frameOffsets.Add(start);
                        _frameSizes.Add(size);
                    }
                }
                else if (id == "strh" && _videoStream < 0 && ReadFourCC(reader) == "vids") {
                    _videoStream = _streamCount - 1;
                    reader.ReadBytes(16); // handler, flags, priority, language, initial frames
                    _scale = reader.ReadUInt32();
                    _rate = reader.ReadUInt32();
                }
                else if (id == "strf" && _videoStream >= 0 && _videoStream == _streamCount - 1) {
                    reader.ReadUInt32(); // header size
                    Width = reader.ReadInt32();
                    Height = reader.ReadInt32();
                    reader.ReadInt16(); // planes
                    _bitCount = reader.ReadInt16();
                    _compression = reader.ReadUInt32();
                }
                stream.Position = start + size + (size & 1);
            }
        }

        private static string ReadFourCC(BinaryReader reader) {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}
