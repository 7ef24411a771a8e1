using System.Windows;
using GARRINIX.Geometry;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
///  Extensions to add viewing ability of <see cref="Point2D"/>
/// </summary>
public static class Point2DExtensions
{
   /// <summary> Extension to convert to something we can display. </summary>
   public static Point ToPoint(this Point2D point)
   {
       // Copies X and Y straight across; no scaling or axis flip is applied.
       return new Point(point.X, point.Y);
   }
}
