/*
 * Main editor window. It sends keyboard shortcuts to the drawing panel and hands the controller's
 * models to the menus, tabs and property panels. Its handlers cover file, print, live-view,
 * export, layer, table and status-discovery actions. One controller is created first and shared by
 * the panel and most handlers. Its SelectionChanged event decides which property panel is shown,
 * and its VisualsNeedUpdate event refills the optional element table. File commands go through
 * SaveAs, whose bool result lets New and window closing abort after a cancelled or failed save,
 * while printing draws the model into one visual and scales its bounding box to the page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FennoVex.elements;
using FennoVex.enums;
using FennoVex.gui;
using FennoVex.gui.definitions;
using FennoVex.helper;
using ZensaTra.GuiComponents.ColorPicker;
using ZensaTra.GuiComponents.Numeric;
using Microsoft.Win32;
using FennoVex.streamexport;

namespace FennoVex
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Set only by DirectClose. While it is true, ClosingHandler skips the save prompt, so the
        /// window closes without asking and without offering to save.
        /// </summary>
        private bool blockSaveMsg = false;
        /// <summary>
        /// The one controller of this window, created in the constructor and also given to the
        /// drawing panel. The undo menu, tabs, property panels, patch-test checkbox and network
        /// list all take their DataContext from it or its models.
        /// </summary>
        internal PixelPatchController _controller;
        /// <summary>
        /// Built in LoadedHandler, not in the constructor, so it stays null until the window has
        /// finished loading.
        /// </summary>
        internal LibraryDirectoryViewModel _elemLib;

        /// <summary>
        /// Non-null only while the table view is shown. UpdateTable and SelectionChangedHandler
        /// test it for null, so they skip table work while the table is hidden.
        /// </summary>
        private ElementTable _currentTable = null;
        /// <summary>
        /// Holds at most one discovery dialog. Its Closed handler resets this field to null, so the
        /// next finished discovery creates a fresh dialog instead of reusing a closed window.
        /// </summary>
        internal DiscoveryTreeDialog _dlgDiscover;

        /// <summary>
        /// Height of the table row, kept across hiding and showing; 200 is used the first time the
        /// table appears, later values come from the row's actual height when it was hidden.
        /// </summary>
        private double _lastHeight = 200;

        /// <summary>
        /// Exposes the move-mode command to XAML. ToggleMoveMode_Command below switches the drawing
        /// tool between Hand and Select.
        /// </summary>
        public static RoutedUICommand ToggleMoveModeCommand
        {
            get { return mToggleMoveMode; }
        }

        /// <summary>
        /// Static field initializers run before the class is first used, so the property above
        /// never returns null, even though this field is declared after it.
        /// </summary>
        private static RoutedUICommand mToggleMoveMode = new RoutedUICommand("toggles move mode of drawing panel", "ToggleMoveMode", typeof(Window1));

        public Window1()
        {
            // Created before InitializeComponent, so handlers raised while the XAML is built can
            // already reach the controller; it receives this window as its argument.
            _controller = new PixelPatchController(this);
            InitializeComponent();

            // group elements
            var groupKeybinding = new KeyBinding(DrawingPanelNG.GroupCommand, Key.G, ModifierKeys.Control) { CommandTarget = pnlDrawingNG };
            // Each shortcut here sets CommandTarget to pnlDrawingNG, so the command is raised on
            // the drawing panel wherever keyboard focus is inside the window.
            InputBindings.Add(groupKeybinding);

            // ungroup elements
            var ungroupKeybinding = new KeyBinding(DrawingPanelNG.UngroupCommand, Key.U, ModifierKeys.Control) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(ungroupKeybinding);

            // insert element further down
            var insertFurtherKeybinding = new KeyBinding(DrawingPanelNG.InsertFurtherCommand, Key.I, ModifierKeys.Control) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(insertFurtherKeybinding);

            // move element / move duplicate
            var duplicateMoveMoveKeybinding = new KeyBinding(DrawingPanelNG.DuplicateMoveCommand, Key.M, ModifierKeys.Control) {CommandParameter = "move", CommandTarget = pnlDrawingNG };
            InputBindings.Add(duplicateMoveMoveKeybinding);
            // Same key as the binding above but with Shift added; the two differ only in
            // CommandParameter, "move" or "duplicate", which is passed along with the one
            // DuplicateMoveCommand.
            var duplicateMoveDuplicateKeybinding = new KeyBinding(DrawingPanelNG.DuplicateMoveCommand, Key.M, ModifierKeys.Control | ModifierKeys.Shift) {CommandParameter = "duplicate", CommandTarget = pnlDrawingNG };
            InputBindings.Add(duplicateMoveDuplicateKeybinding);

            // delet element
            var deleteKeybinding = new KeyBinding(ApplicationCommands.Delete, Key.Delete, ModifierKeys.None) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(deleteKeybinding);
            // Backspace raises the same Delete command as the Delete key, so either key gives the
            // same result.
            var deleteKeybinding2 = new KeyBinding(ApplicationCommands.Delete, Key.Back, ModifierKeys.None) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(deleteKeybinding2);

            // copy element
            var copyKeybinding = new KeyBinding(ApplicationCommands.Copy, Key.C, ModifierKeys.Control) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(copyKeybinding);
            // cut element
            var cutKeybinding = new KeyBinding(ApplicationCommands.Cut, Key.X, ModifierKeys.Control) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(cutKeybinding);
            // paste element
            var pasteKeybinding = new KeyBinding(ApplicationCommands.Paste, Key.V, ModifierKeys.Control) { CommandTarget = pnlDrawingNG };
            InputBindings.Add(pasteKeybinding);

            // The drawing panel and this window share one controller. The window then listens to
            // it: selection changes switch the property panels, and visual updates refill the
            // element table if it is shown.
            pnlDrawingNG.PixelPatchController = _controller;
           _controller.SelectionChanged += SelectionChangedHandler;
            _controller.VisualsNeedUpdate += UpdateTable;

            // The views get their models: the edit menu the undo steps' names, the tabs the model,
            // the property panels the controller, and the background image panel whichever image
            // the model holds after New or Load.
            miEdit.DataContext = _controller.UndoManager;
            tabCtrlElements.DataContext = _controller.Model;
            propElem.DataContext = _controller;
            propMult.DataContext = _controller;
            propBGImage.SetBinding(DataContextProperty, new System.Windows.Data.Binding("BackgroundImage") { Source = _controller.Model });
            // The patch-test checkbox works on the controller's separate test model, the same one
            // whose colours ChangeTestColorHandler edits.
            cbPatchTestRun.DataContext = _controller.PatchTestModel;
            cbNetIFs.DataContext = _controller.Model;
            // The network combo lists the machine's interfaces, while its DataContext is the
            // model; the first entry is selected at the end of the constructor.
            cbNetIFs.ItemsSource = ZensaTra.Network.NetIF.GetInterfaces();
            // The grid size control takes its limits from constants; GridNumCBUpDownHandler picks
            // the step values between them.
            nudGridSize.Minimum = Constants.GRID_SIZE_MIN;
            nudGridSize.Maximum = Constants.GRID_SIZE_MAX;

            // The Finished handler is posted with Dispatcher.BeginInvoke, so the work that touches
            // controls runs on the window's UI thread whichever thread raised the event.
            _controller.StatusDiscoverModel.Finished += (c, e) => this.Dispatcher.BeginInvoke(new Action(() =>
                                  {
                                      _controller.StatusDiscoverModel.RepaintState();
                                      // Re-enables the button that RefreshClick disabled, whether
                                      // or not any nodes were found.
                                      btnStateRefresh.IsEnabled = true;

                                      var s3nodes = _controller.StatusDiscoverModel.Nodes;
                                      // Null nodes means there is no tree to show; the dialog is
                                      // neither created nor updated in that case.
                                      if (s3nodes != null)
                                      {
                                          // Created once and reused while it stays open; a later
                                          // discovery only swaps its DataContext.
                                          if (_dlgDiscover == null)
                                          {
                                              _dlgDiscover = new DiscoveryTreeDialog();
                                              _dlgDiscover.Closed += (p, r) => { _dlgDiscover = null; };
                                          }
                                          _dlgDiscover.DataContext = s3nodes;
                                          // Show is non-modal, so the editor stays usable beside
                                          // the dialog; Activate brings an already open dialog to
                                          // the front when a later discovery refreshes it.
                                          _dlgDiscover.Show();
                                          _dlgDiscover.Activate();
                                      }
                                  }));
            // Runs after ItemsSource is filled, since index 0 selects the first listed interface
            // only once the list is in place.
            cbNetIFs.SelectedIndex = 0;
        }

        #region Patch Methods

        /// <summary>
        /// New command: asks whether to save first. Yes saves, No discards the current show, and
        /// Cancel keeps it untouched.
        /// </summary>
        private void NewCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.MessageBoxResult ceResult = System.Windows.MessageBox.Show("Do you want to save your current show?", "New Show", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (ceResult == System.Windows.MessageBoxResult.Cancel)
                return;

            if (ceResult == System.Windows.MessageBoxResult.Yes)
            {
                // A show that already has a file name is saved in place. Otherwise Save As is
                // offered, and cancelling it aborts the New, so the current show is kept; so does
                // a save that fails.
                if (_controller.Model.LastFileName != null)
                {
                    try
                    {
                        _controller.Save();
                    }
                    catch (Exception exc)
                    {
                        System.Windows.MessageBox.Show("Could not save file.\n" + exc.Message);
                        return;
                    }
                }
                else if (!SaveAs())
                    return;
            }
            // Reached on No, or on Yes after a successful save in place or through Save As.
            _controller.New();
        }

        /// <summary>
        /// Shows an open dialog for a single patch file, starting in the last used patch folder,
        /// and loads the chosen file through the controller.
        /// </summary>
        private void OpenCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog ceOpenDialog = new OpenFileDialog();
            ceOpenDialog.Filter = Constants.PATCH_FILE_DIALOG_FILTER;
            ceOpenDialog.Title = "Choose PixelPatch";
            ceOpenDialog.Multiselect = false;
            ceOpenDialog.InitialDirectory = GlobalVars.PatchDir;

            Nullable<bool> open = ceOpenDialog.ShowDialog();

            if (open == true)
            {
                try
                {
                    // The folder is stored before the load, so the next dialog opens there even
                    // when loading the file fails.
                    GlobalVars.PatchDir = new FileInfo(ceOpenDialog.FileName).Directory.FullName;
                    _controller.Load(ceOpenDialog.FileName);
                }
                catch (Exception exc)
                {
                    // Shows the exception message and, when there is one, the inner exception's
                    // message on a second line.
                    System.Windows.MessageBox.Show("Sorry, loading of PixelPatch failed.\n" + exc.Message + ((exc.InnerException != null) ? "\n" + exc.InnerException.Message : ""));
                    // force new for clean state
                    _controller.New();
                }
            }
        }

        /// <summary>
        /// Saves in place when the controller reports that a save is available, otherwise falls
        /// back to Save As; a failed save only reports the error and leaves the show as it is.
        /// </summary>
        private void SaveCmd_Executed(object sender, ExecutedRoutedEventArgs eArgs)
        {
            if (_controller.IsSaveAvailable())
            {
                try
                {
                    _controller.Save();
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show("Could not save file.\n" + e.Message);
                }
            }
            else
                SaveAs();
        }

        /// <summary>
        /// Enables Save from the same IsSaveAvailable test that the Executed handler uses.
        /// </summary>
        private void SaveCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _controller.IsSaveAvailable();
        }

        /// <summary>
        /// SaveAs's result is ignored here; only New and window closing act on it.
        /// </summary>
        private void SaveAsCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveAs();
        }

        /// <summary>
        /// Shows the save dialog, remembers the chosen folder and asks the controller to write the
        /// file. AddExtension with DefaultExt appends the patch extension when the typed name has
        /// none.
        /// </summary>
        private bool SaveAs()
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.AddExtension = true;
            saveDialog.DefaultExt = Constants.PATCH_FILE_EXTENSION;
            saveDialog.Title = "Save PixelPatch";
            saveDialog.Filter = Constants.PATCH_FILE_DIALOG_FILTER;
            saveDialog.InitialDirectory = GlobalVars.PatchDir;
            var save = saveDialog.ShowDialog(this);
            if (save == true)
            {
                GlobalVars.PatchDir = new FileInfo(saveDialog.FileName).Directory.FullName;
                // Read right after the dialog closes: if Left Alt is held at that moment, true is
                // passed as the second argument of the controller's SaveAs.
                bool reduce = Keyboard.IsKeyDown(Key.LeftAlt);
                try
                {
                    _controller.SaveAs(saveDialog.FileName, reduce);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show("Could not save file.\n" + e.Message);
                    return false;
                }

                // This returns true only when the file was saved. Callers such as New and Closing
                // treat false, a cancelled dialog or a failed save, as a cancel.
                return true;
            }
            else
                return false;
        }

        #endregion Patch Methods

        #region DrawingPanel Methods

        /// <summary>
        /// The three zoom buttons only forward to the drawing panel, which keeps the scale and
        /// origin that printing reads later.
        /// </summary>
        private void ZoomFitClick(Object sender, RoutedEventArgs e)
        {
            pnlDrawingNG.ZoomFit();
        }

        private void ZoomOutClick(Object sender, RoutedEventArgs e)
        {
            pnlDrawingNG.ZoomOut();
        }

        private void ZoomInClick(Object sender, RoutedEventArgs e)
        {
            pnlDrawingNG.ZoomIn();
        }

        #endregion DrawingPanel Methods

        #region Window Methods

        /// <summary>
        /// Runs once the window has loaded. It builds the element library from its folder, binds it
        /// to the tree, then opens a file named on the command line.
        /// </summary>
        private void LoadedHandler(Object sender, RoutedEventArgs e)
        {
            // create element's library
            _elemLib = new LibraryDirectoryViewModel(Constants.LIBRARY_PATH);
            // Library errors are shown in one message, but the library is bound to the tree either
            // way.
            if (!String.IsNullOrEmpty(_elemLib.Errors))
            {
                System.Windows.MessageBox.Show("Error(s) in the element library:\n" + _elemLib.Errors, "Library", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            _elementsTree.DataContext = _elemLib;

            // check command line parameter
            var args = Environment.GetCommandLineArgs();
            // length 1 => no param; length 2: app name + param
            if (args.Length > 1 && System.IO.File.Exists(args[1]))
            {
                // A failed load is reported and leaves a new show, as with the Open command.
                try
                {
                    _controller.Load(args[1]);
                }
                catch (Exception exc)
                {
                    System.Windows.MessageBox.Show("Sorry, loading of PixelPatch failed.\n" + exc.Message + ((exc.InnerException != null) ? "\n" + exc.InnerException.Message : ""));
                    _controller.New();
                }
            }
        }

        #endregion Window Methods

        #region Layer Methods

        private void NewLayerClick(Object sender, RoutedEventArgs e)
        {
            _controller.AddNewLayer();
        }

        /// <summary>
        /// Deleting needs a selected layer and at least two layers, so the model is never left with
        /// none. With one layer a warning is shown; otherwise the user must confirm before the
        /// controller deletes.
        /// </summary>
        private void DeleteLayerClick(Object sender, RoutedEventArgs e)
        {
            if (_controller.Model.SelectedLayer != null)
            {
                if (_controller.Model.Layers.Count < 2)
                {
                    MessageBox.Show(this, "You cannot delete all layers! There has to be at least one layer.", "Delete Layer", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBoxResult result = MessageBox.Show(this, "Are you sure to delete layer '" + _controller.Model.SelectedLayer.Name + "'?\nElements on that layer move to first layer.", "Delete Layer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        _controller.DeleteSelectedLayer();
                    }
                }
            }
        }

        #endregion Layer Methods

        #region Event Handler Methods

        /// <summary>
        /// Closes without the save prompt. The flag is never cleared, so any later Closing also
        /// skips the prompt.
        /// </summary>
        internal void DirectClose()
        {
            blockSaveMsg = true;
            Close();
        }

        /// <summary>
        /// Closing handler. Yes saves in place, or through Save As for a show without a file name;
        /// No closes without saving; Cancel, a failed save or a cancelled Save As keeps the window
        /// open through e.Cancel.
        /// </summary>
        private void ClosingHandler(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!blockSaveMsg)
            {
                MessageBoxResult result = MessageBox.Show(this, "Do you want to save your work?", "Save", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                if (result == MessageBoxResult.Yes)
                {
                    if (_controller.Model.LastFileName != null)
                    {
                        // A save that fails keeps the window open, as a cancelled Save As does.
                        try
                        {
                            _controller.Save();
                        }
                        catch (Exception exc)
                        {
                            MessageBox.Show(this, "Could not save file.\n" + exc.Message);
                            e.Cancel = true;
                        }
                    }
                    else
                    {
                        e.Cancel = !SaveAs();
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
            // Closing the dialog also runs its Closed handler, which sets _dlgDiscover back to
            // null.
            if (_dlgDiscover != null)
                _dlgDiscover.Close();
        }

        /// <summary>
        /// Picks a video for the panel's live view and remembers its folder and path. A file that
        /// cannot be played is reported by MediaFailedHandler, which clears the source again.
        /// </summary>
        private void LiveViewOpenVideoClick(Object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select video file to play";
            dialog.InitialDirectory = GlobalVars.VideoDir;
            var result = dialog.ShowDialog(this);
            if (result == true)
            {
                pnlDrawingNG.LiveView.Source = dialog.FileName;
                GlobalVars.VideoDir = new FileInfo(dialog.FileName).Directory.FullName;
                GlobalVars.LastLiveVideo = dialog.FileName;
            }
        }

        /// <summary>
        /// Play and pause only forward to the drawing panel's live view.
        /// </summary>
        private void LiveViewPlayClick(Object sender, RoutedEventArgs e)
        {
            pnlDrawingNG.LiveViewPlay();
        }

        private void LiveViewPauseClick(Object sender, RoutedEventArgs e)
        {
            pnlDrawingNG.LiveViewPause();
        }

        /// <summary>
        /// Both export dialogs get the model and run modally with this window as owner, so the
        /// editor waits until they close.
        /// </summary>
        private void ExportStreamClick(Object sender, RoutedEventArgs e)
        {
            ConvertToStreamDialog ceConvertToStream = new ConvertToStreamDialog(_controller.Model);
            ceConvertToStream.Owner = this;
            ceConvertToStream.ShowDialog();
        }

        private void ExportImageSequenceClick(Object sender, RoutedEventArgs e)
        {
            ImageSequenceToStreamDialog ceImageSequence = new ImageSequenceToStreamDialog(_controller.Model);
            ceImageSequence.Owner = this;
            ceImageSequence.ShowDialog();
        }

        /// <summary>
        /// Clicking the logo opens the about dialog modally over this window.
        /// </summary>
        private void LogoClickHandler(Object sender, MouseButtonEventArgs e)
        {
            AboutDialog ceAboutDialog = new AboutDialog();
            ceAboutDialog.Owner = this;
            ceAboutDialog.ShowDialog();
        }

        #endregion Event Handler Methods

        #region Print Methods

        /// <summary>
        /// Printing runs in two steps. The options dialog picks the range and extras, then one
        /// visual is drawn in drawing coordinates while a bounding box is gathered. Last, the
        /// system print dialog runs and a transform fits that box to the printable area.
        /// </summary>
        private void PrintCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PrintPropertiesDialog dialog = new PrintPropertiesDialog();
            dialog.Owner = this;
            // The Selected range is offered only when something is selected.
            dialog.SelectionRangeEnabled = _controller.Model.SelectionCount > 0;
            Nullable<bool> result = dialog.ShowDialog();
            if (result != true)
                return;

            PrintingOptions options = dialog.SelectedPrintingOptions;

            // Rect.Empty leaves the other rect unchanged in Union, so the first component's rect
            // becomes the box and later ones widen it: (0,0,10,10) joined with (20,5,10,10) gives
            // (0,0,30,15).
            Rect boundingBox = Rect.Empty;

            DrawingVisual visual = new DrawingVisual();
            // Drawing order sets stacking: the background image first, then components, then link
            // marks on top.
            using (DrawingContext dc = visual.RenderOpen())
            {
                BackgroundImage bgImg = _controller.Model.BackgroundImage;
                if (options.WithBackgroundImage && bgImg != null)
                {
                    // The image's offsets and size, given in meters, are multiplied by 1000 before
                    // drawing; an offset of 1.5 becomes 1500.
                    dc.DrawImage(bgImg.BitmapImage, new Rect(bgImg.OffsetMeterX * 1000.0, bgImg.OffsetMeterY * 1000.0, bgImg.Width * 1000.0, bgImg.Height * 1000.0));
                }

                if (dialog.SelectedPrintRange == PrintPropertiesDialog.PrintRange.All)
                {
                    foreach (ElementComponent component in _controller.Model.Components)
                    {
                        // PrintVisual draws the component and returns the rect it covered, which
                        // widens the print box.
                        boundingBox.Union(component.PrintVisual(dc, options));
                    }
                }
                else if (dialog.SelectedPrintRange == PrintPropertiesDialog.PrintRange.Selected)
                {
                    foreach (ElementComponent component in _controller.Model.SelectedComponents)
                    {
                        boundingBox.Union(component.PrintVisual(dc, options));
                    }
                }
                else if (dialog.SelectedPrintRange == PrintPropertiesDialog.PrintRange.CurrentSection)
                {
                    // For the current section the box is the panel's visible area, computed from
                    // Origin and Scale rather than grown from components. Origin (-100,-50), Scale
                    // 2 and an 800 by 600 space give corners (200,100) and (1800,1300). Components
                    // are printed only when IsWithin that box, and their rects are not added to
                    // it.
                    boundingBox = new Rect(new Point(pnlDrawingNG.Origin.X * -pnlDrawingNG.Scale, pnlDrawingNG.Origin.Y * -pnlDrawingNG.Scale), new Point((pnlDrawingNG._drawingSpace.ActualWidth - pnlDrawingNG.Origin.X) * pnlDrawingNG.Scale, (pnlDrawingNG._drawingSpace.ActualHeight - pnlDrawingNG.Origin.Y) * pnlDrawingNG.Scale));
                    foreach (ElementComponent component in _controller.Model.Components)
                    {
                        if (component.IsWithin(boundingBox))
                        {
                            component.PrintVisual(dc, options);
                        }
                    }
                }

                // Link marks: a relative element with a predecessor gets a red line from its first
                // LED to the predecessor's last LED, and a fixed element gets a translucent
                // magenta box with an optional address label. The three range branches below
                // repeat the same drawing, so a change must be made in each of them.
                if (options.WithLinks)
                {
                    Pen connPen = new Pen(Brushes.Red, 4);
                    // Alpha 128 of 255 makes the fixed-element box about half transparent, so the
                    // element stays visible under it.
                    Brush fixedElementBrush = new SolidColorBrush(Color.FromArgb(128, 255, 0, 255));
                    if (dialog.SelectedPrintRange == PrintPropertiesDialog.PrintRange.All)
                    {
                        foreach (ElementComponent component in _controller.Model.Components)
                        {
                            if (component is Element)
                            {
                                Element element = (Element)component;
                                // A relative element without a predecessor, or an element in any
                                // other mode, gets no mark at all.
                                if (element.AddressingMode == AddressingModes.Relative && element.Predecessor != null)
                                    dc.DrawLine(connPen, element.FirstLEDPosition, element.Predecessor.LastLEDPosition);
                                else if (element.AddressingMode == AddressingModes.Fixed)
                                {
                                    Rect rct = element.Bounds;
                                    // Inflate grows each side by 20 percent of the size, so a 100
                                    // by 10 rect becomes 140 by 14, centred on the original.
                                    rct.Inflate(element.Bounds.Width * 0.2, element.Bounds.Height * 0.2);
                                    dc.DrawRectangle(fixedElementBrush, null, rct);
                                    if (options.WithFixedAddresses)
                                    {
                                        // The label reads universe, a slash, then start address,
                                        // at font size 90. It is placed at the bottom-left of the
                                        // element's own bounds, not of the inflated box.
                                        FormattedText txt = new FormattedText(element.Universe + "/" + element.StartAddress, System.Threading.Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 90, Brushes.Black);
                                        dc.DrawText(txt, element.Bounds.BottomLeft);
                                    }
                                }
                            }
                            else if (component is ElementGroup)
                                foreach (Element element in component.Elements)
                                {
                                    // A group gets no mark of its own; each of its elements is
                                    // marked by the same rules as a single element.
                                    if (element.AddressingMode == AddressingModes.Relative && element.Predecessor != null)
                                        dc.DrawLine(connPen, element.FirstLEDPosition, element.Predecessor.LastLEDPosition);
                                    else if (element.AddressingMode == AddressingModes.Fixed)
                                    {
                                        Rect rct = element.Bounds;
                                        rct.Inflate(element.Bounds.Width * 0.2, element.Bounds.Height * 0.2);
                                        dc.DrawRectangle(fixedElementBrush, null, rct);
                                        if (options.WithFixedAddresses)
                                        {
                                            FormattedText txt = new FormattedText(element.Universe + "/" + element.StartAddress, System.Threading.Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 90, Brushes.Black);
                                            dc.DrawText(txt, element.Bounds.BottomLeft);
                                        }
                                    }
                                }
                        }
                    }
                    else if (dialog.SelectedPrintRange == PrintPropertiesDialog.PrintRange.Selected)
                    {
                        foreach (ElementComponent component in _controller.Model.SelectedComponents)
                        {
                            if (component is Element)
                            {
                                Element element = (Element)component;
                                if (element.AddressingMode == AddressingModes.Relative && element.Predecessor != null)
                                    dc.DrawLine(connPen, element.FirstLEDPosition, element.Predecessor.LastLEDPosition);
                                else if (element.AddressingMode == AddressingModes.Fixed)
                                {
                                    Rect rct = element.Bounds;
                                    rct.Inflate(element.Bounds.Width * 0.2, element.Bounds.Height * 0.2);
                                    dc.DrawRectangle(fixedElementBrush, null, rct);
                                    if (options.WithFixedAddresses)
                                    {
                                        FormattedText txt = new FormattedText(element.Universe + "/" + element.StartAddress, System.Threading.Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 90, Brushes.Black);
                                        dc.DrawText(txt, element.Bounds.BottomLeft);
                                    }
                                }
                            }
                            else if (component is ElementGroup)
                                foreach (Element element in component.Elements)
                                {
                                    if (element.AddressingMode == AddressingModes.Relative && element.Predecessor != null)
                                        dc.DrawLine(connPen, element.FirstLEDPosition, element.Predecessor.LastLEDPosition);
                                    else if (element.AddressingMode == AddressingModes.Fixed)
                                    {
                                        Rect rct = element.Bounds;
                                        rct.Inflate(element.Bounds.Width * 0.2, element.Bounds.Height * 0.2);
                                        dc.DrawRectangle(fixedElementBrush, null, rct);
                                        if (options.WithFixedAddresses)
                                        {
                                            FormattedText txt = new FormattedText(element.Universe + "/" + element.StartAddress, System.Threading.Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 90, Brushes.Black);
                                            dc.DrawText(txt, element.Bounds.BottomLeft);
                                        }
                                    }
                                }
                        }
                    }
                    else if (dialog.SelectedPrintRange == PrintPropertiesDialog.PrintRange.CurrentSection)
                    {
                        foreach (ElementComponent component in _controller.Model.Components)
                        {
                            // Only components inside the current section get link marks, the same
                            // IsWithin test used when printing them.
                            if (component.IsWithin(boundingBox))
                            {
                                if (component is Element)
                                {
                                    Element element = (Element)component;
                                    if (element.AddressingMode == AddressingModes.Relative && element.Predecessor != null)
                                        dc.DrawLine(connPen, element.FirstLEDPosition, element.Predecessor.LastLEDPosition);
                                    else if (element.AddressingMode == AddressingModes.Fixed)
                                    {
                                        Rect rct = element.Bounds;
                                        rct.Inflate(element.Bounds.Width * 0.2, element.Bounds.Height * 0.2);
                                        dc.DrawRectangle(fixedElementBrush, null, rct);
                                        if (options.WithFixedAddresses)
                                        {
                                            FormattedText txt = new FormattedText(element.Universe + "/" + element.StartAddress, System.Threading.Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 90, Brushes.Black);
                                            dc.DrawText(txt, element.Bounds.BottomLeft);
                                        }
                                    }
                                }
                                else if (component is ElementGroup)
                                    foreach (Element element in component.Elements)
                                    {
                                        if (element.AddressingMode == AddressingModes.Relative && element.Predecessor != null)
                                            dc.DrawLine(connPen, element.FirstLEDPosition, element.Predecessor.LastLEDPosition);
                                        else if (element.AddressingMode == AddressingModes.Fixed)
                                        {
                                            Rect rct = element.Bounds;
                                            rct.Inflate(element.Bounds.Width * 0.2, element.Bounds.Height * 0.2);
                                            dc.DrawRectangle(fixedElementBrush, null, rct);
                                            if (options.WithFixedAddresses)
                                            {
                                                FormattedText txt = new FormattedText(element.Universe + "/" + element.StartAddress, System.Threading.Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 90, Brushes.Black);
                                                dc.DrawText(txt, element.Bounds.BottomLeft);
                                            }
                                        }
                                    }
                            }
                        }
                    }
                }
            }

            // The visual is complete before this dialog opens; cancelling it discards the drawing
            // and prints nothing.
            PrintDialog printDialog = new PrintDialog();
            result = printDialog.ShowDialog();
            if (result == true)
            {
                // The smaller of the two ratios fits the whole box on the page and keeps its
                // aspect: a 2000 by 1000 box on an 800 by 1000 area gives min(0.4, 1.0) = 0.4.
                double scale = Math.Min((printDialog.PrintableAreaWidth / boundingBox.Width), (printDialog.PrintableAreaHeight / boundingBox.Height));
                TransformGroup group = new TransformGroup();
                // The translate comes first, so the box's top-left is moved to the page origin
                // before scaling. With the box at (500,200) and scale 0.4, the point (500,200)
                // maps to (0,0).
                group.Children.Add(new TranslateTransform(-boundingBox.X, -boundingBox.Y));
                group.Children.Add(new ScaleTransform(scale, scale));
                visual.Transform = group;
                printDialog.PrintVisual(visual, "PixelPatch");
            }
        } //PrintCmd_Executed

        #endregion Print Methods

        #region Connection Menu

        private void CloseCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing the main window runs the save prompt, whose Cancel keeps the program open;
            // Shutdown would close it whatever the answer.
            Close();
        }

        #endregion Connection Menu

        #region Table Menu

        /// <summary>
        /// Only clears the menu item's check; the table is removed by whatever handles the item's
        /// Unchecked event.
        /// </summary>
        private void ElementTableCloseClick(Object sender, RoutedEventArgs e)
        {
            miTableView.IsChecked = false;
        }

        /// <summary>
        /// Shows a table of the model's elements in the row under the drawing panel.
        /// </summary>
        private void TableViewCheckedHandler(Object sender, RoutedEventArgs e)
        {
            // A new table is made each time the view is shown, filled at once through UpdateTable,
            // then given the current selection.
            _currentTable = new ElementTable();
            _currentTable.DataContext = _controller.Model;
            UpdateTable(this);
            _currentTable.SelectedElement = _controller.Model.SelectedElement;
            pnlTable.Children.Add(_currentTable);
            // Restores the remembered height; while hidden, the row was set to Auto.
            rowTable.Height = new GridLength(_lastHeight);
            pnlTable.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes the table; its height is kept for the next time it is shown.
        /// </summary>
        private void TableViewUncheckedHandler(Object sender, RoutedEventArgs e)
        {
            // Saves the height the user left the row at, before the row is reset to Auto and
            // collapses.
            _lastHeight = rowTable.ActualHeight;
            pnlTable.Children.Remove(_currentTable);
            _currentTable = null;
            pnlTable.Visibility = Visibility.Collapsed;
            rowTable.Height = GridLength.Auto;
        }

        /// <summary>
        /// Refills the shown table with the model's elements, keyed by name.
        /// </summary>
        private void UpdateTable(object sender)
        {
            // Called on every VisualsNeedUpdate and once when the table is shown; it returns at
            // once while the table is hidden.
            if (_currentTable == null)
                return;
            // Rows are sorted by element name. Names must be unique here, since
            // SortedDictionary.Add throws ArgumentException for a key already present.
            var names = new System.Collections.Generic.SortedDictionary<string, Element>();
            foreach (ElementComponent comp in _controller.Model.Components)
                foreach (Element el in comp.Elements)
                    names.Add(el.Name, el);
            // Each row is a KeyValuePair of name and element, taken from every element of every
            // component, group members included.
            _currentTable.lv.ItemsSource = names;
            // The new rows drop the picked one: pick the selected element's row again.
            Element sel = _controller.Model.SelectedElement;
            if (sel != null)
                _currentTable.lv.SelectedItem = new System.Collections.Generic.KeyValuePair<string, Element>(sel.Name, sel);
        }

        #endregion Table Menu

        /// <summary>
        /// The message names the source that failed, then the source is cleared, so the live view
        /// is left empty.
        /// </summary>
        private void MediaFailedHandler(Object sender, ExceptionRoutedEventArgs e)
        {
            MessageBox.Show("Can't play '" + pnlDrawingNG.LiveView.Source + "'.\nMake sure that your system is capable of playing that file.\nTry to play it with Windows Media Player. If it works there (i.e. the correct codecs are installed), it should work within PixelPatch.", "Error loading video", MessageBoxButton.OK, MessageBoxImage.Hand);
            pnlDrawingNG.LiveView.Source = null;
        }

        /// <summary>
        /// Keeps the table's selection in step, then shows exactly one of three property panels.
        /// The background image panel shows when nothing is selected, the element panel when
        /// SelectedElement is non-null, and the multiple panel otherwise.
        /// </summary>
        private void SelectionChangedHandler(Object sender)
        {
            if (_currentTable != null)
                _currentTable.SelectedElement = _controller.Model.SelectedElement;
            if (_controller.Model.IsSelectionEmpty)
            {
                propBGImage.Visibility = System.Windows.Visibility.Visible;
                propElem.Visibility = System.Windows.Visibility.Collapsed;
                propMult.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                Element element = _controller.Model.SelectedElement;
                if (element != null)
                {
                    //show element props
                    propElem.Update();
                    propElem.Visibility = System.Windows.Visibility.Visible;
                    propMult.Visibility = System.Windows.Visibility.Collapsed;
                    propBGImage.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    //show multip/group props
                    propMult.Update();
                    propMult.Visibility = System.Windows.Visibility.Visible;
                    propElem.Visibility = System.Windows.Visibility.Collapsed;
                    propBGImage.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Switches the drawing panel between the hand tool, which pans, and selecting.
        /// </summary>
        private void ToggleMoveMode_Command(Object sender, ExecutedRoutedEventArgs e)
        {
            // Any tool other than Hand switches to Hand, and Hand always switches to Select rather
            // than to the tool used before.
            pnlDrawingNG.Tool = pnlDrawingNG.Tool == DrawingTool.Hand ? DrawingTool.Select : DrawingTool.Hand;
        }

        internal void ShowElementLibrary(bool show)
        {
            // Passing true selects tab index 1, the Library tab in this window's XAML.
            // Passing false selects index 0, the Used tab.
            if (show)
                tabCtrlElements.SelectedIndex = 1;
            else
                tabCtrlElements.SelectedIndex = 0;
        }

        /// <summary>
        /// Change color for the patch test
        /// </summary>
        private void ChangeTestColorHandler(Object sender, MouseButtonEventArgs e)
        {
            // The Tag names which patch-test colour a clicked swatch edits. A sender that is not a
            // FrameworkElement, or a missing Tag, leaves type empty and nothing happens.
            FrameworkElement ctrl = sender as FrameworkElement;
            string type = "";
            if (ctrl != null)
                type = ctrl.Tag as string;

            if (!String.IsNullOrEmpty(type))
            {
                //get initial color
                Color init = Colors.Black; //fallback
                // An unknown Tag still opens the picker, starting from black, but the second
                // switch stores nothing for it.
                switch (type)
                {
                    case "HorizontalBar":
                        init = _controller.PatchTestModel.HorizontalBarColor;
                        break;

                    case "VerticalBar":
                        init = _controller.PatchTestModel.VerticalBarColor;
                        break;

                    case "SelectionColor":
                        init = _controller.PatchTestModel.SelectionColor;
                        break;
                }

                ColorPicker colPicker = new ColorPicker();
                colPicker.Owner = this;
                colPicker.SelectedColor = init;
                // ShowDialog returns true only on confirm; otherwise the colours stay as they
                // were.
                var r = colPicker.ShowDialog();
                if (r == true)
                {
                    switch (type)
                    {
                        case "HorizontalBar":
                            _controller.PatchTestModel.HorizontalBarColor = colPicker.SelectedColor;
                            break;

                        case "VerticalBar":
                            _controller.PatchTestModel.VerticalBarColor = colPicker.SelectedColor;
                            break;

                        case "SelectionColor":
                            _controller.PatchTestModel.SelectionColor = colPicker.SelectedColor;
                            break;
                    }
                }
            }
        }

        #region state methods

        /// <summary>
        /// Disables the button until the Finished handler enables it again, so a second discovery
        /// cannot start while one runs.
        /// </summary>
        private void RefreshClick(Object sender, RoutedEventArgs e)
        {
            btnStateRefresh.IsEnabled = false;
            _controller.StatusDiscoverModel.DiscoverStates();
        }

        #endregion state methods

        #region custom grid size

        /// <summary>
        /// Called on grid size change on num-up-down-control
        /// </summary>
        private void GridNumCBUpDownHandler(Object sender, DoubleNumericUpDownEventArgs eArgs)
        {
            // Steps follow a fixed ladder of 5, 6.25, 12.5, 25, 31.25 and 50, then steps of 50.
            // Going up picks the first ladder value above the old one, so 12.5 gives 25 and 5
            // gives 6.25. Above the ladder 50 is added, so 60 gives 110.
            double currSize = eArgs.OldValue;
            if (eArgs.IsUp)
            {
                if (currSize < 5)
                    eArgs.NewValue = 5;
                else if (currSize < 6.25)
                    eArgs.NewValue = 6.25;
                else if (currSize < 12.5)
                    eArgs.NewValue = 12.5;
                else if (currSize < 25)
                    eArgs.NewValue = 25;
                else if (currSize < 31.25)
                    eArgs.NewValue = 31.25;
                else if (currSize < 50)
                    eArgs.NewValue = 50;
                else
                    eArgs.NewValue = currSize + 50;
            }
            else
            {
                // Going down mirrors the ladder. Above 100, 50 is subtracted, so 120 gives 70.
                // From 100 down to just over 50 the result is 50. Below that it drops to the next
                // lower ladder value, so 7 gives 6.25, and anything at or under 6.25 gives 5.
                if (currSize > 100)
                    eArgs.NewValue = currSize - 50;
                else if (currSize > 50)
                    eArgs.NewValue = 50;
                else if (currSize > 31.25)
                    eArgs.NewValue = 31.25;
                else if (currSize > 25)
                    eArgs.NewValue = 25;
                else if (currSize > 12.5)
                    eArgs.NewValue = 12.5;
                else if (currSize > 6.25)
                    eArgs.NewValue = 6.25;
                else
                    eArgs.NewValue = 5;
            }
        }

        #endregion custom grid size
    }
}
