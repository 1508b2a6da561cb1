/*
 * Holds the state shared by source resolutions (name, pixel size, offset, color, visibility and
 * selection) and reports changes through two events. The OffsetX, OffsetY and Color setters first
 * raise UndoablePropertyChanged with the old and new value, then store the value, then raise
 * PropertyChanged. IsVisible and IsSelected raise only PropertyChanged, so a listener of the undo
 * event never sees those two change. Subclasses supply the scales, total offsets and Copy, and
 * must set _name and _resolution themselves because those properties have no setters.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using FennoVex.helper;

namespace FennoVex.resolutions
{
    /// <summary>
    /// Base of the source resolutions: a named pixel size placed on the drawing by an offset and
    /// a per-pixel scale.
    /// </summary>
    public abstract class AbstractSourceResolution : INotifyPropertyChanged
    {
        /// <summary>
        /// Told before a property changes, with its old and new value.
        /// </summary>
        public delegate void UndoablePropertyChangedHandler(Object sender, UndoablePropertyChangedEventArgs eArgs);

        /// <summary>
        /// Raised while the field still holds the old value; the event arguments carry both the old
        /// and the new value.
        /// </summary>
        public event UndoablePropertyChangedHandler UndoablePropertyChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        protected string _name;
        protected System.Drawing.Size _resolution;
        protected double _offsetX = 0.0;
        protected double _offsetY = 0.0;
        protected Color _color = Colors.White;
        protected bool _visible = true;
        private bool _selected = false;

        public string Name
        {
            get { return _name; }
        }

        public System.Drawing.Size Resolution
        {
            get { return _resolution; }
        }

        public double OffsetX
        {
            get { return _offsetX; }
            set
            {
                // There is no equality check, so assigning the current value still raises both
                // events.
                NotifyUndoablePropertyChanged("OffsetX", _offsetX, value);
                _offsetX = value;
                NotifyPropertyChanged("OffsetX");
            }
        }

        public double OffsetY
        {
            get { return _offsetY; }
            set
            {
                NotifyUndoablePropertyChanged("OffsetY", _offsetY, value);
                _offsetY = value;
                NotifyPropertyChanged("OffsetY");
            }
        }

        public Color Color
        {
            get { return _color; }
            set
            {
                NotifyUndoablePropertyChanged("Color", _color, value);
                _color = value;
                NotifyPropertyChanged("Color");
            }
        }

        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                NotifyPropertyChanged("IsVisible");
            }
        }

        public bool IsSelected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public abstract double ScaleX { get; set; }
        public abstract double ScaleY { get; set; }
        public abstract double TotalOffsetX { get; }
        public abstract double TotalOffsetY { get; }

        public abstract AbstractSourceResolution Copy();

        protected void NotifyPropertyChanged(string propName)
        {
            // Handlers run synchronously on the setter's thread, after the field has already been
            // updated.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        protected void NotifyUndoablePropertyChanged(string propName, object oldValue, object newValue)
        {
            if (UndoablePropertyChanged != null)
                UndoablePropertyChanged(this, new UndoablePropertyChangedEventArgs(propName, oldValue, newValue));
        }

        /// <summary>
        /// The name, as the resolution list shows it.
        /// </summary>
        public override string ToString()
        {
            // Gives null when a subclass never set _name.
            return _name;
        }
    }
}
