/*
 * Immutable snapshot of an element's addressing mode, predecessor, universe and start address,
 * built by the internal constructor and applied as a whole by Element.SetAddress.
 */
using FennoVex.enums;

namespace FennoVex.elements
{
    class ElementAddress
    {
        private AddressingModes _addrMode = AddressingModes.Fixed;
        private Element _predecessor = null;
        private int _universe = 0;
        private int _startAddress = 1;

        public AddressingModes AddressingMode
        {
            get { return _addrMode; }
        }

        public Element Predecessor
        {
            get { return _predecessor; }
        }

        public int Universe
        {
            get { return _universe; }
        }

        public int StartAddress
        {
            get { return _startAddress; }
        }

        /// <summary>
        /// The values are stored as given, with no range or mode checks; Element.SetAddress copies
        /// them the same way.
        /// </summary>
        internal ElementAddress(AddressingModes mode, Element pred, int univ, int start)
        {
            _addrMode = mode;
            _predecessor = pred;
            _universe = univ;
            _startAddress = start;
        }
    }
}
