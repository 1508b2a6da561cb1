/*
 * Shows and edits the properties of the single selected element of the PixelPatchController held
 * in DataContext. Update copies the element's manufacturer, type, layer, fill color, addressing
 * mode and address into the controls, and the change handlers send user edits back through
 * controller methods. While Update writes the controls, every change handler is unhooked and only
 * hooked up again at the end, so its own writes are not sent back to the controller. The universe
 * and channel boxes can be edited only in Fixed mode, and a marker shows the reason when the
 * element's address is invalid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZensaTra.GuiComponents.Numeric;
using FennoVex.elements;
using FennoVex.enums;
using System.ComponentModel;

namespace FennoVex.gui {
    /// <summary>
    /// Interaction logic for ElementsPropertyControl.xaml
    /// </summary>
    public partial class ElementsPropertyControl : UserControl {
        /// <summary>
        /// Watches IntegerNumericUpDown.ValueProperty on both address boxes; Update adds and
        /// removes the address handler through it.
        /// </summary>
        private DependencyPropertyDescriptor _addressDepProp;
        /// <summary>
        /// One delegate instance is kept, so each Update removes exactly the handler it added
        /// before and each box ends up with a single registration.
        /// </summary>
        private EventHandler _addressChangedHandler;

        public ElementsPropertyControl() {
            InitializeComponent();

            nudUniverse.Maximum = Constants.MAX_UNIVERSE;
            
            _addressDepProp = DependencyPropertyDescriptor.FromProperty(IntegerNumericUpDown.ValueProperty, typeof(IntegerNumericUpDown));
            _addressChangedHandler = new EventHandler(AddressValueChanged);
        }

        /// <summary>
        /// Call after the selection or DataContext changes. With no controller or no selected
        /// element, the controls keep their old contents, but the handlers are still reattached at
        /// the end.
        /// </summary>
        public void Update() {
            cbLayer.SelectionChanged -= LayerSelectionChanged;
            cbMode.SelectionChanged -= ModeSelectionChanged;
            _addressDepProp.RemoveValueChanged(nudUniverse, _addressChangedHandler);
            _addressDepProp.RemoveValueChanged(nudChannel, _addressChangedHandler);

            PixelPatchController controller = DataContext as PixelPatchController;

            if (controller != null) {
                PixelPatchModel model = controller.Model;
                Element el = model.SelectedElement;
                if (el != null) {
                    tbManufacturer.Text = el.TypeManufacturer;
                    tbManufacturer.ToolTip = el.TypeManufacturer;
                    tbType.Text = el.TypeName;
                    tbType.ToolTip = el.TypeName;
                    cbLayer.SelectedItem = el.Layer;
                    colFill.Color = el.FillColor;

                    cbMode.SelectedItem = el.AddressingMode;

                    // Limits and enabled state are set for the element's mode before the address
                    // values are written into the boxes.
                    EnableAddressElements(el.AddressingMode == AddressingModes.Fixed);

                    UpdateInvalidMarker(el);

                    nudUniverse.Value = el.Universe;
                    nudChannel.Value = el.StartAddress;
                }
            }

            cbLayer.SelectionChanged += LayerSelectionChanged;
            cbMode.SelectionChanged += ModeSelectionChanged;
            _addressDepProp.AddValueChanged(nudUniverse, _addressChangedHandler);
            _addressDepProp.AddValueChanged(nudChannel, _addressChangedHandler);
        }

        /// <summary>
        /// Fixed mode uses the universe limit from Constants and 512 channels. Other modes disable
        /// both boxes and raise their maxima while they are read-only, so they can display the
        /// element's larger values.
        /// </summary>
        private void EnableAddressElements(bool enable) {
            nudUniverse.IsEnabled = enable;
            nudChannel.IsEnabled = enable;
            if (enable) {
                nudUniverse.Maximum = Constants.MAX_UNIVERSE;
                nudChannel.Maximum = 512;
            }
            else {
                nudUniverse.Maximum = 65280;
                nudChannel.Maximum = 130560;
            }
        }

        /// <summary>
        /// A null selection is ignored; otherwise the selected element is moved to the chosen
        /// layer.
        /// </summary>
        private void LayerSelectionChanged(object sender, SelectionChangedEventArgs e) {
            PixelPatchController controller = DataContext as PixelPatchController;
            Layer layer = cbLayer.SelectedItem as Layer;
            if (controller != null && layer != null) {
                controller.SetLayer(layer);
            }
        }

        private void ColorSelectedHandler(object o, ColorPropertyBox.ColorSelectedEventArgs args) {
            PixelPatchController controller = DataContext as PixelPatchController;
            if (controller != null) {
                controller.SetFillColor(args.SelectedColor);
            }
        }

        /// <summary>
        /// Runs only on user changes, because Update detaches it. When switching to Fixed, the
        /// controller's selection change has Update fill the boxes first, so refilling them with
        /// the same values calls no AddressValueChanged.
        /// </summary>
        private void ModeSelectionChanged(object sender, SelectionChangedEventArgs e) {
            PixelPatchController controller = DataContext as PixelPatchController;
            AddressingModes mode = (AddressingModes)cbMode.SelectedItem;
            Element el = controller != null ? controller.Model.SelectedElement : null;

            if (controller != null) {
                if (mode == AddressingModes.Fixed) {
                    // The controller is switched first, then the boxes are enabled and refilled
                    // from the element, and the marker is refreshed from the updated state.
                    controller.SetFixedAddress();
                    EnableAddressElements(true);
                    nudUniverse.Value = el.Universe;
                    nudChannel.Value = el.StartAddress;
                } else {
                    controller.SetRelativeAddress();
                    EnableAddressElements(false);
                }

                UpdateInvalidMarker(el);
            }
        }

        /// <summary>
        /// Both boxes share this handler. A change in either sends the current universe and channel
        /// together as the fixed address. The marker is then refreshed from the model's selected
        /// element, whose validity the controller sets.
        /// </summary>
        private void AddressValueChanged(object sender, EventArgs eArgs) {
            PixelPatchController controller = DataContext as PixelPatchController;

            if (controller != null) {
                controller.SetFixedAddress(nudUniverse.Value, nudChannel.Value);
                UpdateInvalidMarker(controller.Model.SelectedElement);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the marker's layout space, so the panel does not
        /// shift when an address becomes valid or invalid.
        /// </summary>
        private void UpdateInvalidMarker(Element el) {
            if (el.AddressState == Element.AddressStates.Invalid) {
                InvalidAddressMarker.Visibility = Visibility.Visible;
                tbInvalid.Text = InvalidAddress.GetString(el.InvalidAddressReason);
            } else {
                InvalidAddressMarker.Visibility = Visibility.Hidden;
                tbInvalid.Text = "";
            }
        }
    }
}
