// Stand-in for DirectShowLib, the Windows media host's interfaces (not available here): the
// filters of the video export's graph. The source reads uncompressed 24-bit AVI files, the
// sample grabber hands each frame to its callback, the null renderer takes what it is given.
using System;
using System.Collections.Generic;

namespace DirectShowLib {
    internal interface IFilter : IBaseFilter {
        List<Pin> Pins { get; }

        /// <summary>
        /// Called before an upstream pin offering format (null: none) is connected to input.
        /// </summary>
        int Accept(Pin input, VideoInfoHeader format);
    }

    internal class Pin : IPin {
        internal readonly IFilter Owner;
        internal readonly PinDirection Direction;
        internal VideoInfoHeader Format;
        internal Pin Connected;

        internal Pin(IFilter owner, PinDirection direction) {
            Owner = owner;
            Direction = direction;
            owner.Pins.Add(this);
        }

        public int EnumMediaTypes(out IEnumMediaTypes ppEnum) {
            ppEnum = new MediaTypeEnum(Format);
            return 0;
        }
    }

    internal class MediaTypeEnum : IEnumMediaTypes {
        private VideoInfoHeader _format;

        internal MediaTypeEnum(VideoInfoHeader format) {
            _format = format;
        }

        public int Next(int cMediaTypes, AMMediaType[] ppMediaTypes, IntPtr pcFetched) {
            int fetched = 0;
            if (cMediaTypes > 0 && _format != null) {
                ppMediaTypes[0] = new AMMediaType();
                ppMediaTypes[0].SetVideo(_format);
                _format = null;
                fetched = 1;
            }
            if (pcFetched != IntPtr.Zero) {
                System.Runtime.InteropServices.Marshal.WriteInt32(pcFetched, fetched);
            }
            return fetched == cMediaTypes ? 0 : HResults.S_FALSE;
        }
    }

    internal class AviSource : IFilter {
        private readonly List<Pin> _pins = new List<Pin>();
        internal readonly AviFile File;
        internal readonly Pin Output;

        internal AviSource(AviFile file) {
            File = file;
            Output = new Pin(this, PinDirection.Output);
            Output.Format = new VideoInfoHeader();
            Output.Format.BmiHeader.Width = file.Width;
            Output.Format.BmiHeader.Height = file.Height;
            Output.Format.BmiHeader.BitCount = 24;
        }

        public List<Pin> Pins { get { return _pins; } }

        public int Accept(Pin input, VideoInfoHeader format) {
            return 0;
        }
    }

    public class NullRenderer : IBaseFilter, IFilter {
        private readonly List<Pin> _pins = new List<Pin>();

        public NullRenderer() {
            new Pin(this, PinDirection.Input);
        }

        List<Pin> IFilter.Pins { get { return _pins; } }

        int IFilter.Accept(Pin input, VideoInfoHeader format) {
            return 0;
        }
    }

    /// <summary>
    /// Takes the format of the upstream pin if it matches the media type set, and passes it on to
    /// its output. Only the buffer callback (mode 1) is served.
    /// </summary>
    public class SampleGrabber : IBaseFilter, IFilter, ISampleGrabber {
        private readonly List<Pin> _pins = new List<Pin>();
        private readonly Pin _input;
        private readonly Pin _output;
        private Guid _majorType;
        private Guid _subType;
        private Guid _formatType;
        private ISampleGrabberCB _callback;

        public SampleGrabber() {
            _input = new Pin(this, PinDirection.Input);
            _output = new Pin(this, PinDirection.Output);
        }

        public int SetMediaType(AMMediaType pmt) {
            if (pmt == null) {
                return HResults.E_POINTER;
            }
            _majorType = pmt.majorType;
            _subType = pmt.subType;
            _formatType = pmt.formatType;
            return 0;
        }

        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback) {
            if (WhichMethodToCallback != 1) {
                return HResults.E_NOTIMPL;
            }
            _callback = pCallback;
            return 0;
        }

        public int GetConnectedMediaType(AMMediaType pmt) {
            if (_input.Connected == null) {
                return HResults.VFW_E_NOT_CONNECTED;
            }
            pmt.SetVideo(_input.Format);
            return 0;
        }

        List<Pin> IFilter.Pins { get { return _pins; } }

        int IFilter.Accept(Pin input, VideoInfoHeader format) {
            if (input != _input) {
                return 0;
            }
            // Set types are compared with fixed video, RGB24 and VideoInfo values rather than with
            // the upstream pin's own type, unlike DirectShow's grabber, which matches against what
            // the upstream pin offers.
            if (format == null
                || (_majorType != Guid.Empty && _majorType != MediaType.Video)
                || (_subType != Guid.Empty && _subType != MediaSubType.RGB24)
                || (_formatType != Guid.Empty && _formatType != FormatType.VideoInfo)) {
                return HResults.VFW_E_NO_ACCEPTABLE_TYPES;
            }
            _input.Format = format;
            _output.Format = format;
            return 0;
        }

        internal void Deliver(double time, IntPtr buffer, int length) {
            if (_callback != null) {
                _callback.BufferCB(time, buffer, length);
            }
        }
    }
}
