/*
 * Pairs a linked list of patched pixels with a maximum channel number. The constructor keeps the
 * caller's list itself, so later changes to it show through PatchedLEDs, while MaxChannel can be
 * reassigned.
 */
using System.Collections.Generic;
using ZensaTra.Patch;

namespace FennoVex.streamexport
{
    public class UniversePixelPatch
    {
        private LinkedList<PatchedPixel> _patchedLEDs;
        public LinkedList<PatchedPixel> PatchedLEDs
        {
            get { return _patchedLEDs; }
        }

        private int _maxCh;
        public int MaxChannel
        {
            get { return _maxCh; }
            set { _maxCh = value; }
        }

        public UniversePixelPatch(LinkedList<PatchedPixel> leds, int maxChannel)
        {
            _patchedLEDs = leds;
            _maxCh = maxChannel;
        }
    }
}
