// Replacement of the maker's ZensaTra.GuiComponents library (not available): the drawing visual
// the program draws its elements and patch links into.
using System.Windows.Media;

namespace ZensaTra.GuiComponents.Helper {
    public class DrawingVisualFX : DrawingVisual {
    }
}
