/*
 * Turns a numbered image sequence into a streaming file of per-universe channel data. Setting
 * FirstImage splits the file name into a prefix, trailing digits and an extension, then counts how
 * many consecutively numbered files exist. StartConversion runs Convert on a new thread. Convert
 * decodes each image in turn, takes a source resolution and universe patches from PPModel once for
 * the first image, and hands every image to WriteFrame with a time stamp spaced by 1000/FPS
 * milliseconds. WriteFrame fills the shared _streamDataBuffer for each patched universe and writes
 * it with writeDMXData. IsWorking, Progress and ErrorMessage report the run through
 * PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZensaTra.Patch;
using ZensaTra.StreamingFile;

using FennoVex.resolutions;

namespace FennoVex.streamexport
{
    public class ImageSequenceConverterModel : INotifyPropertyChanged
    {
        #region Fields
        string _firstImagePath    = "";
        /// <summary>
        /// These parts are filled by FindConsecutiveImages so that GetPathForIndex can rebuild the
        /// path of any index: the directory, the text before the digits, and the extension
        /// including its dot.
        /// </summary>
        string _filePath          = "";
        string _fileImageName     = "";
        string _fileExtension     = "";

        /// <summary>
        /// _imageStart is the number parsed from the first file name, not zero. _imageDigitCount is
        /// the width of that number including leading zeros. _fileIntFormat is "D" followed by that
        /// width, so index 7 with width 4 prints as "0007".
        /// </summary>
        int    _imageStart        = 0;
        int    _imageDigitCount   = 0;
        string _fileIntFormat     = "";

        /// <summary>
        /// The number of consecutive existing files from _imageStart. It bounds the image loop in
        /// Convert and is the divisor for Progress.
        /// </summary>
        int    _imageCount        = 0;
        string _streamFilePath    = "";
        /// <summary>
        /// At the default of 25, successive frame times are 40 ms apart.
        /// </summary>
        double _fps               = 25;

        /// <summary>
        /// Supplies the resolution lookup and the universe patches. It must be set before Convert
        /// runs, because Convert calls it without a null check.
        /// </summary>
        PixelPatchModel _ppModel  = null;

        /// <summary>
        /// Set by StartConversion from the Left Alt key state and passed to
        /// GetUniversePixelPatches.
        /// </summary>
        bool    _ignoreInvalid    = false;
        bool    _isWorking        = false;
        /// <summary>
        /// Convert resets this to 0 at the start of a run and sets it to 100 at its normal end.
        /// </summary>
        double  _progress         = 50;
        string  _error            = "";

        /// <summary>
        /// Shared by every WriteFrame call. Patched values go in at their channel index plus a
        /// type-dependent offset, the buffer is passed to writeDMXData, and it is then zeroed so
        /// the next universe starts empty.
        /// </summary>
        byte[] _streamDataBuffer;
        #endregion

        #region Public Properties

        public string FirstImage
        {
            get { return _firstImagePath; }
            // Setting the path rescans the directory synchronously on the calling thread. The
            // ImageCount notification is raised before the FirstImage notification.
            set
            {
                _firstImagePath = value;
                FindConsecutiveImages();

                NotifyPropertyChanged("FirstImage");
            }
        }

        public int ImageCount
        {
            get { return _imageCount; }
            // The setter is public, so a caller can shorten the run. Convert still stops earlier
            // at the first image it cannot open or decode.
            set
            {
                _imageCount = value;
                NotifyPropertyChanged("ImageCount");
            }
        }

        public string StreamingFile
        {
            get { return _streamFilePath; }
            set
            {
                _streamFilePath = value;
                NotifyPropertyChanged("StreamingFile");
            }
        }

        public double FPS
        {
            get { return _fps; }
            set
            {
                _fps = value;
                NotifyPropertyChanged("FPS");
            }
        }

        public PixelPatchModel PPModel
        {
            get { return _ppModel; }
            // Unlike the other properties, PPModel raises no change notification.
            set { _ppModel = value; }
        }

        public bool IsWorking
        {
            get { return _isWorking; }
            // True for the duration of Convert. Each return path and the normal end set it back to
            // false.
            private set
            {
                _isWorking = value;
                NotifyPropertyChanged("IsWorking");
            }
        }

        public double Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public string ErrorMessage
        {
            get { return _error; }
            // Cleared at the start of each run. If it is still empty after IsWorking turns false,
            // no step recorded an error.
            private set
            {
                _error = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }
        #endregion

        public ImageSequenceConverterModel()
        {
            // The buffer is allocated once per model and reused across all frames, universes and
            // runs.
            _streamDataBuffer = new byte[513];
        }

        public void StartConversion()
        {
            // The key state is read on the calling thread at the moment of the call, before the
            // worker starts.
            _ignoreInvalid = Keyboard.IsKeyDown(Key.LeftAlt);

            // The thread is neither joined nor marked as a background thread. Callers learn when
            // the run finishes through IsWorking and Progress notifications.
            Thread t = new Thread(Convert);
            t.Start();
        }

        /// <summary>
        /// Writes one stream frame per image, starting at the first index and stopping at the first
        /// image that is missing, fails to open, has no frame or cannot be written.
        /// </summary>
        internal void Convert()
        {
            // These are reset before any file is touched, so bound views show a fresh run from the
            // start.
            IsWorking = true;
            Progress  = 0;
            ErrorMessage = "";

            // cnt is the absolute file index as written in the file name, for example 42 for
            // shot_0042, not a zero-based position.
            int cnt = _imageStart;

            // A missing or unreadable first image ends the run with ErrorMessage set.
            FileStream fs  = null;
            BitmapDecoder bd;
            BitmapFrame frame;
            try
            {
                fs = new FileStream(GetPathForIndex(cnt), FileMode.Open, FileAccess.Read);
                // PreservePixelFormat keeps the stored format, so WriteFrame can dispatch on
                // Gray8, Gray16, Rgb24, Bgr24 or Rgb48. With BitmapCacheOption.Default, pixels may
                // be read from the stream later, which is why fs stays open until WriteFrame has
                // copied them.
                bd = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                // An image with no frames throws here and is handled by the catch below like an
                // unreadable file.
                frame = bd.Frames[0];
            }
            catch (Exception e)
            {
                if (fs != null) fs.Close();
                IsWorking = false;
                ErrorMessage = "Error while working on frame " + cnt + ":" + e.Message;
                return;
            }

            // The resolution and the patches are chosen once, from the first image's size, and
            // reused for every later image.
            Size imSize = new Size(frame.PixelWidth, frame.PixelHeight);
            AbstractSourceResolution res = _ppModel.CheckForResolution(imSize);

            // A null result means PPModel knows no resolution for this size. The run ends before
            // any stream file is created.
            if (res == null)
            {
                fs.Close();
                IsWorking = false;
                ErrorMessage = "no matching source resolution found. Image size = (" + frame.PixelWidth + "," + frame.PixelHeight + ")";
                return;
            }

            // The array index is the universe number passed to writeDMXData. Null entries are
            // skipped in WriteFrame.
            UniversePixelPatch[] patches = _ppModel.GetUniversePixelPatches(res, _ignoreInvalid);

            StreamingFileXmlMeta meta = new StreamingFileXmlMeta();
            meta.GeneratorName    = "PixelPatch";
            meta.GeneratorVersion = Constants.AppVersion.Major;
            // The writer is created only after the resolution check, so a failed check leaves no
            // output file. A stream file that is not chosen or cannot be created ends the run with
            // ErrorMessage set.
            StreamingFileWriter writer;
            try
            {
                writer = new StreamingFileWriter(this.StreamingFile, meta);
            }
            catch (Exception e)
            {
                fs.Close();
                IsWorking = false;
                ErrorMessage = "Could not create the stream file: " + e.Message;
                return;
            }

            // dT is the frame time in milliseconds from the first image. Because FPS is a double,
            // 1000 / FPS is floating-point division: at 30 fps the times are 0, 33.33 and 66.67,
            // which WriteFrame rounds to 0, 33 and 67.
            double dT = 0;
            do
            {
                // A frame that cannot be written ends the run, and the writer is still closed below.
                try
                {
                    WriteFrame(frame, dT, writer, patches);
                }
                catch (Exception e)
                {
                    ErrorMessage = "Error while working on frame " + cnt + ":" + e.Message;
                    break;
                }
                dT += 1000 / FPS;

                // This is computed before cnt advances. With 10 images starting at 42, the first
                // image reports 0 and the last reports 90, and 100 is set only after the loop.
                Progress = (cnt - _imageStart) * 100.0 / ImageCount;

                try
                {
                    // The current file is closed before the next one is opened, so at most one
                    // image file is open at a time.
                    fs.Close();
                    frame = null;

                    cnt++;
                    // Once cnt reaches _imageStart + _imageCount, frame stays null and the
                    // do-while ends normally.
                    if (cnt < _imageStart + _imageCount)
                    {
                        fs = new FileStream(GetPathForIndex(cnt), FileMode.Open, FileAccess.Read);
                        bd = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                        // A decoder with no frames leaves frame null. That ends the loop without
                        // setting ErrorMessage.
                        if (bd.Frames.Count > 0)
                            frame = bd.Frames[0];
                    }
                }
                catch (Exception e)
                {
                    // An open or decode failure also ends the loop through the null frame. The
                    // frames already written are kept, because the writer is closed after the
                    // loop.
                    frame = null;
                    ErrorMessage = "Error while working on frame " + cnt + ":" + e.Message;
                }


            }
            while (frame != null);

            // Closes the last image opened too when it had no frame, failed to decode or could not
            // be written.
            fs.Close();
            writer.Close();
            // Progress reaches 100 even when the loop ended early on an error. ErrorMessage tells
            // the two cases apart.
            Progress = 100;
            IsWorking = false;
        }

        /// <summary>
        /// Branches on the decoded pixel format, and a format outside the five handled here writes
        /// no data for that image. In every branch a pixel is found in row-major order, row times
        /// the number of values per row plus column times the values per pixel. For Gray8 at width
        /// 100, pixel (3,2) is element 2*100+3 = 203.
        /// </summary>
        private void WriteFrame(BitmapFrame frame, double frameTime, StreamingFileWriter writer, UniversePixelPatch[] patches)
        {
            if(frame.Format == PixelFormats.Gray8)
            {
                byte[] frameBuffer = new byte[frame.PixelWidth * frame.PixelHeight];
                // The stride is in bytes; one byte per pixel gives PixelWidth.
                frame.CopyPixels(frameBuffer, frame.PixelWidth, 0);
                for (int u = 0; u < patches.Length; u++)
                {
                    if (patches[u] != null)
                    {
                        foreach (PatchedPixel pp in patches[u].PatchedLEDs)
                        {
                            switch (pp.Type)
                            {
                                case LEDType.RGB8Bit:
                                        // Gray8 has a single value per pixel, so RGB8Bit copies
                                        // that gray value into three consecutive channels.
                                        _streamDataBuffer[pp.Channel    ] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                        _streamDataBuffer[pp.Channel + 1] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                        _streamDataBuffer[pp.Channel + 2] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                        break;
                                case LEDType.RGB8BitFine:
                                case LEDType.RGB8BitClamp:
                                        // These types receive the gray value at offset 3 only,
                                        // leaving offsets 0 to 2 at zero from the previous clear.
                                        _streamDataBuffer[pp.Channel + 3] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                        break;

                                case LEDType.DedRGB8Bit:
                                        _streamDataBuffer[pp.Channel + 6] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                        break;
                                case LEDType.DedRGB8BitStrobe:
                                case LEDType.DedRGB8BitStrobeBurst:
                                        _streamDataBuffer[pp.Channel + 6] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                        break;

                                case LEDType.Grayscale:
                                case LEDType.GrayIntensity:
                                case LEDType.Red8Bit:
                                case LEDType.Green8Bit:
                                case LEDType.Blue8Bit:
                                case LEDType.Amber8Bit:
                                case LEDType.GrayDed:
                                case LEDType.DedGrayIntens:
                                case LEDType.RedDed:
                                case LEDType.GreenDed:
                                case LEDType.BlueDed:
                                case LEDType.AmberDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X];
                                    break;
                            }
                        }

                        // Each patched universe gets one write at the rounded frame time, and only
                        // the range up to its MaxChannel is passed. Clearing afterwards stops
                        // values of this universe from carrying over into channels the next
                        // universe does not patch.
                        writer.writeDMXData((uint)Math.Round(frameTime), (ushort)u, _streamDataBuffer, 1, (ushort)patches[u].MaxChannel);
                        Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
                    }
                }
            }
            else if(frame.Format == PixelFormats.Gray16)
            {
                ushort[] frameBuffer = new ushort[frame.PixelWidth * frame.PixelHeight];
                // Two bytes per pixel make the stride PixelWidth * 2, and the copy fills one
                // ushort per pixel.
                frame.CopyPixels(frameBuffer, frame.PixelWidth * 2, 0);
                   
                for (int u = 0; u < patches.Length; u++)
                {
                    if (patches[u] != null)
                    {
                        foreach (PatchedPixel pp in patches[u].PatchedLEDs)
                        {
                            switch (pp.Type)
                            {
                                case LEDType.RGB8Bit:
                                        // Shifting right by 8 keeps the high byte of the 16-bit
                                        // sample, so 0x1234 becomes 0x12.
                                        byte b = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X] >> 8);
                                        _streamDataBuffer[pp.Channel] = b;
                                        _streamDataBuffer[pp.Channel + 1] = b;
                                        _streamDataBuffer[pp.Channel + 2] = b;
                                        break;
                                case LEDType.RGB8BitFine:
                                case LEDType.RGB8BitClamp:
                                        _streamDataBuffer[pp.Channel + 3] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X] >> 8);
                                        break;

                                case LEDType.DedRGB8Bit:
                                        _streamDataBuffer[pp.Channel + 6] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X] >> 8);
                                        // The cast without a shift keeps the low byte, so these
                                        // types get a high/low pair: 0x1234 gives 0x12 at offset 6
                                        // and 0x34 at offset 7.
                                        _streamDataBuffer[pp.Channel + 7] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X]);
                                        break;
                                case LEDType.DedRGB8BitStrobe:
                                case LEDType.DedRGB8BitStrobeBurst:
                                        _streamDataBuffer[pp.Channel + 6] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X] >> 8);
                                        _streamDataBuffer[pp.Channel + 7] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X]);
                                        break;

                                case LEDType.Grayscale:
                                case LEDType.GrayIntensity:
                                case LEDType.Red8Bit:
                                case LEDType.Green8Bit:
                                case LEDType.Blue8Bit:
                                case LEDType.Amber8Bit:
                                    // The 8Bit types take only the high byte. The Ded types below
                                    // also write the low byte into the next channel.
                                    _streamDataBuffer[pp.Channel] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X] >> 8);
                                    break;
                                case LEDType.GrayDed:
                                case LEDType.DedGrayIntens:
                                case LEDType.RedDed:
                                case LEDType.GreenDed:
                                case LEDType.BlueDed:
                                case LEDType.AmberDed:
                                        _streamDataBuffer[pp.Channel]     = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X] >> 8);
                                        _streamDataBuffer[pp.Channel + 1] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth + pp.Position.X]);
                                        break;
                            }
                            
                        }

                        writer.writeDMXData((uint)Math.Round(frameTime), (ushort)u, _streamDataBuffer, 1, (ushort)(patches[u].MaxChannel));
                        Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
                    }
                }
            }
            else if(frame.Format == PixelFormats.Rgb24)
            {
                byte[] frameBuffer = new byte[frame.PixelWidth * frame.PixelHeight * 3];
                // Rgb24 stores red, green and blue bytes in that order, 3 per pixel. Pixel (3,2)
                // at width 100 starts at 2*300+3*3 = 609, with green at 610 and blue at 611.
                frame.CopyPixels(frameBuffer, frame.PixelWidth * 3, 0);

                for (int u = 0; u < patches.Length; u++)
                {
                    if (patches[u]!=null)
                    {
                        foreach (PatchedPixel pp in patches[u].PatchedLEDs)
                        {
                            switch (pp.Type)
                            {
                                case LEDType.RGB8Bit:
                                case LEDType.RGB8BitFine:
                                case LEDType.RGB8BitClamp:
                                        _streamDataBuffer[pp.Channel    ] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3];
                                        _streamDataBuffer[pp.Channel + 1] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1];
                                        _streamDataBuffer[pp.Channel + 2] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2];
                                    break;

                                case LEDType.DedRGB8Bit:
                                case LEDType.DedRGB8BitStrobe:
                                case LEDType.DedRGB8BitStrobeBurst:
                                        // Red, green and blue go to offsets 0, 2 and 4. The odd
                                        // offsets stay zero, so an 8-bit image fills only the
                                        // first byte of each pair that the Rgb48 branch writes in
                                        // full.
                                        _streamDataBuffer[pp.Channel    ] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3];
                                        _streamDataBuffer[pp.Channel + 2] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1];
                                        _streamDataBuffer[pp.Channel + 4] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2];
                                    break;

                                case LEDType.Grayscale:
                                case LEDType.GrayIntensity:
                                case LEDType.GrayDed:
                                case LEDType.DedGrayIntens:
                                        // Gray types take a weighted mix of the three colors
                                        // rather than one channel. One byte is written, even for
                                        // the Ded types.
                                        _streamDataBuffer[pp.Channel] = ConvertRGBToMonochrome(frameBuffer, pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3);
                                    break;

                                case LEDType.Red8Bit:
                                case LEDType.RedDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3];
                                    break;

                                case LEDType.Green8Bit:
                                case LEDType.GreenDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1];
                                    break;

                                case LEDType.Blue8Bit:
                                case LEDType.BlueDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2];
                                    break;
                            }
                        }

                        writer.writeDMXData((uint)Math.Round(frameTime), (ushort)u, _streamDataBuffer, 1, (ushort)patches[u].MaxChannel);
                        Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
                    }
                }
            }
            else if (frame.Format == PixelFormats.Bgr24)
            {
                byte[] frameBuffer = new byte[frame.PixelWidth * frame.PixelHeight * 3];
                frame.CopyPixels(frameBuffer, frame.PixelWidth * 3, 0);

                for (int u = 0; u < patches.Length; u++)
                {
                    if(patches[u]!=null)
                    {
                        foreach (PatchedPixel pp in patches[u].PatchedLEDs)
                        {
                            switch (pp.Type)
                            {
                                case LEDType.RGB8Bit:
                                case LEDType.RGB8BitFine:
                                case LEDType.RGB8BitClamp:
                                    // Bgr24 stores blue, green and red in memory, so red is read
                                    // from +2 and blue from +0 to keep the same channel order as
                                    // Rgb24.
                                    _streamDataBuffer[pp.Channel    ] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2];
                                    _streamDataBuffer[pp.Channel + 1] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1];
                                    _streamDataBuffer[pp.Channel + 2] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3];
                                    break;

                                case LEDType.DedRGB8Bit:
                                case LEDType.DedRGB8BitStrobe:
                                case LEDType.DedRGB8BitStrobeBurst:
                                    _streamDataBuffer[pp.Channel    ] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2];
                                    _streamDataBuffer[pp.Channel + 2] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1];
                                    _streamDataBuffer[pp.Channel + 4] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3];
                                    break;

                                case LEDType.Grayscale:
                                case LEDType.GrayIntensity:
                                case LEDType.GrayDed:
                                case LEDType.DedGrayIntens:
                                    // Uses the BGR variant so the red weight is applied to the
                                    // byte at +2.
                                    _streamDataBuffer[pp.Channel] = ConvertBGRToMonochrome(frameBuffer, pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3);
                                    break;

                                case LEDType.Red8Bit:
                                case LEDType.RedDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2];
                                    break;

                                case LEDType.Green8Bit:
                                case LEDType.GreenDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1];
                                    break;

                                case LEDType.Blue8Bit:
                                case LEDType.BlueDed:
                                    _streamDataBuffer[pp.Channel] = frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3];
                                    break;
                            }
                        }

                        writer.writeDMXData((uint)Math.Round(frameTime), (ushort)u, _streamDataBuffer, 1, (ushort)patches[u].MaxChannel);
                        Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
                    }
                }
            }
            else if(frame.Format == PixelFormats.Rgb48)
            {
                ushort[] frameBuffer = new ushort[frame.PixelWidth * frame.PixelHeight * 3];
                // Three 16-bit samples per pixel make 6 bytes per pixel, so the byte stride is
                // PixelWidth * 6 while the ushort index steps by 3 per pixel.
                frame.CopyPixels(frameBuffer, frame.PixelWidth * 6, 0);

                for (int u = 0; u < patches.Length; u++)
                {
                    if (patches[u] != null)
                    {
                        foreach (PatchedPixel pp in patches[u].PatchedLEDs)
                        {
                            switch (pp.Type)
                            {
                                case LEDType.RGB8Bit:
                                case LEDType.RGB8BitFine:
                                case LEDType.RGB8BitClamp:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3    ] >> 8);
                                    _streamDataBuffer[pp.Channel + 1] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1] >> 8);
                                    _streamDataBuffer[pp.Channel + 2] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2] >> 8);
                                    break;

                                case LEDType.DedRGB8Bit:
                                case LEDType.DedRGB8BitStrobe:
                                case LEDType.DedRGB8BitStrobeBurst:
                                    // Each color is split into a high byte and a low byte at
                                    // offsets 0/1, 2/3 and 4/5. A red sample of 0xABCD writes 0xAB
                                    // and then 0xCD.
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3    ] >> 8);
                                    _streamDataBuffer[pp.Channel + 1] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3    ]);
                                    _streamDataBuffer[pp.Channel + 2] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1] >> 8);
                                    _streamDataBuffer[pp.Channel + 3] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1]);
                                    _streamDataBuffer[pp.Channel + 4] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2] >> 8);
                                    _streamDataBuffer[pp.Channel + 5] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2]);
                                    break;

                                case LEDType.Grayscale:
                                case LEDType.GrayIntensity:
                                    // The mix is computed on full 16-bit samples, and only its
                                    // high byte is kept for single-channel gray types.
                                    ushort m = ConvertRGB16ToMonochrome16(frameBuffer, pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 );
                                    _streamDataBuffer[pp.Channel] = (byte)(m >> 8);
                                    break;
                                case LEDType.GrayDed:
                                case LEDType.DedGrayIntens:
                                    // The Ded gray types store both bytes of the 16-bit mix, high
                                    // byte first.
                                    m = ConvertRGB16ToMonochrome16(frameBuffer, pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 );
                                    _streamDataBuffer[pp.Channel    ] = (byte)(m >> 8);
                                    _streamDataBuffer[pp.Channel + 1] = (byte)(m);
                                    break;

                                case LEDType.Red8Bit:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3    ] >> 8);
                                    break;

                                case LEDType.RedDed:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3    ] >> 8);
                                    _streamDataBuffer[pp.Channel + 1] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3    ]);
                                    break;

                                case LEDType.Green8Bit:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1] >> 8);
                                    break;

                                case LEDType.GreenDed:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1] >> 8);
                                    _streamDataBuffer[pp.Channel + 1] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 1]);
                                    break;

                                case LEDType.Blue8Bit:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2] >> 8);
                                    break;

                                case LEDType.BlueDed:
                                    _streamDataBuffer[pp.Channel    ] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2] >> 8);
                                    _streamDataBuffer[pp.Channel + 1] = (byte)(frameBuffer[pp.Position.Y * frame.PixelWidth * 3 + pp.Position.X * 3 + 2]);
                                    break;
                            }
                        }

                        writer.writeDMXData((uint)Math.Round(frameTime), (ushort)u, _streamDataBuffer, 1, (ushort)patches[u].MaxChannel);
                        Array.Clear(_streamDataBuffer, 0, _streamDataBuffer.Length);
                    }
                }
            }
        }



        #region Logic
        /// <summary>
        /// Runs on every FirstImage assignment. It derives the prefix, width and start number and
        /// then probes the file system for the following indexes.
        /// </summary>
        void FindConsecutiveImages()
        {
            // A missing first file only zeroes ImageCount. The path parts from any earlier scan
            // stay as they were.
            if (!File.Exists(_firstImagePath))
            {
                ImageCount    = 0;
                return;
            }

            _filePath       = Path.GetDirectoryName (_firstImagePath);
            string filename = Path.GetFileNameWithoutExtension(_firstImagePath);
            _fileExtension  = Path.GetExtension(_firstImagePath);

            // The lazy prefix with greedy trailing digits takes all final digits as the number,
            // e.g. "shot_0042" gives prefix "shot_" and 42, "0042" an empty prefix and 42.
            Regex digitsInFilename = new Regex(@"\A(.*?)(\d+)\Z");
            Match parts = digitsInFilename.Match(filename);
            // A name without trailing digits, such as "intro", cannot be part of a sequence, so
            // the count is 0.
            if (!parts.Success)
            {
                ImageCount = 0;
            }
            else
            {
                _fileImageName = parts.Groups[1].Value;
                
                int s = -1;
                // TryParse fails when the digit run is larger than an int, for example eleven
                // nines, and the count is then 0.
                if (!int.TryParse(parts.Groups[2].Value, out s))
                {
                    ImageCount = 0;
                }
                else
                {
                    _imageStart      = s;
                    // The width keeps leading zeros, so "0042" gives width 4 and the format D4
                    // reproduces "0042". A number wider than the format still prints in full:
                    // 10000 with D4 gives "10000".
                    _imageDigitCount = parts.Groups[2].Value.Length;

                    int i = _imageStart;
                    _fileIntFormat = "D" + _imageDigitCount.ToString();

                    // Probing stops at the first gap. If shot_0042 to shot_0045 exist and
                    // shot_0046 does not, the count is 4, and any later files are ignored.
                    while (File.Exists(GetPathForIndex(i)))
                    {
                        i++;
                    }

                    ImageCount = i - _imageStart;
                }
            }
        }

        /// <summary>
        /// Joins the directory, the separator, the prefix, the zero-padded index and the extension.
        /// With directory "seq", prefix "shot_", D4, ".png" and index 43, the result is seq, the
        /// separator, then "shot_0043.png".
        /// </summary>
        string GetPathForIndex(int i)
        {
            StringBuilder fn = new StringBuilder(_filePath);
            fn.Append(Path.DirectorySeparatorChar).Append(_fileImageName);
            fn.Append(i.ToString(_fileIntFormat)).Append(_fileExtension);

            return fn.ToString();
        }
        #endregion

        #region convert colors
        /// <summary>
        /// Integer luma weights summing to 256 (76 + 150 + 29) for red, green and blue in memory
        /// order, shifted right by 8; white 255 stays 255.
        /// </summary>
        static byte ConvertRGBToMonochrome(byte[] frameBuffer, int pos)
        {
            return (byte)((frameBuffer[pos] * 0x4c + frameBuffer[pos + 1] * 0x96 + frameBuffer[pos + 2] * 0x1d) >> 8);
        }

        /// <summary>
        /// Uses the same weights as ConvertRGBToMonochrome with the byte order reversed. Pure red
        /// is 255 at pos+2 and gives 255*76 &gt;&gt; 8 = 75.
        /// </summary>
        static byte ConvertBGRToMonochrome(byte[] frameBuffer, int pos)
        {
            return (byte)((frameBuffer[pos + 2] * 0x4c + frameBuffer[pos + 1] * 0x96 + frameBuffer[pos] * 0x1d) >> 8);
        }

        /// <summary>
        /// The ushort values are promoted to int before multiplying, so even all three samples at
        /// 65535 stay well inside the int range. Pure green at 65535 gives 65535*150 &gt;&gt; 8 =
        /// 38399.
        /// </summary>
        static ushort ConvertRGB16ToMonochrome16(ushort[] frameBuffer, int pos)
        {
            return (ushort)((frameBuffer[pos] * 0x4c + frameBuffer[pos + 1] * 0x96 + frameBuffer[pos + 2] * 0x1d) >> 8);
        }

        static ushort ConvertBGR16ToMonochrome16(ushort[] frameBuffer, int pos)
        {
            return (ushort)((frameBuffer[pos + 2] * 0x4c + frameBuffer[pos + 1] * 0x96 + frameBuffer[pos] * 0x1d) >> 8);
        
        }
        #endregion
        #region Property Changed notifications

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised on the thread that set the property. During Convert that is the
        /// worker thread started by StartConversion.
        /// </summary>
        void NotifyPropertyChanged(string propname)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propname));
        }
        #endregion
    }
}
