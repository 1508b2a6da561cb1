using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace FennoVex.resolutions
{
    /// <summary>
    /// A SourceResolutionsList is a list of SourceResolutions.
    /// The key difference to a standard list is the addSourceResolution()
    /// method. It adds a  PropertyChangedEventListener to the source resolution being added.
    /// This listener than fires our own event when the property has changed. This is
    /// neccessary because all these resolutions need to be observed 
    /// and pass on to all registed listeners.
    /// </summary>
    public class SourceResolutionsList : ObservableCollection<SourceResolution>
    {
        /// <summary>
        /// PropertyChange events dispatched by this list.
        /// </summary>
        public event SourceResolutionPropertyChangedEventHandler ResolutionPropertyChanged;

        /// <summary>
        /// delegate for our own notify mechanism for informing the list about a property
        /// change of a contained source resolution.
        /// </summary>
        public delegate void SourceResolutionPropertyChangedEventHandler(Object sender, EventArgs e);

        /// <summary>
        /// Handler method for being informed about property change events of
        /// contained source resolutions.
        /// </summary>
        private PropertyChangedEventHandler resolutionChangedHandler;

        /// <summary>
        /// constructor.
        /// </summary>
        public SourceResolutionsList()
        {
            // One handler instance is kept so that the same delegate can be unsubscribed in
            // RemoveSourceResolution.
            resolutionChangedHandler = new PropertyChangedEventHandler(ResolutionInListPropertyChanged);
        }

        /// <summary>
        /// adds a source resolution to the list and observes all notify events..
        /// </summary>
        /// <param name="sr">source resolution to add to list</param>
        public void AddSourceResolution(SourceResolution sr)
        {
            // The handler is attached before adding, so changes are forwarded from the moment the
            // item is in the list.
            sr.PropertyChanged += resolutionChangedHandler;
            // Items added through Add or Insert directly bypass this and their changes are not
            // forwarded.
            this.Add(sr);            
        }

        public void RemoveSourceResolution(SourceResolution sr)
        {
            // Unsubscribing stops the list from forwarding changes of a resolution it no longer
            // holds.
            sr.PropertyChanged -= resolutionChangedHandler;
            this.Remove(sr);            
        }

        public void AddUniversalResolutions640()
        {
        }

        /// <summary>
        /// Is called when ResolutionInListChanged occured.
        /// Calls the method notifyResolutionChanged to dispatch events to all
        /// registered observers
        /// </summary>
        private void ResolutionInListPropertyChanged(Object sender, PropertyChangedEventArgs eArgs) { NotifyResolutionChanged(); }

        /// <summary>
        /// Observers hear the eventhandler registered at ResolutionChanged for
        /// this source resolution and are then informed about the changed event.
        /// </summary>
        public void NotifyResolutionChanged() { 
            // Every property change of any contained resolution raises this one event with plain
            // EventArgs, without saying which resolution or property changed.
            if (ResolutionPropertyChanged != null) { 
            	ResolutionPropertyChanged(this, new EventArgs());
			} 
        }
    }
}
