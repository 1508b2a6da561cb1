/*
 * Lists tools Select, Hand, ZoomIn and Patch, numbered from zero implicitly.
 */
namespace FennoVex.enums
{
    public enum DrawingTool { Select, Hand, ZoomIn, Patch }
}
