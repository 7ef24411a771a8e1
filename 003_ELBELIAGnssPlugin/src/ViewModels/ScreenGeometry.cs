/*
 * Wraps a geometry with bindable display settings such as fill, stroke, label, opacity and
 * z-order. It raises GeometryChanged only when the geometry is replaced by a different value. The
 * extension methods wrap points, polygons and polylines without a logger factory.
 */
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using GARRINIX.Geometry;
using DorneBex.Mvvm.ViewModel;

using ELBELIA.Gnss.Plugin.Views;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public partial class ScreenGeometry<T> : ViewModelBase, IScreenGeometry
    where T : IGeometry
{
    [ObservableProperty] private Brush _fill;
    private T _geometry;
    [ObservableProperty] private string _label;
    [ObservableProperty] private Alignment _labelAlignment;
    [ObservableProperty] private double _opacity = 1;
    [ObservableProperty] private Brush _stroke = Brushes.Black;
    [ObservableProperty] private double _strokeThickness = 1;
    [ObservableProperty] private int _zIndex = 1;

    public ScreenGeometry(T geometry)
    {
        Geometry = geometry;
    }

    public ScreenGeometry(T geometry, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        Geometry = geometry;
    }

    public object Lock { get; } = new();

    /// <summary>
    /// Geometry passed to the GeometryPresenter using the GeometryTemplateSelector
    /// </summary>
    public T Geometry
    {
        get => _geometry;
        set
        {
            // Lock is public, so other code can synchronize with replacement; GeometryChanged
            // handlers also run while it is held.
            lock (Lock)
            {
                // SetProperty returns false for an equal value, and then no change event is
                // raised.
                if (!SetProperty(ref _geometry, value))
                {
                    return;
                }

                RaiseGeometryChanged();
            }
        }
    }

    public event EventHandler GeometryChanged;

    public GeometryDisplayType GeometryDisplayType { get; set; }

    /// <summary>
    /// Gives code that uses the interface the typed geometry as a plain IGeometry.
    /// </summary>
    IGeometry IScreenGeometry.Geometry => Geometry;

    /// <summary>
    /// A null geometry reports Unknown.
    /// </summary>
    public GeometryType GeometryType => Geometry?.GeometryType ?? GeometryType.Unknown;

    public virtual void RaiseGeometryChanged() => GeometryChanged?.Invoke(this, EventArgs.Empty);
}

public static class ScreenGeometryExtensions
{
    public static ScreenGeometry<Point2D> ToScreenGeometry(this Point2D point) => new(point);
    public static ScreenGeometry<Polygon2D> ToScreenGeometry(this Polygon2D polygon) => new(polygon);
    public static ScreenGeometry<Polyline2D> ToScreenGeometry(this Polyline2D polyline) => new(polyline);
}
