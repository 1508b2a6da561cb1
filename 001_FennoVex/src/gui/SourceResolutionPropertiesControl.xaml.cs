/*
 * Sets the minimum, maximum and step of the X and Y scale spinners from shared constants after the
 * XAML is loaded, so both axes share one range.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaction logic for SourceResolutionPropertiesControl.xaml
    /// </summary>
    public partial class SourceResolutionPropertiesControl : UserControl
    {
        public SourceResolutionPropertiesControl()
        {
            InitializeComponent();

            // These assignments rely on InitializeComponent having already created nudScaleX and
            // nudScaleY from the XAML.
            nudScaleX.Minimum = Constants.RESOLUTION_SCALE_MIN;
            nudScaleX.Step = Constants.RESOLUTION_SCALE_STEP;
            nudScaleX.Maximum = Constants.RESOLUTION_SCALE_MAX;

            nudScaleY.Minimum = Constants.RESOLUTION_SCALE_MIN;
            nudScaleY.Step = Constants.RESOLUTION_SCALE_STEP;
            nudScaleY.Maximum = Constants.RESOLUTION_SCALE_MAX;
        }
    }
}
