/*
 * Holds the on/off choices for printing: colour, links, fixed-address outlines, background image
 * and LEDs.
 */
using System;

namespace FennoVex.helper
{
    public class PrintingOptions
    {
        public Boolean Colored
        {
            get { return colored; }
            set { colored = value; }
        }

        public Boolean WithLinks
        {
            get { return withLinks; }
            set { withLinks = value; }
        }

        public Boolean WithFixedAddresses
        {
            get { return withFixedAddresses; }
            set { withFixedAddresses = value; }
        }

        public Boolean WithBackgroundImage
        {
            get { return withBackgroundImage; }
            set { withBackgroundImage = value; }
        }

        public Boolean WithLEDs
        {
            get { return withLeds; }
            set { withLeds = value; }
        }

        /// <summary>
        /// Every flag starts as false until a caller sets it.
        /// </summary>
        private Boolean colored;
        private Boolean withLinks;
        private Boolean withFixedAddresses;
        private Boolean withBackgroundImage;
        private Boolean withLeds;
    }
}
