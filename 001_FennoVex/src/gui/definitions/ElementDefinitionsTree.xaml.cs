/*
 * Shows library element definitions in a tree that can be made selectable and used as a drag
 * source. AreElementsSelectable swaps the item container style and gates SelectedElement, while
 * IsDraggingEnabled gates both the drag handler and the feedback handler. A drag sends the chosen
 * definition's ID as text. After the item containers are generated, one fixed top-level directory
 * is expanded.
 */
namespace FennoVex.gui.definitions {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Controls.Primitives;

    using FennoVex.elements;

    public partial class ElementDefinitionsTree : UserControl {
        public static readonly DependencyProperty AreElementsSelectableProperty =
            DependencyProperty.Register("AreElementsSelectable", typeof(bool),
            typeof(ElementDefinitionsTree), new FrameworkPropertyMetadata(
            false, OnAreElementsSelectableChanged));

        public bool AreElementsSelectable {
            get { return (bool)GetValue(AreElementsSelectableProperty); }
            set { SetValue(AreElementsSelectableProperty, value); }
        }

        /// <summary>
        /// Picks one of two item container styles from the control's resources by key. A missing
        /// key, or a resource that is not a Style, sets the style to null.
        /// </summary>
        private static void OnAreElementsSelectableChanged(DependencyObject depObj,
            DependencyPropertyChangedEventArgs eArgs) {
            ElementDefinitionsTree tree = (ElementDefinitionsTree)depObj;

            if (tree.AreElementsSelectable) {
                tree._treeView.ItemContainerStyle = tree.Resources["S3_STY_TreeViewItem_Select"]
                    as Style;
            } else {
                tree._treeView.ItemContainerStyle = tree.Resources["S3_STY_TreeViewItem_NonSelect"]
                    as Style;
            }
        }

        public static readonly DependencyProperty IsDraggingEnabledProperty =
            DependencyProperty.Register("IsDraggingEnabled", typeof(bool),
            typeof(ElementDefinitionsTree), new FrameworkPropertyMetadata(
            false));

        public bool IsDraggingEnabled {
            get { return (bool)GetValue(IsDraggingEnabledProperty); }
            set { SetValue(IsDraggingEnabledProperty, value); }
        }

        public ElementDefinition SelectedElement {
            get {
                // Returns null when selection is off, when nothing is selected, or when the
                // selected item is not an element definition view model.
                if (AreElementsSelectable) {
                    LibraryElementDefinitionViewModel vm = _treeView.SelectedItem
                        as LibraryElementDefinitionViewModel;

                    if(vm != null) {
                        return vm.ElementDefinition;
                    }
                }
                return null;
            }
        }

        private Point mouseDownPoint;

        /// <summary>
        /// Set while a drag operation runs, so that no second drag starts from the same gesture.
        /// </summary>
        private Boolean isDragging = false;

        public ElementDefinitionsTree() {
            InitializeComponent();

            // StatusChanged fires on every change of generator state. Only once the containers
            // exist can ContainerFromItem return the TreeViewItem to expand.
            this._treeView.ItemContainerGenerator.StatusChanged += (sender, e) => {
                if (this._treeView.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated) {
                    if (this._treeView.Items.Count > 0) {
                        foreach (Object item in this._treeView.Items) {
                            LibraryDirectoryViewModel dir = item as LibraryDirectoryViewModel;
                            if (dir != null) {
                                // Only the top-level directory whose name equals this fixed string
                                // is expanded.
                                if (dir.Name.Equals("VellaRia-Systems GmbH")) {
                                    TreeViewItem treeViewItem = this._treeView.ItemContainerGenerator.ContainerFromItem(dir)
                                        as TreeViewItem;
                                    treeViewItem.IsExpanded = true;
                                }
                            }
                        }
                    }
                }
            };
        }

        private void DragEnable_MouseDownHandler(Object sender, MouseButtonEventArgs eArgs) {
            if (IsDraggingEnabled) {
                StackPanel panel = sender as StackPanel;
                LibraryElementDefinitionViewModel def = null;
                if (panel != null)
                    def = panel.DataContext as LibraryElementDefinitionViewModel;


                // A drag starts only for the left button, only when no drag is running, and only
                // when the panel's data context is a library element definition.
                if (eArgs.ChangedButton == MouseButton.Left &&
                    !isDragging &&
                    def != null) {

                    Point mousePosition = eArgs.GetPosition(null);
                    // The pointer must have moved past the system minimum drag distance from
                    // mouseDownPoint on either axis.
                    if (Math.Abs(mousePosition.X - this.mouseDownPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(mousePosition.Y - this.mouseDownPoint.Y) > SystemParameters.MinimumVerticalDragDistance) {

                        isDragging = true;

                        // The payload is plain text made of the prefix followed by the ID, so ID
                        // 12 gives #LBRY#12.
                        String dataString = "#LBRY#" + def.ID;
                        DataObject data = new DataObject(DataFormats.Text, dataString);
                        // DoDragDrop blocks until the drop completes or is cancelled, so
                        // isDragging is cleared only afterwards.
                        DragDrop.DoDragDrop(this, data, DragDropEffects.Move);

                        isDragging = false;
                    }
                }
            }
        }

        private void GiveFeedbackHandler(Object sender, GiveFeedbackEventArgs eArgs) {
            if (IsDraggingEnabled) {
                // Turns off the system drag cursors while dragging is enabled and marks the event
                // handled.
                eArgs.UseDefaultCursors = false;
                eArgs.Handled = true;
            }
        }
    }
}
