/*
 * Holds screen geometries for a field view, exposing a read-only list, add and remove methods, and
 * collection-changed notifications.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using ELBELIA.Gnss.Plugin.Views;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public interface IFieldViewGeometryManager : INotifyCollectionChanged
    {
        IReadOnlyList<IScreenGeometry> Geometry { get; }

        void AddGeometry(IScreenGeometry geometry);

        void RemoveGeometry(IScreenGeometry geometry);
    }
}
