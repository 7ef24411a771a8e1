/*
 * Coordinate dimension sets, from Xy at zero to Xyzm at three.
 */
namespace GARRINIX.Geometry
{
    public enum GeometryDimension
    {
        Xy = 0,
        Xyz = 1,
        Xym = 2,
        Xyzm = 3
    }
}
