/*
 * A list box of library element definitions whose items can be switched between a selectable and a
 * non-selectable look. When dragging is enabled, items can be dragged out as text naming the
 * definition. Item panels send mouse-down to the drag handler, which reads the definition view
 * model from the panel's data context and starts a move drag carrying its ID. The give-feedback
 * handler takes over cursor feedback during such drags.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoVex.gui.definitions
{
    /// <summary>
    /// Interaction logic for ElementDefinitionsList.xaml
    /// </summary>
    public partial class ElementDefinitionsListBox : ListBox
    {
        public static readonly DependencyProperty AreElementsSelectableProperty 
            = DependencyProperty.Register("AreElementsSelectable", 
                                          typeof(bool), 
                                          typeof(ElementDefinitionsListBox), 
                                          new FrameworkPropertyMetadata(false, 
                                                                        new PropertyChangedCallback(OnAreElementsSelectableChanged)));

        public bool AreElementsSelectable
        {
            get { return (bool)GetValue(AreElementsSelectableProperty); }
            set { SetValue(AreElementsSelectableProperty, value); }
        }

        /// <summary>
        /// Swaps the item container style between two resources of this list box. The callback runs
        /// only when the value changes, so the default false applies no style from here.
        /// </summary>
        private static void OnAreElementsSelectableChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs eArgs)
        {
            ElementDefinitionsListBox eDefinitionsListBox = (ElementDefinitionsListBox)depObj;
            if ((bool)eArgs.NewValue == true)
            {
                eDefinitionsListBox.ItemContainerStyle = eDefinitionsListBox.Resources["STY_ListBoxItem_Select"] as Style;
            }
            else
            {
                eDefinitionsListBox.ItemContainerStyle = eDefinitionsListBox.Resources["STY_ListBoxItem_NonSelect"] as Style;
            }
        }

        public static readonly DependencyProperty IsDraggingEnabledProperty 
            = DependencyProperty.Register("IsDraggingEnabled", 
                                          typeof(bool), 
                                          typeof(ElementDefinitionsListBox),
                                          new FrameworkPropertyMetadata(false));

        public bool IsDraggingEnabled
        {
            get { return (bool)GetValue(IsDraggingEnabledProperty); }
            set { SetValue(IsDraggingEnabledProperty, value); }
        }

        private Point mouseDownPoint;

        /// <summary>
        /// True while DoDragDrop runs, which blocks until the drop ends; it keeps a second drag
        /// from starting meanwhile.
        /// </summary>
        private bool isDragging = false;

        public ElementDefinitionsListBox()
        {
            InitializeComponent();
        }

        private void DragEnable_MouseDownHandler(object sender, MouseButtonEventArgs eArgs)
        {
            if (this.IsDraggingEnabled)
            {
                StackPanel stackPanel = sender as StackPanel;
                LibraryElementDefinitionViewModel viewModel = null;
                if (stackPanel != null)
                {
                    // The sender is expected to be an item's panel whose data context is a pair of
                    // key and definition view model; the cast throws for any other context.
                    viewModel = ((KeyValuePair<string, LibraryElementDefinitionViewModel>)stackPanel.DataContext).Value;
                }

                if (eArgs.ChangedButton == MouseButton.Left && !isDragging && viewModel != null)
                {
                    Point mousePosition = eArgs.GetPosition(null);

                    if (Math.Abs(mousePosition.X - mouseDownPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(mousePosition.Y - mouseDownPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        this.isDragging = true;
                        // The text is the #USED# prefix followed by the view model's ID, so a drop
                        // target receives plain text it can take apart.
                        string dragDropData = "#USED#" + viewModel.ID;
                        DataObject data = new DataObject(DataFormats.Text, dragDropData);
                        DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
                        isDragging = false;
                    }
                }
            }
        }

        private void GiveFeedbackHandler(object sender, GiveFeedbackEventArgs eArgs)
        {
            if (this.IsDraggingEnabled)
            {
                // Turning default cursors off and handling the event stops WPF from showing its
                // own drag cursors while dragging is enabled.
                eArgs.UseDefaultCursors = false;
                eArgs.Handled = true;
            }
        }
    }
}
