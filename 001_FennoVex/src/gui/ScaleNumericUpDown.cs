/*
 * Replaces a numeric up/down's linear steps with a fixed ladder of values: 6.25, 12.5, 25, 31.25
 * and 50. Above 50, it steps by 50. Up from 60 gives 110, and down from 110 gives 60, so values
 * above 50 keep their offset from the ladder. Going down from 150 gives 100, then 50, then 31.25.
 */
using System.Windows;
using ZensaTra.GuiComponents;
using ZensaTra.GuiComponents.Numeric;

namespace FennoVex.gui
{
    class ScaleNumericUpDown : DoubleNumericCallbackUpDown
    {
        public ScaleNumericUpDown()
            : base()
        {
            // No step goes below this value, which matches the bottom rung of the ladder.
            Minimum = 6.25;

            UpDownEvent += delegate(object sender, DoubleNumericUpDownEventArgs eArgs)
            {
                double old = eArgs.OldValue;

                if (eArgs.IsUp)
                {
                    if (old < 6.25)
                        eArgs.NewValue = 6.25;
                    else if(old >= 6.25 && old < 12.5)
                        eArgs.NewValue = 12.5;
                    else if(old >= 12.5 && old < 25.0)
                        eArgs.NewValue = 25.0;
                    else if (old >= 25.0 && old < 31.25)
                        eArgs.NewValue = 31.25;
                    else if (old >= 31.25 && old < 50.0)
                        eArgs.NewValue = 50.0;
                    else if (old >= 50.0)
                    {
                        // Above 50, up adds 50 without snapping, so 50 goes to 100 and 73 goes to
                        // 123.
                        eArgs.NewValue = old + 50.0;
                    }
                }
                else
                {
                    if (old > 6.25 && old <= 12.5)
                        eArgs.NewValue = 6.25;
                    else if (old > 12.5 && old <= 25.0)
                        eArgs.NewValue = 12.5;
                    else if (old > 25.0 && old <= 31.25)
                        eArgs.NewValue = 25.0;
                    else if (old > 31.25 && old <= 50.0)
                        eArgs.NewValue = 31.25 ;
                    else if (old > 50.0 && old <= 100.0)
                        eArgs.NewValue = 50.0;
                    else if (old > 100.0)
                        eArgs.NewValue = old - 50.0;
                }
            
            };
        }
    }
}
