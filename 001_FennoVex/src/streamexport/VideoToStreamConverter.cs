/*
 * Turns a video file into a DMX streaming file by sampling pixel colors. The constructor builds a
 * DirectShow graph made of a source filter, a sample grabber forced to RGB24 and a null renderer,
 * with the reference clock removed so frames arrive as fast as they decode. Start opens the
 * StreamingFileWriter and runs the graph. For each frame the grabber calls BufferCB, which reads
 * the patched pixels of every universe and writes one DMX record per universe. Callers then wait
 * with WaitUntilDone or poll IsFinished, call Close to finish the output file, and call Dispose to
 * stop and release the graph.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DirectShowLib;
using System.Drawing;
using System.Drawing.Imaging;
using ZensaTra.Patch;
using ZensaTra.StreamingFile;

namespace FennoVex.streamexport {
    public class VideoToStreamConverter : ISampleGrabberCB, IDisposable {
        // result of WaitForCompletion when the timeout elapsed
        private const int E_ABORT = unchecked((int)0x80004004);

        /// <summary>
        /// These three are interfaces of the same graph object; only _filterGraph is released in
        /// CloseInterfaces.
        /// </summary>
        private IFilterGraph2 _filterGraph = null;
        private IMediaControl _mediaCtrl = null;
        private IMediaEvent _mediaEvent = null;
        
        private int _videoWidth;
        private int _videoHeight;
        private int _stride;

        public Size VideoDimensions { get { return new Size(_videoWidth, _videoHeight); } }

        private byte[] _frameBuffer;
        private byte[] _streamDataBuffer;

        private StreamingFileWriter _streamFile;

        private int _frameCount = 0;
        public int FrameCount { get { return _frameCount; } }

        private double _frameTime = 0.0;
        public double FrameTime { get { return _frameTime; } }

        private int _minFrameTime = 40;
        /// <summary>
        /// Output scale from 0 to 255, applied to every channel value; 255 leaves pixel values
        /// unchanged.
        /// </summary>
        private byte _intensity;
        /// <summary>
        /// Indexed by universe number; null entries are skipped and produce no record.
        /// </summary>
        private UniversePixelPatch[] _universePatches;
        
        /// <summary>
        /// If the graph cannot be built, whatever part was created is released before the exception
        /// is passed on.
        /// </summary>
        public VideoToStreamConverter(string srcFile, byte intensity) {
            try {
                SetupGraph(srcFile);
                // Holds one frame as the grabber delivers it: _videoHeight rows of _stride bytes.
                _frameBuffer = new byte[_videoHeight * _stride];

                _intensity = intensity;
            }
            catch {
                Dispose();
                throw;
            }
        }

        public void Dispose() {
            CloseInterfaces();
        }

        /// <summary>
        /// Releases the graph when the object was never disposed. Neither this nor Dispose closes
        /// the output file; Close does that.
        /// </summary>
        ~VideoToStreamConverter() {
            CloseInterfaces();
        }

        private void SetupGraph(string fileName) {
            ISampleGrabber sampleGrabber = null;
            IBaseFilter sampleGrabberFilter = null;
            IBaseFilter nullRenderer = null;
            IBaseFilter sourceFilter = null;

            _filterGraph = new FilterGraph() as IFilterGraph2;
            _mediaCtrl = _filterGraph as IMediaControl;
            _mediaEvent = _filterGraph as IMediaEvent;

            IMediaFilter mediaFilt = _filterGraph as IMediaFilter;

            try {
                int hr = _filterGraph.AddSourceFilter(fileName, "PixelPatch File Filter", out sourceFilter);
                DsError.ThrowExceptionForHR(hr);

                // add the sampler for getting the frames
                sampleGrabber = new SampleGrabber() as ISampleGrabber;
                sampleGrabberFilter = sampleGrabber as IBaseFilter;
                ConfigureSampleGrabber(sampleGrabber);

                hr = _filterGraph.AddFilter(sampleGrabberFilter, "PixelPatch Grabber");
                DsError.ThrowExceptionForHR(hr);

                // find the video pin
                int pinNo = 0;
                IPin pin = null;
                // Output pins are tried in order until one reports video or stream. DsFindPin
                // returns null past the last pin, which ends the loop. Each pin passed over is
                // released.
                do {
                    if (pin != null && Marshal.IsComObject(pin)) Marshal.ReleaseComObject(pin);
                    pin = DsFindPin.ByDirection(sourceFilter, PinDirection.Output, pinNo++);
                } while (pin != null && !IsVideo(pin));
                if (pin == null) {
                    throw new Exception("Could not find a video pin. Does the file contain video?");
                }
                // This is the grabber's first input pin. Connect may insert decoders or
                // converters, so the video reaches the grabber as the RGB24 type set earlier.
                IPin sampleIn = DsFindPin.ByDirection(sampleGrabberFilter, PinDirection.Input, 0);
                hr = _filterGraph.Connect(pin, sampleIn);
                if (Marshal.IsComObject(pin)) Marshal.ReleaseComObject(pin);
                if (Marshal.IsComObject(sampleIn)) Marshal.ReleaseComObject(sampleIn);
                DsError.ThrowExceptionForHR(hr);

                // apply the null renderer to prevent freezing. something in the graph holds the stream.
                nullRenderer = new NullRenderer() as IBaseFilter;
                hr = _filterGraph.AddFilter(nullRenderer, "Null Renderer");
                DsError.ThrowExceptionForHR(hr);
                pin = DsFindPin.ByDirection(sampleGrabberFilter, PinDirection.Output, 0);
                IPin sampleOut = DsFindPin.ByDirection(nullRenderer, PinDirection.Input, 0);
                hr = _filterGraph.Connect(pin, sampleOut);
                if (Marshal.IsComObject(pin)) Marshal.ReleaseComObject(pin);
                if (Marshal.IsComObject(sampleOut)) Marshal.ReleaseComObject(sampleOut);
                DsError.ThrowExceptionForHR(hr);

                // synchronization has to be removed to process graph with maximum speed
                hr = mediaFilt.SetSyncSource(null);
                DsError.ThrowExceptionForHR(hr);

                // read and save width, height and stride
                SaveSizeInfo(sampleGrabber);
            }
            finally {
                // Only the local references are released here; the graph keeps the filters it
                // holds. sampleGrabberFilter is the same COM object as sampleGrabber, so it is not
                // released separately.
                if (sourceFilter != null) {
                    if (Marshal.IsComObject(sourceFilter)) Marshal.ReleaseComObject(sourceFilter);
                    sourceFilter = null;
                }
                if (sampleGrabber != null) {
                    if (Marshal.IsComObject(sampleGrabber)) Marshal.ReleaseComObject(sampleGrabber);
                    sampleGrabber = null;
                }
                if (nullRenderer != null) {
                    if (Marshal.IsComObject(nullRenderer)) Marshal.ReleaseComObject(nullRenderer);
                    nullRenderer = null;
                }
            }
        }

        /// <summary>
        /// Only the first media type the pin offers is checked. A Stream major type counts as well
        /// as Video, so a source that exposes a raw byte stream is also accepted.
        /// </summary>
        private bool IsVideo(IPin pPin) {
            int hr;
            bool found = false;
            AMMediaType[] type = new AMMediaType[1];

            IEnumMediaTypes enumType;
            hr = pPin.EnumMediaTypes(out enumType);
            DsError.ThrowExceptionForHR(hr);

            try {
                hr = enumType.Next(1, type, IntPtr.Zero);
                DsError.ThrowExceptionForHR(hr);
                found = type[0].majorType == MediaType.Video || type[0].majorType == MediaType.Stream;
            }
            finally {
                if (Marshal.IsComObject(enumType)) Marshal.ReleaseComObject(enumType);
            }

            DsUtils.FreeAMMediaType(type[0]);
            return found;
        }

        /// <summary>
        /// Only major type, subtype and format type are set, so any frame size is accepted. Mode 1
        /// in SetCallback makes the grabber call BufferCB with a pointer to each frame's bytes;
        /// SampleCB is the mode-0 callback.
        /// </summary>
        private void ConfigureSampleGrabber(ISampleGrabber grabber) {
            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;

            int hr = grabber.SetMediaType(mediaType);
            DsError.ThrowExceptionForHR(hr);

            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;

            // set the grabber callback
            hr = grabber.SetCallback(this, 1); // BufferCB
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Must run after the grabber is connected, because the frame size is read from the
        /// connected media type.
        /// </summary>
        private void SaveSizeInfo(ISampleGrabber grabber) {
            int hr;
            AMMediaType mediaType = new AMMediaType();

            hr = grabber.GetConnectedMediaType(mediaType);
            DsError.ThrowExceptionForHR(hr);

            if (mediaType.formatType != FormatType.VideoInfo || mediaType.formatPtr == IntPtr.Zero) {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
            _videoWidth = videoInfoHeader.BmiHeader.Width;
            _videoHeight = videoInfoHeader.BmiHeader.Height;
            // RGB rows are padded to a multiple of 4 bytes. For example, width 1366 gives a stride
            // of 4100, while 640 gives 1920.
            _stride = ((_videoWidth * videoInfoHeader.BmiHeader.BitCount / 8) + 3) & ~3;

            DsUtils.FreeAMMediaType(mediaType);
            mediaType = null;
        }

        /// <summary>
        /// Errors from Stop are swallowed so the graph is still released. The fields are cleared,
        /// so a later call from the finalizer releases nothing twice.
        /// </summary>
        private void CloseInterfaces() {
            try {
                if (_mediaCtrl != null) {
                    _mediaCtrl.Stop();
                    _mediaCtrl = null;
                }

            }
            catch (Exception) {
            }

            if (_filterGraph != null) {
                if (Marshal.IsComObject(_filterGraph)) Marshal.ReleaseComObject(_filterGraph);
                _filterGraph = null;
            }

            GC.Collect();
        }
        
        /// <summary>
        /// Call once after construction and before waiting. The writer and patches are stored
        /// before Run, because BufferCB uses them as soon as frames flow.
        /// </summary>
        public void Start(string destFile, UniversePixelPatch[] universePatches) {
            // prepare backend file
            StreamingFileXmlMeta header = new StreamingFileXmlMeta();
            header.GeneratorName = "PixelPatch";
            header.GeneratorVersion = Constants.AppVersion.Major;
            _streamFile = new StreamingFileWriter(destFile, header);
            _universePatches = universePatches;

            // 513 bytes, so channel numbers up to 512 index the buffer directly; BufferCB passes 1
            // and the universe's MaxChannel to the writer.
            _streamDataBuffer = new byte[513];
            Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
            
            int hr = _mediaCtrl.Run();
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Blocks in 100 ms waits and pumps Windows Forms messages between them, so the UI keeps
        /// responding. Any result other than E_ABORT ends the loop, and failure codes are then
        /// thrown.
        /// </summary>
        public void WaitUntilDone() {
            int hr;
            do {
                Application.DoEvents();
                EventCode evCode;
                hr = _mediaEvent.WaitForCompletion(100, out evCode);
            } while (hr == E_ABORT);

            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Waits at most 20 ms per call and returns true once the graph reports completion or an
        /// error.
        /// </summary>
        public bool IsFinished {
            get {
                EventCode evCode;
                int hr = _mediaEvent.WaitForCompletion(20, out evCode);
                return hr != E_ABORT;
            }
        }

        /// <summary>
        /// Runs once per frame on the graph's streaming thread, and a sample at time 0.0 is skipped
        /// and not counted. Every channel value is scaled as pixel * _intensity / 255 with integer
        /// division, so a red of 200 at intensity 128 gives 25600 / 255 = 100.
        /// </summary>
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen) {
            _frameTime = SampleTime;
            if (_frameTime == 0.0) return 0;
            Marshal.Copy(pBuffer, _frameBuffer, 0, BufferLen);
            int row;
            
            // generate stream data
            for (int universeNo = 0; universeNo < _universePatches.Length; universeNo++) {
                if (_universePatches[universeNo] != null) {
                    foreach (PatchedPixel led in _universePatches[universeNo].PatchedLEDs) {
                        // Image row Y is buffer row height - Y - 1, so with height 480, Y 0
                        // maps to row 479.
                        row = _videoHeight - led.Position.Y - 1;
                        // RGB24 bytes are stored as blue, green, red, so offset +2 is red and +0
                        // is blue. RGBU fills only its first three channels here.
                        switch (led.Type) {
                            case LEDType.RGB:
                            case LEDType.RGBU:
                                _streamDataBuffer[led.Channel] = (byte)((_frameBuffer[row * _stride + led.Position.X * 3 + 2] * _intensity / 255));
                                _streamDataBuffer[led.Channel + 1] = (byte)((_frameBuffer[row * _stride + led.Position.X * 3 + 1] * _intensity / 255));
                                _streamDataBuffer[led.Channel + 2] = (byte)((_frameBuffer[row * _stride + led.Position.X * 3] * _intensity / 255));
                                break;
                            case LEDType.W:
                            case LEDType.Wp:
                                _streamDataBuffer[led.Channel] = (byte)((ConvertRGBToMonochrome(_frameBuffer, row * _stride + led.Position.X * 3) * _intensity / 255));
                                break;
                            case LEDType.R:
                                _streamDataBuffer[led.Channel] = (byte)((_frameBuffer[row * _stride + led.Position.X * 3 + 2] * _intensity / 255));
                                break;
                            case LEDType.G:
                                _streamDataBuffer[led.Channel] = (byte)((_frameBuffer[row * _stride + led.Position.X * 3 + 1] * _intensity / 255));
                                break;
                            case LEDType.B:
                                _streamDataBuffer[led.Channel] = (byte)((_frameBuffer[row * _stride + led.Position.X * 3] * _intensity / 255));
                                break;
                        }
                    }
                    // Time is written in milliseconds: a SampleTime of 1.04 gives 1040. The buffer
                    // is cleared after each universe so that values from one universe never appear
                    // in the next.
                    _streamFile.writeDMXData((uint)Math.Round(_frameTime * 1000), (ushort)universeNo, _streamDataBuffer, 1, _universePatches[universeNo].MaxChannel);
                    Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
                }
            }

            _frameCount++;
            return 0;
        }

        // luma
        private static byte ConvertRGBToMonochrome(byte[] frameBuffer, int pos) {
            // The weights apply to blue, green and red in that byte order and sum to 255, and >> 8
            // divides by 256, so pure white 255,255,255 gives 65025 >> 8 = 254.
            return (byte)(((frameBuffer[pos] * 29) + (frameBuffer[pos + 1] * 150) + (frameBuffer[pos + 2] * 76)) >> 8);
        }

        /// <summary>
        /// This callback is not selected by SetCallback, but it releases the sample it is given and
        /// reports success.
        /// </summary>
        public int SampleCB(double SampleTime, IMediaSample pSample) {
            if (Marshal.IsComObject(pSample)) Marshal.ReleaseComObject(pSample);
            return 0;
        }

        /// <summary>
        /// Finishes the output file and needs Start to have run, since the writer is created there.
        /// Call it after the graph is done, so that no frame is written afterwards.
        /// </summary>
        public void Close() {
            _streamFile.Close();
        }
    }
}
