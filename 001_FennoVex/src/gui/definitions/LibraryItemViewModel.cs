/*
 * Abstract base for library entries that exposes only a display name.
 */
namespace FennoVex.gui.definitions
{
    public abstract class LibraryItemViewModel
    {
        public abstract string Name { get; }
    }
}
