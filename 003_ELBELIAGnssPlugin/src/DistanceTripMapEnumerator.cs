using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin {
    /// <summary>
    /// An enumerator that can be used to export data to a text file for all the plots in a project.
    /// </summary>
    /// <param name="mapDataEnumerable">The base used to enumerate the maps / plots.</param>
    /// <param name="loggerFactory">A logger factory to create loggers used to log information about the enumeration process.</param>
    internal class DistanceTripMapEnumerator(DistanceTripDataExtractor mapDataEnumerable, ILoggerFactory loggerFactory, bool includeDistanceData)
        : MapDataEnumerator(mapDataEnumerable, loggerFactory) {
        public bool IncludeDistanceData { get; } = includeDistanceData;

        public static readonly string DistanceTotalCycleRowName = Properties.Resources.Distance_Total;

        public IMapStorage MapAccess => MapDataEnumerable.MapStorage;

        public override async ValueTask<bool> MoveNextAsync() {
            if (NextIsDistanceTotal) {
                //the previous row closed a distance interval, so return the distance total row next
                DataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, DataPosition.Cycle, DataPosition.SubCycle, DistanceTotalCycleRowName);
                return true;
            }

            // A total row was just produced, so the position either moves to the next interval
            // closing cycle or falls back to normal enumeration.
            if (Equals(DataPosition.Tag, DistanceTotalCycleRowName)) {
                if (IncludeDistanceData) {
                    if (await MoveNextDistanceTotalCycle()) {
                        return true;
                    }

                    //no more distance intervals in this plot, move on to the plot row
                    DataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, 0, 0, null);
                    return true;
                }

                // The tag is dropped so the base enumerator continues from the cycle the total row
                // reported.
                DataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, DataPosition.Cycle, DataPosition.SubCycle, null);
            }

            var hasNext = await base.MoveNextAsync();

            // Totals are only worth adding when a plot has more than one cycle; with a single
            // cycle the plot row already covers it.
            if (hasNext && IncludeDistanceData && DataPosition.CycleCounts?.Cycles > 1) {
                //start with the distance intervals of the plot
                DataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, 0, 0, DistanceTotalCycleRowName);
                // Interval numbering starts at one for each plot and is raised each time another
                // closing cycle is found.
                _distanceIntervalCount = 1;
                return true;
            }

            // Rows still gathered when the plot row comes up would be lost, so a total row is
            // forced in first.
            if (DataPosition.RowType == RowDataType.Plot && _previousRows.Count > 0) {
                Logger.LogError("Have not totaled the distance interval prior to the plot total");
                DataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, DataPosition.Cycle, DataPosition.SubCycle, DistanceTotalCycleRowName);
            }

            return hasNext;
        }

        /// <summary>
        /// Moves the data position to the next cycle that ends a distance interval.
        /// </summary>
        /// <returns>True if such a cycle was found.</returns>
        private async Task<bool> MoveNextDistanceTotalCycle() {
            var nextCycle = DataPosition.Cycle + 1;
            while (DataPosition.CycleCounts.Cycles > DataPosition.Cycle) {
                var tripData = await MapAccess.GetCycleData(new TraitDataKey("TripType", DataPosition.Key), nextCycle);
                // A cycle with no trip type ends the search instead of skipping ahead.
                if (tripData == null) {
                    return false;
                }

                // Only a distance or flush trip closes an interval; other trip types keep the
                // search moving to later cycles.
                if (tripData.StringValue == TypeOfTrip.Distance.ToString() || tripData.StringValue == TypeOfTrip.Flush.ToString()) {
                    // A closing trip on the last cycle gives no new interval, so the search stops
                    // and the plot row is next.
                    if (nextCycle + 1 > DataPosition.CycleCounts.Cycles) {
                        return false;
                    }

                    DataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, nextCycle, DataPosition.SubCycle, DataPosition.Tag);
                    _distanceIntervalCount++;
                    return true;
                }

                nextCycle++;
            }

            return false;
        }

        /// <summary>
        /// Fetches the data for the new row for the enumerator's <see cref="MapDataEnumerator.DataPosition"/>.
        /// </summary>
        /// <param name="dataPosition">The data position to get</param>
        /// <param name="exportAttributes">The collection of attributes that are expected to be returned</param>
        /// <param name="displayConverter">Used to convert returned values</param>
        /// <param name="mapAccess">Where rows are read from</param>
        /// <returns>A collection of text values, one for each attribute, that can be written out in the export</returns>
        protected override async Task<IReadOnlyList<string>?> GetCurrentExportLine(MapRowDataPosition dataPosition, IReadOnlyList<SpatialAttribute> exportAttributes,
                                                                                            PhysicalToDisplayConverter displayConverter, IMapStorage mapAccess) {
            if ((dataPosition.Tag as string) == DistanceTotalCycleRowName) {
                //if this is a distance total then we need to do our own thing
                if (IncludeDistanceData && _previousRows.Count == 0) {
                    await FetchDistanceTotalAggregationData(exportAttributes, mapAccess);
                    if (_previousRows.Count == 0) {
                        Logger.LogWarning("Failed to find cycles to create a distance aggregation row from {dataPosition}", dataPosition);
                        return null;
                    }
                }

                NextIsDistanceTotal = false;
                var row = TotalDistanceInterval(exportAttributes, mapAccess);
                // Clearing after totaling keeps rows from one interval out of the next, and keeps
                // the plot row checks below from logging a false error.
                _previousRows.Clear();
                return row;
            }

            var exportRow = await base.GetCurrentExportLine(dataPosition, exportAttributes, displayConverter, mapAccess);

            if (exportRow?.Count > 0) {
                var tripTraitKey = new TraitDataKey("TripType", dataPosition.Key);
                var tripData = await (dataPosition.SubCycle > 0 ? mapAccess.GetSubCycleData(tripTraitKey, dataPosition.Cycle, dataPosition.SubCycle)
                                     : dataPosition.Cycle > 0 ? mapAccess.GetCycleData(tripTraitKey, dataPosition.Cycle)
                                     : mapAccess.GetPlotData(tripTraitKey));
                switch (tripData?.StringValue) {
                    case null:
                        break;

                    case "Distance":
                    case "Flush":
                        // A distance trip with nothing gathered before it is exported as an
                        // ordinary row and adds no total.
                        if (_previousRows.Count == 0) {
                            //we have a trip that has distance information, but no previous rows were totaled up
                            //could be manually collected trip, or it was a TestMode II, or possibly HVST files were missing for some reason
                            Logger.LogInformation("Distance total row is not needed as there are no previous tripped cycles");
                        }
                        else {
                            _previousRows.Add(exportRow);
                            // The closing trip row is exported first and the total row follows, so
                            // the flag makes the next MoveNextAsync repeat this position with the
                            // total tag.
                            NextIsDistanceTotal = true; //on the next iteration we'll return the distance total row
                        }
                        break;

                    case "Overflow":    //overflows
                    case "Level":
                    case "Weight":
                    case "GrainGage Trip":
                    case "GrainGage":      //weight that is being added
                        // These trips gather weight toward the next distance interval total but
                        // don't close it.
                        _previousRows.Add(exportRow);    //we want to aggregate these as well
                        break;

                    case "Plot Total":
                    case "Plot":
                        //if we are currently doing plot level traits then reset our interval count
                        _distanceIntervalCount = 0;
                        //if we somehow have accidentally collected previous rows at the plot level then skip them as a last resort
                        if (_previousRows.Count > 0) {
                            Logger.LogError("Previous {previousRowCount} rows were not aggregated when plot total line ocurred", _previousRows.Count);
                            _previousRows.Clear();
                        }
                        break;

                    default:
                        if (_previousRows.Count > 0) {
                            Logger.LogError("Unexpected Trip Type {TripType}", tripData?.StringValue);
                            _previousRows.Clear();
                        }
                        else {
                            Logger.LogDebug("No trip type value set");
                        }
                        break;
                }

                // DataPosition is the enumerator position, not the dataPosition parameter, so this
                // check follows the current enumeration row.
                if (DataPosition.RowType == RowDataType.Plot && _previousRows.Count > 0) {
                    //the current row we are about to export is a plot total
                    Logger.LogError("Current export row is a plot total and the previous {rowCount} rows have not been aggregated", _previousRows.Count);
                    //out of an abundance of caution, ignore our previous rows
                    _previousRows.Clear();
                }
            }

            return exportRow;
        }

        /// <summary>
        /// Collects the rows from the cycles after the current data position, up to the next distance or flush trip,
        /// into <see cref="_previousRows"/> for use in a distance interval aggregation line.
        /// </summary>
        /// <param name="exportAttributes">The collection of traits and attributes to produce distance totals for.</param>
        private async Task FetchDistanceTotalAggregationData(IEnumerable<SpatialAttribute> exportAttributes, IMapStorage mapAccess) {
            var previousCycle = DataPosition.Cycle + 1;

            //We need to pull any distance per interval data that was missed when generating the export lines
            var cycleAttributes = exportAttributes.ToList();

            int tripIndex;
            var tripAttribute = cycleAttributes.FirstOrDefault(c => c.SpatialAttributeType == SpatialAttributeType.Trait && c.Name == "TripType");
            if (tripAttribute == null) {
                //no trip type data, add it so the trip type of each row can be read
                tripIndex = cycleAttributes.Count;
                // The trip type column is added only to this local copy, so the trip of each
                // fetched row can be read without changing the exported columns.
                cycleAttributes.Add(new(new Trait("TripType", DataType.String)));
            }
            else {
                tripIndex = cycleAttributes.IndexOf(tripAttribute);
            }

            // The walk starts one cycle past the current position and runs through the last cycle,
            // so an interval with no closing trip gathers every remaining cycle.
            while (DataPosition.CycleCounts?.Cycles >= previousCycle) {
                var dataPosition = new MapRowDataPosition(DataPosition.Plot, DataPosition.CycleCounts, previousCycle, 0, null);
                //get returns same values that are in the export file already
                var exportRow = await base.GetCurrentExportLine(dataPosition, cycleAttributes, MapDataEnumerable.DisplayConverter, mapAccess);
                if (exportRow != null) {
                    _previousRows.Add(exportRow);
                    // The row that closes the interval is still added before stopping, so the
                    // total includes the distance or flush trip itself.
                    if (exportRow[tripIndex] == "Distance" || exportRow[tripIndex] == "Flush") {
                        break;
                    }
                }
                else {
                    Logger.LogWarning("Failed to fetch {dataPosition}", dataPosition);
                }

                ++previousCycle;
            }
        }

        int _distanceIntervalCount;
        bool NextIsDistanceTotal { get; set; }
        private readonly List<IReadOnlyList<string>> _previousRows = new();

        /// <summary>
        /// Gets the mostly empty line of data for a distance interval total line.
        /// </summary>
        /// <param name="exportAttributes">The collection of traits and attributes to produce distance totals for.</param>
        /// <returns>A total row that can be included in a distance export line.</returns>
        private IReadOnlyList<string> TotalDistanceInterval(IReadOnlyList<SpatialAttribute> exportAttributes, IMapStorage mapAccess) {
            var exportRow = new List<string>();

            // Null rows are skipped, so position values are carried over from the last real row
            // gathered, normally the closing distance or flush trip.
            var previousRow = _previousRows.LastOrDefault(t => t != null);
            if (previousRow == null) {
                // A single-cell row is returned here rather than one cell per attribute, so this
                // line has fewer columns than the others.
                return new List<string> { "ERROR - could not aggregate previous rows" };
            }

            var index = -1;
            foreach (var attribute in exportAttributes) {
                ++index;
                if (attribute == MapExporter.Cycle) {
                    //we want the "Cycle" column to read "DT-<count>" or "DT"
                    if (ExportingCycleDataRows) {
                        // Cycle-level exports show each total right after its closing trip, so the
                        // plain DT label is enough.
                        exportRow.Add("DT"); //when we export at the cycle level we don't need to distinguish between the intervals
                    }
                    else {
                        // For example, the third interval of a plot gets the label DT-3.
                        exportRow.Add("DT-" + _distanceIntervalCount.ToString());
                    }
                }
                else if (attribute.SpatialAttributeType == SpatialAttributeType.Property || attribute == SpatialAttribute.CollectionDate || attribute == SpatialAttribute.SequenceNumber
                            || attribute == MapExporter.HarvestSequenceNumber || attribute == MapExporter.Range || attribute == MapExporter.Row || (attribute.Name?.EndsWith("_Seq#") ?? false)) {
                    //for these attributes (and for a subset of traits) just use the value from the last previous row that was added
                    //examples are latitude/longitude
                    exportRow.Add(previousRow[index]);
                }
                else {
                    if (attribute.SpatialAttributeType == SpatialAttributeType.Trait) {
                        // These trip values already add up along the trip, so the last row holds
                        // the interval value.
                        if (attribute.Name == "TripDistance" || attribute.Name == "TripLatitude" || attribute.Name == "TripLongitude" || attribute.Name == "DistanceFromLastTrip") {
                            //if its one of our special traits, add the last value because they are implicitly totaled up
                            exportRow.Add(previousRow[index]);
                            continue;
                        }
                        else if (attribute.Name == "TripType") {
                            exportRow.Add(DistanceTotalCycleRowName);
                            continue;
                        }
                        else {
                            var averageNeeded = false;
                            var sumNeeded = false;

                            //only include numeric values in the sum / avg
                            if (Equals(attribute.Attribute, ReservedTraits.WeightTrait) || attribute.Name == "Weight") {
                                sumNeeded = true;
                            }
                            else if (Equals(attribute.Attribute, ReservedTraits.MoistureTrait) || attribute.Name == "Moisture") {
                                averageNeeded = true;
                            }
                            else if (Equals(attribute.Attribute, ReservedTraits.TestWeightTrait) || attribute.Name == "TestWeight") {
                                averageNeeded = true;
                            }

                            if (averageNeeded || sumNeeded) {
                                var sum = 0.0;
                                var addedCount = 0;
                                foreach (var row in _previousRows) {
                                    // Values are parsed with the current culture, the same culture
                                    // that wrote them into the export rows, so a comma decimal
                                    // separator round-trips.
                                    if (double.TryParse(row[index], out var value)) {
                                        sum += value;
                                        ++addedCount;
                                    }
                                    else {
                                        Logger.LogError("Failed to aggregate {column} value {value}", attribute.Name, row[index]);
                                    }
                                }

                                if (sumNeeded) {
                                    // For example, weights 10.5 and 12.25 give 22.750, without group
                                    // separators, which would split the number in a CSV cell.
                                    exportRow.Add(sum.ToString("F3"));
                                    continue;
                                }
                                else if (averageNeeded) {
                                    // When no value in the interval parsed, addedCount is zero and
                                    // the average becomes NaN rather than throwing, so the column
                                    // shows the formatted NaN text.
                                    exportRow.Add((sum / addedCount).ToString("F3"));
                                    continue;
                                }
                            }
                        }
                    }
                    // Any other column gets an empty cell so the row keeps one cell per attribute.
                    exportRow.Add(string.Empty);
                }
            }

            return exportRow;
        }
    }
}
