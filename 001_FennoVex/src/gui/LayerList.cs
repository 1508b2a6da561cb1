using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FennoVex.elements;

namespace FennoVex.gui
{
	/// <summary>
	/// Interaktionslogik für LayerList.xaml
	/// </summary>
	public partial class LayerList : ListView
	{
		public LayerList()
		{
			InitializeComponent();
		}

		public static readonly RoutedUICommand NewLayerCommand = new RoutedUICommand("Create a new Layer","New Layer",typeof(LayerList));
		public static readonly RoutedUICommand DeleteLayerCommand = new RoutedUICommand("Delete selected Layer","Delete Layer",typeof(LayerList));
		public static readonly RoutedUICommand RenameLayerCommand = new RoutedUICommand("Rename selected Layer","Rename Layer",typeof(LayerList));

		/// <summary>
		/// Does nothing unless the DataContext is a PixelPatchModel.
		/// </summary>
		private void NewLayerCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
			PixelPatchModel model = this.DataContext as PixelPatchModel;
			if (model != null) {
				model.Layers.NewLayer();
			}
		}
		/// <summary>
		/// Shared by delete and rename: both need a selected layer, and SelectedIndex is -1 when
		/// nothing is selected.
		/// </summary>
		private void LayerSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = (this.SelectedIndex > -1);
		}
		private void DeleteLayerCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
			Layer selLayer = this.SelectedItem as Layer;
			PixelPatchModel model = this.DataContext as PixelPatchModel;
			if (selLayer != null && model != null) {
				// At least one layer must remain, as the Layer menu's delete requires.
				if (model.Layers.Count < 2) {
					MessageBox.Show("You cannot delete all layers! There has to be at least one layer.", "Delete Layer", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
				// Only empty layers may be removed, so no element is left pointing at a layer that
				// is gone.
				if (!model.IsLayerEmpty(selLayer)) {
					MessageBox.Show("You cannot delete non empty layers.", "Hint", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
				model.Layers.Remove(selLayer);
				// Removing the selected layer clears the model's selected layer through the list's
				// selection; the first remaining layer takes its place, as DeleteSelectedLayer does.
				model.SelectedLayer = model.Layers.FirstOrDefault();
			}
		}
		/// <summary>
		/// A Ctrl+click deselects the selected row, and the binding writes null into the model's
		/// selected layer; the row is picked again while its layer is still listed.
		/// </summary>
		protected override void OnSelectionChanged(SelectionChangedEventArgs e) {
			base.OnSelectionChanged(e);
			if (this.SelectedItem == null && e.RemovedItems.Count > 0 && this.Items.Contains(e.RemovedItems[0])) {
				this.SelectedItem = e.RemovedItems[0];
			}
		}
		private void RenameLayerCmd_Executed(object sender, ExecutedRoutedEventArgs e) {
			Layer selLayer = this.SelectedItem as Layer;
			if (selLayer != null) {
				string name = TextInputDialog.ShowDialog("Enter new layer name:",selLayer.Name);
				// A null name means the dialog was cancelled, so the old name stays.
				if (name != null) ((Window1)Application.Current.MainWindow)._controller.RenameLayer(selLayer, name);
			}
		}
	}
}
