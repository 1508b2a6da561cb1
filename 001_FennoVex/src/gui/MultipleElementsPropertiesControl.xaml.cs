/*
 * Shows the layer and fill color shared by all elements in the selected components of the
 * PixelPatchController, and applies a picked layer or color to the whole selection through the
 * controller. Where the elements differ, the layer box is cleared and the fill shows gray. Update
 * unhooks the layer handler while it sets the box, so its own selection is not sent back.
 */
using System.Windows;
using System.Windows.Controls;
using FennoVex.elements;

namespace FennoVex.gui {
    /// <summary>
    /// Interaction logic for MultipleElementsPropertiesControl.xaml
    /// </summary>

    public partial class MultipleElementsPropertiesControl : UserControl {
        public MultipleElementsPropertiesControl() {
            InitializeComponent();
        }

        public void Update() {
            cbLayers.SelectionChanged -= LayerSelectionChanged;

            PixelPatchController controller = DataContext as PixelPatchController;
            if (controller != null) {
                bool first = true;
                bool layersMixed = false;
                Layer layer = null;

                bool fillsMixed = false;
                System.Windows.Media.Color fill = System.Windows.Media.Colors.Black;

                // The first element sets the reference layer and fill, and each later one is
                // compared against it. Scanning stops once both values are known to differ, since
                // nothing more can change the result. With no elements, layer stays null and fill
                // stays black, so the box is cleared and black is shown.
                foreach (ElementComponent comp in controller.Model.SelectedComponents) {
                    foreach (Element el in comp.Elements) {
                        if (first) {
                            layer = el.Layer;
                            fill = el.FillColor;
                            first = false;
                        } else {
                            if (!layersMixed && layer != el.Layer) layersMixed = true;
                            if (!fillsMixed && fill != el.FillColor) fillsMixed = true;
                        }

                        if (layersMixed && fillsMixed) break;
                    }
                    if (layersMixed && fillsMixed) break;
                }

                if (layersMixed) {
                    cbLayers.SelectedItem = null;
                } else {
                    cbLayers.SelectedItem = layer;
                }

                if (fillsMixed) {
                    colFill.Color = System.Windows.Media.Colors.Gray;
                }
                else {
                    colFill.Color = fill;
                }

                // The handler is reattached only inside the controller branch, so without a
                // controller the layer box stays unhooked until an Update finds one.
                cbLayers.SelectionChanged += LayerSelectionChanged;
            }
        }

        private void ColorSelectedHandler(object o, ColorPropertyBox.ColorSelectedEventArgs args) {
            PixelPatchController controller = DataContext as PixelPatchController;
            if (controller != null) {
                controller.SetFillColor(args.SelectedColor);
            }
        }

        /// <summary>
        /// A null selection, which Update sets for mixed layers, is not sent to the controller.
        /// </summary>
        private void LayerSelectionChanged(object sender, SelectionChangedEventArgs e) {
            PixelPatchController controller = DataContext as PixelPatchController;
            Layer layer = cbLayers.SelectedItem as Layer;
            if (controller != null && layer != null) {
                controller.SetLayer(layer);
            }
        }
    }
}
