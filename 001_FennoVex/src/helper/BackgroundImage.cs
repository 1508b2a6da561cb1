/*
 * Holds a background image with its physical size and offset, and keeps related values consistent.
 * DimensionConstraint chooses which of scale, width or height is the source; UpdateDimensions
 * derives the other two from it and the bitmap's pixel size. OffsetConstrainPixel chooses whether
 * the pixel or the meter offset is the source; UpdateOffsets converts between them with the scale.
 * Both update methods raise change notifications for bound controls. WriteXML stores only the
 * source values, and CreateFromXML reads them back and recomputes the rest.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using FennoVex.enums;
using System.IO;

namespace FennoVex.helper
{
    public class BackgroundImage : INotifyPropertyChanged
    {

        private bool _visible = true;

        private string _fileName = null;
        private string _filePath = null;
        private BitmapImage _bmpImage = null;

        /// <summary>
        /// Decides which of _scale, _width and _height is the source value when dimensions are
        /// recomputed.
        /// </summary>
        private DimensionConstraint _dimConstr = DimensionConstraint.Scale;
        /// <summary>
        /// Scale is units per 1000 pixels: with the default of 10, a 2000-pixel-wide image is 20
        /// wide.
        /// </summary>
        private double _scale = 10.0;
        private double _width = 0.0;
        private double _height = 0.0;

        /// <summary>
        /// When true, _offPixel is the source and _offMeter is derived; when false, the reverse.
        /// </summary>
        private bool _offsetConstrainPixel = false;
        private Vector _offPixel = new Vector(0, 0);
        private Vector _offMeter = new Vector(0, 0);

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    this.NotifyPropertyChanged("Visible");
                }
            }
        }

        public string FileName
        {
            get { return _fileName; }
        }
        public string FilePath
        {
            get { return _filePath; }
            set
            {
                // The path is ignored if it is unchanged or the file does not exist.
                if (_filePath != value && File.Exists(value))
                {
                    try
                    {
                        // The bitmap is built before any field changes, so if its constructor
                        // throws, the catch leaves the previous image and path in place.
                        BitmapImage bmpImg = new BitmapImage(new Uri(value));
                        _filePath = value;
                        _fileName = Path.GetFileName(value);
                        BitmapImage = bmpImg;
                        this.NotifyPropertyChanged("FilePath");
                        this.NotifyPropertyChanged("FileName");
                        this.UpdateDimensions();
                    }
                    catch (Exception) { }
                }
            }
        }
        public BitmapImage BitmapImage
        {
            get
            {
                return _bmpImage;
            }
            set
            {
                _bmpImage = value;
                this.NotifyPropertyChanged("BitmapImage");
            }
        }
        /// <summary>
        /// Switching the constraint recomputes right away, so the current values of the newly
        /// chosen quantity become the source.
        /// </summary>
        public DimensionConstraint DimensionConstraint
        {
            get { return _dimConstr; }
            set
            {
                if (_dimConstr != value)
                {
                    _dimConstr = value;
                    this.NotifyPropertyChanged("DimensionConstraint");
                    this.UpdateDimensions();
                }
            }
        }
        /// <summary>
        /// A value set here is kept only while DimensionConstraint is Scale; otherwise
        /// UpdateDimensions recomputes it from width or height. Width and Height follow the same
        /// rule.
        /// </summary>
        public double Scale
        {
            get { return _scale; }
            set
            {
                if (_scale != value)
                {
                    _scale = value;
                    this.UpdateDimensions();
                }
            }
        }
        public double Width
        {
            get { return _width; }
            set
            {
                if (_width != value)
                {
                    _width = value;
                    this.UpdateDimensions();
                }
            }
        }
        public double Height
        {
            get { return _height; }
            set
            {
                if (_height != value)
                {
                    _height = value;
                    this.UpdateDimensions();
                }
            }
        }
        public bool OffsetConstrainPixel
        {
            get { return _offsetConstrainPixel; }
            set
            {
                if (_offsetConstrainPixel != value)
                {
                    _offsetConstrainPixel = value;
                    this.NotifyPropertyChanged("OffsetConstrainPixel");
                }
            }
        }
        public double OffsetPixelX
        {
            get { return _offPixel.X; }
            set
            {
                if (_offPixel.X != value)
                {
                    _offPixel.X = value;
                    this.UpdateOffsets();
                }
            }
        }
        public double OffsetPixelY
        {
            get { return _offPixel.Y; }
            set
            {
                if (_offPixel.Y != value)
                {
                    _offPixel.Y = value;
                    this.UpdateOffsets();
                }
            }
        }
        public double OffsetMeterX
        {
            get { return _offMeter.X; }
            set
            {
                if (_offMeter.X != value)
                {
                    _offMeter.X = value;
                    this.UpdateOffsets();
                }
            }
        }
        public double OffsetMeterY
        {
            get { return _offMeter.Y; }
            set
            {
                if (_offMeter.Y != value)
                {
                    _offMeter.Y = value;
                    this.UpdateOffsets();
                }
            }
        }

        private void UpdateDimensions()
        {
          
            // inverse update of dimensions
            // With no image loaded there is no pixel size to derive from, so only the value
            // just set is kept until FilePath loads one and calls this again.
            if (_bmpImage != null)
            {
                switch (_dimConstr)
                {
                    case DimensionConstraint.Scale:
                        // With 2000 by 1000 pixels and scale 10, this gives width 20 and height
                        // 10.
                        _width = _bmpImage.PixelWidth * _scale / 1000.0;
                        _height = _bmpImage.PixelHeight * _scale / 1000.0;
                        break;
                    case DimensionConstraint.Width:
                        // With width 30 on a 2000 by 1000 image, scale becomes 15 and height
                        // becomes 15, keeping the aspect ratio.
                        _scale = _width * 1000.0 / _bmpImage.PixelWidth;
                        _height = _bmpImage.PixelHeight * _width / _bmpImage.PixelWidth;
                        break;
                    case DimensionConstraint.Height:
                        // This mirrors the Width case: scale and width are derived from height and
                        // the pixel height.
                        _scale = _height * 1000.0 / _bmpImage.PixelHeight;
                        _width = _bmpImage.PixelWidth * _height / _bmpImage.PixelHeight;
                        break;
                }
            }


            // update everything in GUI
            this.NotifyPropertyChanged("Scale");
            this.NotifyPropertyChanged("Width");
            this.NotifyPropertyChanged("Height");

            // Offsets depend on the scale, so they are recomputed after every change to
            // dimensions.
            this.UpdateOffsets();
        }

        private void UpdateOffsets()
        {
            if (_offsetConstrainPixel)
            {
                // With pixel offset 500 and scale 10, the meter offset becomes 5.
                _offMeter = _offPixel * (_scale / 1000.0);
            }
            else
            {
                // This is the inverse conversion: meter offset 5 at scale 10 becomes 500 pixels.
                _offPixel = _offMeter * 1000.0 / _scale;
            }
            // update everything in GUI
            this.NotifyPropertyChanged("OffsetPixelX");
            this.NotifyPropertyChanged("OffsetPixelY");
            this.NotifyPropertyChanged("OffsetMeterX");
            this.NotifyPropertyChanged("OffsetMeterY");

            this.NotifyPropertyChanged("All");
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion INotifyPropertyChanged Members

        public void WriteXML(XmlWriter writer)
        {
            writer.WriteStartElement("BackgroundImage");

            writer.WriteAttributeString("Visible", XmlConvert.ToString(_visible));
            writer.WriteAttributeString("File", _filePath);
            // Only the value of the active constraint is written; CreateFromXML reads it back and
            // UpdateDimensions derives the other two.
            switch(_dimConstr)
            {
                case DimensionConstraint.Scale:
                    writer.WriteAttributeString("Scale", XmlConvert.ToString(_scale));
                    break;
                case DimensionConstraint.Width:
                    writer.WriteAttributeString("Width", XmlConvert.ToString(_width));
                    break;
                case DimensionConstraint.Height:
                    writer.WriteAttributeString("Height", XmlConvert.ToString(_height));
                    break;
            }

            // The Offset child element stores only the source offset, and its Unit attribute
            // records which one it is.
            writer.WriteStartElement("Offset");
            if (_offsetConstrainPixel)
            {
                writer.WriteAttributeString("Unit", "Pixel");
                writer.WriteAttributeString("X", XmlConvert.ToString(_offPixel.X));
                writer.WriteAttributeString("Y", XmlConvert.ToString(_offPixel.Y));
            }
            else
            {
                writer.WriteAttributeString("Unit", "Meter");
                writer.WriteAttributeString("X", XmlConvert.ToString(_offMeter.X));
                writer.WriteAttributeString("Y", XmlConvert.ToString(_offMeter.Y));
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader to be on the BackgroundImage element, since attributes are read from
        /// the current node. The stored absolute path is tried first; then a file with the same
        /// name in patchFileDir. If neither exists, the default object is returned without moving
        /// the reader. If the next element is not Offset, the method returns null.
        /// </summary>
        public static BackgroundImage CreateFromXML(XmlTextReader reader, string patchFileDir)
        {
            // Create new object
            BackgroundImage back = new BackgroundImage();

            // extract path to image

            if (File.Exists(reader["File"]))
            {
                // Assigning through the property loads the bitmap and runs UpdateDimensions with
                // default values. The final UpdateDimensions corrects this once the stored values
                // are read.
                back.FilePath = reader["File"];
            }
            else
            {
                string file = patchFileDir + Path.DirectorySeparatorChar + Path.GetFileName(reader["File"]);
                if (File.Exists(file))
                    back.FilePath = file;
            }

            // if corresponding image is not at that path, there is nothing more to read ==> return the empty object
            if (back._filePath == null)
                return back;

            // Loaded values are written to the fields rather than through the properties, so no
            // recalculation runs on a half-read state. The single UpdateDimensions call at the end
            // covers them all.
            back._visible = XmlConvert.ToBoolean(reader["Visible"]);

            if (reader["Scale"] != null)
            {
                back._dimConstr = DimensionConstraint.Scale;
                back._scale = XmlConvert.ToDouble(reader["Scale"]);
            }
            else if (reader["Width"] != null)
            {
                back._dimConstr = DimensionConstraint.Width;
                back._width = XmlConvert.ToDouble(reader["Width"]);
            }
            else if (reader["Height"] != null)
            {
                back._dimConstr = DimensionConstraint.Height;
                back._height = XmlConvert.ToDouble(reader["Height"]);
            }

            //check for next element
            do
            {
                // The reader skips whitespace and any other nodes until the next element start,
                // which is expected to be Offset.
                reader.Read();

            } while (reader.NodeType != XmlNodeType.Element);

            // check if it is an offset node...if not return null
            if (reader.LocalName != "Offset")
                return null;

            // store the offset
            if (reader["Unit"] == "Pixel")
            {
                // A Unit of "Pixel" selects the pixel offset as the source. Any other value, or
                // none, is read as meters.
                back._offsetConstrainPixel = true;
                back._offPixel.X = XmlConvert.ToDouble(reader["X"]);
                back._offPixel.Y = XmlConvert.ToDouble(reader["Y"]);
            }
            else
            {
                back._offMeter.X = XmlConvert.ToDouble(reader["X"]);
                back._offMeter.Y = XmlConvert.ToDouble(reader["Y"]);
            }

            // The reader advances until it reaches an end element or a node named BackgroundImage.
            do
            {
                reader.Read();
            } while (reader.NodeType != XmlNodeType.EndElement && reader.LocalName != "BackgroundImage");

            // Derives the non-stored dimensions and the other offset from the values just read,
            // then notifies bound controls.
            back.UpdateDimensions();

            return back;
        }
    }
}
