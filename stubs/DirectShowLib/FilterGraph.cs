// Stand-in for DirectShowLib, the Windows media host's interfaces (not available here): the
// filter graph. It connects the stand-in's filters and, once running, plays the source file's
// frames on its own thread as fast as they are read (no clock), each to the sample grabber the
// source is connected to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib {
    public class FilterGraph : IFilterGraph2, IMediaControl, IMediaEvent, IMediaFilter {
        private readonly List<IFilter> _filters = new List<IFilter>();
        private AviSource _source;
        private Thread _thread;
        private volatile bool _stop;
        private int _result;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        public int AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter) {
            ppFilter = null;
            try {
                // Each call replaces the file the graph plays, so only the last source added is
                // ever run, while a real graph keeps every source it is given.
                _source = new AviSource(new AviFile(lpcwstrFileName));
            }
            catch (InvalidDataException) {
                return HResults.VFW_E_INVALID_FILE_FORMAT;
            }
            catch (EndOfStreamException) {
                return HResults.VFW_E_INVALID_FILE_FORMAT;
            }
            catch (IOException e) {
                return e.HResult;
            }
            catch (UnauthorizedAccessException e) {
                return e.HResult;
            }
            _filters.Add(_source);
            ppFilter = _source;
            return 0;
        }

        public int AddFilter(IBaseFilter pFilter, string pName) {
            IFilter filter = pFilter as IFilter;
            if (filter == null) {
                return HResults.E_POINTER;
            }
            _filters.Add(filter);
            return 0;
        }

        /// <summary>
        /// Pins are only linked directly and must agree as they are, whereas DirectShow's Connect
        /// would insert converting filters between them when needed.
        /// </summary>
        public int Connect(IPin ppinOut, IPin ppinIn) {
            Pin output = ppinOut as Pin;
            Pin input = ppinIn as Pin;
            if (output == null || input == null) {
                return HResults.E_POINTER;
            }
            if (output.Direction != PinDirection.Output || input.Direction != PinDirection.Input) {
                return HResults.VFW_E_INVALID_DIRECTION;
            }
            if (!_filters.Contains(output.Owner) || !_filters.Contains(input.Owner)) {
                return HResults.VFW_E_NOT_IN_GRAPH;
            }
            if (output.Connected != null || input.Connected != null) {
                return HResults.VFW_E_ALREADY_CONNECTED;
            }
            int hr = input.Owner.Accept(input, output.Format);
            if (hr < 0) {
                return hr;
            }
            output.Connected = input;
            input.Connected = output;
            return 0;
        }

        /// <summary>
        /// The stand-in has no clock: the graph always runs as if the sync source were removed.
        /// </summary>
        public int SetSyncSource(IReferenceClock pClock) {
            return 0;
        }

        public int Run() {
            if (_thread != null) {
                return 0;
            }
            if (_source == null || _source.Output.Connected == null) {
                return HResults.VFW_E_NOT_CONNECTED;
            }
            // Frames stop at this grabber and never leave its output pin. If the source feeds
            // something other than a grabber, frames are read but delivered nowhere. DirectShow
            // would pass each sample on downstream.
            SampleGrabber grabber = _source.Output.Connected.Owner as SampleGrabber;
            _stop = false;
            _done.Reset();
            _thread = new Thread(() => Play(_source.File, grabber));
            _thread.IsBackground = true;
            _thread.Start();
            return 0;
        }

        public int Stop() {
            _stop = true;
            Thread thread = _thread;
            if (thread != null && thread != Thread.CurrentThread) {
                thread.Join();
            }
            _thread = null;
            return 0;
        }

        /// <summary>
        /// E_ABORT while frames remain after msTimeout; at the end 0 and Complete, or the error
        /// that stopped the playing and ErrorAbort.
        /// </summary>
        public int WaitForCompletion(int msTimeout, out EventCode pEvCode) {
            pEvCode = default(EventCode);
            if (_thread == null) {
                return HResults.VFW_E_WRONG_STATE;
            }
            if (!_done.WaitOne(msTimeout)) {
                return HResults.E_ABORT;
            }
            pEvCode = _result < 0 ? EventCode.ErrorAbort : EventCode.Complete;
            return _result;
        }

        private void Play(AviFile file, SampleGrabber grabber) {
            int hr = 0;
            IntPtr buffer = Marshal.AllocHGlobal(file.FrameSize);
            try {
                byte[] frame = new byte[file.FrameSize];
                using (FileStream stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    for (int i = 0; i < file.FrameCount && !_stop; i++) {
                        file.ReadFrame(stream, i, frame);
                        Marshal.Copy(frame, 0, buffer, frame.Length);
                        if (grabber != null) {
                            grabber.Deliver(file.FrameTime(i), buffer, frame.Length);
                        }
                    }
                }
            }
            catch (Exception e) {
                hr = e.HResult < 0 ? e.HResult : HResults.E_FAIL;
            }
            finally {
                Marshal.FreeHGlobal(buffer);
            }
            _result = hr;
            _done.Set();
        }
    }
}
