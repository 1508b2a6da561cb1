/*
 * Runs a status discovery over the patched elements and shows each found device's state on its
 * element. Start marks every element of the model as status-active, and Stop clears that flag and
 * drops the mappings. DiscoverStates runs DiscoverStatesRunner on a new thread for the selected
 * network interface. The runner waits for the discoverer, groups validly addressed elements by
 * universe, then walks each node's DPB ports and pairs devices, in order, with elements by type
 * and start address. RepaintState colours the paired elements for the chosen view property, and
 * Progress, Message and Finished report each run to listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using ZensaTra.StateDiscovery;
using ZensaTra.StateDiscovery.model;
using System.Threading;
using FennoVex.helper;
using ZensaTra.Network;
using FennoVex.elements;
using ZensaTra.StateDiscovery.state;
using System.Net;

namespace FennoVex
{
    public class StatusDiscoverModel : INotifyPropertyChanged
    {
        #region must have
        /// <summary>
        /// Follows the discoverer's progress events, then is set to 90 while mapping, to 100 when
        /// mapping got through, and back to 0 when the run ends; each set raises PropertyChanged on
        /// whichever thread made it, usually the discovery thread.
        /// </summary>
        public double Progress
        {
            get {return _progress;}
            set
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }
        public String Message
        {
            get {return _currentMessage;}
            set
            {
                _currentMessage = value;
                NotifyPropertyChanged("Message");
            }
        }
        #endregion

        #region Finished Event and invocation
        /// <summary>
        /// Raised with null EventArgs, either from the discovery thread at the end of each run or
        /// directly on the caller's thread when DiscoverStates finds no selected interface.
        /// </summary>
        public event EventHandler Finished;
        private void NotifyFinished()
        {
            if (Finished != null) Finished(this, null);
        }
        #endregion

        #region discovery methods
        /// <summary>
        /// Null until a run completes without an exception, and set back to null by any run that
        /// throws.
        /// </summary>
        public Dictionary<IPAddress, S3Node> Nodes
        {
            get { return _nodes; }
        }
        /// <summary>
        /// Fixed in the constructor: GENERAL_STATE first, followed by the analyzer's scale
        /// properties in the order it lists them.
        /// </summary>
        public String[] StateViewProperties
        {
            get {return _stateViewProperties;}
        }
        /// <summary>
        /// Setting this repaints at once; GENERAL_STATE selects the general state, and any other
        /// string is passed to the analyzer as a property name.
        /// </summary>
        public String ViewProperty
        {
            get {return _viewProperty;}
            set
            {
                _viewProperty = value;
                RepaintState();
            }
        }
        #endregion

        #region privates
        private double _progress = 0;
        private string _currentMessage = String.Empty;
        private string _viewProperty = GENERAL_STATE;
        #endregion

        #region control
        /// <summary>
        /// The analyzer is loaded from the default XML before its DefinedScaleProperties are read
        /// to build the view property list.
        /// </summary>
        internal StatusDiscoverModel(PixelPatchController ctrl)
        {
            _controller = ctrl;
            _model = ctrl.Model;

            _stateAnalyzer = new StateAnalyzer(Constants.DEFAULT_STATE_ANALYZER_XML);

            List<String> stateViewPropertyList = new List<string>();
            stateViewPropertyList.Add(GENERAL_STATE);
            foreach (String s in _stateAnalyzer.DefinedScaleProperties)
            {
                stateViewPropertyList.Add(s);
            }
            _stateViewProperties = stateViewPropertyList.ToArray();

            _lMapped = new LinkedList<DeviceMappedElement>();
        }

        /// <summary>
        /// Only sets the flag; no discovery runs until DiscoverStates is called.
        /// </summary>
        public void Start()
        {
            foreach (ElementComponent c in _model.Components)
            {
                foreach (Element e in c.Elements)
                {
                    e.StatusActive = true;
                }
            }
        }
        
        /// <summary>
        /// The interface is copied into _selectedNIF so the worker thread keeps using this choice
        /// even if the model's selection changes later; without an interface no thread starts and
        /// Finished is raised at once.
        /// </summary>
        public void DiscoverStates()
        {
            if (_model.SelectedNetworkInterface != null)
            {
                _selectedNIF = _model.SelectedNetworkInterface;
                _thDiscover = new Thread(DiscoverStatesRunner);
                _thDiscover.Start();
            }
            else
            {
                NotifyFinished();
            }
        }

        /// <summary>
        /// A fresh manual-reset handle is made for each run; the WaitOne after RunDiscovery returns
        /// only once the discoverer has raised Finished and the handler has set the handle.
        /// </summary>
        public void DiscoverStatesRunner()
        {
            _evWaitFinished = new EventWaitHandle(false, EventResetMode.ManualReset);
            try
            {
                #region preparation
                Log.WriteLine("");
                Log.WriteLine("################################################");
                Log.WriteLine("##### started state discovery @ " + System.DateTime.Now.ToLongTimeString() + " #####");

                S3StatesDiscoverer sd = new S3StatesDiscoverer(_selectedNIF.IP);
                sd.IsLogging = true;
                // Forwards the discoverer's progress and task text to the bound properties,
                // raising PropertyChanged from the thread that fires the event.
                sd.Progress += (object sender, DiscoveryProgressEventArgs eArgs) =>
                {
                    Progress = eArgs.Progress;
                    Message = eArgs.CurrentTask;
                };
                sd.Finished += (object c, EventArgs e) =>
                {
                    _evWaitFinished.Set();
                };

                sd.RunDiscovery();

                _evWaitFinished.WaitOne();

                Log.WriteLine(sd.Log);
                #endregion
                Progress = 90;
                Message = "Mapping";

                Log.WriteLine("");
                Log.WriteLine("found " + sd.Nodes.Count + " Sys4E nodes");

                #region sorting elements into lists
                Log.WriteLine("sorting elements into universes");
                // Indexed directly by universe, so universes 0 to MAX_UNIVERSE are valid. Anything
                // higher throws and the whole run ends up in the catch.
                List<Element>[] universeToElement = new List<Element>[Constants.MAX_UNIVERSE + 1];
                // Only elements whose AddressState is Valid take part in mapping; each universe's
                // list is created when its first element arrives, so unused universes stay null.
                foreach(ElementComponent c in _model.Components)
                {
                    foreach (Element e in c.Elements)
                    {
                        if (e.AddressState.Equals(Element.AddressStates.Valid))
                        {
                            if(universeToElement[e.Universe] == null) universeToElement[e.Universe] = new List<Element>();
                            universeToElement[e.Universe].Add(e);
                        }
                    }
                }
                #endregion

                #region now analyze the discover DMX-nodes
                Log.WriteLine("try to map elements to found devices:");

                foreach (S3Node node in sd.Nodes.Values)
                {
                    // Only ports in DPB mode that report at least one device are walked.
                    foreach (S3DPBPort port in node.Ports.Where(p => p.PortMode == S3Port.S3PortMode.DPB && ((S3DPBPort)p).DeviceCount > 0))
                    {
                        Log.WriteLine(" - mapping devices on " + node.IP.ToString() + " - " + port.PortNumber);

                        // deviceNr counts across all universes of the port, and startAddress is
                        // the one-based address the next element must start at, so a port
                        // StartAddress of 0 expects the first element at 1.
                        int deviceNr = 0;
                        int startAddress = 1 + port.StartAddress;
                        bool finishedPort = false;

                        // Stops at the first universe in the port's range that has no planned
                        // elements, even if later universes do have some, and after MAX_UNIVERSE,
                        // where no element can be patched.
                        for (int u = port.StartUniverse; u < port.StartUniverse + port.UniverseCount && u < universeToElement.Length && !finishedPort && universeToElement[u] != null; u++)
                        {
                            Log.WriteLine("  + mapping universe " + u);

                            // Elements must follow the device chain exactly: with startAddress 1,
                            // an element at 1 with DefaultChannelOffset 3 that matches device 0 is
                            // saved and the next element must start at 4 and match device 1; an
                            // element at 5 instead ends the port.
                            foreach (Element e in universeToElement[u].OrderBy(e => e.StartAddress))
                            {
                                if (deviceNr >= port.DeviceCount)
                                {
                                    Log.WriteLine("    ERROR: device with deviceNr > DeviceCount encountered");
                                    Log.WriteLine("    aborting this port");
                                    // The break leaves this universe's elements, and finishedPort
                                    // ends the loop over the port's universes.
                                    finishedPort = true;
                                    break;
                                }
                                else if (port.Devices[deviceNr] == null)
                                {
                                    Log.WriteLine("    ERROR: no Entry for device " + deviceNr);
                                    Log.WriteLine("    aborting this port");
                                    finishedPort = true;
                                    break;
                                }
                                else if (e.MatchesDevice(port.Devices[deviceNr].Type) && e.StartAddress == startAddress)
                                {
                                    Log.WriteLine("  + saving mapping for element @ " + e.StartAddress);
                                    _lMapped.AddLast(new DeviceMappedElement(e, port.Devices[deviceNr]));
                                    startAddress += e.DefaultChannelOffset;
                                    deviceNr++;
                                }
                                else
                                {
                                    Log.WriteLine("  + finished port");
                                    finishedPort = true;
                                    break;
                                }
                            }
                            // Only the port's first universe uses port.StartAddress; each later
                            // universe is expected to begin at address 1.
                            startAddress = 1;
                        }
                    }
                }
                #endregion

                ////// all went fine... set _nodes-field
                _nodes = sd.Nodes;

                // Reached only when discovery and mapping raised no exception, after _nodes has
                // been set.
                Progress = 100;
                Message = "Painting";
            }
            catch (Exception e)
            {
                Log.WriteLine("*** EXCEPTION occured ***");
                Log.WriteLine(e.Message);
                Log.WriteLine(e.StackTrace.ToString());
                if(e.InnerException != null)
                {
                    Log.WriteLine(" - InnerException: ");
                    Log.WriteLine(e.InnerException.ToString());
                }
                // Nulls Nodes so listeners of Finished can tell a failed run; mappings added
                // before the exception stay in _lMapped.
                _nodes = null;
            }
            finally
            {
                // The run's wait handle is released before Finished lets the next run start.
                _evWaitFinished.Close();

                // Runs on success and failure alike, and Progress and Message are reset only after
                // listeners have been told.
                NotifyFinished();

                Progress = 0;
                Message = "";
            }
            Log.WriteLine("##### ended state discovery @ " + System.DateTime.Now.ToLongTimeString() + " #####");
        }

        /// <summary>
        /// Called by the ViewProperty setter and from outside; copies the state of each mapped
        /// device onto its element's StatusColor and StatusText. An exception is logged and
        /// swallowed, so elements painted before it keep their new state and the rest keep their
        /// old one.
        /// </summary>
        public void RepaintState()
        {
            Log.WriteLine("Repainting");
            try
            {
                DeviceState state;

                // A null ViewProperty throws here and ends up logged in the catch below.
                if (ViewProperty.Equals(GENERAL_STATE))
                {
                    Log.WriteLine(" --> general state");
                    foreach (DeviceMappedElement dme in _lMapped)
                    {
                        state = _stateAnalyzer.GetGeneralState(dme.Device);
                        dme.Element.StatusColor = state.Color;
                        dme.Element.StatusText = state.Message;
                    }
                }
                else
                {
                    Log.WriteLine(" --> property = " + ViewProperty);
                    foreach (DeviceMappedElement dme in _lMapped)
                    {
                        state = _stateAnalyzer.GetPropertyState(ViewProperty, dme.Device);
                        dme.Element.StatusColor = state.Color;
                        dme.Element.StatusText = state.Message;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("*** EXECEPTION OCCURED ***");
                Log.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// After Clear, RepaintState has nothing to paint until another discovery run; Nodes keeps
        /// its last value.
        /// </summary>
        public void Stop()
        {
            foreach (ElementComponent c in _model.Components)
            {
                foreach (Element e in c.Elements)
                {
                    e.StatusActive = false;
                }
            }
            _lMapped.Clear();
        }
        #endregion

        #region private fields
        /// <summary>
        /// Both the initial view property and the first entry offered in StateViewProperties.
        /// </summary>
        private const String GENERAL_STATE = "General State";

        private PixelPatchModel _model;
        private PixelPatchController _controller;

        private NetIF _selectedNIF;
        /// <summary>
        /// Filled by each discovery run through AddLast and emptied only by Stop, so runs between
        /// Stop calls add to the same list.
        /// </summary>
        private LinkedList<DeviceMappedElement> _lMapped;
        
        private StateAnalyzer _stateAnalyzer;
        private Dictionary<IPAddress, S3Node> _nodes;
        public string[] _stateViewProperties;

        /// <summary>
        /// Created per run in DiscoverStatesRunner and closed in its finally block.
        /// </summary>
        private EventWaitHandle _evWaitFinished;
        private Thread _thDiscover;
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
    }
}
