// Stand-in for DirectShowLib, the Windows media host's interfaces (not available here): media
// type descriptions, their identifiers and the enums the video export uses.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib {
    public enum PinDirection {
        Input,
        Output
    }

    public enum EventCode {
        Complete = 1,
        ErrorAbort = 3
    }

    public static class MediaType {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Stream = new Guid("e436eb83-524f-11ce-9f53-0020af0ba770");
    }

    public static class MediaSubType {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
    }

    public static class FormatType {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
    }

    /// <summary>
    /// formatPtr points to unmanaged memory holding a VideoInfoHeader; DsUtils.FreeAMMediaType
    /// frees it.
    /// </summary>
    public class AMMediaType {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;

        internal void SetVideo(VideoInfoHeader format) {
            majorType = MediaType.Video;
            subType = MediaSubType.RGB24;
            formatType = FormatType.VideoInfo;
            formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoInfoHeader)));
            Marshal.StructureToPtr(format, formatPtr, false);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader {
        public int Width;
        public int Height;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader {
        public BitmapInfoHeader BmiHeader;
    }
}
