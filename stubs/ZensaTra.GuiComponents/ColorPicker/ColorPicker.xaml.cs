// Replacement of the maker's ZensaTra.GuiComponents library (not available): a plain dialog
// choosing a colour by its red, green, blue and alpha parts.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZensaTra.GuiComponents.ColorPicker {
    public partial class ColorPicker : Window {
        public ColorPicker() {
            InitializeComponent();
            ShowPreview();
        }

        /// <summary>The colour the dialog starts from and, after OK, the chosen one.</summary>
        public Color SelectedColor {
            get { return Color.FromArgb(Part(slAlpha), Part(slRed), Part(slGreen), Part(slBlue)); }
            set {
                slAlpha.Value = value.A;
                slRed.Value = value.R;
                slGreen.Value = value.G;
                slBlue.Value = value.B;
            }
        }

        private static byte Part(Slider slider) {
            return (byte)Math.Round(Math.Max(0, Math.Min(255, slider.Value)));
        }

        private void ShowPreview() {
            rectPreview.Fill = new SolidColorBrush(SelectedColor);
        }

        private void SliderChangedHandler(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Raised while the sliders are still being created, before all of them exist.
            if (IsInitialized) {
                ShowPreview();
            }
        }

        private void OkClickHandler(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }
    }
}
