/*
 * A dialog that lets the user pick an element definition, either from the list of used definitions
 * on the first tab or from the library tree on the second.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using FennoVex.gui.definitions;
using FennoVex.helper;
using FennoVex.elements;


namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for SelectElementDefinitionDialog.xaml
    /// </summary>
    public partial class SelectElementDefinitionDialog : Window
    {
        public ElementDefinition SelectedElement
        {
            get 
            {
                // Tab 0 reads the definition from the selected pair of the used list; no row
                // picked on tab 0, or a tab index other than 0 or 1, gives null.
                if (_tabCtrl.SelectedIndex == 0 && _usedList.SelectedItem != null)
                {
                    return (_usedList.SelectedItem as KeyValuePair<string, LibraryElementDefinitionViewModel>?).Value.Value.ElementDefinition;
                }
                else if (_tabCtrl.SelectedIndex == 1)
                {
                    return _elementsTree.SelectedElement;
                }
                else
                {
                    return null;
                }
            }
        }

        internal SelectElementDefinitionDialog(ObservableDictionary<string, 
                                                                    LibraryElementDefinitionViewModel> usedElems, 
                                                LibraryDirectoryViewModel libElems)
        {
            InitializeComponent();

            this._usedList.ItemsSource = usedElems;
            this._elementsTree.DataContext = libElems;
        }

        private void OKClickHandler(object sender, RoutedEventArgs e)
        {
            // OK is refused with a message when the open tab has nothing picked; otherwise setting
            // DialogResult to true closes a dialog shown with ShowDialog.
            if (_tabCtrl.SelectedIndex == 1 && _elementsTree.SelectedElement == null ||
                _tabCtrl.SelectedIndex == 0 && _usedList.SelectedItem == null)
            {
                MessageBox.Show("Select an element definition!");
            }
            else
            {
                this.DialogResult = true;
            }
        }
    }
}
