/*
 * Dialog that converts a video file into a stream file for the model's pixel patches. The browse
 * buttons fill the input and output paths and store the chosen folders in GlobalVars. Convert
 * opens the video, finds a source resolution that matches its size, gets the universe pixel
 * patches for it and runs the converter. A timer shows the converter's frame count and time while
 * conversion runs; the finally block then resets the dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FennoVex.streamexport
{
    /// <summary>
    /// Interaction logic for ConvertToStreamDialog.xaml
    /// </summary>
    public partial class ConvertToStreamDialog : Window
    {
        private PixelPatchModel _model;
        private VideoToStreamConverter _converter;
        private DispatcherTimer _timer;

        public ConvertToStreamDialog(PixelPatchModel model) {
            _model = model;

            InitializeComponent();

            // Every 200 ms at Render priority the tick copies the converter's frame count and time
            // into the text blocks; it reads _converter, so it is enabled only once a converter
            // exists.
            _timer = new DispatcherTimer(DispatcherPriority.Render) {Interval = TimeSpan.FromMilliseconds(200)};
            _timer.Tick += (sender, eArgs) => {
                txtFrames.Text = _converter.FrameCount.ToString();
                txtSeconds.Text = _converter.FrameTime.ToString("F2") + "s";

                InvalidateVisual();
            };
        }

        /// <summary>
        /// Stops the progress timer and resets the counters, the same reset the conversion's
        /// finally block performs.
        /// </summary>
        void Finished() {
            _timer.IsEnabled = false;

            txtFrames.Text = "0";
            txtSeconds.Text = "0.00s";
        }

        private void BrowseVideoClick(object sender, RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.CheckFileExists = true;
            dlg.InitialDirectory = GlobalVars.VideoDir;
            
            if(dlg.ShowDialog() == true) {
                tbInput.Text = dlg.FileName;
                GlobalVars.VideoDir = new FileInfo(dlg.FileName).Directory.FullName;

                // Proposes an output path in the stream folder with the video's base name, e.g.
                // clip.avi becomes StreamDir + separator + "clip" + STREAM_FILE_EXTENSION.
                tbOutput.Text = GlobalVars.StreamDir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(dlg.FileName) + Constants.STREAM_FILE_EXTENSION;
            }
        }

        private void BrowseStreamClick(object sender, RoutedEventArgs e) {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            dlg.OverwritePrompt = true;
            dlg.Filter = Constants.STREAM_FILE_FILTER;
            dlg.AddExtension = true;
            dlg.InitialDirectory = GlobalVars.StreamDir;
            
            if(dlg.ShowDialog() == true) {
                tbOutput.Text = dlg.FileName;
                GlobalVars.StreamDir = new FileInfo(dlg.FileName).Directory.FullName;
            }
        }

        private void ConvertClick(object sender, RoutedEventArgs e) {
            // A missing output name is reported; a missing input file returns with no message.
            if(tbOutput.Text == "") {
                MessageBox.Show(this, "You have to specify an output file name", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if(!File.Exists(tbInput.Text)) {
                return;
            }

            try {
                // The slider value is rounded before the byte cast, so 127.6 gives an intensity of
                // 128.
                _converter = new VideoToStreamConverter(tbInput.Text, (byte)Math.Round(slIntensity.Value));
            }
            catch(Exception exc) {
                MessageBox.Show(this, "Error while opening video file.\n" + exc.Message);
                _converter = null;
            }

            if(_converter == null) {
                return;
            }

            resolutions.AbstractSourceResolution resolution = _model.CheckForResolution(_converter.VideoDimensions);

            // With no resolution of the video's exact size, the converter is disposed and nothing
            // is written.
            if (resolution == null)
            {
                MessageBox.Show("There's no source resolution which matches the size of the video (" + _converter.VideoDimensions.Width + "x" + _converter.VideoDimensions.Height + ").\n" + 
                                "You have to create one.");
                _converter.Dispose();
                return;
            }

            UniversePixelPatch[] uPatches = _model.GetUniversePixelPatches(resolution, false);

            try {
                _converter.Start(tbOutput.Text, uPatches);
                // Both buttons stay disabled while the conversion runs, so it cannot be started
                // twice or cancelled.
                btnConvert.IsEnabled = false;
                btnCancel.IsEnabled = false;
                _timer.IsEnabled = true;

                _converter.WaitUntilDone();
            }
            catch(Exception exc) {
                MessageBox.Show("Error while converting video.\n" + exc.Message);
            }
            finally {
                _timer.IsEnabled = false;

                try {
                    // Errors from Close are swallowed so that Dispose and the UI reset below still
                    // run.
                    _converter.Close();
                }
                catch {
                    // ignored
                }

                _converter.Dispose();
                btnConvert.IsEnabled = true;
                btnCancel.IsEnabled = true;

                // Counters go back to zero after success or failure.
                txtFrames.Text = "0";
                txtSeconds.Text = "0.00s";
            }
        }

        private void WindowLoadedHandler(object sender, RoutedEventArgs e) {
            tbInput.Text = GlobalVars.LastLiveVideo;
        }
    }
}
