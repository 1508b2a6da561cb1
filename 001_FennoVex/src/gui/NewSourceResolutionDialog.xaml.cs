/*
 * Dialog that collects a name, pixel resolution, offset and scale for a new source resolution and
 * hands them out through read-only properties after OK sets DialogResult to true. Choosing a
 * preset size in the combo box fills the width and height boxes, and their changes rewrite the
 * default name. The scale spinners jump between fixed steps instead of adding a plain increment.
 */
using FennoVex.helper;
using FennoVex.resolutions;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoVex.gui
{
    public partial class NewSourceResolutionDialog : Window
    {
        /// <summary>
        /// Registered without metadata, so the flag is false until set.
        /// </summary>
        public static readonly DependencyProperty IsDerivedDisplayDialogProperty =
            DependencyProperty.Register("IsDerivedDisplayDialog", typeof(bool),
            typeof(NewSourceResolutionDialog));

        public bool IsDerivedDisplayDialog
        {
            get { return (bool)GetValue(IsDerivedDisplayDialogProperty); }
            set { SetValue(IsDerivedDisplayDialogProperty, value); }
        }

        /// <summary>
        /// A typed name is returned trimmed; an empty or whitespace-only name falls back to the
        /// generated default name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (tbName.Text.Trim().Length > 0)
                    return tbName.Text.Trim();
                else
                    return tbDefaultName.Text;
            }
        }
        /// <summary>
        /// The size is built from the boxes each time it is read, so it always matches what they
        /// currently show.
        /// </summary>
        public System.Drawing.Size Resolution { get { return new System.Drawing.Size(tbWidth.Value, tbHeight.Value); } }
        public Vector Offset { get { return new Vector(nudOffsetX.Value, nudOffsetY.Value); } }
        public Vector Scale { get { return new Vector(nudScaleX.Value, nudScaleY.Value); } }
        
        /// <summary>
        /// Both scale spinners get the same minimum, step and maximum from Constants.
        /// </summary>
        public NewSourceResolutionDialog()
        {
            this.InitializeComponent();
            this.nudScaleX.Minimum = Constants.RESOLUTION_SCALE_MIN;
            this.nudScaleX.Step = Constants.RESOLUTION_SCALE_STEP;
            this.nudScaleX.Maximum = Constants.RESOLUTION_SCALE_MAX;

            this.nudScaleY.Minimum = Constants.RESOLUTION_SCALE_MIN;
            this.nudScaleY.Step = Constants.RESOLUTION_SCALE_STEP;
            this.nudScaleY.Maximum = Constants.RESOLUTION_SCALE_MAX;

        }

        private void OKClickHandler(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void SelectedResolutionChangedHandler(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (sender as ComboBox);
            
            // An item that is not a size yields an empty Nullable, and such a selection leaves the
            // width and height boxes unchanged.
            Nullable<System.Drawing.Size> size = cb.SelectedItem as Nullable<System.Drawing.Size>;

            if (size.HasValue)
            {
                tbWidth.Value = size.Value.Width;
                tbHeight.Value = size.Value.Height;
            }
        }

        private void ResolutionChangedHandler(object sender, TextChangedEventArgs e)
        {
            // Updates raised while the window is still initializing are skipped. Width 1920 and
            // height 1080, for example, give the default name "1920x1080".
            if (this.IsInitialized)
                this.tbDefaultName.Text = tbWidth.Value + "x" + tbHeight.Value;
        }

        /// <summary>
        /// Up moves to the next value in the ladder 5, 6.25, 12.5, 25, 31.25, 50, then adds 50 each
        /// time, so 30 goes to 31.25 and 50 to 100. Down subtracts 50 above 100 and otherwise drops
        /// to the next lower rung, so 150 goes to 100, 100 to 50, 40 to 31.25, and anything at or
        /// below 6.25 to 5.
        /// </summary>
        private void UpDownScaleHandler(object sender, ZensaTra.GuiComponents.Numeric.DoubleNumericUpDownEventArgs eArgs)
        {
            double oldDouble = eArgs.OldValue;
            if (eArgs.IsUp)
            {
                if (oldDouble < 5)
                    eArgs.NewValue = 5;
                else if (oldDouble < 6.25)
                    eArgs.NewValue = 6.25;
                else if (oldDouble < 12.5)
                    eArgs.NewValue = 12.5;
                else if (oldDouble < 25)
                    eArgs.NewValue = 25;
                else if (oldDouble < 31.25)
                    eArgs.NewValue = 31.25;
                else if (oldDouble < 50)
                    eArgs.NewValue = 50;
                else
                    eArgs.NewValue = oldDouble + 50;
            }
            else
            {
                if (oldDouble > 100)
                    eArgs.NewValue = oldDouble - 50;
                else if (oldDouble > 50)
                    eArgs.NewValue = 50;
                else if (oldDouble > 31.25)
                    eArgs.NewValue = 31.25;
                else if (oldDouble > 25)
                    eArgs.NewValue = 25;
                else if (oldDouble > 12.5)
                    eArgs.NewValue = 12.5;
                else if (oldDouble > 6.25)
                    eArgs.NewValue = 6.25;
                else
                    eArgs.NewValue = 5;
            }
        }
    }
}
