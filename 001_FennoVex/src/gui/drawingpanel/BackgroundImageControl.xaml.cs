/*
 * Draws a background image under a drawing, placed and scaled from the drawing's Origin and Scale
 * together with the offsets and scale stored on a BackgroundImage. The image carries one render
 * transform group made of a scale followed by a translation, and UpdateTransforms rewrites both
 * whenever Origin, Scale or the image's placement changes. A new BackgroundImage moves the change
 * subscription from the old object to the new one, then replays a bitmap change and a full update.
 * 'All' updates are skipped while the control is hidden and caught up when it becomes visible
 * again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using FennoVex.helper;

namespace FennoVex.gui.drawingpanel
{
    /// <summary>
    /// Interaction logic for BackgroundImageControl.xaml
    /// </summary>
    public partial class BackgroundImageControl : UserControl
    {

        /// <summary>
        /// Registered plainly; the static constructor attaches the change callbacks and
        /// AffectsRender for this control.
        /// </summary>
        public static readonly DependencyProperty OriginProperty = DependencyProperty.Register("Origin", typeof(Point), typeof(BackgroundImageControl));
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(BackgroundImageControl));
        public static readonly DependencyProperty BackgroundImageProperty = DependencyProperty.Register("BackgroundImage", typeof(BackgroundImage), typeof(BackgroundImageControl));

        public Point Origin
        {
            get { return (Point)GetValue(OriginProperty); }
            set { SetValue(OriginProperty, value); }
        }

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public BackgroundImage BackgroundImage
        {
            get { return (BackgroundImage)GetValue(BackgroundImageProperty); }
            set { SetValue(BackgroundImageProperty, value); }
        }


        static BackgroundImageControl()
        {
            FrameworkPropertyMetadata opMetadata = new FrameworkPropertyMetadata(
                delegate(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
                {
                    BackgroundImageControl bgImageControl = depObj as BackgroundImageControl;
                    if (bgImageControl != null) bgImageControl.UpdateTransforms();
                }
            );
            opMetadata.AffectsRender = true;
            OriginProperty.OverrideMetadata(typeof(BackgroundImageControl), opMetadata);

            FrameworkPropertyMetadata sPropMetadata = new FrameworkPropertyMetadata(
                delegate(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
                {
                    BackgroundImageControl bgImageControl = depObj as BackgroundImageControl;
                    if (bgImageControl != null) bgImageControl.UpdateTransforms();
                }
            );
            sPropMetadata.AffectsRender = true;
            ScaleProperty.OverrideMetadata(typeof(BackgroundImageControl), sPropMetadata);

            FrameworkPropertyMetadata bgPropMetadata = new FrameworkPropertyMetadata(
                delegate(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
                {
                    BackgroundImageControl bgImageControl = depObj as BackgroundImageControl;
                    if (bgImageControl != null)
                    {

                        BackgroundImage backgroundImage = eArgs.OldValue as BackgroundImage;
                        if (backgroundImage != null)
                        {
                            // Unhooking the old image stops its changes from moving this control
                            // after it has been replaced.
                            backgroundImage.PropertyChanged -= bgImageControl._bgImageHandler;
                        }
                        backgroundImage = eArgs.NewValue as BackgroundImage;
                        if (backgroundImage != null)
                        {
                            backgroundImage.PropertyChanged += bgImageControl._bgImageHandler;
                            // The bitmap change runs first, so the source and pixel size are set
                            // before the 'All' change places the image.
                            bgImageControl.BGImagePropertyChanged(backgroundImage, new PropertyChangedEventArgs("BitmapImage"));
                            bgImageControl.BGImagePropertyChanged(backgroundImage, new PropertyChangedEventArgs("All"));
                        }
                        else
                        {
                            // With no background image, the one shown before is removed.
                            bgImageControl._image.Source = null;
                            bgImageControl._image.Visibility = Visibility.Collapsed;
                        }

                    }
                }
            );
            bgPropMetadata.AffectsRender = true;
            BackgroundImageProperty.OverrideMetadata(typeof(BackgroundImageControl), bgPropMetadata);

        }
  
        /// <summary>
        /// Starting values until the first UpdateTransforms with an image set.
        /// </summary>
        private ScaleTransform _trScale = new ScaleTransform(0.1,0.1);
        private TranslateTransform _trTranslate = new TranslateTransform(50,50);

        private TransformGroup _tg;

        /// <summary>
        /// Kept in a field so the same handler instance is added to and removed from each
        /// BackgroundImage.
        /// </summary>
        private PropertyChangedEventHandler _bgImageHandler;
        
        /// <summary>
        /// Set while the control is not visible; 'All' changes then skip the transform update.
        /// </summary>
        private bool _isHidden = false;

        public BackgroundImageControl()
        {
            _tg = new TransformGroup();
            _tg.Children.Add(_trScale);
            _tg.Children.Add(_trTranslate);

            _bgImageHandler = new PropertyChangedEventHandler(BGImagePropertyChanged);

            InitializeComponent();
            
            // Clipping keeps a large or offset image from drawing outside the control.
            this.ClipToBounds = true;
            _image.Visibility = Visibility.Collapsed;
            _image.RenderTransform = _tg;
        }

        private void BGImagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            BackgroundImage bgImage = sender as BackgroundImage;


            if (e.PropertyName == "BitmapImage" && bgImage != null)
            {
                _image.Source = bgImage.BitmapImage;

                if (BackgroundImage.BitmapImage == null) _image.Visibility = Visibility.Collapsed;
                else
                {
                    // Sizing the element to the bitmap's pixel count makes the scale transform
                    // work in image pixels.
                    _image.Width = bgImage.BitmapImage.PixelWidth;
                    _image.Height = bgImage.BitmapImage.PixelHeight;
                    _image.Visibility = Visibility.Visible;
                }
            }
            else if (e.PropertyName == "All" && !_isHidden)
            {
                this.UpdateTransforms();
            }
        }

        private void UpdateTransforms()
        {
            if (BackgroundImage != null)
            {
                // Scale is applied before translation, so an image pixel at x lands at
                // x*BackgroundImage.Scale/Scale plus this offset. With Origin.X 50, OffsetMeterX
                // 0.5 and Scale 10, the image starts at 50 + 500/10 = 100; a BackgroundImage.Scale
                // of 4 then draws it at 0.4 size.
                _trTranslate.X = this.Origin.X + (BackgroundImage.OffsetMeterX * 1000) / this.Scale;
                _trTranslate.Y = this.Origin.Y + (BackgroundImage.OffsetMeterY * 1000) / this.Scale;
                _trScale.ScaleX = BackgroundImage.Scale / this.Scale;
                _trScale.ScaleY = BackgroundImage.Scale / this.Scale;

            }
        }

        private void VisibilityChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becoming visible recomputes the transforms, catching up on any 'All' change skipped
            // while hidden.
            if ((bool)e.NewValue == true)
            {
                _isHidden = false;
                this.UpdateTransforms();
            }
            else
            {
                _isHidden = true;
            }
        }


    }

}
