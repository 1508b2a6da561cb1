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

            // The minimum of 0.01 keeps the scale factor above zero. Step 1 means the arrow
            // buttons jump by whole units.
            nudScaleX.Minimum = 0.01;
            nudScaleX.Step = 1;
            nudScaleX.Maximum = 200;

            nudScaleY.Minimum = 0.01;
            nudScaleY.Step = 1;
            nudScaleY.Maximum = 200;
        }
    }
}
