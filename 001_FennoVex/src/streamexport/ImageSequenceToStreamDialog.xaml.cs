/*
 * Collects the first PNG of an image sequence and a target stream file into an
 * ImageSequenceConverterModel that the XAML declares as a resource. The model is read from
 * Resources after InitializeComponent. The browse buttons only store file names, and Convert
 * refuses to start while the model counts zero images.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FennoVex.streamexport {
	/// <summary>
	/// Interaction logic for ImageSequenceToStreamDialog.xaml
	/// </summary>
	public partial class ImageSequenceToStreamDialog: Window {

		PixelPatchModel _model;
		ImageSequenceConverterModel _convModel;

		public ImageSequenceToStreamDialog(PixelPatchModel model) {
			_model = model;
			InitializeComponent();
			_convModel = (ImageSequenceConverterModel) Resources["CONVMODEL"];
		}

		private void BrowseImageSeqClick(object sender, RoutedEventArgs e) {
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.CheckFileExists = true;
			dlg.InitialDirectory = GlobalVars.VideoDir;
			dlg.Filter = "PNG Images|*.png";
			if (dlg.ShowDialog() ?? false) {
				_convModel.FirstImage = dlg.FileName;
			}
		}
		private void BrowseStreamClick(object sender, RoutedEventArgs e) {
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.OverwritePrompt = true;
			dlg.Filter = Constants.STREAM_FILE_FILTER;
			dlg.AddExtension = true;
			dlg.InitialDirectory = GlobalVars.StreamDir;
			if (dlg.ShowDialog() ?? false) {
				_convModel.StreamingFile = dlg.FileName;
			}
		}

		private void ConvertClick(object sender, RoutedEventArgs e) {
			if (_convModel.ImageCount == 0) {
				MessageBox.Show("No image sequence specified.");
			}
			else {
				// The pixel-patch model is handed to the converter just before each conversion
				// starts, not when the dialog is built.
				_convModel.PPModel = _model;
				_convModel.StartConversion();
			}
		}

		private void WindowLoadedHandler(object sender, RoutedEventArgs e) {
		}

	}
}
