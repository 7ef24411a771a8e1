using System.Collections.Specialized;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
/// There is one shared instance, so every view model that uses it shares the same geometry list.
/// </summary>
[Injectable<IFieldViewGeometryManager>(DorneBex.Core.InjectAs.Singleton)]
public class FieldViewGeometryManager : IFieldViewGeometryManager, INotifyCollectionChanged
{
    private readonly List<IScreenGeometry> _geometry = new();
    public IReadOnlyList<IScreenGeometry> Geometry => _geometry;

    /// <summary>
    /// Notifies listeners of dynamic changes, such as when items get added and removed or the whole list is refreshed.
    /// </summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>
    /// Raises the <see cref="CollectionChanged"/> event.
    /// </summary>
    protected virtual void RaiseCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        CollectionChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Listeners are notified after the list has changed, so the new item is already there when
    /// they run.
    /// </summary>
    public void AddGeometry(IScreenGeometry geometry)
    {
        _geometry.Add(geometry);
        RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new []{ geometry }));
    }

    public void RemoveGeometry(IScreenGeometry geometry)
    {
        // The Remove event is raised even when the geometry was not in the list.
        _geometry.Remove(geometry);
        RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new []{ geometry }));
    }
}
