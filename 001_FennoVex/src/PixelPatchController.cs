using FennoVex.elements;
using FennoVex.enums;
using FennoVex.gui;
using FennoVex.helper;
using FennoVex.resolutions;
using FennoVex.undo;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FennoVex
{
    /// <summary>
    /// Central controller between the main window and the model; every mutating call opens an undo
    /// step before it changes the model and then raises VisualsNeedUpdate and, where the selection
    /// can change, SelectionChanged.
    /// </summary>
    public class PixelPatchController
    {
        // Main mvc elements
        private Window1 _wnd;
        private PixelPatchModel _model;
        private PatchTestModel _patchTest;
        private StatusDiscoverModel _discoverModel;
        private UndoManager _undo;

        // Notification Interfaces
        public delegate void VisualsNeedUpdateHandler(object sender);
        public event VisualsNeedUpdateHandler VisualsNeedUpdate;

        public delegate void SelectionChangedHandler(object sender);
        public event SelectionChangedHandler SelectionChanged;

        #region Properties
        /// <summary>
        /// The model of this controller
        /// </summary>
        public PixelPatchModel Model
        {
            get { return _model; }
        }

        /// <summary>
        /// The patch tester which has to be owned by the individual viewer
        /// </summary>
        public PatchTestModel PatchTestModel
        {
            get { return _patchTest; }
        }

        /// <summary>
        /// The discover model for checking the status of DMX devices
        /// </summary>
        public StatusDiscoverModel StatusDiscoverModel
        {
            get { return _discoverModel; }
        }

        /// <summary>
        /// The undo manager
        /// </summary>
        public UndoManager UndoManager
        {
            get { return _undo; }
        }

        public bool IsUndoAvailable
        {
            get { return _undo.IsUndoAvailable; }
        }

        public bool IsRedoAvailable
        {
            get { return _undo.IsRedoAvailable; }
        }
        #endregion

        // Constructor /////////////////////////////////////////////////////////
        internal PixelPatchController(Window1 wnd)
        {
            // The undo manager is built on the model instance created here, so the model must
            // never be replaced afterwards or undo would act on a stale object.
            _wnd = wnd;
            _model = new PixelPatchModel();
            _patchTest = new PatchTestModel(this);
            _discoverModel = new StatusDiscoverModel(this);
            _undo = new UndoManager(_model);

            // Layer visibility or lock changes do not pass through this controller, so the views
            // are refreshed from this event instead. Undo and redo replace the layer list, so
            // they move this handler to the restored one.
            _model.Layers.LayerStatusChanged += LayerStatusChangedHandler;
            // The drawing panel is only hooked up after the window has loaded, so view switches
            // that happen before that are not seen here.
            _wnd.Loaded += (c, e) =>
            {
                _wnd.pnlDrawingNG.ViewChanged += DrawingViewChangedHandler;
            };
            // Patch testing is stopped on application exit so that no test output keeps running
            // once the editor closes.
            Application.Current.Exit += (c, e) =>
            {
                _patchTest.StopTesting();
            };
        }

        // Userinterface interaction ///////////////////////////////////////////
        /// <summary>
        /// invokes a new model with empty elements 
        /// </summary>
        internal void New()
        {
            // The undo history is cleared before the model is reset, so undo can never step back
            // into the previous layout.
            _undo.Clear();
            _model.New();
            // The DMX summary is rebuilt after every change that can affect addressing, before the
            // views are notified, so the views read the new summary.
            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
            NotifySelectionChanged();

            // User will get element library since new layout is empty
            _wnd.ShowElementLibrary(true);
        }

        /// <summary>
        /// resumes an existing model from file
        /// </summary>
        /// <param name="fileName">the source file to resume from</param>
        internal void Load(string fileName)
        {
            // History is dropped before loading because its steps refer to the model content that
            // Load replaces.
            _undo.Clear();
            _model.Load(fileName);
            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
            NotifySelectionChanged();

            _wnd.ShowElementLibrary(false);
            _wnd.pnlDrawingNG.ZoomFit();
        }

        /// <summary>
        /// determines if the option to save without dialog is available
        /// </summary>
        /// <returns>true if yes, false otherwise</returns>
        internal bool IsSaveAvailable()
        {
            // Save without a dialog is only offered once the model has a file name from an earlier
            // load or save.
            return _model.LastFileName != null;
        }

        /// <summary>
        /// saves the model to its original file without showing any dialog
        /// </summary>
        internal void Save()
        {
            // Plain Save always passes false for ignoreInvalid; only SaveAs callers can choose to
            // ignore invalid content.
            SaveAs(_model.LastFileName, false);
        }

        /// <summary>
        /// saves the model to a given file
        /// </summary>
        /// <param name="fileName">the target file</param>
        /// <param name="ignoreInvalid">whether invalid content is ignored while saving</param>
        internal void SaveAs(string fileName, bool ignoreInvalid = false)
        {
            _model.SaveAs(fileName, ignoreInvalid);
        }

        /// <summary>
        /// adds a new layer
        /// </summary>
        internal void AddNewLayer()
        {
            // The undo step is created before the change so that the state it captures is the one
            // to return to.
            _undo.CreateStep("Add New Layer");
            _model.AddNewLayer();
        }

        /// <summary>
        /// deletes the currently selected layer
        /// </summary>
        internal void DeleteSelectedLayer()
        {
            _undo.CreateStep("Delete Layer");
            _model.DeleteSelectedLayer();
            // The layer's elements now lie on the first layer.
            NotifyVisualUpdate();
        }

        /// <summary>
        /// renames the given layer
        /// </summary>
        /// <param name="ly">the layer to rename</param>
        /// <param name="name">the new name</param>
        internal void RenameLayer(Layer ly, string name)
        {
            _undo.CreateStep("Rename Layer");
            ly.Name = name;
        }

        /// <summary>
        /// sets the given element to fixed addressing
        /// </summary>
        /// <param name="el">the element to change addressing for</param>
        /// <param name="universe">the new universe</param>
        /// <param name="startAddress">the new start address</param>
        internal void SetFixedAddress(Element el, int universe, int startAddress)
        {
            // All three addressing fields change under one undo step, so a single undo restores
            // mode, universe and start address together.
            _undo.CreateStep("changed address");
            el.AddressingMode = AddressingModes.Fixed;
            el.Universe = universe;
            el.StartAddress = startAddress;

            _model.UpdateDMXSummary();
            // The property panel shows the new address; while it is typed there, the panel gets
            // back the values it holds, and its boxes keep the text being typed.
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// sets the currently selected element to fixed addressing, starting at address 1 of its universe
        /// </summary>
        internal void SetFixedAddress()
        {
            // The overload called below opens the undo step, so nothing selected leaves no step.
            Element el = _model.SelectedElement;
            if (el != null)
            {
                // The element keeps its current universe and restarts at address 1.
                SetFixedAddress(el, el.Universe, 1);
            }
        }

        /// <summary>
        /// sets the universe and the start address of the currently selected element
        /// </summary>
        /// <param name="universe">the new universe</param>
        /// <param name="channel">the new start address</param>
        internal void SetFixedAddress(int universe, int channel)
        {
            // As above, the overload called below opens the undo step.
            Element el = _model.SelectedElement;
            if (el != null)
            {
                SetFixedAddress(el, universe, channel);
            }
        }

        /// <summary>
        /// sets an element to relative addressing to another element
        /// </summary>
        /// <param name="el">the element to change addressing for</param>
        /// <param name="predecessor">the element from which the relative addressing is calculated</param>
        internal void SetRelativeAddress(Element el, Element predecessor)
        {
            _undo.CreateStep("change address");
            // Any element that already follows this predecessor, at top level or inside a group,
            // is detached first, so each predecessor ends up with only one relative successor.
            foreach (ElementComponent comp in _model.Components)
            {
                if (comp is Element)
                {
                    if (((Element)comp).Predecessor == predecessor)
                    {
                        ((Element)comp).Predecessor = null;
                    }
                }
                else if (comp is ElementGroup)
                {
                    foreach (Element e in comp.Elements)
                        if (e.Predecessor == predecessor)
                            e.Predecessor = null;
                }
            }

            el.AddressingMode = AddressingModes.Relative;
            el.Predecessor = predecessor;
            // The selection is cleared after linking.
            ClearSelection();

            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// sets the currently selected element to relative addressing
        /// </summary>
        internal void SetRelativeAddress()
        {
            _undo.CreateStep("change address");
            Element el = _model.SelectedElement;
            if (el != null)
            {
                // With no predecessor left, the address is derived from the relative mode alone.
                el.Predecessor = null;
                el.AddressingMode = AddressingModes.Relative;
            }

            // The summary and the views are refreshed even when no element was selected.
            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// offsets the start address of all selected elements
        /// </summary>
        /// <param name="deltaUniverse">the value to add to the universe of all selected items</param>
        /// <param name="deltaAddress">the value to add to the address of all selected items</param>
        internal void SelectionOffsetAddress(int deltaUniverse, int deltaAddress)
        {
            _undo.CreateStep("offset addresses");
            _model.SelectionOffsetAddress(deltaUniverse, deltaAddress);

            _model.UpdateDMXSummary();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// Moves all selected components.
        /// </summary>
        /// <param name="v">the direction to move</param>
        internal void MoveSelection(Vector v)
        {
            _undo.CreateStep("move");
            _model.MoveSelection(v);
            NotifyVisualUpdate();
        }

        /// <summary>
        /// adds the given component to selection
        /// </summary>
        /// <param name="component">the component to add</param>
        internal void AddToSelection(ElementComponent component)
        {
            // Selection changes open no undo step, so undo never restores an earlier selection.
            _model.AddToSelection(component);
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }
        
        /// <summary>
        /// Select a list of ElementComponents.
        /// </summary>
        /// <param name="components">the components to add</param>
        internal void AddToSelection(LinkedList<ElementComponent> components)
        {
            _model.AddToSelection(components);
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// removes the given component from selection
        /// </summary>
        /// <param name="comp">the component to remove</param>
        internal void RemoveFromSelection(ElementComponent comp)
        {
            _model.RemoveFromSelection(comp);
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// selects a given list of components
        /// </summary>
        /// <param name="components">the components to select</param>
        internal void Select(LinkedList<ElementComponent> components)
        {
            _model.Select(components);
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// selects a given component
        /// </summary>
        /// <param name="comp">the component to select</param>
        internal void Select(ElementComponent comp)
        {
            _model.Select(comp);
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// selects all components
        /// </summary>
        internal void SelectAll()
        {
            _model.SelectAll();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// clears current selection
        /// </summary>
        internal void ClearSelection()
        {
            _model.ClearSelection();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// groups the selected components
        /// </summary>
        internal void Group()
        {
            _undo.CreateStep("Group");
            _model.Group();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// dissolves ElementGroups in the selection
        /// </summary>
        internal void Ungroup()
        {
            _undo.CreateStep("Ungroup");
            _model.Ungroup();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// rotates all currently selected elements
        /// </summary>
        /// <param name="angle">the angle by which to rotate</param>
        internal void Rotate(double angle)
        {
            _undo.CreateStep("Rotate Elements");
            _model.Rotate(angle);

            NotifyVisualUpdate();
        }

        /// <summary>
        /// copies all selected items and puts a given count of all copies to the model
        /// </summary>
        /// <param name="numberX">count of items in x-direction</param>
        /// <param name="numberY">count of items in y-direction</param>
        /// <param name="displacement">distance between the items</param>
        /// <param name="addressingDirection">addressing direction relative to the first one</param>
        /// <param name="alternate">alternate the addressing directions</param>
        /// <param name="fixtRestartCount">at how many fixtures addressing restarts from next universe</param>
        /// <param name="fixtRestartLine">fixt Restart count grid.</param>
        internal void InsertFurtherElements(int numberX, int numberY, Vector displacement,
            InsertFurtherElementsDialog.AddressingDirections addressingDirection, bool alternate,
            int fixtRestartCount, bool fixtRestartLine)
        {
            // The whole grid of copies is a single undo step, so one undo removes every inserted
            // copy.
            _undo.CreateStep("Insert Further");
            _model.InsertFurtherElements(numberX, numberY, displacement,
                addressingDirection, alternate, fixtRestartCount, fixtRestartLine);

            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// deletes all selected components from the model
        /// </summary>
        internal void DeleteSelected()
        {
            _undo.CreateStep("Delete Elements");
            _model.DeleteSelected();

            _model.UpdateDMXSummary();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// replaces all currently selected elements with a given definition
        /// </summary>
        /// <param name="edef">the new definition for all selected items</param>
        internal void ReplaceSelectedElements(ElementDefinition edef)
        {
            _undo.CreateStep("Replace Definition");
            _model.ReplaceSelectedElements(edef);

            _model.UpdateDMXSummary();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// sets the fill color for all selected items
        /// </summary>
        /// <param name="col">the new fill color</param>
        internal void SetFillColor(Color col)
        {
            _undo.CreateStep("Fill Color");
            _model.SetFillColor(col);
            NotifyVisualUpdate();
        }

        /// <summary>
        /// sets the currently selected layer
        /// </summary>
        /// <param name="ly">the layer to select</param>
        internal void SetLayer(Layer ly)
        {
            _model.SetLayer(ly);
            NotifyVisualUpdate();
        }

        /// <summary>
        /// inserts a new element at a certain position
        /// </summary>
        /// <param name="elementID">the element id</param>
        /// <param name="pos">the position where to insert</param>
        internal void InsertElement(string elementID, Point pos, bool updateDefinition)
        {
            _undo.CreateStep("Inserted Element");
            _model.InsertElement(elementID, pos, updateDefinition);

            _model.UpdateDMXSummary();
            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// Moves the currently selected model or duplicates it.
        /// </summary>
        /// <param name="x">the move distance in x</param>
        /// <param name="y">the move distance in y</param>
        /// <param name="duplicate">If true, a copy will be moved</param>
        internal void MoveSelected(double x, double y, bool duplicate)
        {
            // Duplicate and move share one undo step, so one undo removes the copies rather than
            // just moving them back.
            _undo.CreateStep((duplicate ? "Duplicated " : "Moved ") + "Selection");

            if (duplicate)
            {
                _model.SelectionDuplicate();
            }

            _model.MoveSelection(new Vector(x, y));
            // Only duplication adds addresses; a plain move leaves the DMX summary as it is.
            if (duplicate) _model.UpdateDMXSummary();

            NotifySelectionChanged();
            NotifyVisualUpdate();
        }

        /// <summary>
        /// copies the current selection to clipboard
        /// </summary>
        internal void ClipboardCopy()
        {
            _model.ClipboardCopy();
        }

        /// <summary>
        /// pastes the clipboard content to the model
        /// </summary>
        internal void ClipboardPaste()
        {
            // Nothing happens, and no undo step is created, unless the clipboard holds data in the
            // editor's own format.
            if (Clipboard.ContainsData(Constants.CLIPBOARD_ID))
            {
                _undo.CreateStep("Paste");
                _model.ClipboardPaste();
                _model.UpdateDMXSummary();
                NotifyVisualUpdate();
                NotifySelectionChanged();
            }
        }

        /// <summary>
        /// cuts the current selection and puts it to clipboard
        /// </summary>
        internal void ClipboardCut()
        {
            _undo.CreateStep("Cut");
            _model.ClipboardCut();
            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
            NotifySelectionChanged();
        }

        /// <summary>
        /// adds a new source resolution to the model
        /// </summary>
        /// <param name="res">the source resolution to add</param>
        internal void AddSourceResolution(SourceResolution res)
        {
            _undo.CreateStep("Add SourceResolution");
            _model.AddSourceResolution(res);
        }

        /// <summary>
        /// deletes a source resolution from the model
        /// </summary>
        /// <param name="srcRes">the source resolution to delete</param>
        internal void DeleteSourceResolution(AbstractSourceResolution srcRes)
        {
            _undo.CreateStep("Delete SourceResolution");
            _model.DeleteSourceResolution(srcRes);
        }

        internal void Undo()
        {
            // After undo or redo the summary is rebuilt and both notifications fire, since the
            // restored state may differ in addresses and in selection.
            _model.Layers.LayerStatusChanged -= LayerStatusChangedHandler;
            _undo.Undo();
            _model.Layers.LayerStatusChanged += LayerStatusChangedHandler;
            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
            NotifySelectionChanged();
        }

        internal void Redo()
        {
            _model.Layers.LayerStatusChanged -= LayerStatusChangedHandler;
            _undo.Redo();
            _model.Layers.LayerStatusChanged += LayerStatusChangedHandler;
            _model.UpdateDMXSummary();
            NotifyVisualUpdate();
            NotifySelectionChanged();
        }

        // Methods for inner mvc communication ////////////////////////////////

        /// <summary>
        /// notifies registered views for visual changes
        /// </summary>
        private void NotifyVisualUpdate()
        {
            // Copying the delegate is not needed here because events are raised only from the UI
            // thread.
            if (VisualsNeedUpdate != null)
            {
                VisualsNeedUpdate(this);
            }
        }

        /// <summary>
        /// notifies registered views that selection has changed
        /// </summary>
        private void NotifySelectionChanged()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this);
            }
        }

        // Event handler ///////////////////////////////////////////////////////
        private void LayerStatusChangedHandler(object sender, Layers.LayerStatusArgs eArgs)
        {
            NotifyVisualUpdate();
        }

        private void DrawingViewChangedHandler(object sender,
            DrawingView oldView, DrawingView newView)
        {
            // Leaving the status view stops device discovery so that it only runs while that view
            // is shown.
            switch (oldView)
            {
                case DrawingView.Status:
                    _discoverModel.Stop();
                    break;
            }

            switch (newView)
            {
                case DrawingView.Patch:
                    ClearSelection();
                    break;

                // The live view clears the selection and stops any running patch test.
                case DrawingView.Live:
                    ClearSelection();
                    _patchTest.IsActive = false;
                    break;

                case DrawingView.Select:
                    break;

                // Discovery runs only while the status view is active; it is stopped again when
                // that view is left.
                case DrawingView.Status:
                    _discoverModel.Start();
                    break;
            }
        }
    }
}
