/*
 * A geometry that reports its type and serializes itself to WKB bytes and WKT text.
 */
namespace GARRINIX.Geometry
{
    public interface IGeometry
    {
        GeometryType GeometryType { get; }

        byte[] ToWkb();

        string ToWKt();
    }
}
