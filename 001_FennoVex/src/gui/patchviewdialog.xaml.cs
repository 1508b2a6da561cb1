/*
 * Shows patched pixels in a sortable list view. SetPixelList wraps each PatchedPixel in a row
 * object exposing position, universe and channel as flat properties and makes that list the
 * DataContext. Clicking a column header sorts the view of lv.ItemsSource by the property named by
 * the header text, keeping at most two sort levels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.ComponentModel;
using ZensaTra.Patch;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for PatchViewDialog.xaml
    /// </summary>
    public partial class PatchViewDialog : Window
    {
        /// <summary>
        /// Flat row wrapper; its property names must match the column header strings, because
        /// sorting uses the header text as the property name.
        /// </summary>
        private class PatchPixel {
            private PatchedPixel _pixel;

            public int X { get { return _pixel.Position.X; } }
            public int Y { get { return _pixel.Position.Y; } }
            public int Universe { get { return _pixel.Universe; } }
            public int Channel { get { return _pixel.Channel; } }

            internal PatchPixel(PatchedPixel pp) {
                _pixel = pp;
            }
        }

        public PatchViewDialog()
        {
            InitializeComponent();
        }

        private void ColumnHeaderClicked(object sender, RoutedEventArgs e)
        {
            // Wo kam der Click her?
            GridViewColumnHeader columnHeader = e.OriginalSource as GridViewColumnHeader;

            // Element für Sortierung bestimmen
            ICollectionView dataView = CollectionViewSource.GetDefaultView(lv.ItemsSource);

            // Gabs denn überhaupt von woanders als vom Padding?
            if (columnHeader != null && columnHeader.Role != GridViewColumnHeaderRole.Padding)
            {
                // Nachschaun nach welcher property sortiert werden soll
                string prop = columnHeader.Column.Header as string;

                // Wurde schon vorher nach diesem Element sortiert?
                if (dataView.SortDescriptions.Count > 0 && dataView.SortDescriptions[0].PropertyName.Equals(prop))
                {
                    //umdrehen wie sortiert wird
                    SortDescription sd = dataView.SortDescriptions[0];
                    // Same column as the primary sort: only its direction flips, and any secondary
                    // level stays.
                    ListSortDirection ld;
                    if (sd.Direction == ListSortDirection.Ascending)
                    {
                        ld = ListSortDirection.Descending;
                    }
                    else
                    {
                        ld = ListSortDirection.Ascending;
                    }
                    dataView.SortDescriptions.RemoveAt(0);
                    dataView.SortDescriptions.Insert(0, new SortDescription(prop, ld));
                }
                else
                {

                    //bei dreifacher Sortierung wird die dritte wieder rausgelöscht
                    if (dataView.SortDescriptions.Count >= 2)
                    {
                        // E.g. with sorts [X, Y], clicking Channel drops Y and yields [Channel,
                        // X]; clicking Y instead yields [Y, X], so no property appears twice.
                        dataView.SortDescriptions.RemoveAt(1);
                    }

                    //Item wird einsortiert bzw. ggf. ersetzt
                    dataView.SortDescriptions.Insert(0, new SortDescription(prop, ListSortDirection.Ascending));

                }
                // Reapplies the changed sort descriptions so the list reorders at once.
                dataView.Refresh();
            }
        }

        public void SetPixelList(List<PatchedPixel> patchedPixels)
        {
            // A new row list is built on each call; an empty input gives an empty list and an
            // empty view.
            List<PatchPixel> rows = new List<PatchPixel>(); 
            foreach (PatchedPixel pp in patchedPixels)
            {
                rows.Add(new PatchPixel(pp));
            }
            DataContext = rows;
        }
    }
   
}
