/*
 * Shows a model's elements as list rows of name and element pairs, keeps the row selection in step
 * with a bindable selected element, and sorts the rows by a clicked column. When the data context
 * is a PixelPatchModel it is kept, so that a picked row can be traced to the component that holds
 * its element; picking a row then asks the window's controller to select that component. Clicking
 * the same header again reverses the sort direction, and the arrow template moves to whichever
 * header was clicked last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

using System.ComponentModel;

using FennoVex.elements;

namespace FennoVex.gui
{
	/// <summary>
	/// Interaction logic for ElementTable.xaml
	/// </summary>
	public partial class ElementTable : UserControl
	{

	    /// <summary>
	    /// Registered without metadata here; the static constructor adds this control's change
	    /// callback through OverrideMetadata.
	    /// </summary>
	    public static DependencyProperty SelectedElementProperty = DependencyProperty.Register("SelectedElement", typeof(Element), typeof(ElementTable));
	    public Element SelectedElement
	    {
	        get { return (Element)GetValue(SelectedElementProperty); }
	        set { SetValue(SelectedElementProperty, value); }
	    }

		private PixelPatchModel _model;

		public ElementTable(  )
		{
			InitializeComponent();

		    this.DataContextChanged += (sender, eArgs) =>
		                             {
									     // Null when the new context is not a PixelPatchModel, so
									     // row picks do nothing until a model is set.
									     this._model = eArgs.NewValue as PixelPatchModel;
		                             };
		}

	    static ElementTable()
	    {
	        FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata();
	        // Pushes an outside change of SelectedElement into the list. A KeyValuePair compares
	        // by its key and value, so a new pair of the element's name and the element matches
	        // the row already shown for it. Setting null leaves the row selection as it is.
	        metadata.PropertyChangedCallback = (depObj, eArgs) =>
	                                           {
                                                   ElementTable table = depObj as ElementTable;
	                                               if (eArgs.NewValue != null)
	                                               {
	                                                   Element elem = eArgs.NewValue as Element;
	                                                   table.lv.SelectedItem = new KeyValuePair<string, Element>(elem.Name,elem);
	                                               }
	                                           };
	        SelectedElementProperty.OverrideMetadata(typeof(ElementTable), metadata);
	    }

	    private GridViewColumnHeader _lastHeaderClicked = null;
        private ListSortDirection _lastDirection = ListSortDirection.Ascending;

        void ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked =
                  e.OriginalSource as GridViewColumnHeader;
            // The padding header fills the space to the right of the last column and has no column
            // to sort.
            if (headerClicked != null &&
                headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;
                // A new header always starts ascending; clicking the same header again flips the
                // last direction.
                if (headerClicked != _lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (_lastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }
                string sortBy = "";
                // The sort key is the property path of the column's display binding.
                Binding b = headerClicked.Column.DisplayMemberBinding as Binding;
                if (b != null)
                {
                    sortBy = b.Path.Path;
                }
                Sort(sortBy, direction);

                if (direction == ListSortDirection.Ascending)
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateAsc"] as DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateDesc"] as DataTemplate;
                }

                // Remove arrow from previously sorted header 
                if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                {
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }

                // Remembered so the next click can tell a repeat from a new header and clear the
                // old arrow.
                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            // Clearing first keeps a single sort key, so each click replaces the previous order
            // instead of adding to it.
            lv.Items.SortDescriptions.Clear();
            lv.Items.SortDescriptions.Add(new SortDescription(sortBy, direction));
        }

        /// <summary>
        /// Selects the picked row's element in the drawing as a click on it does: the top-level
        /// component that holds it, so an element of a group selects the group. A row that shows
        /// the current selection, as one set through SelectedElement does, changes nothing.
        /// </summary>
        private void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Window1 wnd = Window.GetWindow(this) as Window1;
            // Runs only with a model, a hosting Window1 and a picked row of the expected pair
            // type; an empty selection also returns here.
            if (_model == null || wnd == null || !(lv.SelectedItem is KeyValuePair<string, Element>))
                return;
            object row = lv.SelectedItem;
            Element el = ((KeyValuePair<string, Element>)row).Value;
            // Takes the first component whose elements contain the element; an element held by no
            // component changes nothing.
            ElementComponent comp = _model.Components.FirstOrDefault(c => c.Elements.Contains(el));
            if (comp == null || comp == _model.SelectedComponent)
                return;
            wnd._controller.Select(comp);
            // The rows are refilled on the redraw, which drops the picked one.
            lv.SelectedItem = row;
        }


    }
}
