/*
 * Keeps the layers in a collection that gives each layer created through NewLayer the next free
 * ID. It subscribes one shared handler to each layer's PropertyChanged on Add and unsubscribes it
 * on Remove and Clear. It raises LayerStatusChanged when a layer's IsVisible or IsLocked changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FennoVex.elements
{
  public class Layers : ObservableCollection<Layer>
  {
    public class LayerStatusArgs : EventArgs
    {
      // private fields

      private Layer mLayer;
      public Layer Layer
      {
        get { return mLayer; }
      }

      public LayerStatusArgs(Layer ly)
      {
        mLayer = ly;
      }
    }

    public delegate void LayerStatusChangedEventHandler(object sender, LayerStatusArgs lva);
    public event LayerStatusChangedEventHandler LayerStatusChanged;


    private int _nextFreeLayerID = 0;
    private PropertyChangedEventHandler layerChangedHandler;

    public Layers()
    {
      layerChangedHandler = new PropertyChangedEventHandler(LayerPropertyChanged);
    }

    /// <summary>
    /// The display name counts from one while IDs count from zero, so the first layer gets ID 0 and
    /// the name "Layer 1".
    /// </summary>
    public Layer NewLayer()
    {
      Layer l = new Layer(_nextFreeLayerID, "Layer " + (_nextFreeLayerID + 1).ToString());
      Add(l);
      return l;
    }

    /// <summary>
    /// Recomputes the next ID as the highest ID plus one after adding, so adding layers with IDs 0
    /// and 4 makes the next one 5. Hides the base method, so it runs only when called through a
    /// Layers reference.
    /// </summary>
    public new void Add(Layer ly)
    {
      base.Add(ly);

      //if we add a Layer with "old" ID, we need to step it
      _nextFreeLayerID = this.Max(l => l.ID) + 1;

      //subscribe to PropertyChanged
      ly.PropertyChanged += layerChangedHandler;
    }

    public new void Remove(Layer ly)
    {
      //unsubscribe from PropertyChanged
      ly.PropertyChanged -= layerChangedHandler;

      base.Remove(ly);
    }

    public new void Clear()
    {
      foreach (Layer l in this)
      {
        //unsibscribe from PropertyChanged
        l.PropertyChanged -= layerChangedHandler;
      }

      base.Clear();
    }

    /// <summary>
    /// First throws InvalidOperationException when no layer has the given ID.
    /// </summary>
    public Layer GetLayerByID(int id)
    {
      return this.First(ly => ly.ID == id);
    }

    public void Reset()
    {
      _nextFreeLayerID = 0;
      Clear();
    }

    private void LayerPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //we only want to add/remove visuals at this point
      if (e.PropertyName == "IsVisible" || e.PropertyName == "IsLocked")
      {
        NotifyLayerStatusChanged();
      }
    }

    /// <summary>
    /// The arguments carry a null Layer, so handlers cannot learn which layer changed.
    /// </summary>
    private void NotifyLayerStatusChanged()
    {
      if (LayerStatusChanged != null)
      {
        LayerStatusChanged(this, new LayerStatusArgs(null));
      }
    }

  }
}
