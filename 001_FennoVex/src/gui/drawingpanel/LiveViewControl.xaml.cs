/*
 * Shows a pixel-patch mask over either a video or a plain background, with both placed in the
 * screen rectangle that CoordinateHelper derives from the selected source resolution, Scale and
 * Origin. Dependency property callbacks re-place the video and background and keep the mask's
 * transform in step. The video plays only when a resolution is selected and either scaling is
 * allowed or the video's natural size equals that resolution. Otherwise it is stopped and hidden,
 * and a warning is shown. Setting Source also lists the file's directory, so the previous and next
 * track commands step through its files. A 100 ms timer publishes VideoPosition while playing, and
 * hiding the control releases the media, which is reloaded when the control is shown again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using FennoVex.helper;
using FennoVex.resolutions;

namespace FennoVex.gui.drawingpanel {
	/// <summary>
	/// Interaction logic for LiveViewControl.xaml
	/// </summary>
	public partial class LiveViewControl: UserControl, INotifyPropertyChanged {
		#region Dependency Properties

		/// <summary>
		/// Changes to Origin, Scale and SelectedResolution re-place the video and background
		/// through their callbacks, and AffectsRender also requests a redraw.
		/// </summary>
		public static readonly DependencyProperty OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(LiveViewControl), new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OriginChangedCB)));
		public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(LiveViewControl), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(ScaleChangedCB)));
		public static readonly DependencyProperty SelectedResolutionProperty = DependencyProperty.Register("SelectedResolution", typeof(AbstractSourceResolution), typeof(LiveViewControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(ResolutionChangedCB)));
		public static readonly DependencyProperty MaskOpacityProperty = DependencyProperty.Register("MaskOpacity", typeof(double), typeof(LiveViewControl), new FrameworkPropertyMetadata(1.0));
		/// <summary>
		/// A file path. Its callback loads and starts the file and indexes the file's directory for
		/// track stepping.
		/// </summary>
		public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(string), typeof(LiveViewControl), new FrameworkPropertyMetadata(new PropertyChangedCallback(VideoSourceChangedCB)));
		/// <summary>
		/// When false, video may play only if its natural pixel size equals the selected
		/// resolution's size.
		/// </summary>
		public static readonly DependencyProperty AllowScalingProperty = DependencyProperty.Register("AllowScaling", typeof(bool), typeof(LiveViewControl), new FrameworkPropertyMetadata(false, new PropertyChangedCallback(AllowScalingChangedCB)));

		public Point Origin {
			get { return (Point) GetValue(OriginProperty); }
			set { SetValue(OriginProperty, value); }
		}

		public double Scale {
			get { return (double) GetValue(ScaleProperty); }
			set { SetValue(ScaleProperty, value); }
		}

		public AbstractSourceResolution SelectedResolution {
			get { return (AbstractSourceResolution) GetValue(SelectedResolutionProperty); }
			set { SetValue(SelectedResolutionProperty, value); }
		}

		public double MaskOpacity {
			get { return (double) GetValue(MaskOpacityProperty); }
			set { SetValue(MaskOpacityProperty, value); }
		}

		public string Source {
			get { return (string) GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}

		public bool AllowScaling {
			get { return (bool) GetValue(AllowScalingProperty); }
			set { SetValue(AllowScalingProperty, value); }
		}

		/// <summary>
		/// Playback position as a fraction from 0 to 1. For example, 30 s into a 120 s clip gives
		/// 0.25. It reads 0 until the duration is known, and setting it before then does nothing.
		/// </summary>
		public double VideoPosition {
			get {
				if (_video.Source == null || !_video.NaturalDuration.HasTimeSpan) return 0.0;
				else return _video.Position.TotalMilliseconds / _video.NaturalDuration.TimeSpan.TotalMilliseconds;
			}
			set {
				if (_video.Source != null && _video.NaturalDuration.HasTimeSpan) {
					_video.Position = TimeSpan.FromMilliseconds(_video.NaturalDuration.TimeSpan.TotalMilliseconds * value);
				}
			}
		}

		#endregion

		/// <summary>
		/// Every file in the directory of the current Source, in the order Directory.GetFiles
		/// returns. The listing is not filtered by file type.
		/// </summary>
		private string[] _videoFileNames;
		private string _videoDirectory = null;
		/// <summary>
		/// Position of the current file in _videoFileNames, or -1 until a Source has been set. If a
		/// path is not found in the listing, the index keeps its previous value.
		/// </summary>
		private int _videoDirectoryIndex = -1;
		/// <summary>
		/// VideoPosition is a plain property with no change event of its own, so this timer raises
		/// PropertyChanged for it while playback runs.
		/// </summary>
		private DispatcherTimer _positionUpdateTimer;

		private PixelPatchModel _model;

		/// <summary>
		/// Write-only. It stores the model and passes it straight to the mask.
		/// </summary>
		public PixelPatchModel PixelPatchModel {
			set {
				_model = value;
				_mask.PixelPatchModel = value;
			}
		}

		/// <summary>
		/// The scale is applied before the translation. For example, with Scale 4 and Origin
		/// (100,50), a mask point (40,20) becomes (10,5) and then (110,55). The initial 0.1 and
		/// (50,50) values are overwritten when the callbacks or the visibility handler run.
		/// </summary>
		public LiveViewControl() {
			_tg = new TransformGroup();
			_tg.Children.Add(_trScale);
			_tg.Children.Add(_trTranslate);

			InitializeComponent();

			// Keeps the video and the transformed mask from drawing outside the control.
			this.ClipToBounds = true;
			_video.Visibility = Visibility.Hidden;

			_positionUpdateTimer = new DispatcherTimer();
			// 100 ms gives up to ten position updates per second.
			_positionUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			_positionUpdateTimer.Tick += (sender, e) => { NotifyPropertyChanged("VideoPosition"); };
		}

		TransformGroup _tg;
		ScaleTransform _trScale = new ScaleTransform(0.1, 0.1);
		TranslateTransform _trTranslate = new TranslateTransform(50, 50);

		/// <summary>
		/// _mask exists only after InitializeComponent. The group is attached once here, and later
		/// updates change _trScale and _trTranslate in place, so the mask follows without the
		/// transform being reassigned.
		/// </summary>
		protected override void OnInitialized(EventArgs e) {
			base.OnInitialized(e);
			_mask.RenderTransform = _tg;
		}

		/// <summary>
		/// Moving Origin shifts the background, the video and the mask together.
		/// </summary>
		private static void OriginChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			var liveView = (depObj as LiveViewControl);

			liveView.UpdateNonVideoBackground();
			liveView.UpdateVideo();
			liveView.UpdateTranslateTransform();
		}

		void UpdateTranslateTransform() {
			_trTranslate.X = Origin.X;
			_trTranslate.Y = Origin.Y;
		}



		private static void ScaleChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			var liveView = (depObj as LiveViewControl);

			liveView.UpdateNonVideoBackground();
			liveView.UpdateVideo();
			liveView.UpdateScaleTransform();
		}

		void UpdateScaleTransform() {
			// The mask is drawn at 1/Scale of its size. For example, Scale 2 gives a factor of
			// 0.5.
			_trScale.ScaleX = 1.0 / Scale;
			_trScale.ScaleY = 1.0 / Scale;
		}



		/// <summary>
		/// Moves the PropertyChanged subscription from the old resolution to the new one, so edits
		/// made inside a resolution object also re-place the view. It then decides whether the
		/// loaded video may play.
		/// </summary>
		private static void ResolutionChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			var liveView = (depObj as LiveViewControl);

			if (liveView != null) {
				if (eArgs.OldValue != null) {
					((AbstractSourceResolution) eArgs.OldValue).PropertyChanged -= liveView.ScreenPropertyChangedHandler;
				}

				var newScreen = eArgs.NewValue as AbstractSourceResolution;

				if (newScreen != null) {
					newScreen.PropertyChanged += liveView.ScreenPropertyChangedHandler;
					// Shows the video if any file has been indexed. The mismatch check below may
					// hide it again.
					if (liveView._videoDirectoryIndex > -1)
						liveView._video.Visibility = Visibility.Visible;

					// For example, a 1920x1080 video with a 1280x720 resolution and scaling off is
					// stopped and hidden, and the background is shown in its place.
					if (!liveView.AllowScaling && liveView._video.Source != null && (liveView._video.NaturalVideoWidth != newScreen.Resolution.Width || liveView._video.NaturalVideoHeight != newScreen.Resolution.Height)) {
						liveView._video.Visibility = Visibility.Hidden;
						liveView._novideoBG.Visibility = Visibility.Visible;

						liveView._video.Stop();
						liveView._positionUpdateTimer.IsEnabled = false;
						MessageBox.Show(Window.GetWindow(liveView), "Selected Resolution does not match video resolution (" + liveView._video.NaturalVideoWidth + "x" + liveView._video.NaturalVideoHeight + ").\nEither choose matching screen resolution and video or allow scaling.", "Resolution mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
					else {
						if (liveView._video.Source != null) {
							liveView._video.Visibility = Visibility.Visible;
							liveView._novideoBG.Visibility = Visibility.Hidden;

							liveView._video.Play();
							liveView._positionUpdateTimer.IsEnabled = true;
						}
					}
				}
				else {
					// With no resolution selected there is no rectangle to place anything in, so
					// both the video and the background are hidden.
					liveView._video.Visibility = Visibility.Hidden;
					liveView._novideoBG.Visibility = Visibility.Hidden;

					liveView._video.Stop();
					liveView._positionUpdateTimer.IsEnabled = false;
				}

				// Both update methods do nothing when SelectedResolution is null.
				liveView.UpdateNonVideoBackground();
				liveView.UpdateVideo();
			}
		}

		/// <summary>
		/// Raised when a property changes inside the current resolution object.
		/// </summary>
		private void ScreenPropertyChangedHandler(object sender, PropertyChangedEventArgs e) {
			UpdateNonVideoBackground();
			UpdateVideo();
			// The mask's holes follow the resolution's scale and offset while it is shown.
			if (IsVisible) _mask.UpdateMask();
		}


		/// <summary>
		/// Only a non-null path loads media. Null only stops the timer and shows the background.
		/// </summary>
		private static void VideoSourceChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			var liveView = (depObj as LiveViewControl);
			if (liveView != null && eArgs.NewValue != null) {
				var fileName = (string) eArgs.NewValue;
				// Playback is requested at once. MediaLoadedHandler later stops it again if the
				// resolution does not fit.
				liveView._video.Source = new Uri((string) eArgs.NewValue);
				liveView._video.Play();

				string newDirName = Path.GetDirectoryName(fileName);
				// The directory is listed again only when it changes, so stepping through one
				// folder reuses the cached listing.
				if (liveView._videoDirectory != newDirName) {
					liveView._videoDirectory = newDirName;
					liveView._videoFileNames = Directory.GetFiles(newDirName);
				}
				for (int i = 0; i < liveView._videoFileNames.Length; i++) {
					if (liveView._videoFileNames[i] == fileName) {
						liveView._videoDirectoryIndex = i;
						break;
					}
				}

				liveView._positionUpdateTimer.IsEnabled = true;
			}
			else if (eArgs.NewValue == null) {
				liveView._positionUpdateTimer.IsEnabled = false;
				liveView._novideoBG.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Turning scaling on resumes a loaded video. Turning it off stops the video only when its
		/// size differs from the selected resolution. A matching video keeps playing.
		/// </summary>
		private static void AllowScalingChangedCB(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs) {
			var liveView = (depObj as LiveViewControl);

			if (liveView != null) {
				if ((bool) eArgs.NewValue) {
					if (liveView._video.Source != null) {
						liveView._video.Visibility = Visibility.Visible;
						liveView._novideoBG.Visibility = Visibility.Hidden;

						liveView._video.Play();
						liveView._positionUpdateTimer.IsEnabled = true;
					}
				}
				else {
					if (liveView._video.Source != null && liveView.SelectedResolution != null && (liveView._video.NaturalVideoWidth != liveView.SelectedResolution.Resolution.Width || liveView._video.NaturalVideoHeight != liveView.SelectedResolution.Resolution.Height)) {
						liveView._video.Stop();
						liveView._positionUpdateTimer.IsEnabled = false;
						liveView._video.Visibility = Visibility.Hidden;
						liveView._novideoBG.Visibility = Visibility.Visible;

						MessageBox.Show(Window.GetWindow(liveView), "You switched off scaling, but the size of the current video (" + liveView._video.NaturalVideoWidth + "x" + liveView._video.NaturalVideoHeight + ") does not match the " + "selected source resolution (" + liveView.SelectedResolution.Resolution.Width + "x" + liveView.SelectedResolution.Resolution.Height + ").\n" + "Either choose a matching source resolution or load a matching video file or allow scaling.", "Resolution mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
				}

			}
		}



		/// <summary>
		/// Called, when the video is loaded and ready to be played.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MediaLoadedHandler(object sender, RoutedEventArgs e) {
			var screen = SelectedResolution;

			// There are three outcomes: a size mismatch with scaling off warns and stops, no
			// resolution stops silently, and otherwise playback starts with the background
			// collapsed.
			if (screen != null && !AllowScaling && (screen.Resolution.Width != _video.NaturalVideoWidth || screen.Resolution.Height != _video.NaturalVideoHeight)) {
				MessageBox.Show(Window.GetWindow(this), "The video resolution (" + _video.NaturalVideoWidth + "x" + _video.NaturalVideoHeight + ") does not match selected source resolution (" + screen.Resolution.Width + "x" + screen.Resolution.Height + ").\nChoose a matching screen resolution, load a video with matching resolution or allow scaling.", "Resolution mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
				_video.Stop();
				_video.Visibility = Visibility.Hidden;
				_novideoBG.Visibility = Visibility.Visible;
			}
			else if (screen == null) {
				_video.Stop();
				_video.Visibility = Visibility.Hidden;
				_novideoBG.Visibility = Visibility.Visible;
			}
			else {
				_video.Play();
				_video.Visibility = Visibility.Visible;
				_novideoBG.Visibility = Visibility.Collapsed;
				_positionUpdateTimer.IsEnabled = true;
			}
		}

		private void MediaEndedHandler(object sender, RoutedEventArgs e) {
			// Seeks back to the start when a clip ends, so VideoPosition returns to 0 and does not
			// rest at 1.
			_video.Position = TimeSpan.Zero;
		}

		private void VisibilityChangedHandler(object sender, DependencyPropertyChangedEventArgs e) {
			// On show, this refreshes the mask, both transforms and the layout before reloading
			// the file at the current index. On hide, it stops and releases the media.
			if ((bool) e.NewValue) {
				_mask.UpdateMask();
				UpdateTranslateTransform();
				UpdateScaleTransform();
				UpdateVideo();
				UpdateNonVideoBackground();
				if (_videoFileNames != null && _videoDirectoryIndex > -1) {
					// This assigns the media element directly, so VideoSourceChangedCB does not
					// run and the directory is not listed again. MediaLoadedHandler decides
					// whether the reloaded file plays.
					_video.Source = new Uri(_videoFileNames[_videoDirectoryIndex]);
				}
			}
			else {
				_positionUpdateTimer.IsEnabled = false;
				_video.Stop();
				_video.Source = null;
				_video.Visibility = Visibility.Hidden;
				_novideoBG.Visibility = Visibility.Visible;
			}
		}

		public void Play() {
			_video.Play();
			_positionUpdateTimer.IsEnabled = true;
		}

		public void Pause() {
			_video.Pause();
			_positionUpdateTimer.IsEnabled = false;
		}

		private void CmdCanExecute_PrevNextTrack(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
			// The track commands are available once any Source has filled the directory listing.
			e.CanExecute = _videoFileNames != null;
		}

		private void Cmd_PrevTrackHandler(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
			if (_videoFileNames != null) {
				// Steps back and wraps from the first file to the last. Assigning Source then
				// reloads the file through VideoSourceChangedCB.
				if (_videoDirectoryIndex == 0) {
					_videoDirectoryIndex = _videoFileNames.Length - 1;
				}
				else
					_videoDirectoryIndex--;
				Source = _videoFileNames[_videoDirectoryIndex];
			}
		}

		private void Cmd_NextTrackHandler(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
			if (_videoFileNames != null) {
				// Steps forward and wraps from the last file to the first.
				if (_videoDirectoryIndex == _videoFileNames.Length - 1) {
					_videoDirectoryIndex = 0;
				}
				else
					_videoDirectoryIndex++;
				Source = _videoFileNames[_videoDirectoryIndex];
			}
		}


		/// <summary>
		/// Sizes and positions the background on the canvas to match the computed screen rectangle.
		/// When no resolution is selected, nothing changes.
		/// </summary>
		void UpdateNonVideoBackground() {
			var screen = SelectedResolution;
			if (screen != null) {
				var screenRect = CoordinateHelper.CalculateScreenRect(screen, Scale, Origin);
				_novideoBG.Width = screenRect.Width;
				_novideoBG.Height = screenRect.Height;
				Canvas.SetLeft(_novideoBG, screenRect.X);
				Canvas.SetTop(_novideoBG, screenRect.Y);

			}
		}

		/// <summary>
		/// Uses the same rectangle as the background, so the video covers exactly the area the
		/// background fills.
		/// </summary>
		void UpdateVideo() {
			var screen = SelectedResolution;
			if (screen != null) {
				var screenRect = CoordinateHelper.CalculateScreenRect(screen, Scale, Origin);
				_video.Width = screenRect.Width;
				_video.Height = screenRect.Height;
				Canvas.SetLeft(_video, screenRect.X);
				Canvas.SetTop(_video, screenRect.Y);

			}
		}


		#region INPC-Implementation

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// In this class it is raised only by the position timer, for VideoPosition.
		/// </summary>
		private void NotifyPropertyChanged(String propName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		#endregion
	}
}
