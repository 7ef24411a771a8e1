using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Spatial;
using System.Text.RegularExpressions;

namespace ELBELIA.Sprayer.Maps;

/// <summary>
/// Used to export maps in the sprayer format.
/// </summary>
public class SprayerMapExporter : MapExporter
{
    /// <summary>
    /// Time, range/row and pressure come first in fixed order. Boom traits come after them.
    /// </summary>
    private static readonly Dictionary<string, int>  AttributeOrder = new Dictionary<string, int>
    {
        { "__Date/Time", 0 },
        { "RangeRow", 1 },
        { "Pressure", 2 },
    };

    private static int GetAttributeSortOrder(SpatialAttribute attribute)
    {
        if (AttributeOrder.TryGetValue(attribute.Name, out int sortOrder))
        {
            return sortOrder;
        }

        string baseName = attribute.Name.DeconstructTraitName().baseName;
        // A name that does not match this pattern leaves the boom group empty and sorts at 100,
        // after every boom up to 44.
        Match match = Regex.Match(baseName, @"Boom(?<boomNumber>\d+)(?<traitType>FlowRate|ApplicationRate)");

        string boomNumberStr = match.Groups["boomNumber"].Value;
        // Boom n gives 10 + 2n - 1 for application rate and one more for flow rate. Boom 1 gives
        // 11 and 12, and boom 2 gives 13 and 14. Convert.ToInt32 throws if a digit run is too
        // large for an int.
        sortOrder = string.IsNullOrEmpty(boomNumberStr)
            ? 100
            : 10 + Convert.ToInt32(boomNumberStr) * 2 - 1;

        if (match.Groups["traitType"].Value.Equals("FlowRate"))
        {
            ++sortOrder;
        }

        return sortOrder;
    }

    /// <summary>
    /// The subtraction cannot overflow because every sort order here is small. Attributes with
    /// equal orders, such as several unmatched names, are not kept in any guaranteed relative
    /// order.
    /// </summary>
    private int AttributeComparison(SpatialAttribute a, SpatialAttribute b) => GetAttributeSortOrder(a) - GetAttributeSortOrder(b);

    /// <summary>
    /// Initializes an instance of the <see cref="SprayerMapExporter"/> class
    /// </summary>
    /// <param name="mapAccess">Used to access <see cref="Alta.Storage.Map.Map"/> data</param>
    /// <param name="subMapIdentifier">The sub map id to export</param>
    /// <param name="exportAttributes">The attributes that will be exported</param>
    /// <param name="loggerFactory">The logger factory</param>
    /// <param name="includeAdditionalCycleData">
    /// If true, then additional information about each spray cycle will be included.
    /// If false, then only the original spray cycle will be included.
    /// </param>
    public SprayerMapExporter(
        IMapStorageAccess mapAccess,
        SubMapIdentifier subMapIdentifier,
        IList<SpatialAttribute> exportAttributes,
        ILoggerFactory loggerFactory,
        bool includeAdditionalCycleData = false)
        : base(mapAccess, subMapIdentifier, exportAttributes, loggerFactory, includeAdditionalCycleData)
    {
        // The column order is fixed once here. Later reads of ExportAttributes see the sorted
        // list.
        ExportAttributes.Sort(AttributeComparison);
    }
}
