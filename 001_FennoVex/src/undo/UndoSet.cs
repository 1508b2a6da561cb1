/*
 * Pairs a name with a PixelPatchModelCopy. Both are set once in the constructor and can only be
 * read afterwards.
 */
using System.Windows;

using ZensaTra.Patch;

using FennoVex.resolutions;

namespace FennoVex.undo
{
    public class UndoSet
    {
        string              _name      = "";

        PixelPatchModelCopy _modelCopy;

        public string Name            {  get { return _name; } }

        public PixelPatchModelCopy ModelCopy   {   get { return _modelCopy; } }

        public UndoSet(string name, PixelPatchModelCopy copy)
        {
            _name       = name;
            _modelCopy  = copy;
        }
    }
}
