/*
 * Supplies export rows through a DistanceTripMapEnumerator instead of the base enumerator, passing
 * along whether the trip distance columns should be filled.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin
{
    internal class DistanceTripDataExtractor : MapDataEnumerable
    {
        private readonly bool _includeDistanceData;
        private readonly DistanceTripMapExporter _distanceTripMapExporter;
        private readonly ILoggerFactory _loggerFactory;

        protected internal DistanceTripDataExtractor(DistanceTripMapExporter distanceTripMapExporter, IMapStorage storage, SubMapIdentifier subMapIdentifier, IReadOnlyList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, 
            ExportType type = ExportType.Standard, bool includeCycleDataRows = false, bool includeDistanceData = true) : 
                base(storage, subMapIdentifier, exportAttributes, loggerFactory, type, includeCycleDataRows)
        {
            _distanceTripMapExporter = distanceTripMapExporter ?? throw new ArgumentNullException(nameof(distanceTripMapExporter));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _includeDistanceData = includeDistanceData;
        }

        /// <summary>
        /// Each enumeration gets a new enumerator bound to this extractor, its logger factory and
        /// the distance flag.
        /// </summary>
        protected override IAsyncEnumerator<IReadOnlyList<string>> GetMapDataEnumerator()
        {
            return new DistanceTripMapEnumerator(this, _loggerFactory, _includeDistanceData);
        }
    }
}
