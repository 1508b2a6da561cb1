/*
 * Code-behind for a window showing a discovery tree in _treeview. Its Expand All and Collapse All
 * buttons walk the tree's item containers recursively, and its address hyperlinks open their
 * target URI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FennoVex.helper;
using FennoVex.enums;
using System.Net.NetworkInformation;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for DiscoveryTreeDialog.xaml
    /// </summary>
    public partial class DiscoveryTreeDialog : Window
    {
       
        public DiscoveryTreeDialog()
        {
            InitializeComponent();
        }

        private void ExpandAllHandler(object sender, RoutedEventArgs e)
        {
            ExpandAll(true);
        }

        private void ExpandAll(bool expand)
        {
            // Only items whose TreeViewItem container has already been generated are reached;
            // items without a container are skipped together with their subtree.
            ItemContainerGenerator icg = _treeview.ItemContainerGenerator;

            foreach (object obj in _treeview.Items)
            {
                TreeViewItem tvi = icg.ContainerFromItem(obj) as TreeViewItem;
                if (tvi != null)
                {
                    // Children are processed before their parent's IsExpanded is set, and the same
                    // order is used at every level by the overload below.
                    ExpandAll(tvi, expand);
                    tvi.IsExpanded = expand;
                }
            }
        }

        private void ExpandAll(ItemsControl ic, bool expand)
        {
            ItemContainerGenerator icg = ic.ItemContainerGenerator;

            foreach (object obj in ic.Items) {
                TreeViewItem tvi = icg.ContainerFromItem(obj) as TreeViewItem;
                if (tvi != null)
                {
                    ExpandAll(tvi, expand);
                    tvi.IsExpanded = expand;
                }
            }
        }

        private void CollapseAllHandler(object sender, RoutedEventArgs e)
        {
            ExpandAll(false);
        }

        private void IPClick_Handler(object sender, RoutedEventArgs e)
        {
            Hyperlink link = sender as Hyperlink;
            if (link != null)
            {
                try
                {
                    // Hands the link's absolute URI to the shell; any failure to start a process
                    // is swallowed, so a click that cannot be handled has no visible effect.
                    System.Diagnostics.Process.Start(link.NavigateUri.AbsoluteUri);
                }
                catch
                {
                }
            }
        }
    }
}
