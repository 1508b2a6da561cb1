using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

using FennoVex.elements;
using ZensaTra.Patch;
using ZensaTra.Network;
using ZensaTra.Network.ArtNet;

namespace FennoVex
{
  public class PatchTestModel
    : INotifyPropertyChanged
  {
    #region constants
    /// <summary>
    /// Number of sender cycles a universe stays "recent" after its last live frame; while its age
    /// counts down from 10 to 1 it is sent a clear frame each cycle.
    /// </summary>
    const int AGING_TIME = 10;
    /// <summary>
    /// Every per-universe array is indexed by universe number, so it holds universes 0 to
    /// Constants.MAX_UNIVERSE.
    /// </summary>
    const int UNIVERSES_MAX = Constants.MAX_UNIVERSE + 1;
    #endregion

    #region fields
    ArtNet _anet;
    System.Threading.Thread _thSender;
    PixelPatchModel _model;
    PixelPatchController _controller;
    int[] _universesAge;
    int[] _universesInPatch;

    #region bar test
    //cached data for static bar
    bool[] _universeUsedBar;
    /// <summary>
    /// Each inner buffer holds 513 bytes, with DMX channels addressed as Universe/Channel straight
    /// from the patch.
    /// </summary>
    byte[][] _dataBarBuffer;

    //settings for bar
    double _barHorStart = -3.0;
    double _barHorSize = 100.0;
    double _barVerStart = -3.0;
    double _barVerSize = 100.0;
    Color _barHorCol = Colors.Black;
    byte _barHorMonochrome = 0;
    Color _barVerCol = Colors.Black;
    byte _barVerMonochrome = 0;
    #endregion
    #region selection test
    //cached data for selection
    bool[] _universeUsedSelection;
    byte[][] _dataSelectionBuffer;

    //settings for selection
    Color _selectionCol = Colors.Black;
    byte _selectionMonochrome = 0;

    //buffer for sending
    byte[][] _dataSendBuffer;
    #endregion

    NetIF _selectedNIF = null;
    bool _active = false;
    bool _running = false;
    #endregion


    #region properties
    public double HorizontalBarStart
    {
      get
      {
        return _barHorStart;
      }
      set
      {
        _barHorStart = value;
        BarPropertyChanged();

        NotifyPropertyChanged("HorizontalBarStart");
      }
    }
    public double HorizontalBarSize
    {
      get
      {
        return _barHorSize;
      }
      set
      {
        _barHorSize = value;
        BarPropertyChanged();

        NotifyPropertyChanged("HorizontalBarSize");
      }
    }
    public double VerticalBarStart
    {
      get
      {
        return _barVerStart;
      }
      set
      {
        _barVerStart = value;
        BarPropertyChanged();

        NotifyPropertyChanged("VerticalBarStart");
      }
    }
    public double VerticalBarSize
    {
      get
      {
        return _barVerSize;
      }
      set
      {
        _barVerSize = value;
        BarPropertyChanged();

        NotifyPropertyChanged("VerticalBarSize");
      }
    }

    public Color HorizontalBarColor
    {
      get
      {
        return _barHorCol;
      }
      set
      {
        _barHorCol = value;
        _barHorMonochrome = RGBToMonochrome(value);
        BarPropertyChanged();

        NotifyPropertyChanged("HorizontalBarColor");
      }
    }

    public Color VerticalBarColor
    {
      get
      {
        return _barVerCol;
      }
      set
      {
        _barVerCol = value;
        _barVerMonochrome = RGBToMonochrome(value);
        BarPropertyChanged();

        NotifyPropertyChanged("VerticalBarColor");
      }
    }

    public Color SelectionColor
    {
      get
      {
        return _selectionCol;
      }
      set
      {
        _selectionCol = value;
        _selectionMonochrome = RGBToMonochrome(value);
        if (_running)
          UpdateSelectionData();

        NotifyPropertyChanged("SelectionColor");
      }
    }
    public bool IsActive
    {
      get
      {
        return _active;
      }
      set
      {
        // Testing starts only when a network interface is selected; any other value, including
        // true with no interface, stops testing and leaves IsActive false.
        if (value && _model.SelectedNetworkInterface != null)
        {
          _selectedNIF = _model.SelectedNetworkInterface;
          // A test already running is stopped first, so its connection, thread and handlers do
          // not stay behind. StartTesting reads _selectedNIF to open the ArtNet connection, so
          // the field is set first.
          if (_active) StopTesting();
          StartTesting();
          _active = true;
        }
        else
        {
          _selectedNIF = null;
          StopTesting();
          _active = false;
        }
        NotifyPropertyChanged("IsActive");
      }
    }

    public bool Running
    {
      get
      {
        return _running;
      }
      set
      {
        _running = value;
        NotifyPropertyChanged("Running");
      }
    }

    #endregion properties

    /// <summary>
    /// Setting the three colour properties here also fills the monochrome values;
    /// BarPropertyChanged and UpdateSelectionData do nothing yet because _running is still false.
    /// </summary>
    internal PatchTestModel(PixelPatchController controller)
    {
      _controller = controller;

      _model = controller.Model;

      //setup data buffers (index in array is number of universe)
      _universeUsedBar = new bool[UNIVERSES_MAX];
      _universeUsedSelection = new bool[UNIVERSES_MAX];
      _dataBarBuffer = new byte[UNIVERSES_MAX][];
      _dataSendBuffer = new byte[UNIVERSES_MAX][];
      _dataSelectionBuffer = new byte[UNIVERSES_MAX][];

      for (int i = 0; i < UNIVERSES_MAX; i++)
      {
        _dataBarBuffer[i] = new byte[513];
        _dataSendBuffer[i] = new byte[513];
        _dataSelectionBuffer[i] = new byte[513];
      }

      //setup age for universes, so we know what we have to update for interference test
      _universesAge = new int[UNIVERSES_MAX];

      HorizontalBarColor = INIT_BARCOLOR_HOR;
      VerticalBarColor = INIT_BARCOLOR_VER;
      SelectionColor = INIT_SELECTION_COLOR;

    }

    bool StartTesting()
    {
      // The ArtNet connection is created before the sender thread starts; SenderLoop exits as soon
      // as _anet is null.
      _anet = new ArtNet(_selectedNIF, true, UNIVERSES_MAX);

      //attach eventhandler for notification of changes in patch
      _controller.SelectionChanged += SelectionChangedHandler;
      _controller.VisualsNeedUpdate += VisualsUpdatedHandler;
      _model.SelectionMoved += SelectionMovedHandler;

      // _universesInPatch must be filled before the sender thread runs; both SenderLoop and
      // MergeBarAndSelection iterate it.
      UpdateUniverseInPatch();

      var thr = new System.Threading.Thread(SenderLoop);
      thr.Name = "PP: Patch Test Sender";
      _thSender = thr;
      // Running is set before Start so the loop condition holds on its first check.
      Running = true;
      // The buffers are first built here, on the thread whose handlers rebuild them later, so the
      // sender thread only reads them.
      UpdateStaticBarData();
      UpdateSelectionData();
      thr.Start();

      return true;
    }

    public void StopTesting()
    {
      //remove notification-connections
      _controller.SelectionChanged -= SelectionChangedHandler;
      _controller.VisualsNeedUpdate -= VisualsUpdatedHandler;
      _model.SelectionMoved -= SelectionMovedHandler;

      //stop running threads
      if (Running)
      {
        Running = false;
      }
      if (_thSender != null)
      {
        _thSender.Join();
        _thSender = null;
      }

      //close ArtNet-Connection
      if (_anet != null)
      {
        _anet.Close();
        _anet = null;
      }
    }

    void SenderLoop()
    {
      // One cycle every 40 ms gives about 25 frames per second, not counting send time.
      while (_running && _anet != null)
      {
        //clean the age of neighbour data
        for (int i = 0; i < _universesAge.Length; i++)
        {
          if (_universesAge[i] > 0)
            _universesAge[i]--;
        }

        //send data
        foreach (int univ in _universesInPatch)
        {
          _anet.SendArtDMX((uint)univ, _dataSendBuffer[univ]);
          _universesAge[univ] = AGING_TIME;
        }

        //send clear-frame, when neighbour data gets too old
        //so the interference on other devices is not so high
        for (int i = 0; i < _universesAge.Length; i++)
        {
          if (_universesAge[i] > 0 && _universesAge[i] < AGING_TIME)
            _anet.SendArtDMX((uint)i, DATA_CLEAR);
        }

        System.Threading.Thread.Sleep(40);
      }
    }

    void UpdateUniverseInPatch()
    {
      _universesInPatch = _model.GetUsedUniverses();
    }

    #region static bar data
    /// <summary>
    /// Bars are rebuilt only from unselected components; selected components get their bar colours
    /// in UpdateSelectionData, which can shift them by the move vector.
    /// </summary>
    void UpdateStaticBarData()
    {
      if (_running)
      {
        // Simply go through all components and build a list of all LEDs
        // which fall within the two (horizontal/vertical) bars. Combine
        // the bar colors for a new LED if more than one hit by another 
        // bar.

        List<Element> lBarElements = new List<Element>();

        foreach (ElementComponent ec in _model.Components)
        {
          if (!ec.Selected)
          {
            foreach (var el in ec.Elements)
            {
              if (IntersectsBar(el) && el.AddressState == Element.AddressStates.Valid)
              {
                lBarElements.Add(el);
              }
            }
          }
        }

        //clear old data, that is inside the patch
        for (int i = 0; i < UNIVERSES_MAX; i++)
        {
          // Both buffers are wiped fully before rebuilding, so an LED that left a bar goes dark
          // rather than keeping its old value.
          Array.Clear(_dataBarBuffer[i], 0, _dataBarBuffer[i].Length);
        }
        for (int i = 0; i < _universeUsedBar.Length; i++)
          _universeUsedBar[i] = false;

        //calculate the new data
        UpdateBarData(lBarElements, _dataBarBuffer, new Vector(0, 0));

        //merge selection data in this buffer
        MergeBarAndSelection();
      }
    }

    /// <summary>
    /// Channels are combined with Math.Max per byte, so where both bars hit one LED each colour
    /// component takes the brighter value; red (255,0,0) over blue (0,0,255) gives (255,0,255).
    /// </summary>
    void UpdateBarData(List<Element> elements, byte[][] dataBuffer, Vector vec)
    {
      // Now look, which of the LEDs are within the two bars 
      // and build a list of PatchedLeds

      List<PatchedLED> lLeds = new List<PatchedLED>();

      foreach (var el in elements)
      {
        AddLEDsWithinBar(el, lLeds, vec);
      }

      // and then insert into data

      foreach (PatchedLED l in lLeds)
      {
        if ((l.Bar & Bars.Horizontal) == Bars.Horizontal)
        {
          // RGB and BGR write the same R,G,B order to Channel..Channel+2; any other type takes one
          // monochrome byte.
          if (l.Type == LEDType.RGB || l.Type == LEDType.BGR)
          {
            dataBuffer[l.Universe][l.Channel] = Math.Max(_barHorCol.R, dataBuffer[l.Universe][l.Channel]);
            dataBuffer[l.Universe][l.Channel + 1] = Math.Max(_barHorCol.G, dataBuffer[l.Universe][l.Channel + 1]);
            dataBuffer[l.Universe][l.Channel + 2] = Math.Max(_barHorCol.B, dataBuffer[l.Universe][l.Channel + 2]);
          }
          else
          {
            dataBuffer[l.Universe][l.Channel] = Math.Max(_barHorMonochrome, dataBuffer[l.Universe][l.Channel]);
          }
        }

        if ((l.Bar & Bars.Vertical) == Bars.Vertical)
        {
          if (l.Type == LEDType.RGB || l.Type == LEDType.BGR)
          {
            dataBuffer[l.Universe][l.Channel] = Math.Max(_barVerCol.R, dataBuffer[l.Universe][l.Channel]);
            dataBuffer[l.Universe][l.Channel + 1] = Math.Max(_barVerCol.G, dataBuffer[l.Universe][l.Channel + 1]);
            dataBuffer[l.Universe][l.Channel + 2] = Math.Max(_barVerCol.B, dataBuffer[l.Universe][l.Channel + 2]);
          }
          else
          {
            dataBuffer[l.Universe][l.Channel] = Math.Max(_barVerMonochrome, dataBuffer[l.Universe][l.Channel]);
          }
        }

        _universeUsedBar[l.Universe] = true;
      }
    }

    void AddLEDsWithinBar(Element el, List<PatchedLED> lLeds, Vector vec)
    {
      ElementDefinition ed = _model.GetElementDefinition(el.ElementType);

      foreach (var grabLed in ed.GrabbingLEDs)
      {
        Point ptReal = new Point(0, 0);
        // A rotated element rotates each LED offset about the anchor by Rotation degrees; e.g.
        // offset (10,0) at 90 degrees becomes (0,10) before the element position and vector are
        // added.
        if (el.Rotation != 0.0)
        {
          //Element is rotated counterclockwise in view
          Point pt = grabLed.Position - ed.AnchorDisplacement;
          double r = Math.Sqrt(pt.X * pt.X + pt.Y * pt.Y);
          double a = Math.Atan2(pt.Y, pt.X) + Math.PI * el.Rotation / 180.0;

          // Atan2 gives -pi..pi, so one subtraction is enough for rotations up to 180 degrees; Cos
          // and Sin accept any angle.
          if (a > 2 * Math.PI)
            a -= 2 * Math.PI;

          // Transform to real and apply test vector

          ptReal = el.Position + vec + new Vector(r * Math.Cos(a), r * Math.Sin(a));
        }
        else
        {
          // Transform to real and apply test vector

          ptReal = el.Position + vec + (Vector)grabLed.Position - el.AnchorDisplacement;
        }

        Bars eb = IsPointWithinBars(ptReal);

        if (eb != Bars.None)
        {
          // Universe and channel are the element's base plus the LED's own offsets within its
          // definition.
          int univ = el.Universe + grabLed.Universe;
          int chan = el.StartAddress + grabLed.Channel;

          lLeds.Add(new PatchedLED(ed.LEDType, univ, chan, eb));
        }
      }
    }

    Bars IsPointWithinBars(Point ptReal)
    {
      // Check, whether Led is in horizontal and/or vertical bar

      Bars b = Bars.None;
      // Both bar edges are inclusive; a point exactly at start or start+size counts as inside.
      if (ptReal.X >= _barVerStart && ptReal.X <= _barVerStart + _barVerSize)
        b |= Bars.Vertical;
      if (ptReal.Y >= _barHorStart && ptReal.Y <= _barHorStart + _barHorSize)
        b |= Bars.Horizontal;

      return b;
    }
    #endregion
    #region selection data
    void UpdateSelectionData()
    {
      UpdateSelectionData(new Vector(0, 0));
    }

    /// <summary>
    /// vec is the pending drag offset of the selection, so selected elements are tested against the
    /// bars where they are being moved, not where they sit.
    /// </summary>
    void UpdateSelectionData(Vector vec)
    {
      // buffer from last changes shall be deleted

      //clear old data
      for (int i = 0; i < _universeUsedSelection.Length; i++)
        _universeUsedSelection[i] = false;
      for (int i = 0; i < UNIVERSES_MAX; i++)
      {
        Array.Clear(_dataSelectionBuffer[i], 0, _dataSelectionBuffer[i].Length);
      }


      List<Element> lBarElements = new List<Element>();

      // Mark all selected elements as inside (black or test color),
      // remaining LEDs of all elements shall be off
      // and add all selected elemente, which also hit one or both bars
      // to a list for later processing with bar-data

      foreach (ElementComponent ec in _model.SelectedComponents)
      {
        foreach (var el in ec.Elements.Where(el => el.AddressState == Element.AddressStates.Valid))
        {
          // Selected LEDs first get the selection colour; UpdateBarData then raises any channel
          // hit by a bar with Math.Max, so a dim selection colour never hides bar colour.
          HighlightElement(el);
          if (IntersectsBar(el, vec))
          {
            lBarElements.Add(el);
          }
        }
      }

      //Now we have to add the bar-data on the ledpattern, that we have just produced
      UpdateBarData(lBarElements, _dataSelectionBuffer, vec);

      MergeBarAndSelection();
    }

    /// <summary>
    /// Only universes in the current patch are merged; send buffers of other universes keep their
    /// last values.
    /// </summary>
    void MergeBarAndSelection()
    {
      foreach (var univ in _universesInPatch)
        for (int chan = 0; chan < _dataSendBuffer[univ].Length; chan++)
        {
          _dataSendBuffer[univ][chan] = Math.Max(_dataBarBuffer[univ][chan], _dataSelectionBuffer[univ][chan]);
        }
    }

    void HighlightElement(Element el)
    {
      if (el.AddressState == Element.AddressStates.Valid)
      {
        ElementDefinition ed = _model.GetElementDefinition(el.ElementType);

        if (ed.LEDType == LEDType.RGB || ed.LEDType == LEDType.BGR)
        {
          foreach (GrabbingLED grabLed in ed.GrabbingLEDs)
          {
            int univ = el.Universe + grabLed.Universe;
            int chan = el.StartAddress + grabLed.Channel;

            _dataSelectionBuffer[univ][chan] = _selectionCol.R;
            _dataSelectionBuffer[univ][chan + 1] = _selectionCol.G;
            _dataSelectionBuffer[univ][chan + 2] = _selectionCol.B;

            _universeUsedSelection[univ] = true;
          }
        }
        else
        {
          foreach (GrabbingLED grabLed in ed.GrabbingLEDs)
          {
            int univ = el.Universe + grabLed.Universe;
            int chan = el.StartAddress + grabLed.Channel;

            _dataSelectionBuffer[univ][chan] = _selectionMonochrome;

            _universeUsedSelection[univ] = true;
          }
        }
      }
    }
    #endregion

    bool IntersectsBar(Element el)
    {
      return IntersectsBar(el, new Vector(0, 0));
    }

    /// <summary>
    /// The element's bounding rectangle, offset by vec, picks candidates; a rectangle that touches
    /// either bar or spans its full width passes, and AddLEDsWithinBar then tests each LED.
    /// </summary>
    bool IntersectsBar(Element el, Vector vec)
    {
      Rect r = el.Bounds;
      r.Offset(vec);

      // It seems we didnt take the rotation into acount here 
      // (but in lLeds AddLEDsWithinBar), and (rect oversized)

      return (r.Top >= _barHorStart && r.Top <= _barHorStart + _barHorSize) ||
             (r.Bottom >= _barHorStart && r.Bottom <= _barHorStart + _barHorSize) ||
             (r.Top <= _barHorStart && r.Bottom >= _barHorStart + _barHorSize) ||
             (r.Left >= _barVerStart && r.Left <= _barVerStart + _barVerSize) ||
             (r.Right >= _barVerStart && r.Right <= _barVerStart + _barVerSize) ||
             (r.Left <= _barVerStart && r.Right >= _barVerStart + _barVerSize);
    }

    /// <summary>
    /// The bar rebuild runs first because it merges using the selection buffer, and the selection
    /// rebuild then merges again with fresh bar data.
    /// </summary>
    void SelectionChangedHandler(object sender)
    {
      if (_running)
      {
        UpdateStaticBarData();
        UpdateSelectionData();
      }
    }

    void BarPropertyChanged()
    {
      if (_running)
      {
        UpdateStaticBarData();
        UpdateSelectionData();
      }
    }

    void SelectionMovedHandler(object sender, Vector vec)
    {
      if (_running)
      {
        UpdateSelectionData(vec);
      }
    }

    /// <summary>
    /// The universe list is reloaded first so both merges cover newly patched universes.
    /// </summary>
    void VisualsUpdatedHandler(object o)
    {
      //update when element gets added/removed
      if (_running)
      {
        UpdateUniverseInPatch();
        UpdateStaticBarData();
        UpdateSelectionData();
      }
    }

    #region inner classes
    /// <summary>
    /// All-zero frame sent to universes aging out of use.
    /// </summary>
    static readonly byte[] DATA_CLEAR = new byte[513];

    class PatchedLED
    {
      internal LEDType Type { get; private set; }
      internal int Universe { get; private set; }
      internal int Channel { get; private set; }
      internal Bars Bar { get; private set; }

      internal PatchedLED(LEDType type, int univ, int channel, Bars bar)
      {
        Type = type;
        Universe = univ;
        Channel = channel;
        Bar = bar;
      }
    }

    [Flags]
    enum Bars
    {
      None = 0,
      Horizontal = (1 << 0),
      Vertical = (1 << 1)
    }
    #endregion
    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    void NotifyPropertyChanged(string propName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propName));
      }
    }

    #endregion

    #region Utility
    static readonly Color INIT_BARCOLOR_HOR = Colors.Red;
    static readonly Color INIT_BARCOLOR_VER = Colors.Blue;
    /// <summary>
    /// Mid-grey so highlighted LEDs stay below full-brightness bar colours under the Math.Max
    /// merge.
    /// </summary>
    static readonly Color INIT_SELECTION_COLOR = Color.FromRgb(64, 64, 64);

    /// <summary>
    /// Weighted luminance of the scRGB (linear) components, scaled to 0..255; pure red gives
    /// round(0.299*255) = 76.
    /// </summary>
    static byte RGBToMonochrome(Color col)
    {
      return (byte)Math.Round((col.ScR * 0.299f + col.ScG * 0.587 + col.ScB * 0.114) * 255);
    }
    #endregion Utility
  }
}
