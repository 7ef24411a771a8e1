/*
 * Map exporter that can add trip location and distance columns to an export. Export resets the
 * distance flag and asks the user about distance totals, unless additional cycle data is already
 * included. It then runs the base export. GetDataExtractor first extends the shared
 * ExportAttributes list to match the flags and then builds a DistanceTripDataExtractor that
 * carries the distance flag. The flag therefore has to be settled before the extractor is
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Gnss.Plugin.Properties;
using SELVEREN.Common.Units;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin
{
    public class DistanceTripMapExporter : MapExporter
    {
        private bool _includeDistanceData;

        public DistanceTripMapExporter(IMapStorageAccess mapAccess, SubMapIdentifier subMapIdentifier,
            IList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory,
            bool includeAdditionalCycleData = false) : base(mapAccess, subMapIdentifier, exportAttributes, loggerFactory,
            includeAdditionalCycleData)
        {
        }

        public override async Task Export(string filepath)
        {
            // The flag is reset on every export so an earlier answer does not carry over.
            _includeDistanceData = false;

            // When additional cycle data is already included, the user is not asked and distance
            // data stays off.
            if (!IncludeAdditionalCycleData)
            {
                var blockingUserNotification = await BlockingUserNotification.ShowWarning(
                    Resources.Do_you_want_to_include_distance_totals_in_the_export,
                    Resources.Include_Distance_Trip_Data, new[]
                    {
                        NotificationAction.ForAction (() => _includeDistanceData = true,
                            Resources.Include_Distance_Data),
                        NotificationAction.NoOp (Resources.Use_Default_Export)
                    });
                // The export waits for the user's choice. The include action sets the flag, and
                // the default action leaves it false.
                await blockingUserNotification;
            }

            await base.Export(filepath);
        }

        private void InitializeEnumeration()
        {
            // Cycle is inserted right after Row. If Row is absent, IndexOf returns -1, so Cycle
            // goes to index 0.
            if (_includeDistanceData || IncludeAdditionalCycleData)
            {
                if (ExportAttributes.All(c => c != Cycle))
                {
                    ExportAttributes.Insert(ExportAttributes.IndexOf(Row) + 1, Cycle);
                }
            }

            if (_includeDistanceData)
            {
                // Each trip column is added only if an attribute with that name is missing, so
                // repeated exports on the same instance do not duplicate columns. Latitude and
                // longitude carry no units and 9 decimal places.
                if (!ExportAttributes.Any(c => c.SpatialAttributeType == SpatialAttributeType.Attribute && c.Name == nameof(GrainGageDistanceTripper.TripLatitude)))
                {
                    var latitudeAttribute = new Trait(nameof(GrainGageDistanceTripper.TripLatitude), DataType.Number);
                    latitudeAttribute.SetUnits(Unit.None);
                    latitudeAttribute.Precision = 9;
                    ExportAttributes.Add(new SpatialAttribute(latitudeAttribute));
                }

                if (!ExportAttributes.Any(c => c.SpatialAttributeType == SpatialAttributeType.Attribute && c.Name == nameof(GrainGageDistanceTripper.TripLongitude)))
                {
                    var longitudeAttribute = new Trait(nameof(GrainGageDistanceTripper.TripLongitude), DataType.Number);
                    longitudeAttribute.SetUnits(Unit.None);
                    longitudeAttribute.Precision = 9;
                    ExportAttributes.Add(new SpatialAttribute(longitudeAttribute));
                }

                if (!ExportAttributes.Any(c => c.SpatialAttributeType == SpatialAttributeType.Attribute && c.Name ==
                    nameof(GrainGageDistanceTripper.DistanceFromLastTrip)))
                {
                    // Unlike the coordinates, the distance column gets a display name and default,
                    // metric and English units.
                    var distanceAttribute = new Trait(nameof(GrainGageDistanceTripper.DistanceFromLastTrip),
                        Resources.Trip_Distance, DataType.Number);
                    distanceAttribute.SetUnits(GrainGageDistanceTripper.DistanceUnits.DefaultUnit, 
                        GrainGageDistanceTripper.DistanceUnits.MetricUnit, GrainGageDistanceTripper.DistanceUnits.EnglishUnit);
                    ExportAttributes.Add(new SpatialAttribute(distanceAttribute));
                }
            }
        }

        protected override IAsyncEnumerable<IReadOnlyList<string>>
            GetDataExtractor(ExportType type)
        {
            // The attribute list is updated before the extractor is built, so the extractor sees
            // the added columns.
            InitializeEnumeration();

            return new DistanceTripDataExtractor(this, MapAccess.Storage, SubMapIdentifier, ExportAttributes, LoggerFactory,
                type, IncludeAdditionalCycleData, _includeDistanceData);
        }
    }
}
