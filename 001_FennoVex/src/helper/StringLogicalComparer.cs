using System.Collections.Generic;

namespace FennoVex.helper
{
    /// <summary>
    /// Orders strings naturally, so that "item2" comes before "item10".
    /// </summary>
    public class StringLogicalComparer : IComparer<string>
    {
        public static readonly StringLogicalComparer Default = new StringLogicalComparer();

        public int Compare(string x, string y)
        {
            return NaturalSortHelper.CompareNatural(x, y);
        }
    }
}
