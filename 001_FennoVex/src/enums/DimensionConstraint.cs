/*
 * Declares dimension constraints Scale, Width and Height, valued 0 to 2.
 */
namespace FennoVex.enums
{
    public enum DimensionConstraint {Scale=0, Width=1 , Height=2 }
}
