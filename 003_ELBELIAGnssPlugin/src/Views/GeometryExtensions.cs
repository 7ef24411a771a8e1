using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using GARRINIX.Geometry;
using Path = System.Windows.Shapes.Path;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Contains geometry-related extension methods.
/// </summary>
public static class GeometryExtensions
{
    /// <summary>
    /// Converts the specified geometry to a <see cref="Path" />.
    /// </summary>
    /// <param name="geometry">The geometry.</param>
    /// <returns></returns>
    public static Path AsPath(this IGeometry geometry)
    {
        // Only Data is set; stroke and fill are left to the caller.
        var path = new Path
        {
            Data = AsWpfGeometry(geometry)
        };

        return path;
    }

    private static PathFigure PointsToPath(IList<Point2D> ring)
    {
        var figure = new PathFigure();
        if (ring.Count > 0) figure.StartPoint = new Point(ring[0].X, ring[0].Y);

        foreach (var point in ring)
        {
            // The segment is stroked. The figure starts at the first point and is not closed.
            var seg = new LineSegment(new Point(point.X, point.Y), true);

            figure.Segments.Add(seg);
        }

        return figure;
    }

    /// <summary>
    /// Converts the geometry to an equivalent WPF geometry.
    /// </summary>
    /// <param name="spatialGeometry">The spatial geometry.</param>
    /// <returns></returns>
    [SuppressMessage("IDE0047", "IDE0047:Remove unnecessary parentheses", Justification = "Needed for clarity.")]
    public static Geometry AsWpfGeometry(this IGeometry spatialGeometry)
    {
        var wpfGeom = new PathGeometry();
        var geometryType = spatialGeometry.GeometryType;

        switch (geometryType)
        {
            case GeometryType.Point2D:
            case GeometryType.Point3D:
                {
                    // Both Point and MultiPoint are cast to Point2D, so a MultiPoint that is not a
                    // Point2D throws an InvalidCastException here.
                    var point = (Point2D)spatialGeometry;

                    var geom = new EllipseGeometry
                    {
                        Center = new Point(point.X, point.Y)
                    };

                    // A tiny nonzero radius is used so a single point still has extent for stroke
                    // rendering.
                    geom.RadiusY = geom.RadiusX = 0.0000001; // Setting a zero doesn't show the point.

                    return geom;
                }

            case GeometryType.Polygon2D:
            case GeometryType.Polygon3D:
                {
                    // Every ring becomes a separate figure in one PathGeometry, so inner rings are
                    // filled according to the geometry's fill rule.
                    var polygon = (Polygon2D)spatialGeometry;

                    foreach (var ring in polygon.Rings)
                    {
                        //Create the 'figure' from the ring by converting the ring points 
                        //into path segments.
                        var figure = PointsToPath(ring);

                        wpfGeom.Figures.Add(figure);
                    }

                    return wpfGeom;
                }

            case GeometryType.Line2D:
            case GeometryType.Line3D:
                //create the 'figure' from the polyline points 
                //by converting the points list into path seg.
                var f = (Polyline2D)spatialGeometry;

                wpfGeom.Figures.Add(PointsToPath(f.Points));

                return wpfGeom;

            default:
                break;
        }

        // Geometry types not handled above produce an empty geometry instead of throwing.
        return Geometry.Empty;
    }
}
