/*
 * Lists views Select, Patch, Live and Status, numbered from zero implicitly.
 */
namespace FennoVex.enums
{
    public enum DrawingView { Select, Patch, Live, Status}
}
