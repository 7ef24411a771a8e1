/*
 * Defines a comparer for MapInfoViewModel items that also exposes a display name and a name.
 */
using System.Collections;
using System.Collections.Generic;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public interface IMapSorter : IComparer<MapInfoViewModel>
    {
        string DisplayName { get; }
        string Name { get; }
    }
}
