/*
 * A WPF control for managing the source resolutions of a PixelPatchModel, which it takes from its
 * DataContext every time that changes. Its handlers let the user add and delete resolutions,
 * export a PNG patch mask, view a resolution's pixel patch and show patch statistics. Context-menu
 * handlers act on the resolution recorded when the menu opened, and button handlers act on the
 * item selected in lDisplays. The add and export paths run modal dialogs owned by the enclosing
 * window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FennoVex.resolutions;
using Microsoft.Win32;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaktionslogik für SourceResolutionTreeViewControl.xaml
    /// </summary>
    public partial class SourceResolutionTreeViewControl : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the value starts as null.
        /// </summary>
        public static readonly DependencyProperty SelectedSourceResolutionProperty =
            DependencyProperty.Register("SelectedSourceResolution", typeof(SourceResolution), typeof(SourceResolutionTreeViewControl));
        
        public SourceResolution SelectedSourceResolution
        {
            get { return (SourceResolution)GetValue(SelectedSourceResolutionProperty); }
            set { SetValue(SelectedSourceResolutionProperty, value); }
        }

        /// <summary>
        /// Stays null until the DataContext is a PixelPatchModel, and every handler below
        /// dereferences it.
        /// </summary>
        private PixelPatchModel _ppModel;

        /// <summary>
        /// Written only by ContextOpeningHandler, so the menu handlers use whichever item was last
        /// right-clicked.
        /// </summary>
        private AbstractSourceResolution _ctxtClickedResolution;

        public SourceResolutionTreeViewControl()
        {
            InitializeComponent();
            this.DataContextChanged += SetModelFromDataContext;
        }

        private void ContextOpeningHandler(object sender, ContextMenuEventArgs e)
        {
            DependencyObject source = (DependencyObject)sender;
            // Climbs the visual tree from the element that raised the event to the enclosing
            // ListBoxItem, since the clicked element may be nested in the item template.
            while (source != null && !(source is ListBoxItem))
                source = VisualTreeHelper.GetParent(source);
            ListBoxItem item = source as ListBoxItem;
            if (item != null)
            {
                // Becomes null if the item's DataContext is not an AbstractSourceResolution. If no
                // ListBoxItem is found, the previous value is kept.
                _ctxtClickedResolution = item.DataContext as AbstractSourceResolution;                
            }
        }

        private void DeleteSourceResolutionHandler(object sender, RoutedEventArgs e)
        {
            // A menu item acts on the right-clicked resolution, and a button acts on the list
            // selection.
            if (sender is MenuItem)
            {                
                _ppModel.DeleteSourceResolution(_ctxtClickedResolution);
            }
            else if(sender is Button)
            {
                // A selected item that is not a SourceResolution is ignored.
                SourceResolution selectedResolution = lDisplays.SelectedItem as SourceResolution;
                if (selectedResolution != null)
                    _ppModel.DeleteSourceResolution(selectedResolution);
            }
        }

        private void ExportPatchMaskHandler(object sender, RoutedEventArgs e)
        {
            AbstractSourceResolution selectedSR = null;
            if (sender is MenuItem)
            {
                selectedSR = _ctxtClickedResolution;
            }
            else if (sender is Button)
            {
                selectedSR = lDisplays.SelectedItem as SourceResolution;
            }
            // With nothing to export, no dialog is shown.
            if(selectedSR != null)
            {
                SaveFileDialog saveImageDialog = new SaveFileDialog();
                saveImageDialog.Filter = "PNG Image (*.png)|*.png";
                saveImageDialog.OverwritePrompt = true;
                saveImageDialog.AddExtension = true;
                // ShowDialog returns a nullable bool, and only an explicit true continues. A
                // cancelled dialog gives false.
                if (saveImageDialog.ShowDialog(Window.GetWindow(this)) == true)
                {
                    try
                    {
                        _ppModel.CreatePatchMask(saveImageDialog.FileName, selectedSR);
                    }
                    catch (Exception exc)
                    {
                        // Shows the inner exception's message on a second line when there is one.
                        MessageBox.Show(exc.Message + ((exc.InnerException != null) ? "\n" + exc.InnerException.Message : ""));
                    }
                }
            }
        }

        private void NewSourceResolutionHandler(object sender, RoutedEventArgs e)
        {
            NewSourceResolutionDialog snd = new NewSourceResolutionDialog();
            snd.Owner = Window.GetWindow(this);
            bool? invokeOK = snd.ShowDialog();
            // A null or false result means the dialog was cancelled and nothing is added.
            if (invokeOK.HasValue && invokeOK.Value)
            {
                //ceate new SR and add to list
                SourceResolution newSR = new SourceResolution(snd.DisplayName, snd.Resolution.Width, snd.Resolution.Height);
                newSR.OffsetX = snd.Offset.X;
                newSR.OffsetY = snd.Offset.Y;
                newSR.ScaleX = snd.Scale.X;
                newSR.ScaleY = snd.Scale.Y;
                _ppModel.AddSourceResolution(newSR);
            }
        }

        /// <summary>
        /// Figures of the right-clicked resolution's patch, as View Patch gets it: the patched
        /// pixels, the universes they use and the DMX channels they take in each.
        /// </summary>
        private void StatisticsClickHandler(object sender, RoutedEventArgs e)
        {
            List<ZensaTra.Patch.PatchedPixel> patches = _ppModel.GetPixelPatch(_ctxtClickedResolution);
            // Sorted keys list the universes in ascending order. A set per universe counts a
            // channel shared by several pixels only once.
            SortedDictionary<int, HashSet<int>> channels = new SortedDictionary<int, HashSet<int>>();
            foreach (ZensaTra.Patch.PatchedPixel pp in patches)
            {
                if (!channels.ContainsKey(pp.Universe))
                    channels[pp.Universe] = new HashSet<int>();
                // The range is inclusive. For example, pixels on channels 1–3 and 3–5 of universe
                // 1 give 5 channels, not 6.
                for (int ch = pp.Channel; ch <= pp.LastChannel; ch++)
                    channels[pp.Universe].Add(ch);
            }
            string text = _ctxtClickedResolution.Name + "\nPatched pixels: " + patches.Count + "\nUniverses: " + channels.Count;
            int channelCount = 0;
            foreach (KeyValuePair<int, HashSet<int>> universe in channels)
            {
                text += "\n    Universe " + universe.Key + ": " + universe.Value.Count + " channels";
                channelCount += universe.Value.Count;
            }
            // Sum of the distinct channels over all universes.
            text += "\nDMX channels: " + channelCount;
            TextBoxDialog statDialog = new TextBoxDialog("Statistics", text)
            {
                Owner = Window.GetWindow(this)               
            };    
            statDialog.ShowDialog();
        }

        private void ViewPatchClickHandler(object sender, RoutedEventArgs e)
        {
            List<ZensaTra.Patch.PatchedPixel> patches = _ppModel.GetPixelPatch(_ctxtClickedResolution);
            PatchViewDialog pvd = new PatchViewDialog();            
            pvd.SetPixelList(patches);
            pvd.ShowDialog();                
        }

        private void SetModelFromDataContext(Object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becomes null if the new DataContext is not a PixelPatchModel.
            _ppModel = this.DataContext as PixelPatchModel;
        }         

        private void VisibilityChangedHandler(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from the element that raised the event to its nearest
            // TreeViewItem ancestor.
            DependencyObject tvi = sender as DependencyObject;
            DependencyObject parent = null;
            while (tvi != null)
            {
                parent = VisualTreeHelper.GetParent(tvi);
                if (parent is TreeViewItem)
                {
                    break;
                }
                tvi = parent;
            }
            // If no TreeViewItem ancestor exists, parent ends as null and nothing is selected.
            TreeViewItem item = parent as TreeViewItem;
            if (item != null)
            {
                item.IsSelected = true;
            }
        }
    }
}
