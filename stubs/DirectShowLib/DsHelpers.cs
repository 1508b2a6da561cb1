// Stand-in for DirectShowLib, the Windows media host's interfaces (not available here): the
// helpers the video export calls, and the result codes the stand-in returns.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib {
    public static class DsError {
        public static void ThrowExceptionForHR(int hr) {
            if (hr < 0) {
                // Text comes only from the few codes in HResults.Describe; DirectShowLib asks the
                // system for the error text of any code.
                string text = HResults.Describe(hr);
                if (text == null) {
                    Marshal.ThrowExceptionForHR(hr);
                }
                throw new COMException(text, hr);
            }
        }
    }

    public static class DsFindPin {
        /// <summary>
        /// The index counts only the pins of the given direction; past the last one null is
        /// returned.
        /// </summary>
        public static IPin ByDirection(IBaseFilter vSource, PinDirection vDir, int iIndex) {
            // Only pins of filters made by this stub are searched, and any other filter gives
            // null, whereas DirectShowLib enumerates the pins of any filter.
            IFilter filter = vSource as IFilter;
            if (filter == null) {
                return null;
            }
            foreach (Pin pin in filter.Pins) {
                if (pin.Direction == vDir && iIndex-- == 0) {
                    return pin;
                }
            }
            return null;
        }
    }

    public static class DsUtils {
        public static void FreeAMMediaType(AMMediaType mediaType) {
            if (mediaType != null && mediaType.formatPtr != IntPtr.Zero) {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
            }
        }
    }

    internal static class HResults {
        internal const int S_FALSE = 1;
        internal const int E_ABORT = unchecked((int)0x80004004);
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int E_POINTER = unchecked((int)0x80004003);
        internal const int E_NOTIMPL = unchecked((int)0x80004001);
        internal const int VFW_E_INVALID_DIRECTION = unchecked((int)0x80040208);
        internal const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
        internal const int VFW_E_NO_ACCEPTABLE_TYPES = unchecked((int)0x80040207);
        internal const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
        internal const int VFW_E_INVALID_FILE_FORMAT = unchecked((int)0x8004022F);
        internal const int VFW_E_WRONG_STATE = unchecked((int)0x80040227);
        internal const int VFW_E_NOT_IN_GRAPH = unchecked((int)0x8004025F);

        internal static string Describe(int hr) {
            switch (hr) {
                case VFW_E_INVALID_FILE_FORMAT:
                    return "The file is not an uncompressed 24-bit AVI, the only format this media stand-in plays.";
                case VFW_E_INVALID_DIRECTION:
                    return "The pins do not have an output and an input direction.";
                case VFW_E_ALREADY_CONNECTED:
                    return "A pin is already connected.";
                case VFW_E_NO_ACCEPTABLE_TYPES:
                    return "The pins have no media type in common.";
                case VFW_E_NOT_CONNECTED:
                    return "The pin is not connected.";
                case VFW_E_WRONG_STATE:
                    return "The graph is not running.";
                case VFW_E_NOT_IN_GRAPH:
                    return "The filter has not been added to the graph.";
                default:
                    return null;
            }
        }
    }
}
