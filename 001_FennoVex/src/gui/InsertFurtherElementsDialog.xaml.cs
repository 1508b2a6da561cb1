/*
 * Dialog that collects how further elements are inserted: counts, a displacement per element, an
 * addressing direction and restart rules. The caller sets DefaultOffset and
 * RestartAfterFixturesCount before showing it. After OK sets DialogResult to true, the caller
 * reads the properties, several of which are read live from the controls rather than stored. The
 * addressing choice is stored in the Tag string of whichever radio button in gridDirection is
 * checked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using ZensaTra.GuiComponents.Numeric;

namespace FennoVex.gui
{
    /// <summary>
    /// Interaktionslogik für InsertFurtherElementsDialog.xaml
    /// </summary>
    public partial class InsertFurtherElementsDialog : Window
    {
        public enum AddressingDirections {Left, Right, Up, Down };

        int _numberX = 2;
        int _numberY =1;

        Vector _defaultOffset;


        public int NumberX
        {
            get { return _numberX; }
            set { _numberX = value; }
        }
        public int NumberY
        {
            get { return _numberY; }
            set { _numberY = value; }
        }


        /// <summary>
        /// Keeps the offset so the Default buttons can restore it, and also loads it into both
        /// displacement spinners, which overwrites any value already there.
        /// </summary>
        public Vector DefaultOffset
        {
            get { return _defaultOffset; }
            set 
            {
                _defaultOffset = value;
                nudDisplacementX.Value = value.X;
                nudDisplacementY.Value = value.Y;
            }
        }

        public Vector Displacement
        {
            get { return new Vector(nudDisplacementX.Value, nudDisplacementY.Value); }
        }


        /// <summary>
        /// True only when the chosen tag has a second character 'A'. For example "DA" gives
        /// alternate addressing, while "D" or a null tag gives false.
        /// </summary>
        public bool AlternateAddressing
        {
            get 
            {
                string selectedOption = GetCheckedAddressingOption();

                if ((!string.IsNullOrEmpty(selectedOption)) && (selectedOption.Length > 1))
                    return selectedOption[1] == 'A';
                else
                    return false;
            }
        }

        /// <summary>
        /// Decoded from the first character of the chosen tag, so "L" gives Left. A null or empty
        /// tag, or an unknown letter, falls back to Right.
        /// </summary>
        public AddressingDirections AddressingDirection
        {
            get 
            {
                string selectedOption = GetCheckedAddressingOption();
                if (!string.IsNullOrEmpty(selectedOption))
                {
                    switch (selectedOption[0])
                    {
                        case 'L':
                            return AddressingDirections.Left;
                        case 'R':
                            return AddressingDirections.Right;
                        case 'U':
                            return AddressingDirections.Up;
                        case 'D':
                            return AddressingDirections.Down;
                        default:
                            break;
                    }
                }
                return AddressingDirections.Right;
            }
        }

        public bool RestartAtNewLineCol
        {
            get
            {
                return cbRestartLine.IsChecked ?? false;
            }
        }

        /// <summary>
        /// Reads 0 when the checkbox is off, so 0 means no restart; otherwise it reads the spinner
        /// value.
        /// </summary>
        public int RestartAfterFixturesCount
        {
            get
            {
                if (cbRestartFixture.IsChecked ?? false)
                    return nudFixtPerUniv.Value;
                else
                    return 0;
            }
            // Values below 1 throw, and large values are clamped, so 5000 is stored as 1000.
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException();

                nudFixtPerUniv.Value = Math.Min(value, 1000);
            }

        }
 


        public InsertFurtherElementsDialog()
        {
            InitializeComponent();

            
            
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Shared by both Default buttons. It resets only the axis whose button raised the event,
        /// using the value last given to DefaultOffset.
        /// </summary>
        void Default_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnDefaultX)
            {
                nudDisplacementX.Value = _defaultOffset.X;
            }
            else if (sender == btnDefaultY)
            {
                nudDisplacementY.Value = _defaultOffset.Y;
            }
        }

        /// <summary>
        /// Returns the Tag of the first checked radio button, or the first child's Tag if none is
        /// checked. Every child of gridDirection must be a RadioButton, or the cast throws.
        /// </summary>
        private string GetCheckedAddressingOption()
        {
            foreach (object o in gridDirection.Children)
                if (((RadioButton)o).IsChecked ?? false)
                {
                    return ((RadioButton)o).Tag as string;
                }
            return ((RadioButton)gridDirection.Children[0]).Tag as string;
        }


    }
}
