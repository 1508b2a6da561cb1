/*
 * Holds the editable state of a pixel patch: its layers, the placed elements and element groups,
 * their selection, the element definitions in use, the source resolutions and the background
 * image. Editing calls such as insert, group, duplicate, move, rotate and the clipboard operations
 * change the top-level component list and the selection. UpdateDMXSummary then recomputes every
 * element's address state from predecessor chains and channel overlaps, and GetPixelPatch and the
 * output writers use that state to filter elements. Load and the clipboard paste both go through
 * ReadElement, collect predecessor links by name and resolve them once reading ends. CreateCopy
 * and RestoreCopy take and reinstate snapshots for undo, and property changes are announced
 * through INotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using FennoVex.elements;
using FennoVex.enums;
using FennoVex.gui;
using FennoVex.gui.definitions;
using FennoVex.helper;
using FennoVex.resolutions;
using FennoVex.streamexport;
using ZensaTra.Network;
using ZensaTra.Patch;
using Media = System.Windows.Media;

namespace FennoVex
{
    //#######################################################################################################
	#region ModelHandlers
	public class PixelPatchModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Signature of the SelectionMoved event: the model passes itself as sender, plus the
        /// movement vector that NotifySelectionMoved received.
        /// </summary>
        public delegate void SelectionMovedHandler(Object sender, Vector moveVec);
        public event SelectionMovedHandler SelectionMoved;
        
        /// <summary>
        /// Raises SelectionMoved only when the vector differs from the last one raised, so repeated
        /// identical vectors are suppressed. For example, calls with (5,0), (5,0) and (0,3) raise
        /// the event twice. The handler is copied to a local first, so a handler removed between
        /// the null check and the call cannot cause a null invocation. _lastVector is updated only
        /// when the vector changed.
        /// </summary>
        public void NotifySelectionMoved(Vector vector)
        {
            if (_lastVector != vector)
            {
                SelectionMovedHandler tmp = this.SelectionMoved;
                if (tmp != null)
                    tmp(this, vector);
                _lastVector = vector;
            }
        }

        /// <summary>
        /// Starts at (0,0), so a first call with a zero vector raises nothing.
        /// </summary>
        private Vector _lastVector = new Vector(0, 0);

        //###########################################################################################

        #region Members

        //Model elements:

        private Layers _layers;
        /// <summary>
        /// Layer that receives new, duplicated and pasted elements. ReadElement also falls back to
        /// it when an element's stored layer ID is not found.
        /// </summary>
        private Layer _selectedLayer;
        /// <summary>
        /// Library of all known element definitions. GetElementDefinition and ReadElement consult
        /// it when a type is not yet among the used definitions.
        /// </summary>
        private ElementLibrary _elLibrary;
        private SourceResolutionsList _srcResolutions;
        private SourceResolution _selectedRes;
        /// <summary>
        /// Top-level components only. Elements inside a group are reached through the group's
        /// Elements, not through this list. List order is the search order for GetElementAt and the
        /// order in which SaveAs writes components.
        /// </summary>
        private LinkedList<ElementComponent> _components;
        /// <summary>
        /// Definitions the patch refers to, keyed by definition ID, which is also the element type
        /// name. GetElementDefinition checks this dictionary before the library. SaveAs writes the
        /// templates from here, so an element's type must be present in it.
        /// </summary>
        private ObservableDictionary<string, LibraryElementDefinitionViewModel> _usedDefinitions;
        /// <summary>
        /// Pre-incremented in GenerateElementName, so the first generated name carries the number
        /// 2.
        /// </summary>
        private int _lastNameNumber = 1;
        private BackgroundImage _bgImage;

        //DMX summaries:

        private int[] _dmxChannelsElementCount = new int[(Constants.MAX_UNIVERSE + 1) * 512 + 1];
        /// <summary>
        /// One flag per universe, set when at least one slot in that universe is counted for more
        /// than one element. The slot counter array above has (MAX_UNIVERSE + 1) * 512 + 1 entries,
        /// so an index universe * 512 + channel with channels 1..512 always fits. Universe 0
        /// channel 1 gives index 1, and the last universe's channel 512 gives (MAX_UNIVERSE + 1) *
        /// 512, the last index.
        /// </summary>
        private bool[] _dmxUniversesMoreElements = new bool[Constants.MAX_UNIVERSE + 1];
        /// <summary>
        /// One flag per universe, set for universes that a valid element occupies.
        /// GetNextFreeUniverse and GetUsedUniverses read these flags.
        /// </summary>
        private bool[] _dmxUniversesUsed = new bool[Constants.MAX_UNIVERSE + 1];

        // selection
        private SelectionElementComponentList _selectedComponents;


        #endregion
        //###########################################################################################

        #region Constructor
        public PixelPatchModel()
        {
            // The first layer is created and selected before the component list exists, so
            // SelectedLayer is set when the first element is added.
            _layers = new Layers();
            _layers.NewLayer();
            // The layer list raises LayerStatusChanged into this model. Load and RestoreCopy
            // detach and reattach this same handler when the layer list is refreshed or replaced.
            _layers.LayerStatusChanged += LayerStatusChanged;
            this.SelectedLayer = _layers.First();
            _components = new LinkedList<ElementComponent>();
            _selectedComponents = new SelectionElementComponentList();
            _elLibrary = new ElementLibrary();
            _usedDefinitions = new ObservableDictionary<string, LibraryElementDefinitionViewModel>();
            _srcResolutions = new SourceResolutionsList();
            // Changes to any source resolution are routed to SourceResolutionChanged.
            _srcResolutions.ResolutionPropertyChanged += SourceResolutionChanged;
            _bgImage = new BackgroundImage();
        }

        #endregion
        //###########################################################################################

        #region Element Handling

        private void AddElement(Element el)
        {
            // Every element added this way is put on the currently selected layer, whatever layer
            // it carried before, and is appended to the end of the component list.
            el.Layer = _selectedLayer;
            _components.AddLast(el);
        }

        private Element AddElement(string elementID, Point pos)
        {
            // The definition is taken from _usedDefinitions by ID, so the caller has to register
            // it there first, as InsertElement does. A generated name is assigned here.
            Element el = new Element(_usedDefinitions[elementID].ElementDefinition, GenerateElementName(), pos);
            AddElement(el);
            return el;
        }

        /// <summary>
        /// Elements go through AddElement and so onto the selected layer. Groups are appended as
        /// they are, and their members keep the layers they already have. Components of any other
        /// type are not added.
        /// </summary>
        private void AddElementComponent(ElementComponent comp)
        {
            if (comp is Element)
                AddElement((Element)comp);
            else if (comp is ElementGroup)
            {
                _components.AddLast(comp);
            }
        }

        /// <summary>
        /// Fills a numberX by numberY grid with copies of the selected element. The selected
        /// element counts as the first cell. Each copy shares the reference's definition and
        /// rotation. Copies are chained as relative addresses behind the previously created
        /// element, except where a restart starts a new universe at a fixed address.
        /// </summary>
        public void InsertFurtherElements(int numberX, int numberY, Vector displacement, InsertFurtherElementsDialog.AddressingDirections addrDir,
                                          bool alternate, int fixtRestartCount, bool fixtRestartLine)
        {
            // A grid of one cell or less needs no new elements.
            if (numberX <= 1 && numberY <= 1) return;
            Element refElement = SelectedElement;
            ElementDefinition elDef = GetElementDefinition(refElement.ElementType);
            // calculate major displacement vectors
            double angle = refElement.Rotation * Math.PI / 180d;
            // The displacement is rotated by the element's rotation. The X step becomes (cos·dx,
            // sin·dx) and the Y step becomes (−sin·dy, cos·dy). For example, rotation 90° with
            // displacement (10,20) gives an X step of about (0,10) and a Y step of about (−20,0).
            double xHelp = Math.Sin(angle) * displacement.X;
            double xVal = Math.Cos(angle) * displacement.X;
            double yVal = -Math.Sin(angle) * displacement.Y;
            double yHelp = Math.Cos(angle) * displacement.Y;
            
            int numberA = 1;
            int numberB = 1;
            Vector diffCorrection = new Vector(0, 0);
            Vector vecDirection = new Vector(0, 0);
            
            // The addressing direction decides which step walks along a row (vecDirection, numberA
            // cells) and which moves to the next row (diffCorrection, numberB rows). Left walks
            // the +X step, Right the −X step, Down the −Y step and Up the +Y step. For Down and
            // Up, rows run along Y, so the counts swap.
            switch (addrDir)
            {
                case InsertFurtherElementsDialog.AddressingDirections.Left:
                    vecDirection = new Vector(xVal, xHelp);
                    diffCorrection = new Vector(yVal, yHelp);
                    // Without alternate, one full row length is subtracted from the row step,
                    // because after the row the position has moved numberX steps. For example,
                    // with X step (10,0), numberX 3 and Y step (0,20), the position ends the row
                    // at start+(30,0). diffCorrection is (0,20)−(30,0)=(−30,20), which brings the
                    // next row to start+(0,20).
                    if (alternate) { }
                    else diffCorrection = diffCorrection - vecDirection * numberX;
                    numberA = numberX;
                    numberB = numberY;
                    break;
                case InsertFurtherElementsDialog.AddressingDirections.Right:
                    vecDirection = new Vector(-xVal, -xHelp);
                    diffCorrection = new Vector(yVal, yHelp);
                    if (alternate) { }
                    else diffCorrection = diffCorrection - vecDirection * numberX;
                    numberA = numberX;
                    numberB = numberY;
                    break;
                case InsertFurtherElementsDialog.AddressingDirections.Down:
                    vecDirection = new Vector(-yVal, -yHelp);
                    diffCorrection = new Vector(xVal, xHelp);
                    if (alternate) { }
                    else diffCorrection = diffCorrection - vecDirection * numberY;
                    numberA = numberY;
                    numberB = numberX;
                    break;
                case InsertFurtherElementsDialog.AddressingDirections.Up:
                    vecDirection = new Vector(yVal, yHelp);
                    diffCorrection = new Vector(xVal, xHelp);
                    if (alternate) { }
                    else diffCorrection = diffCorrection - vecDirection * numberY;
                    numberA = numberY;
                    numberB = numberX;
                    break;
            }
            // positionVector walks the grid cell by cell. refEl is the most recently created
            // element, so each relative copy follows the one created just before it. restartCount
            // counts cells since the last fixed restart.
            Point positionVector = refElement.Position;
            Element refEl = refElement;
            int restartCount = 0;
            for (int i = 0; i < numberB; ++i)
            {
                for (int j = 0; j < numberA; ++j)
                {
                    // Cell (0,0) is the reference element itself. No copy is made there, but the
                    // cell is still counted in restartCount and still advances the position.
                    if (i == 0 && j == 0) { }
                    else
                    {
                        Element el = new Element(elDef, GenerateElementName(), positionVector);
                        el.Rotation = refElement.Rotation;
                        // A restart gives the copy a fixed address at channel 1 of the universe
                        // after the previous element's span, for example universe 3 after an
                        // element at universe 2 with DefaultUniverseOffset 0. With
                        // fixtRestartCount 4, cells 0 to 3 chain and cell 4 restarts, because
                        // restartCount reaches 4 there. With fixtRestartLine, the first cell of
                        // each later row restarts.
                        if (restartCount == fixtRestartCount ||
                            (fixtRestartLine && j == 0))
                        {
                            // Reset to 0 here and incremented to 1 at the end of the cell, so the
                            // restarted element counts as the first of its new run.
                            restartCount = 0;
                            el.AddressingMode = AddressingModes.Fixed;
                            el.Universe = refEl.Universe + refEl.DefaultUniverseOffset + 1;
                            el.StartAddress = 1;
                        }
                        else
                        {
                            el.AddressingMode = AddressingModes.Relative;
                            el.Predecessor = refEl;
                        }
                        AddElement(el);
                        refEl = el;
                    }
                    restartCount++;
                    positionVector = positionVector + vecDirection;
                }
                // For serpentine order, the direction flips at the end of each row and the
                // position steps back once. Cells at x 0,10,20 end the row at 30. The reversed
                // step brings it back to 20, then the row step is added. The next row then runs
                // 20,10,0 directly below.
                if (alternate)
                {
                    vecDirection = vecDirection * -1;
                    positionVector = positionVector + vecDirection;
                }
                positionVector = positionVector + diffCorrection;
            }
        }

        /// <summary>
        /// Registers the definition if its ID is not used yet. An existing entry under that ID is
        /// kept, not replaced. The definition is then applied to every selected element, whether it
        /// stands alone or sits in a selected group.
        /// </summary>
        public void ReplaceSelectedElements(ElementDefinition edef)
        {
            if (!UsedDefinitions.ContainsKey(edef.ID))
            {
                UsedDefinitions.Add(edef.ID, new LibraryElementDefinitionViewModel(edef));
            }
            foreach (ElementComponent ec in SelectedComponents)
            {
                if (ec is Element)
                {
                    Element el = (Element)ec;
                    el.UpdateElementDefinition(edef);
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        el.UpdateElementDefinition(edef);
                    }
                }
            }
        }

        /// <summary>
        /// With updateDefinition, the stored definition is replaced by the library's current
        /// version and pushed to all existing elements of that type. Otherwise it is only added
        /// when missing. Either way the selection is cleared, and the new element, placed on the
        /// selected layer, becomes the only selected component.
        /// </summary>
        public void InsertElement(string elementID, Point pos, bool updateDefinition)
        {
            if (updateDefinition)
            {
                // The old entry is removed before the new view model is added under the same key.
                UsedDefinitions.Remove(elementID);
                UsedDefinitions.Add(elementID, new LibraryElementDefinitionViewModel(ElementLibrary[elementID]));
                UpdateElementDefinitions(ElementLibrary[elementID]);
            } 
            else if (!UsedDefinitions.ContainsKey(elementID))
            {
                UsedDefinitions.Add(elementID, 
                    new LibraryElementDefinitionViewModel(ElementLibrary[elementID]));
            }
            ClearSelection();
            Element el = AddElement(elementID, pos);
            Select(el);
        }

        /// <summary>
        /// Reaches group members through ec.Elements, so a selected group recolours all of its
        /// elements.
        /// </summary>
        public void SetFillColor(Media.Color col)
        {
            foreach (ElementComponent ec in _selectedComponents)
            {
                foreach (Element el in ec.Elements)
                {
                    el.FillColor = col;
                }
            }
        }

        /// <summary>
        /// Moves each element of each selected component, including group members, onto the given
        /// layer. The selected layer itself is not changed.
        /// </summary>
        public void SetLayer(Layer ly)
        {
            foreach (ElementComponent ec in _selectedComponents)
            {
                foreach (Element el in ec.Elements)
                {
                    el.Layer = ly;
                }
            }
        }

        /// <summary>
        /// Each selected component, including an already selected group, becomes a child of a new
        /// group and leaves the top-level list. The new group is appended at the end and becomes
        /// the only selection. An empty selection still produces an empty group.
        /// </summary>
        public void Group()
        {
            ElementGroup eg = new ElementGroup();
            foreach (ElementComponent ec in _selectedComponents)
            {
                eg.addComponent(ec);
                _components.Remove(ec);
            }
            // The selection is replaced only after the loop, because the loop enumerates it.
            _selectedComponents.Clear();
            _selectedComponents.Add(eg);
            _components.AddLast(eg);
        }

        /// <summary>
        /// Acts only when the selection resolves to a group through getSelectedElementComponent.
        /// Its direct children return to the top level, appended at the end, and become the
        /// selection. Nested groups inside stay grouped. The emptied group is then removed from the
        /// list.
        /// </summary>
        public void Ungroup()
        {
            ElementGroup eg = _selectedComponents.getSelectedElementComponent() as ElementGroup;
            if (eg != null)
            {
                _selectedComponents.Clear();
                foreach (ElementComponent ec in eg.Components)
                {
                    _components.AddLast(ec);
                    _selectedComponents.Add(ec);
                }
                _components.Remove(eg);
            }
        }

        public void ClearSelection()
        {
            // Nothing to clear when the selection is already empty.
            if (_selectedComponents.Count == 0) return;
            _selectedComponents.Clear();
        }

        /// <summary>used for control + alt</summary>
        public void RemoveFromSelection(ElementComponent comp)
        {
            // Tests the component's Selected flag, so a component that is not selected is left
            // alone.
            if (comp.Selected)
            {
                _selectedComponents.Remove(comp);
            }
        }

        /// <summary>used for control</summary>
        public void AddToSelection(ElementComponent comp)
        {
            // Already selected components are skipped, so the selection gets no duplicate entry.
            if (!comp.Selected)
                _selectedComponents.Add(comp);
        }

        /// <summary>
        /// Adds each component of the list that is not already selected, keeping the current
        /// selection as it is.
        /// </summary>
        public void AddToSelection(LinkedList<ElementComponent> components)
        {
            foreach (ElementComponent ec in components)
            {
                if (!ec.Selected)
                    _selectedComponents.Add(ec);
            }
        }

        /// <summary>used for normal operation (1 mouse click)</summary>
        public void Select(ElementComponent component)
        {
            // Replaces the whole selection with the one component.
            _selectedComponents.Clear();
            _selectedComponents.Add(component);
        }

        /// <summary>used for spanning rectangle</summary>
        public void Select(LinkedList<ElementComponent> components)
        {
            // Replaces the selection with the given components. Unlike the AddToSelection
            // overload, it does not check their Selected flags first.
            _selectedComponents.Clear();
            foreach (ElementComponent c in components)
            {
                _selectedComponents.Add(c);
            }
        }

        /// <summary>
        /// Selects whole top-level components, so a group enters the selection as one entry.
        /// </summary>
        public void SelectAll()
        {
            _selectedComponents.Clear();
            foreach (ElementComponent ec in _components)
            {
                // Select All skips components on hidden or locked layers; a group's Layer is null
                // when its elements lie on several layers, so each element's layer is asked.
                if (ec.Elements.All(el => el.Layer.IsVisible && !el.Layer.IsLocked))
                {
                    _selectedComponents.Add(ec);
                }
            }
        }

        /// <summary>
        /// Works in two passes. First, every component that stays behind has its relative elements
        /// cut loose from a selected predecessor, so no survivor points at a deleted element.
        /// CheckAddress later reports such elements as NoPredecessor. The selected components are
        /// then removed and the selection cleared.
        /// </summary>
        public void DeleteSelected()
        {
            foreach (ElementComponent ec in _components)
            {
                if (!ec.Selected)
                {
                    Element el = ec as Element;
                    if (el != null)
                    {
                        RemovePredecessorIfNecessary(el);
                    }
                    else
                    {
                        // Anything that is not an element is handled as a group here.
                        ElementGroup group = ec as ElementGroup;
                        foreach (Element groupEl in group.Elements)
                        {
                            RemovePredecessorIfNecessary(groupEl);
                        }
                    }
                }
            }
            foreach (ElementComponent ec in _selectedComponents)
            {
                _components.Remove(ec);
            }
            _selectedComponents.Clear();
        }

        /// <summary>
        /// Clears the link only for relative elements whose predecessor is selected. Fixed elements
        /// keep any stored predecessor.
        /// </summary>
        private static void RemovePredecessorIfNecessary(Element el)
        {
            if (el.AddressingMode == AddressingModes.Relative && el.Predecessor != null &&
                            el.Predecessor.Selected)
            {
                el.Predecessor = null;
            }
        }

        /// <summary>
        /// Removes components and the selection only. Layers, definitions, resolutions and the
        /// background stay, and Reset clears those as well.
        /// </summary>
        public void DeleteAll()
        {
            _components.Clear();
            _selectedComponents.Clear();
        }

        /// <summary>
        /// Returns false as soon as any element, top-level or inside a group, is on the given
        /// layer, compared with Equals. An empty model reports every layer as empty.
        /// </summary>
        public bool IsLayerEmpty(Layer ly)
        {
            foreach (ElementComponent ec in _components)
            {
                if (ec is Element)
                {
                    if (((Element)ec).Layer.Equals(ly)) return false;
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        if (el.Layer.Equals(ly)) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Path of the last loaded or saved file. It is null after New and during Load, and it
        /// stays null when a load fails. Save writes only when this file exists.
        /// </summary>
        private string lastFName = null;

        public string LastFileName
        {
            get
            {
                return lastFName;
            }
        }

        //###########################################################################################

        #region Load/Save
        public void New()
        {
            // Clears the model and gives it a fresh layer, which becomes the selected one.
            Reset();
            lastFName = null;
            this.SelectedLayer = _layers.NewLayer();
            NotifyPropertyChanged("Layers");
        }
        public void Load(String fileName)
        {
            // Reads the whole file in a single forward pass and dispatches on each start tag's
            // name. Nested groups are tracked with a stack, and predecessor links are resolved
            // after the pass.
            XmlTextReader reader = null;
            try
            {
                // The current patch is cleared before reading, so it is gone even when the load
                // then fails.
                Reset();
                lastFName = null;
                FileInfo fi = new FileInfo(fileName);
                // The file's folder is handed to BackgroundImage.CreateFromXML together with the
                // reader.
                string path = fi.Directory.ToString();
                reader = new XmlTextReader(fileName);
                // With no resolver, the reader does not resolve external resources such as
                // external DTDs or entities.
                reader.XmlResolver = null;
                // dict maps element names to the loaded elements. llPredecessor collects links
                // whose predecessor may appear later in the file, so they can only be resolved
                // after the whole file is read.
                ElementNameDictionary dict = new ElementNameDictionary();
                LinkedList<PredecessorLinkage> llPredecessor = new LinkedList<PredecessorLinkage>();
                // Set only by the closing PixelPatch tag. A file that ends without that tag is
                // rejected after the loop.
                bool patchEnd = false;
                // Holds the open ElementGroup tags. Elements read while a group is open go into
                // the innermost group. A closing tag pops the group into its parent, or into the
                // top-level list when no group is left open.
                Stack<ElementGroup> groupStack = new Stack<ElementGroup>();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.LocalName)
                        {
                            case "Layer":
                                Layer layer = Layer.CreateFromXML(reader);
                                _layers.Add(layer);
                                break;
                            case "BackgroundImage":
                                BackgroundImage bgImage = BackgroundImage.CreateFromXML(reader, path);
                                this.BackgroundImage = bgImage;
                                break;
                            case "ElementTemplate":
                                // XNode.ReadFrom consumes the whole ElementTemplate subtree and
                                // returns it as an XElement. The template is parsed from that
                                // XElement.
                                XElement node = XNode.ReadFrom(reader) as XElement;
                                if (node != null)
                                {
                                    ElementDefinition eldef = new ElementDefinition(node);
                                    _usedDefinitions.Add(eldef.ID, 
                                        new LibraryElementDefinitionViewModel(eldef));
                                }
                                break;
                            case "Element":
                                // ReadElement consumes the element's child nodes up to its end
                                // tag, resolves its definition and may queue a predecessor link.
                                Element el = ReadElement(reader, llPredecessor);
                                if (groupStack.Count > 0)
                                {
                                    groupStack.Peek().addComponent(el);
                                }
                                else
                                {
                                    _components.AddLast(el);
                                }
                                // Registers the element by name so later predecessor links can
                                // find it, including elements that sit inside groups.
                                dict.AddElement(el);
                                break;
                            case "ElementGroup":
                                ElementGroup eg = new ElementGroup();
                                // The group keeps the rotation stored in its Rotation attribute.
                                eg.Rotation = XmlConvert.ToDouble(reader.GetAttribute("Rotation"));
                                groupStack.Push(eg);
                                break;
                            case "SourceResolution":
                                SourceResolution res = ReadSourceResolution(reader);
                                _srcResolutions.AddSourceResolution(res);
                                break;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // The end of the root element marks the file as complete.
                        if (reader.LocalName == "PixelPatch")
                            patchEnd = true;
                        else if (reader.LocalName == "ElementGroup")
                        {
                            // Closing a group attaches it to the enclosing group or, at the
                            // outermost level, to the top-level list.
                            ElementGroup eg = groupStack.Pop();
                            if (groupStack.Count == 0)
                                _components.AddLast(eg);
                            else
                            {
                                groupStack.Peek().addComponent(eg);
                            }
                        }
                    }
                }
                // This exception is caught below and wrapped again, so callers see "Could not load
                // the file." with this one as the inner exception.
                if (!patchEnd) throw new IOException("XML File does not have ending!");
                // Links are set by name only now, when every element, wherever it sits in the
                // file, is in dict.
                foreach (PredecessorLinkage pl in llPredecessor)
                {
                    pl.Element.Predecessor = dict[pl.PredecessorName];
                }
                // Handlers are attached again after a load, once: the old subscription to the
                // layer list is removed first.
                _layers.LayerStatusChanged -= LayerStatusChanged;
                _layers.LayerStatusChanged += LayerStatusChanged;
                NotifyPropertyChanged("Layers");
                // The first layer is selected after loading, and the name is remembered only after
                // everything succeeded.
                this.SelectedLayer = _layers.First();
                lastFName = fileName;
            }
            catch (Exception e)
            {
                // Every failure during loading, including a parse error or a missing definition,
                // reaches the caller as an IOException holding the cause.
                throw new IOException("Could not load the file.", e);
            }
            finally
            {
                // The reader is closed on success and on failure.
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>XmlReader.Name == "Element".</summary>
        private Element ReadElement(XmlTextReader reader, LinkedList<PredecessorLinkage> llPredecessor)
        {
            // Defaults for children that are absent: fixed addressing, universe 0, channel 1,
            // layer ID 0, no rotation and no predecessor. The colours stay null, so the
            // definition's own colours are kept.
            string elName = "";
            string elTypeName = "";
            uint eldefVersion = 0;
            Point pos = new Point(0, 0);
            double rot = 0;
            AddressingModes addr = AddressingModes.Fixed;
            int uni = 0;
            int address = 1;
            int layerID = 0;
            string predecessor = "";
            Media.Color? fCol = null;
            Media.Color? oCol = null;
            Media.Color? lCol = null;
            // Runs until the Element end tag. The ReadElementContentAs calls already advance past
            // their element, so no extra Read follows them. Position carries only attributes, so
            // it is stepped over explicitly, and unknown nodes are skipped one Read at a time.
            while (reader.ReadState == ReadState.Initial || reader.ReadState == ReadState.Interactive)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "ElementName":
                            elName = reader.ReadElementContentAsString();
                            break;
                        case "ElementTemplateName":
                            elTypeName = reader.ReadElementContentAsString();
                            break;
                        case "ElementTemplateVersion":
                            eldefVersion = XmlConvert.ToUInt32(reader.ReadElementContentAsString());
                            break;
                        case "Position":
                            pos = new Point(XmlConvert.ToDouble(reader.GetAttribute("x")),
                                XmlConvert.ToDouble(reader.GetAttribute("y")));
                            reader.Read();
                            break;
                        case "Layer":
                            layerID = reader.ReadElementContentAsInt();
                            break;
                        case "Rotation":
                            rot = reader.ReadElementContentAsDouble();
                            break;
                        case "AddressMode":
                            try
                            {
                                addr = (AddressingModes)Enum.Parse(typeof(AddressingModes),
                                    reader.ReadElementContentAsString());
                            }
                            catch
                            {
                            }
                            break;
                        case "Predecessor":
                            predecessor = reader.ReadElementContentAsString();
                            break;
                        case "Universe":
                            uni = reader.ReadElementContentAsInt();
                            break;
                        case "Channel":
                            address = reader.ReadElementContentAsInt();
                            break;
                        case "FillColor":
                            fCol = (Media.Color)Media.ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                            break;
                        case "OutlineColor":
                            oCol = (Media.Color)Media.ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                            break;
                        case "LEDColor":
                            lCol = (Media.Color)Media.ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                            break;
                        default:
                            reader.Read();
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "Element")
                {
                    // The reader stays on the Element end tag, and the caller's own Read moves
                    // past it.
                    break;
                }
                else reader.Read();
            }
            // The used definitions are checked first. A type found only in the library is
            // registered as used, so later elements of the same type and SaveAs find it there.
            ElementDefinition eldef = null;
            if (_usedDefinitions.ContainsKey(elTypeName))
            {
                eldef = _usedDefinitions[elTypeName].ElementDefinition;
            }
            else
            {
                eldef = _elLibrary[elTypeName];
                _usedDefinitions.Add(elTypeName, new LibraryElementDefinitionViewModel(eldef));
            }
            Element result = new Element(eldef, elName, pos);
            result.Position = pos;
            result.Rotation = rot;
            result.Universe = uni;
            result.StartAddress = address;
            result.AddressingMode = addr;
            // A pasted element whose layer is not in this patch goes onto the selected layer.
            result.Layer = _layers.FirstOrDefault(ly => ly.ID == layerID) ?? _selectedLayer;
            // Colours from the XML override the definition's colours only when they were present.
            if (fCol != null) result.FillColor = (Media.Color)fCol;
            if (oCol != null) result.OutlineColor = (Media.Color)oCol;
            if (lCol != null) result.LEDColor = (Media.Color)lCol;
            // A link is queued only for relative elements that name a predecessor. A fixed element
            // ignores any stored predecessor.
            if (predecessor != "" && addr == AddressingModes.Relative)
                llPredecessor.AddLast(new PredecessorLinkage(result, predecessor));
            return result;
        }

        /// <summary>reader.Name == "SourceResolution" => inner structure</summary>
        private static SourceResolution ReadSourceResolution(XmlTextReader reader)
        {
            // Defaults for missing children. A resolution without DisplayScale keeps a scale of
            // (0,0).
            string name = "";
            int w = 0;
            int h = 0;
            Vector scale = new Vector(0, 0);
            Vector offset = new Vector(0, 0);
            Media.Color color = Media.Colors.White;
            // Reads until the SourceResolution end tag. The size, scale and offset come from
            // attributes, and the name and colour come from element text.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "Name":
                            name = reader.ReadElementString();
                            break;
                        case "Resolution":
                            w = XmlConvert.ToInt32(reader.GetAttribute("width"));
                            h = XmlConvert.ToInt32(reader.GetAttribute("height"));
                            break;
                        case "DisplayScale":
                            scale = new Vector(XmlConvert.ToDouble(reader.GetAttribute("x")),
                                XmlConvert.ToDouble(reader.GetAttribute("y")));
                            break;
                        case "Offset":
                            offset = new Vector(XmlConvert.ToDouble(reader.GetAttribute("x")),
                                XmlConvert.ToDouble(reader.GetAttribute("y")));
                            break;
                        case "Color":
                            color = (Media.Color)Media.ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "SourceResolution")
                {
                    break;
                }
            }
            // The offset and scale vectors are split into the X and Y properties of the new
            // resolution.
            return new SourceResolution(name, w, h)
            {
                OffsetX = offset.X,
                OffsetY = offset.Y,
                ScaleX = scale.X,
                ScaleY = scale.Y,
                Color = color
            };
        }

        /// <summary>
        /// Overwrites the last file only when it still exists on disk. Otherwise nothing is
        /// written.
        /// </summary>
        public void Save()
        {
            if (File.Exists(this.lastFName))
            {
                this.SaveAs(lastFName);
            }
        }

        /// <summary>
        /// lastFName is updated before anything is written. Grid and View settings are written with
        /// constant values. Templates are written before elements, so a later Load has every
        /// definition registered before ReadElement looks it up.
        /// </summary>
        public void SaveAs(String fileName, bool ignoreInvalid = false)
        {
            lastFName = fileName;
            XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.IndentChar = ' ';
            writer.WriteStartDocument();
            writer.WriteStartElement("PixelPatch");
            writer.WriteStartElement("Settings");
            writer.WriteStartElement("Grid");
            writer.WriteAttributeString("Size", XmlConvert.ToString(20d));
            writer.WriteAttributeString("Visible", XmlConvert.ToString(true));
            writer.WriteAttributeString("Snapping", XmlConvert.ToString(true));
            writer.WriteEndElement();
            writer.WriteStartElement("View");
            writer.WriteAttributeString("OriginX", XmlConvert.ToString(30d));
            writer.WriteAttributeString("OriginY", XmlConvert.ToString(20d));
            writer.WriteAttributeString("Scale", XmlConvert.ToString(3d));
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("Layers");
            foreach (Layer ly in this.Layers)
            {
                ly.writeXML(writer);
            }
            writer.WriteEndElement();//Layers
            writer.WriteStartElement("Guidelines");
            writer.WriteEndElement();
            BackgroundImage.WriteXML(writer);
            // Collects each distinct element type in use, including group members, so only
            // templates that are actually used are written.
            HashSet<string> usedElements = new HashSet<string>();
            foreach (ElementComponent ec in _components)
            {
                if (ec is Element)
                {
                    Element el = (Element)ec;
                    if (!usedElements.Contains(el.ElementType))
                        usedElements.Add(el.ElementType);
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        if (!usedElements.Contains(el.ElementType))
                            usedElements.Add(el.ElementType);
                    }
                }
            }
            writer.WriteStartElement("ElementTemplates");
            foreach (string elType in usedElements)
            {
                // Templates come from the used definitions, never from the library, so every
                // element type must be registered there.
                ElementDefinition elDef = _usedDefinitions[elType].ElementDefinition;
                elDef.WriteToXML(writer);
            }
            writer.WriteEndElement();//ElementTemplates
            writer.WriteStartElement("Elements");
            // Each component writes itself. Groups produce the ElementGroup tags that Load
            // rebuilds with its stack.
            foreach (ElementComponent ec in _components)
            {
                ec.writeXML(writer);
            }
            writer.WriteEndElement();//elements
            writer.WriteStartElement("SourceResolutions");
            foreach (SourceResolution sr in _srcResolutions)
            {
                sr.writeXML(writer);
            }
            writer.WriteEndElement();//sources
            // One output patch per source resolution, with the pixel list computed from the
            // current address states. ignoreInvalid is passed as includeInvalid, so true also
            // writes pixels of invalid elements.
            writer.WriteStartElement("OutputPatches");
            foreach (SourceResolution src in _srcResolutions)
            {
                WriteOutputPatch(writer, src, ignoreInvalid);
            }
            writer.WriteEndElement();//OutPatch
            // Closes PixelPatch. The closing tag is what Load requires to accept the file.
            writer.WriteEndElement();
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Writes the resolution's name, its size and its patched pixels. MaximumFramerate is the
        /// smallest MaxFramerate among the pixels, starting from 1000, so a resolution without
        /// pixels reports 1000.
        /// </summary>
        public void WriteOutputPatch(XmlTextWriter writer, AbstractSourceResolution srcRes, bool ignoreInvalid)
        {
            writer.WriteStartElement("OutputPatch");
            writer.WriteElementString("PatchName", srcRes.Name);
            writer.WriteStartElement("Resolution");
            writer.WriteAttributeString("x", XmlConvert.ToString(srcRes.Resolution.Width));
            writer.WriteAttributeString("y", XmlConvert.ToString(srcRes.Resolution.Height));
            writer.WriteEndElement();
            List<PatchedPixel> pixel = GetPixelPatch(srcRes, ignoreInvalid);
            int maxFramerate = 1000;
            foreach (PatchedPixel pp in pixel)
            {
                pp.WriteToXml(writer);
                maxFramerate = Math.Min(maxFramerate, pp.MaxFramerate);
            }
            writer.WriteElementString("MaximumFramerate", XmlConvert.ToString(maxFramerate));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one Pixel per grabbing LED of a valid element that lands inside the source image.
        /// It returns whether any was written and returns false straight away for an element that
        /// is not valid.
        /// </summary>
        private bool WritePixelsOfElement(XmlTextWriter writer, AbstractSourceResolution disp, Element el)
        {
            if (el.AddressState != Element.AddressStates.Valid) return false;
            ElementDefinition elDef = GetElementDefinition(el.ElementType);
            bool didWrite = false;
            foreach (GrabbingLED sp in elDef.GrabbingLEDs)
            {
                Point pnt = new Point(0, 0);
                // For a rotated element, the LED's offset from the anchor is turned into length
                // and angle, the element's rotation is added, and the result is converted back. An
                // LED at offset (10,0) with rotation 90° ends at position+(0,10).
                if (el.Rotation != 0)
                {
                    Point v = (sp.Position - elDef.AnchorDisplacement);
                    double len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
                    double b = Math.Atan2(v.Y, v.X) + Math.PI * el.Rotation / 180d;
                    // Angles above 2π are brought back by one full turn. Cos and sin give the same
                    // result either way.
                    if (b > Math.PI * 2) b -= Math.PI * 2; // correcting for angles greater than 360 degrees
                    pnt = el.Position + new Vector(len * Math.Cos(b), len * Math.Sin(b));
                }
                else
                {
                    // Without rotation, the LED sits at the element position plus its own offset,
                    // minus the anchor displacement.
                    pnt = el.Position + (Vector)sp.Position - el.AnchorDisplacement;
                }
                //the offset at the source
                Vector srcOffset = new Vector(pnt.X - disp.TotalOffsetX * disp.ScaleX,
                                              pnt.Y - disp.TotalOffsetY * disp.ScaleY);

                // The source pixel is (pnt − offset·scale)/scale, that is pnt/scale − offset,
                // rounded half away from zero. For pnt.X 25, ScaleX 2 and offset 3: (25 − 6)/2 =
                // 9.5, which becomes 10. Pixels that fall outside the resolution are skipped.
                int srcX = (int)Math.Round(srcOffset.X / disp.ScaleX, MidpointRounding.AwayFromZero);
                int srcY = (int)Math.Round(srcOffset.Y / disp.ScaleY, MidpointRounding.AwayFromZero);
                //does it even match the image?
                if (srcX < 0 || srcY < 0 ||
                    srcX >= disp.Resolution.Width || srcY >= disp.Resolution.Height)
                    continue;
                didWrite = true;
                // The absolute DMX address is the element's universe and start address plus the
                // LED's own universe and channel offsets.
                int uni = el.Universe + sp.Universe;
                int chn = el.StartAddress + sp.Channel;

                writer.WriteStartElement("Pixel");

                writer.WriteAttributeString("x", XmlConvert.ToString(srcX));
                writer.WriteAttributeString("y", XmlConvert.ToString(srcY));
                writer.WriteAttributeString("universe", XmlConvert.ToString(uni));
                writer.WriteAttributeString("channel", XmlConvert.ToString(chn));
                writer.WriteAttributeString("LEDType", Enum.GetName(typeof(LEDType), elDef.LEDType));

                writer.WriteEndElement();
            }//sourcepixels
            return didWrite;
        }

        /// <summary>
        /// Draws a black image of the resolution's size, with one pixel set for each patched pixel,
        /// including pixels of invalid elements. The pixel colour is white with alpha 0.
        /// </summary>
        public void CreatePatchMask(string imgFileName, AbstractSourceResolution res)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(res.Resolution.Width, res.Resolution.Height);
            using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bmp))
            {
                gr.FillRectangle(System.Drawing.Brushes.Black, 0, 0, bmp.Width, bmp.Height);
            }
            List<PatchedPixel> pixel = GetPixelPatch(res, true);
            System.Drawing.Color col = System.Drawing.Color.FromArgb(0, 255, 255, 255);
            foreach (PatchedPixel pp in pixel)
            {
                bmp.SetPixel(pp.Position.X, pp.Position.Y, col);
            }
            // A failed save is reported as an IOException, and the bitmap is disposed either way.
            try
            {
                bmp.Save(imgFileName);
            }
            catch (Exception e) { throw new IOException("Could not save the patch mask.", e); }
            finally
            {
                bmp.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Excludes elements whose address state is not Valid.
        /// </summary>
        public List<PatchedPixel> GetPixelPatch(AbstractSourceResolution srcRes)
        {
            return GetPixelPatch(srcRes, false);
        }

        /// <summary>
        /// Walks every element, group members included, and lets PatchHelper append that element's
        /// pixels for the resolution. Filtering uses the states set by the last UpdateDMXSummary,
        /// so elements added since then are judged by their current AddressState.
        /// </summary>
        public List<PatchedPixel> GetPixelPatch(AbstractSourceResolution srcRes, bool includeInvalid)
        {
            List<PatchedPixel> spixs = new List<PatchedPixel>();
            foreach (ElementComponent ec in _components)
            {
                if (includeInvalid)
                {
                    foreach (Element el in ec.Elements)
                    {
                        ElementDefinition elDef = GetElementDefinition(el.ElementType);
                        PatchHelper.AddPatchedPixels(spixs, el, elDef, srcRes);
                    }
                }
                else
                {
                    foreach (Element el in ec.Elements.Where(el => el.AddressState == Element.AddressStates.Valid))
                    {
                        ElementDefinition elDef = GetElementDefinition(el.ElementType);
                        PatchHelper.AddPatchedPixels(spixs, el, elDef, srcRes);
                    }
                }
            }
            return spixs;
        }
        #endregion // ModelHandlers
        //#######################################################################################################

        #region Communication
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads the PropertyChanged field once for the test and again for the call.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clears components, layers, resolutions and definitions. Setting the background through
        /// the property raises its change notification.
        /// </summary>
        private void Reset()
        {
            DeleteAll();
            _layers.Reset();
            _srcResolutions.Clear();
            _usedDefinitions.Clear();
            this.BackgroundImage = new BackgroundImage();
        }

        #endregion

        private void LayerStatusChanged(object sender, Layers.LayerStatusArgs eArgs)
        {

        }

        private void SourceResolutionChanged(object sender, EventArgs e)
        {
        }

        public void AddSourceResolution(SourceResolution res)
        {
            this.SourceResolutions.AddSourceResolution(res);
        }

        /// <summary>
        /// Only SourceResolution instances are removed. Other kinds of AbstractSourceResolution are
        /// ignored.
        /// </summary>
        public void DeleteSourceResolution(AbstractSourceResolution aSrcRes)
        {
            if (aSrcRes is SourceResolution)
            {
                _srcResolutions.RemoveSourceResolution((SourceResolution)aSrcRes);
            }
        }

        /// <summary>
        /// The new layer becomes the selected layer.
        /// </summary>
        public void AddNewLayer()
        {
            this.SelectedLayer = Layers.NewLayer();
        }

        /// <summary>
        /// Removes the selected layer, moves every element on it, whether alone or in a group, onto
        /// the first remaining layer, and selects that layer.
        /// </summary>
        public void DeleteSelectedLayer()
        {
            Layer ly = SelectedLayer;
            _layers.Remove(ly);
            Layer newSelLayer = _layers.First();
            Element el;
            foreach (ElementComponent ec in _components)
            {
                if (ec is Element)
                {
                    el = (Element)ec;
                    if (el.Layer == ly) el.Layer = newSelLayer;
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element groupEl in ((ElementGroup)ec).Elements)
                    {
                        if (groupEl.Layer == ly) groupEl.Layer = newSelLayer;
                    }
                }
            }
            this.SelectedLayer = newSelLayer;
        }

        //properties #########################################################################

        #region Properties
        public Layers Layers
        {
            get
            {
                return _layers;
            }
        }

        public Layer SelectedLayer
        {
            get
            {
                return _selectedLayer;
            }
            set
            {
                // Notifies on every set, even when the value is unchanged.
                _selectedLayer = value;
                NotifyPropertyChanged("SelectedLayer");
            }
        }

        public ElementLibrary ElementLibrary
        {
            get
            {
                return _elLibrary;
            }
        }

        public SourceResolutionsList SourceResolutions
        {
            get
            {
                return _srcResolutions;
            }
        }

        public SourceResolution SelectedSourceResolution
        {
            get
            {
                return _selectedRes;
            }
            set
            {
                _selectedRes = value;
                NotifyPropertyChanged("SelectedSourceResolution");
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later edits.
        /// </summary>
        public IEnumerable<ElementComponent> Components
        {
            get
            {
                return _components;
            }
        }

        public ObservableDictionary<string, LibraryElementDefinitionViewModel> UsedDefinitions
        {
            get
            {
                return _usedDefinitions;
            }
        }

        public bool IsModelEmpty
        {
            get
            {
                // Counts top-level components, so a model holding only empty groups is not
                // reported empty.
                return _components.Count == 0;
            }
        }

        public BackgroundImage BackgroundImage
        {
            get { return _bgImage; }
            // Only the model replaces the background, in Reset and Load, and each replacement is
            // announced.
            private set { _bgImage = value; NotifyPropertyChanged("BackgroundImage"); }
        }

        private NetIF _selectedNetworkInterface = null;
        public NetIF SelectedNetworkInterface
        {
            get { return _selectedNetworkInterface; }
            set { _selectedNetworkInterface = value; NotifyPropertyChanged("SelectedNetworkInterface"); }
        }

        public IEnumerable<ElementComponent> SelectedComponents
        {
            get
            {
                return _selectedComponents;
            }
        }


        public int SelectionCount
        {
            get
            {
                return _selectedComponents.Count;
            }
        }

        public bool IsSelectionEmpty
        {
            get
            {
                return _selectedComponents.Count == 0;
            }
        }
        
        public ElementComponent SelectedComponent
        {
            get { return _selectedComponents.getSelectedElementComponent(); }
        }

        public Element SelectedElement
        {
            get { return _selectedComponents.GetSelectedElement(); }
        }

        /// <summary>
        /// True for more than one selected component, or for a single selected group even if that
        /// group holds one element.
        /// </summary>
        public bool SeveralElementsSelected
        {
            get
            {
                return _selectedComponents.Count > 1 
                    || (_selectedComponents.Count == 1 && _selectedComponents.getSelectedElementComponent() is ElementGroup);
            }
        }
        #endregion
        //##########################################################################################
        #region Clipboard

        internal void SelectionOffsetAddress(int deltaUniverse, int deltaChannel)
        {
            // Shifts the addresses of the selected elements, group members included.
            foreach(ElementComponent ec in _selectedComponents)
            {
                // Only fixed elements move. Relative elements keep following their predecessors.
                foreach (Element el in ec.Elements.Where(el => el.AddressingMode == AddressingModes.Fixed))//only "Fixed"
                {
                    // The universe never drops below 0. Universe 2 with delta −3 becomes 0, and
                    // universe 5 with delta −3 becomes 2. Positive deltas are added without an
                    // upper limit.
                    if (deltaUniverse < 0 && el.Universe <= Math.Abs(deltaUniverse))
                        el.Universe = 0;
                    else
                        el.Universe += deltaUniverse;

                    // The start address is clamped to 1..512. Start 5 with delta −10 becomes 1,
                    // start 5 with delta −5 also becomes 1, and start 500 with delta +20 becomes
                    // 512.
                    if (deltaChannel < 0 && el.StartAddress <= Math.Abs(deltaChannel))
                        el.StartAddress = 1;
                    else if (deltaChannel > 0 && el.StartAddress + deltaChannel > 512)
                        el.StartAddress = 512;
                    else
                        el.StartAddress += deltaChannel;
                }
            }
        }

        internal void SelectionDuplicate()
        {
            // names maps each copy's name to the copy. The linking pass looks it up with the
            // originals' names, so this relies on Copy keeping the element names. Dictionary.Add
            // throws if two selected elements share a name.
            LinkedList<ElementComponent> duplicates = new LinkedList<ElementComponent>();
            Dictionary<string, Element> names = new Dictionary<string, Element>();
            foreach(ElementComponent ec in _selectedComponents) // duplicate all selected ElementComponents
            {
                ElementComponent dup = ec.Copy();
                duplicates.AddLast(dup);
                foreach (Element el in dup.Elements)
                {
                    names.Add(el.Name, el); // add all name-references to connect them after, changing all names
                }
            }
            // Links are rebuilt between the copies, so duplicated chains point into the
            // duplicates. A predecessor outside the selection was not duplicated and is not linked.
            foreach (ElementComponent ec in _selectedComponents)
            {
                foreach (Element el in ec.Elements)
                {
                    if (el.AddressingMode == AddressingModes.Relative && el.Predecessor != null && names.ContainsKey(el.Predecessor.Name))
                    {
                        string refName = el.Predecessor.Name;
                        string name = el.Name;
                        Element refEl = names[refName];
                        Element newEl = names[name];
                        newEl.Predecessor = refEl;
                    }
                }
            }
            // Names are replaced only after linking, because the links are now held by reference
            // and no longer need the names.
            foreach (ElementComponent ec in duplicates)
            {
                foreach (Element el in ec.Elements)
                {
                    el.Name = GenerateElementName(); // generate new individual new names for each element
                }
            }
            foreach (ElementComponent ec in duplicates)
            {
                // The layer is set on each duplicate. For single elements, AddElementComponent
                // sets the selected layer once more.
                ec.Layer = _selectedLayer; // put all new elements on the selected layer
                AddElementComponent(ec);
            }
            // The duplicates replace the originals as the selection.
            _selectedComponents.Clear();
            foreach (ElementComponent ec in duplicates)
            {
                _selectedComponents.Add(ec); // select all new elements
            }
        }

        /// <summary>
        /// Serializes the selected components as XML into memory, UTF-8 without a byte order mark,
        /// and puts the bytes on the clipboard under the application's own format. It returns false
        /// only when both clipboard attempts fail.
        /// </summary>
        public bool ClipboardCopy()
        {
            MemoryStream ms = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding(false));
            writer.WriteStartDocument();
            writer.WriteStartElement("S3PClipboardElements");
            foreach (ElementComponent ec in _selectedComponents)
            {
                ec.writeXML(writer);
            }
            writer.WriteEndElement();
            writer.Flush(); 
            // The buffer is taken after Flush, so everything written is in the stream.
            byte[] buffer = ms.ToArray();
            writer.Close();
            try
            {
                Clipboard.SetData(Constants.CLIPBOARD_ID, buffer);
            }
            catch(COMException)//happens from time to time, but works with a second try
            {
                // The second attempt comes after a short pause. If that also fails, the copy
                // reports false.
                Thread.Sleep(5);
                try
                {
                    Clipboard.SetData(Constants.CLIPBOARD_ID, buffer);
                }
                catch (COMException)
                { return false; }
            }
            return true;
        }
        public void ClipboardCut()
        {
            // Cut is a copy followed by a delete of the same selection, so the selection has to
            // stay unchanged between the two calls. A failed copy deletes nothing.
            if (ClipboardCopy())
                DeleteSelected();
        }
        /// <summary>
        /// Does nothing unless the clipboard holds data in the application's format. Pasted
        /// components keep their stored positions, get new names and replace the selection.
        /// </summary>
        public void ClipboardPaste()
        {
            if (Clipboard.ContainsData(Constants.CLIPBOARD_ID))
            {
                byte[] buffer = Clipboard.GetData(Constants.CLIPBOARD_ID) as byte[];
                
                LinkedList<ElementComponent> comps = new LinkedList<ElementComponent>();
                
                // The logical comparer orders names like "el2" before "el10". Renaming later runs
                // in this order, so the new counters follow it. Add throws on a repeated name.
                var dict = new SortedDictionary<string, Element>(StringLogicalComparer.Default);
                LinkedList<PredecessorLinkage> llPredecessor=new LinkedList<PredecessorLinkage>();
                Stack<ElementGroup> groupStack=new Stack<ElementGroup>();

                // Same stack-based reading as Load, but only Element and ElementGroup tags are
                // handled. No templates are read, so ReadElement takes definitions from the used
                // definitions or the library.
                using (XmlTextReader reader = new XmlTextReader(new MemoryStream(buffer)))
                {
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.LocalName == "Element")
                            {
                                Element el = ReadElement(reader, llPredecessor);
                                if (groupStack.Count > 0)
                                {
                                    groupStack.Peek().addComponent(el);
                                }
                                else
                                {
                                    comps.AddLast(el);
                                }
                                dict.Add(el.Name, el);
                            }
                            else if (reader.LocalName == "ElementGroup")
                            {
                                ElementGroup eg = new ElementGroup();
                                eg.Rotation = XmlConvert.ToDouble(reader.GetAttribute("Rotation"));
                                groupStack.Push(eg);
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement)
                        {
                             if (reader.LocalName == "ElementGroup")
                            {
                                ElementGroup eg = groupStack.Pop();
                                if (groupStack.Count == 0)
                                    comps.AddLast(eg);
                                else
                                {
                                    groupStack.Peek().addComponent(eg);
                                }
                            }
                        }
                    }
                }
                // Links to elements that were pasted together are kept as relative. Links to
                // elements outside the pasted set turn the element fixed. The start address is
                // read before the mode switch and written back after it, so the element keeps its
                // channel.
                foreach (PredecessorLinkage pl in llPredecessor)
                {
                    if (dict.ContainsKey(pl.PredecessorName))
                    {
                        pl.Element.Predecessor = dict[pl.PredecessorName];
                        pl.Element.AddressingMode = AddressingModes.Relative;
                    }
                    else
                    {
                        int channel = pl.Element.StartAddress;
                        pl.Element.Predecessor = null;
                        pl.Element.AddressingMode = AddressingModes.Fixed;
                        pl.Element.StartAddress = channel;
                    }
                }
                llPredecessor = null;
                // New names come after linking, so links already made by reference are not
                // affected.
                foreach (Element el in dict.Values)
                {
                    el.Name = GenerateElementName();
                }
                // Pasted elements land on the selected layer. Pasted groups keep the layers read
                // for their members.
                foreach (ElementComponent ec in comps)
                {
                    AddElementComponent(ec);
                }
                _selectedComponents.Clear();
                foreach (ElementComponent ec in comps)
                {
                    _selectedComponents.Add(ec);
                }
            }
        }
        #endregion

        #region ElementsHandling

        /// <summary>
        /// Runs in three passes whose order matters. All states are reset to Unknown first, so
        /// CheckAddress can evaluate each element exactly once. The second pass validates elements
        /// and counts the slots of valid ones. The third marks clashes only after every count is in
        /// place.
        /// </summary>
        internal void UpdateDMXSummary()
        {
            //num of elements used per channel (absolute addresses):
            Array.Clear(_dmxChannelsElementCount, 0, _dmxChannelsElementCount.Length);
            //0 if "used" (by any element), 1 if more than 1 element present:
            Array.Clear(_dmxUniversesMoreElements, 0, _dmxUniversesMoreElements.Length);
            //which universes are used by elements
            Array.Clear(_dmxUniversesUsed, 0, _dmxUniversesUsed.Length);
            // Every element, group members included, starts from Unknown, with its address
            // invalidated.
            foreach (ElementComponent ec in _components)
                foreach (Element el in ec.Elements)
                {
                    el.InvalidateAddress();
                    el.AddressState = Element.AddressStates.Unknown;
                }
            // CheckAddress may already have settled an element through a successor's recursion.
            // Its guard then skips that element, but the element is still counted here.
            foreach (ElementComponent ec in _components)
                foreach (Element el in ec.Elements)
                {
                    CheckAddress(el);
                    UpdateDMX_AddElement(el);                    
                }
            // Clash marking needs the complete slot counts from the pass above.
            foreach (ElementComponent ec in _components)
                foreach (Element el in ec.Elements)
                    UpdateDMX_MarkElement(el);
        }

        /// <summary>
        /// Decides Valid or Invalid for an element still Unknown, recursing into its predecessor
        /// first when needed. A relative element is invalid without a predecessor or when its
        /// predecessor is invalid. A fixed element is checked against the end of its universe.
        /// </summary>
        private void CheckAddress(Element el)
        {
            if (el.AddressState != Element.AddressStates.Unknown) return;
            if (el.AddressingMode == AddressingModes.Relative)
            {
                if (el.Predecessor == null)
                {
                    el.InvalidAddressReason = InvalidAddress.InvalidReasons.NoPredecessor;
                    el.AddressState = Element.AddressStates.Invalid;
                }
                else
                {
                    if (el.Predecessor.AddressState == Element.AddressStates.Unknown)
                    {
                        CheckAddress(el.Predecessor);
                    }
                    if (el.Predecessor.AddressState == Element.AddressStates.Invalid)
                    {
                        el.InvalidAddressReason = InvalidAddress.InvalidReasons.PredecessorInvalid;
                        el.AddressState = Element.AddressStates.Invalid;
                    }
                }
            }
            else if (el.AddressingMode == AddressingModes.Fixed)
            {
                // Invalid when the channel count modulo 512, added to the start address, exceeds
                // 513. Start 500 with 13 channels gives 513, which fits (channels 500..512). Start
                // 500 with 14 channels gives 514, which is too high. A count of 600 is tested as
                // 88.
                if (el.StartAddress + (el.ChannelCount % 512) > 513)
                {
                    el.InvalidAddressReason = InvalidAddress.InvalidReasons.AddressTooHigh;
                    el.AddressState = Element.AddressStates.Invalid;
                }
            }
            // Any element not found invalid becomes valid.
            if (el.AddressState == Element.AddressStates.Unknown) el.AddressState = Element.AddressStates.Valid;
        }

        private void UpdateDMX_AddElement(Element el)
        {
            if (el.AddressState == Element.AddressStates.Invalid) return; //do not count invalid addresses
            // Slots run from universe·512+start up to, but not including,
            // (universe+DefaultUniverseOffset)·512+start+DefaultChannelOffset. Universe 1, start
            // 10, universe offset 0 and channel offset 6 give slots 522..527, which are channels
            // 10..15 of universe 1.
            int thisUnivStart = el.Universe * 512 + el.StartAddress;
            int thisUnivEnd = (el.Universe + el.DefaultUniverseOffset) * 512 + el.StartAddress + el.DefaultChannelOffset;
            for (int i = thisUnivStart; i < thisUnivEnd; i++)
            {
                // Every element adds one per slot, so a count above 1 marks a clash. The universe
                // holding that slot ((slot - 1) / 512, as channels run 1..512) is then flagged,
                // which lets the marking pass skip universes without any clash.
                if (++_dmxChannelsElementCount[i] > 1)
                {
                    _dmxUniversesMoreElements[(i - 1) / 512] = true;
                }
            }
            // An element spanning universes marks each whole universe from its own up to
            // universe+offset−1. For example, universe 2 with offset 2 marks 2 and 3. Otherwise
            // only its own universe is marked.
            if (el.DefaultUniverseOffset > 0)
            {
                for (int i = el.Universe; i < el.Universe + el.DefaultUniverseOffset; i++)
                {
                     _dmxUniversesUsed[i] = true;
                }
            }
            else
            {
                _dmxUniversesUsed[el.Universe] = true;
            }
        }

        /// <summary>
        /// Checks the universes the element touches and rescans its slots only when one of them
        /// holds a clash. Any slot with a count above 1 then makes the element invalid with
        /// AddressConflict. Every element sharing such a slot is marked.
        /// </summary>
        private void UpdateDMX_MarkElement(Element el)
        {
            if (el.AddressState == Element.AddressStates.Invalid) return; //do not mark invalid addresses
            bool conflict = false;
            // The universes checked are the universe offset, plus one more when a channel
            // remainder reaches into a further universe. Universe 3 with universe offset 1 and
            // channel offset 20 checks universes 3 and 4.
            int numUnivs = el.DefaultUniverseOffset;
            if (el.DefaultChannelOffset > 0) numUnivs++;
            for (int i = el.Universe; i < el.Universe + numUnivs; i++)
            {
                conflict |= _dmxUniversesMoreElements[i];
            }
            if (conflict)
            {
                int thisUnivStart = el.Universe * 512 + el.StartAddress;
                int thisUnivEnd = (el.Universe + el.DefaultUniverseOffset) * 512 + el.StartAddress + el.DefaultChannelOffset;
                for (int i = thisUnivStart; i < thisUnivEnd; i++)
                {
                    if (_dmxChannelsElementCount[i] > 1)
                    {
                        el.InvalidAddressReason = InvalidAddress.InvalidReasons.AddressConflict;
                        el.AddressState = Element.AddressStates.Invalid;
                    }
                }
            }
        }

        internal int GetNextFreeUniverse()
        {
            // Returns the lowest universe without a valid element, based on the last summary. When
            // all are used, the result is the array length, MAX_UNIVERSE + 1.
            int result = 0;
            while (result < _dmxUniversesUsed.Length && _dmxUniversesUsed[result]) result++;
            return result;
        }

        internal int[] GetUsedUniverses()
        {
            List<int> universes = new List<int>();
            // Returns the used universes in ascending order.
            for (int i = 0; i < _dmxUniversesUsed.Length; i++)
            {
                if (_dmxUniversesUsed[i]) universes.Add(i);
            }
            return universes.ToArray();
        }

        /// <summary>
        /// Applies the definition to every element of that type, alone or inside a group.
        /// </summary>
        internal void UpdateElementDefinitions(ElementDefinition edef)
        {
            foreach (ElementComponent ec in _components)
            {
                if (ec is Element)
                {
                    Element el = ec as Element;
                    if (el.ElementType == edef.ID)
                    {
                        el.UpdateElementDefinition(edef);
                    }
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        if (el.ElementType == edef.ID)
                        {
                            el.UpdateElementDefinition(edef);
                        }
                    }
                }
            }
        }

        public void MoveSelection(Vector v)
        {
            // Each selected component shifts by the same vector. How a group moves its members is
            // up to the group's Position.
            foreach (ElementComponent ec in _selectedComponents)
            {
                ec.Position = ec.Position + v;
            }
        }

        #region Rotation

        public void Rotate(double angle)
        {
            RotateSelection(angle);
        }

        /// <summary>
        /// Rotates the selection about the centre of the combined outline bounds of all selected
        /// elements, group members included. Each element's position is turned about that point and
        /// its own rotation is increased. An empty selection leaves the extremes unset, but then
        /// nothing is rotated.
        /// </summary>
        public void RotateSelection(double rotAngle)
        {
            double outLeft = double.MaxValue;
            double outTop = double.MaxValue;
            double outRight = double.MinValue;
            double outBottom = double.MinValue;
            foreach (ElementComponent component in SelectedComponents)
            {
                if (component is Element)
                {
                    Rect bound = ((Element)component).Outline.Bounds;
                    outLeft = Math.Min(outLeft, bound.Left);
                    outTop = Math.Min(outTop, bound.Top);
                    outRight = Math.Max(outRight, bound.Right);
                    outBottom = Math.Max(outBottom, bound.Bottom);
                }
                else if (component is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)component).Elements)
                    {
                        Rect bound = el.Outline.Bounds;
                        outLeft = Math.Min(outLeft, bound.Left);
                        outTop = Math.Min(outTop, bound.Top);
                        outRight = Math.Max(outRight, bound.Right);
                        outBottom = Math.Max(outBottom, bound.Bottom);
                    }
                }
            }
            // The centre is taken from the bounds before any element moves, so every element turns
            // about the same point.
            Point rotCenter = new Point((outLeft + outRight) / 2, (outTop + outBottom) / 2);
            foreach (ElementComponent ec in SelectedComponents)
            {
                if (ec is Element)
                {
                    RotateElement((Element)ec, rotAngle, rotCenter);
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        RotateElement(el, rotAngle, rotCenter);
                    }
                }
            }
        }

        private void RotateElement(Element el, double rotAngle, Point rotCenter)
        {
            // The element's offset from the centre is turned into length and angle, the rotation
            // is added, and the result is converted back. An element at centre+(10,0) rotated by
            // 90° ends at centre+(0,10). With WPF's downward Y axis, positive angles turn
            // clockwise on screen.
            Vector diff = el.Position - rotCenter;
            double len = Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y);
            double angle = Math.Atan2(diff.Y, diff.X);
            double newAngle = angle + rotAngle * Math.PI / 180;
            // Keeps the angle within (−π, π]. Cos and sin give the same result either way.
            if (newAngle > Math.PI) newAngle -= Math.PI * 2;
            else if (newAngle <= -Math.PI) newAngle += Math.PI * 2;
            Vector newPos = new Vector(len * Math.Cos(newAngle), len * Math.Sin(newAngle));
            el.Position = rotCenter + newPos;
            // The element's rotation accumulates without wrapping, so 350 + 20 gives 370.
            el.Rotation = el.Rotation + rotAngle;


        }

        #endregion // Rotation
        #endregion

        /// <summary>
        /// Returns the first top-level component in list order that reports a hit. For a group,
        /// that is the first member hit. If a group reports a hit but none of its members does, the
        /// search still stops and returns null.
        /// </summary>
        internal Element GetElementAt(Point ptReal)
        {
            Element el = null;
            foreach (ElementComponent ec in _components)
            {
                if (ec.IsHit(ptReal))
                {
                    if (ec is Element)
                    {
                        el = (Element)ec;
                    }
                    else if (ec is ElementGroup)
                    {
                        foreach (Element groupEl in ((ElementGroup)ec).Elements)
                        {
                            if (groupEl.IsHit(ptReal))
                            {
                                el = groupEl;
                                break;
                            }
                        }
                    }
                    break;
                }
            }
            return el;
        }
        //#######################################################################################################
        //Centralized undo/redo #####################################
        #region undo/redo


        public PixelPatchModelCopy CreateCopy()
        {
            return CreateCopy(null, null, null);
        }

        /// <summary>
        /// Builds an independent snapshot for undo. When sender and propertyName name a changed
        /// property, the copy of that component or resolution gets oldValue back, so a snapshot
        /// taken after the change describes the state before it.
        /// </summary>
        public PixelPatchModelCopy CreateCopy(object sender, String propertyName, object oldValue)
        {
            PixelPatchModelCopy copy = new PixelPatchModelCopy();
            // The slot counts and the clash flags are cloned into the snapshot.
            copy._dmxChannelsElementCount = (int[])_dmxChannelsElementCount.Clone();
            copy._dmxUniversesMoreElements = (bool[])_dmxUniversesMoreElements.Clone();
            //values that refer to objects that will be copied in the next step
            LinkedList<ElementReferences> references = new LinkedList<ElementReferences>();
            // Each component is copied. References to layers and predecessors are recorded by name
            // and layer ID, so the copies can be rewired to the copied layers and copied elements
            // rather than the originals.
            copy._components = new LinkedList<ElementComponent>();
            foreach (ElementComponent ec in _components)
            {
                if (ec is Element)
                {
                    Element el = (Element)ec;
                    references.AddLast(new ElementReferences(el.Name, el.Layer.ID, el.Predecessor == null ? null : el.Predecessor.Name));
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        references.AddLast(new ElementReferences(el.Name, el.Layer.ID, el.Predecessor == null ? null : el.Predecessor.Name));
                    }
                }
                ElementComponent newEc = ec.Copy();
                // The old value is restored only when the sender is a top-level element. Members
                // of groups are not matched here.
                if (ec == sender &&  newEc is Element)
                {
                    switch (propertyName)
                    {
                        case "OutlineColor":
                            ((Element)newEc).OutlineColor = (Media.Color)oldValue;
                            break;
                        case "LEDColor":
                            ((Element)newEc).LEDColor = (Media.Color)oldValue;
                            break;
                        case "FillColor":
                            ((Element)newEc).FillColor = (Media.Color)oldValue;
                            break;
                        case "Rotation":
                            ((Element)newEc).Rotation = (double)oldValue;
                            break;
                        case "Layer":
                            ((Element)newEc).Layer = (Layer)oldValue;
                            // The reference entry just added belongs to this element, so its
                            // recorded layer ID is set back too. Otherwise the relinking below
                            // would overwrite the restored layer.
                            references.Last.Value.layerID = ((Layer)oldValue).ID;
                            break;
                        case "Address":
                            ((Element)newEc).SetAddress((ElementAddress)oldValue);
                            break;
                    }
                }
                copy._components.AddLast(newEc);
            }
            // The layers are rebuilt with the same IDs, names and flags, so the recorded IDs find
            // their copies.
            copy._layers = new Layers();
            foreach (Layer ly in _layers)
            {
                Layer newLy = new Layer(ly.ID, ly.Name);
                newLy.IsLocked = ly.IsLocked;
                newLy.IsVisible = ly.IsVisible;
                copy._layers.Add(newLy);
            }
            copy._selectedLayer = copy._layers.GetLayerByID(_selectedLayer.ID);
            // Name lookup over the copied elements. Relinking depends on element names being
            // unique.
            copy._elementNames = new ElementNameDictionary();
            foreach (ElementComponent ec in copy._components)
            {
                if (ec is Element)
                {
                    copy._elementNames.AddElement((Element)ec);
                }
                else if (ec is ElementGroup)
                {
                    foreach (Element el in ((ElementGroup)ec).Elements)
                    {
                        copy._elementNames.AddElement(el);
                    }
                }
            }
            // Each copied element gets its copied layer and, when a predecessor name was recorded,
            // its copied predecessor.
            foreach (ElementReferences er in references)
            {
                Element el = copy._elementNames[er.elementName];
                el.Layer = copy._layers.GetLayerByID(er.layerID);
                if (er.predecessorName != null && er.predecessorName.Length > 0)
                    el.Predecessor = copy._elementNames[er.predecessorName];
            }
            // Each used definition gets a new view model over the definition that
            // GetElementDefinition returns for its key.
            copy._usedDefinitions = new ObservableDictionary<string, LibraryElementDefinitionViewModel>();
            foreach (KeyValuePair<string, LibraryElementDefinitionViewModel> kvp in _usedDefinitions)
            {
                copy._usedDefinitions.Add(kvp.Key,
                    new LibraryElementDefinitionViewModel(this.GetElementDefinition(kvp.Key)));
            }
            copy._sourceResolutions = new SourceResolutionsList();
            foreach (SourceResolution src in _srcResolutions)
            {
                // Resolutions are copied, and the sender's changed property is reset to oldValue.
                SourceResolution newSrc = (SourceResolution)src.Copy();
                if (src == sender)
                {
                    switch (propertyName)
                    {
                        case "ScaleX":
                            newSrc.ScaleX = (double)oldValue;
                            break;
                        case "ScaleY":
                            newSrc.ScaleY = (double)oldValue;
                            break;
                        case "OffsetX":
                            newSrc.OffsetX = (double)oldValue;
                            break;
                        case "OffsetY":
                            newSrc.OffsetY = (double)oldValue;
                            break;
                        case "Color":
                            newSrc.Color = (Media.Color)oldValue;
                            break;
                    }
                }
                copy._sourceResolutions.AddSourceResolution(newSrc);
            }
            return copy;
        }

        /// <summary>
        /// Reinstates a snapshot. The copy's layer and component collections become the model's
        /// own, so restoring the same copy again would hand over those same, since-edited lists.
        /// Definitions and resolutions are refilled into the existing collections instead.
        /// </summary>
        public void RestoreCopy(PixelPatchModelCopy copy)
        {
            // Handlers are detached before the layer list is swapped, so the old list stops
            // reporting to the model.
            _layers.LayerStatusChanged -= LayerStatusChanged;
            _srcResolutions.ResolutionPropertyChanged -= SourceResolutionChanged;
            this.ClearSelection();

			// retrieve layers
            _layers.LayerStatusChanged -= LayerStatusChanged;
            // The copied layer list is adopted and the layer handler is attached to it.
            _layers = copy._layers;
            _layers.LayerStatusChanged += LayerStatusChanged;

			// retrieve elements and selection
            _selectedComponents.Clear();
            _components = copy._components;
            // The selection is rebuilt from the Selected flags of the restored top-level
            // components.
            foreach (ElementComponent ec in _components)
            {
                if (ec.Selected)
                    _selectedComponents.Add(ec);
            }

            // retrieve element library
            _usedDefinitions.Clear();
            // The existing dictionary instance is kept and refilled, so anything bound to it stays
            // connected.
            foreach (KeyValuePair<string, LibraryElementDefinitionViewModel> kvp in copy._usedDefinitions)
            {
                _usedDefinitions.Add(kvp.Key, kvp.Value);
            }

			// retrieve sources and elements
            _srcResolutions.Clear();
            foreach (SourceResolution src in copy._sourceResolutions)
            {
                _srcResolutions.AddSourceResolution(src);
            }
            // The layer list is announced first: a list bound to the layers and to the selected
            // layer drops its selection when its items are replaced, and would clear the layer
            // selected here.
            NotifyPropertyChanged("Layers");
            this.SelectedLayer = copy._selectedLayer;
            // Resolution listeners are told about the change only after everything else is
            // restored.
            _srcResolutions.NotifyResolutionChanged();
        }

        #endregion //undo/redo
        //##################################

        internal AbstractSourceResolution CheckForResolution(System.Drawing.Size videoSize)
        {
            // Returns the first source resolution whose size equals the video size, or null if
            // there is none.
            AbstractSourceResolution foundResolution = null;
            foreach (SourceResolution sr in SourceResolutions)
            {
                if (sr.Resolution == videoSize)
                {
                    foundResolution = sr;
                    break;
                }
            }
            return foundResolution;
        }

        internal UniversePixelPatch[] GetUniversePixelPatches(AbstractSourceResolution res, bool includeInvalid = false)
        {
            List<PatchedPixel> pix = GetPixelPatch(res, includeInvalid);
            // The patch has one slot per universe from 0 to MAX_UNIVERSE. Pixels in universes outside
            // that range are grouped but never stored.
            UniversePixelPatch[] result = new UniversePixelPatch[Constants.MAX_UNIVERSE + 1];
            int lastUniverse = -1;
            int maxChannel = 0;
            LinkedList<PatchedPixel> currentUniverse = null;
            // OrderBy is stable, so pixels keep their patch order within a universe. Each run of
            // equal universes becomes one entry whose maximum channel is the largest LastChannel
            // in the run. Pixels in universes 0, 0 and 2 fill result[0] with two pixels and
            // result[2] with one, leaving result[1] null.
            foreach(PatchedPixel led in pix.OrderBy(led => led.Universe))
            {                
                if (lastUniverse != led.Universe)
                {
                    // Closes the previous run once the universe changes. The check skips the start
                    // value −1 and universes beyond the array.
                    if (lastUniverse > -1 && lastUniverse < result.Length)
                    {
                        result[lastUniverse] = new UniversePixelPatch(currentUniverse, maxChannel);
                    }
                    lastUniverse = led.Universe;
                    maxChannel = 0;
                    currentUniverse = new LinkedList<PatchedPixel>();
                }
                currentUniverse.AddLast(led);
                maxChannel = Math.Max(maxChannel, led.LastChannel);
            }
            // The last run has no following universe to close it, so it is stored here.
            if (lastUniverse > -1 && lastUniverse < result.Length)
                result[lastUniverse] = new UniversePixelPatch(currentUniverse, maxChannel);
            return result;
        }
        //###########################################################################################

        public ElementDefinition GetElementDefinition(string typeName)
        {
            // Used definitions take precedence over the library. The result is null when the type
            // is in neither.
            if (_usedDefinitions.ContainsKey(typeName)) return _usedDefinitions[typeName].ElementDefinition;
            else if (_elLibrary.Contains(typeName)) return _elLibrary[typeName];
            else return null;
        }

        private string GenerateElementName()
        {
            // The name is built from the current date and time, in the culture's default format,
            // plus the milliseconds and a per-model counter. The counter keeps names distinct when
            // two are made within the same millisecond.
            DateTime dt = DateTime.Now;
            return String.Format("{0}:{1}-{2}", dt, dt.Millisecond, ++_lastNameNumber);
        }

        #region structInternal

        /// <summary>
        /// Pairs a read element with the name of its predecessor until every element is available
        /// for lookup by name.
        /// </summary>
        private class PredecessorLinkage
        {
            public readonly Element Element;
            public readonly string PredecessorName;

            internal PredecessorLinkage(Element el, string name)
            {
                Element = el;
                PredecessorName = name;
            }
        }

        #endregion // structInternal
    }
    #endregion
}
