/*
 * Displays progress of a stream conversion: a timer polls the converter every 200 ms, copying its
 * frame count and its frame time (two decimals, in seconds) into the text blocks, and sets a true
 * dialog result once the converter reports finished. Closing the window disables the timer.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace FennoVex.streamexport {
    /// <summary>
    /// XAML Code-behind
    /// </summary>
    public partial class StreamExportProgressDialog : Window {

        private VideoToStreamConverter _converter;
        
        private DispatcherTimer _timer;

        public StreamExportProgressDialog(VideoToStreamConverter conv) {
            this._converter = conv;
            InitializeComponent();

            this._timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Interval = TimeSpan.FromMilliseconds(200);
            _timer.Tick += delegate(object sender, EventArgs eArgs) {
                this.tbFrames.Text = this._converter.FrameCount.ToString();
                this.tbTime.Text = this._converter.FrameTime.ToString("F2") + "s";
                this.InvalidateVisual();

                // Setting DialogResult closes the window, which raises Closing and so stops the
                // timer.
                if (this._converter.IsFinished)
                    DialogResult = true;
            };
            this.Closing += delegate(object sender, CancelEventArgs eArgs) {
                this._timer.IsEnabled = false;
            };

            this._timer.IsEnabled = true;
        }
    }
}
