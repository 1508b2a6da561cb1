/*
 * A named drawing layer that keeps an id and visibility and lock flags, and saves and restores
 * itself as one Layer XML element. Name, IsVisible and IsLocked raise PropertyChanged; ID does
 * not. writeXML writes all four values as attributes, and CreateFromXML reads them back from a
 * reader positioned on that element, with Visible and Locked optional.
 */
using System;
using ZensaTra.Patch;
using System.ComponentModel;
using System.Xml;
using System.Windows;

namespace FennoVex.elements
{
    public class Layer : INotifyPropertyChanged
    {
        #region public Properties
        private string _Name = "";
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }

        private int _ID = 0;
        /// <summary>
        /// Unlike the other properties, changing the ID raises no change notification.
        /// </summary>
        public int ID
        {
            get { return _ID; }
            set
            {
                _ID = value;
            }
        }

        private bool _visible = true;
        public bool IsVisible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                NotifyPropertyChanged("IsVisible");
            }
        }

        private bool _locked = false;
        public bool IsLocked
        {
            get { return _locked; }
            set
            {
                _locked = value;
                NotifyPropertyChanged("IsLocked");
            }
        }
        #endregion

        #region Constructor
        internal Layer(int id, string name)
        {
            _ID = id;
            _Name = name;
        }
        #endregion

        #region PropertyChangedEventMechanism
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion

        #region XML-Writer / reader
        /// <summary>
        /// Writes booleans through XmlConvert as "true" or "false", the form CreateFromXML reads
        /// back with XmlConvert.ToBoolean.
        /// </summary>
        public void writeXML(XmlTextWriter writer)
        {
            writer.WriteStartElement("Layer");

            writer.WriteAttributeString("Name", _Name);
            writer.WriteAttributeString("ID", XmlConvert.ToString(_ID));
            
            writer.WriteAttributeString("Locked", XmlConvert.ToString(_locked));
            writer.WriteAttributeString("Visible", XmlConvert.ToString(_visible));

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns null when the reader is not on a Layer element, or when ID is missing or not an
        /// integer or a flag is not a valid boolean, because the exception is swallowed. For
        /// example, Name="A" ID="2" with no flags gives a visible, unlocked layer; a missing Name
        /// gives a null name.
        /// </summary>
        public static Layer CreateFromXML(XmlTextReader reader)
        {
            try
            {
                if (reader.LocalName == "Layer")
                {
                    String name = reader.GetAttribute("Name");
                    int id = XmlConvert.ToInt32(reader.GetAttribute("ID"));

                    Layer l = new Layer(id, name);

                    ////// optional
                    if (reader.GetAttribute("Visible") != null) l._visible = XmlConvert.ToBoolean(reader.GetAttribute("Visible"));
                    if (reader.GetAttribute("Locked") != null) l._locked = XmlConvert.ToBoolean(reader.GetAttribute("Locked"));

                    return l;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        #endregion
    }
}
