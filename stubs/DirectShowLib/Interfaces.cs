// Stand-in for DirectShowLib, the Windows media host's interfaces (not available here): the
// interfaces the video export calls, implemented by the stand-in's own managed objects.
using System;

namespace DirectShowLib {
    /// <summary>
    /// Empty here, unlike DirectShowLib, whose IBaseFilter is a COM import that declares EnumPins,
    /// FindPin and the other filter methods.
    /// </summary>
    public interface IBaseFilter {
    }

    public interface IMediaSample {
    }

    public interface IReferenceClock {
    }

    public interface IPin {
        int EnumMediaTypes(out IEnumMediaTypes ppEnum);
    }

    public interface IEnumMediaTypes {
        int Next(int cMediaTypes, AMMediaType[] ppMediaTypes, IntPtr pcFetched);
    }

    public interface IFilterGraph2 {
        int AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter);
        int AddFilter(IBaseFilter pFilter, string pName);
        int Connect(IPin ppinOut, IPin ppinIn);
    }

    public interface IMediaControl {
        int Run();
        int Stop();
    }

    public interface IMediaEvent {
        int WaitForCompletion(int msTimeout, out EventCode pEvCode);
    }

    public interface IMediaFilter {
        int SetSyncSource(IReferenceClock pClock);
    }

    public interface ISampleGrabber {
        int SetMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
        int GetConnectedMediaType(AMMediaType pmt);
    }

    public interface ISampleGrabberCB {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }
}
