/*
 * Declares the two addressing modes, Fixed and Relative, valued 0 and 1.
 */
namespace FennoVex.enums
{
    public enum AddressingModes  {Fixed=0, Relative=1}
}
