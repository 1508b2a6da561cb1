/*
 * Backs the print options dialog. The caller can disable the "selected" range option, and after OK
 * it reads the chosen options and range. The checkbox and radio states are read only when those
 * properties are asked for.
 */
using System.Windows;
using FennoVex.helper;

namespace FennoVex.gui
{
	/// <summary>
	/// Interaktionslogik für PrintPropertiesDialog.xaml
	/// </summary>
	public partial class PrintPropertiesDialog : Window
	{
		/// <summary>
		/// These are the print ranges the dialog offers.
		/// </summary>
		internal enum PrintRange {
			All,
			CurrentSection,
			Selected
		}

		public PrintPropertiesDialog()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// When this is false, the "selected" option cannot be chosen, so SelectedPrintRange can
		/// only return CurrentSection or All.
		/// </summary>
		public bool SelectionRangeEnabled {
			get { return this.rbRangeSelected.IsEnabled; }
			set { this.rbRangeSelected.IsEnabled = value; }
		}

		public PrintingOptions SelectedPrintingOptions {
			get {
				// IsChecked is nullable, so comparing with true treats an unset or indeterminate
				// box as false.
				return new PrintingOptions() {
					Colored = rbAppearanceCol.IsChecked == true,
					WithLinks = cbWithLinks.IsChecked == true,
					WithLEDs = cbWithLEDs.IsChecked == true,
					WithFixedAddresses = cbWithFixedAddress.IsChecked == true,
					WithBackgroundImage = cbWithBGImage.IsChecked == true
				};
			}
		}

		internal PrintRange SelectedPrintRange {
			get {
				// Selected is checked first, then CurrentSection, and All is the fallback when
				// neither is checked.
				if (this.rbRangeSelected.IsChecked == true) return PrintRange.Selected;
				if (this.rbRangeCurrent.IsChecked == true) return PrintRange.CurrentSection;
				return PrintRange.All;
			}
		}

		private void OKClick(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult to true closes a dialog opened with ShowDialog, and ShowDialog
			// then returns true.
			this.DialogResult = true;
		}
	}
}
