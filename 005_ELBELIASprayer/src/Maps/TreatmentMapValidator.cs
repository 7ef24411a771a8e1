using ELBELIA.Alta.Map;
using static System.IO.Path;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using SELVEREN.Common.Units;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using DynamicData.Binding;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Scripting.Utils;
using ValidationSettings=ELBELIA.Sprayer.Maps.ValidationSettings;

namespace ELBELIA.Sprayer.Maps
{
    [Injectable<ITreatmentMapValidator>(InjectAs.Transient)]
    public sealed class TreatmentMapValidator : ITreatmentMapValidator
    {
        /// <summary>
        /// This value sets the default DistanceMargin, as travel time at the drive speed.
        /// </summary>
        public const int TimeMarginForSafeActuationMs = 50;

        private readonly ILogger                                        _logger;
        private readonly Device.ISprayerDevice                          _sprayerDevice;
        private readonly ISprayerMapProvider                            _sprayerMapProvider;

        public TreatmentMapValidator(ISprayerMapProvider sprayerMapProvider, Device.ISprayerDevice sprayerDevice, ILogger<TreatmentMapValidator> logger)
        {
            _sprayerMapProvider = sprayerMapProvider ?? throw new ArgumentNullException(nameof(sprayerMapProvider));
            _sprayerDevice = sprayerDevice       ?? throw new ArgumentNullException(nameof(sprayerDevice));
            _logger = logger                     ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The map context must be the Alta storage MapContext, otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        private int RangesDeep => ((ELBELIA.Alta.Storage.Map.MapContext)_sprayerMapProvider.MapContext).MapSize.RangesDeep;

        private int RowsWide => ((ELBELIA.Alta.Storage.Map.MapContext)_sprayerMapProvider.MapContext).MapSize.RowsWide;

        /// <summary>
        /// Checks the active treatment map for pesticide conflicts.
        /// </summary>
        public async Task<bool> Validate(PatternDirection validationDirection)
        {
            _logger.LogInformation("Checking for conflicting map treatments");

            // The map info, treatment id and mapping read below are only loaded by Reset.
            await _sprayerMapProvider.Reset();

            double alleyLengthCm = Unit.Centimeters.Convert(_sprayerMapProvider.MapInfo.AlleyLength, Unit.Millimeter);

            ValidationSettings validationSettings = new(
                validationDirection
              , _sprayerDevice.TargetDriveSpeed
              , _sprayerDevice.SprayMode
              , _sprayerMapProvider.ActiveTreatmentId
              , _sprayerMapProvider.ActiveTreatmentIdMapping.ToImmutableDictionary()
              , alleyLengthCm
              , _sprayerDevice.StartLeadTime
              , _sprayerDevice.StopLeadTime);

            _logger.LogInformation("Spray Mode is {0}.", validationSettings.SprayMode);
            _logger.LogInformation("Validation direction is {0}.", validationSettings.Direction);
            _logger.LogInformation("Treatment identifier is {0}.", validationSettings.TreatmentId);
            // Alley length, speed and lead times only apply in continuous mode, so they are only
            // logged there.
            if (validationSettings.SprayMode == SprayMode.Auto)
            {
                _logger.LogInformation("Alley length is {0} cm.", validationSettings.AlleyLength);
                _logger.LogInformation("Target drive speed is {0} km/hr.", validationSettings.DriveSpeed);
                _logger.LogInformation("Start Lead Time is {0} ms.", validationSettings.StartLeadTime);
                _logger.LogInformation("Stop Lead Time is {0} ms.", validationSettings.StopLeadTime);
                // This logs spacing up to ActiveBoomCount, while the overlap maths uses each
                // boom's own spacing.
                _logger.LogInformation("Total boom spacing is {0} cm.", _sprayerDevice.GetTotalBoomSpacing(_sprayerDevice.ActiveBoomCount));
            }

            IReadOnlyList<string> conflictingTreatments = await GetConflictingTreatments(validationSettings);
            int count = conflictingTreatments.Count;
            _logger.LogInformation("The number of treatments found to have conflicts is {0}.", count);
            // A run with no conflicts returns true, and this includes a map with no plots or no
            // pairs to compare.
            return count == 0;
        }

        /// <summary>
        /// Returns a list of treatments that have conflicts.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetConflictingTreatments(ValidationSettings validationSettings)
        {
            if (validationSettings == null) throw new ArgumentNullException(nameof(validationSettings));

            // The provider is reset before any plot lookups, so every query in this run starts
            // from the same provider state.
            await _sprayerMapProvider.Reset();

            // In the event the validation settings didn't have a treatment mapping(TMM/VCG Association) then we will use 
            // the active mapping. Useful when we want to check for conflicts in a map even before the tractor comes into 
            // rowmode.
            ImmutableDictionary<string, int> treatmentMapping = validationSettings.TreatmentMapping.IsEmpty
                ? _sprayerMapProvider.ActiveTreatmentIdMapping.ToImmutableDictionary()
                : validationSettings.TreatmentMapping;

            // Null alley length and lead times are filled from the map and the device. Values the
            // caller supplied are kept, so a caller can test settings other than the live ones.
            validationSettings = validationSettings with
            {
                AlleyLength = validationSettings.AlleyLength ?? Unit.Centimeters.Convert(_sprayerMapProvider.MapInfo.AlleyLength, Unit.Millimeter),
                StartLeadTime = validationSettings.StartLeadTime ?? _sprayerDevice.StartLeadTime,
                StopLeadTime = validationSettings.StopLeadTime ?? _sprayerDevice.StopLeadTime,
                TreatmentMapping = treatmentMapping,
                DistanceMargin = validationSettings.DistanceMargin ?? TimeMarginForSafeActuationMs * validationSettings.DriveSpeedCmPMs
            };

            if(validationSettings.SprayMode == SprayMode.Auto)
                return await GetConflictingTreatmentsAutoMode(validationSettings);
            return await GetConflictingTreatmentsManualMode(validationSettings);
        }



        private bool CheckAlleyForOverlap(ISprayerActuator boomA, ISprayerActuator boomB, ValidationSettings validationSettings)
        {
            // Fetch the spacing between the two booms. 
            double boomASpacing = _sprayerDevice.GetTotalBoomSpacing(boomA.BoomNumber);
            double boomBSpacing = _sprayerDevice.GetTotalBoomSpacing(boomB.BoomNumber);

            // Each boom's open span runs from its spacing minus the stop lead distance to alley
            // length minus the start lead distance plus its spacing. Lead times are in ms and
            // DriveSpeedCmPMs is cm per ms, so each product is in cm. A null lead time or alley
            // length makes these positions null, and every comparison below is then false.
            double? positionBoomAStartActuation = 0 - validationSettings.StopLeadTime * validationSettings.DriveSpeedCmPMs + boomASpacing;
            double? positionBoomAStopActuation  = validationSettings.AlleyLength - validationSettings.StartLeadTime * validationSettings.DriveSpeedCmPMs + boomASpacing;

            double? positionBoomBStartActuation = 0 - validationSettings.StopLeadTime * validationSettings.DriveSpeedCmPMs + boomBSpacing;
            double? positionBoomBStopActuation  = validationSettings.AlleyLength - validationSettings.StartLeadTime * validationSettings.DriveSpeedCmPMs + boomBSpacing;

            // Two booms count as overlapping when one boom's stop position is within
            // DistanceMargin of the other's start position. For example, with an alley of 300 cm,
            // no lead times, spacings of 0 and 100 cm and a margin of 14 cm, A stops at 300 and B
            // starts at 100. That gives 200, which is not at or below 14, so A is not flagged
            // against B. A null DistanceMargin also gives false.
            bool aOverlapsB = (positionBoomAStopActuation - positionBoomBStartActuation <= validationSettings.DistanceMargin);
            bool bOverlapsA = (positionBoomBStopActuation - positionBoomAStartActuation <= validationSettings.DistanceMargin);
            return aOverlapsB || bOverlapsA;
        }

        /// <summary>
        /// Returns a list of treatments having conflicts.
        /// </summary>
        /// <param name="treatmentsStringA">
        /// A string in the form of "trAId+trBId+...trXId"
        /// </param>
        /// <param name="treatmentsStringB">
        /// A string in the form of "trAId+trBId+...trXId"
        /// </param>
        private IReadOnlyList<string> CheckForConflictingTreatments(string? treatmentsStringA, string? treatmentsStringB, ValidationSettings validationSettings)
        {
            var treatmentsA = SprayerMapProvider.ParseTreatments(treatmentsStringA);
            bool plotAHasConflict = treatmentsA != null && CheckPlotForConflicts(treatmentsA, validationSettings);

            // Technically passing the same number to compare against would produce the same 
            // data, so we omit the need for passing the same map twice.
            if (string.Equals(treatmentsStringA, treatmentsStringB))
            {
                return plotAHasConflict ? treatmentsA! : new List<string>();
            }

            var treatmentsB = SprayerMapProvider.ParseTreatments(treatmentsStringB);
            bool plotBHasConflict = treatmentsB != null && CheckPlotForConflicts(treatmentsB, validationSettings);

            List<string>? conflictingTreatments = new List<string>();

            if (plotAHasConflict)
                conflictingTreatments.AddRange(treatmentsA!);
            if (plotBHasConflict)
                conflictingTreatments.AddRange(treatmentsB!);

            // One map is missing an associated number.
            if (treatmentsA == null || treatmentsB == null)
                return conflictingTreatments;

            // Both were already found to have conflicts
            if (plotAHasConflict && plotBHasConflict)
                return conflictingTreatments;



            var treatmentActuatorsA = new List<IList<ISprayerActuator>>(_sprayerDevice.ConnectedModules);
            var treatmentActuatorsB = new List<IList<ISprayerActuator>>(_sprayerDevice.ConnectedModules);
            var treatmentActuatorsCombined = new List<IList<ISprayerActuator>>(_sprayerDevice.ConnectedModules);
            var treatmentStringsTotal = new List<IList<string>>(_sprayerDevice.ConnectedModules);

            for (int index = 0; index < _sprayerDevice.ConnectedModules; index++)
            {
                treatmentActuatorsA.Add(new List<ISprayerActuator>());
                treatmentActuatorsB.Add(new List<ISprayerActuator>());
                treatmentActuatorsCombined.Add(new List<ISprayerActuator>());
                treatmentStringsTotal.Add(new List<string>());
            }

            // First collect actuators per module for each treatment.
            foreach (string treatment in treatmentsA!)
            {
                // A treatment missing from TreatmentMapping throws KeyNotFoundException. A gate
                // position below 1 means the treatment has no boom and is left out of the actuator
                // count.
                int gatePosition = validationSettings.TreatmentMapping[treatment];
                if (gatePosition >= 1)
                {
                    ISprayerActuator actuator = _sprayerDevice.GetBoom(gatePosition);
                    // ModuleNumber is 1-based, and the lists are indexed 0 to ConnectedModules-1.
                    // A module number above ConnectedModules throws.
                    treatmentActuatorsA[actuator.ModuleNumber - 1].Add(actuator);
                }
            }
            foreach (string treatment in treatmentsB!)
            {
                int gatePosition = validationSettings.TreatmentMapping[treatment];
                if (gatePosition >= 1)
                {
                    ISprayerActuator actuator = _sprayerDevice.GetBoom(gatePosition);
                    treatmentActuatorsB[actuator.ModuleNumber - 1].Add(actuator);
                }
            }

            // Air actuators are counted in every module's total from the start, so they count
            // toward the limit even when no boom overlaps.
            var airActuators = _sprayerDevice.GetAirActuators();
            foreach(var actuator in airActuators)
            {
                if (!treatmentActuatorsCombined[actuator.ModuleNumber - 1].Contains(actuator))
                {
                    treatmentActuatorsCombined[actuator.ModuleNumber - 1].Add(actuator);
                }
            }

            // This outer loop is just the device modules. This is because this is based on protectors.
            for (int module = 1; module <= _sprayerDevice.ConnectedModules; module++)
            {
                // The overlap is only compared in modules where both plots have a boom. Air
                // actuators are still counted in the limit check below.
                if (treatmentActuatorsA[module - 1].Count <= 0 || treatmentActuatorsB[module - 1].Count <= 0)
                    continue;
                // The inner loops compare all the actuators within a protector, first it check treatment A against B
                // Then it checks B against A. Each time checking for overlap.
                foreach (ISprayerActuator boomA in treatmentActuatorsA[module - 1])
                {
                    foreach (ISprayerActuator boomB in treatmentActuatorsB[module - 1])
                    {
                        bool overlap = CheckAlleyForOverlap(boomA, boomB, validationSettings);
                        if (overlap)
                        {
                            if (!treatmentActuatorsCombined[module - 1].Contains(boomA))
                            {
                                treatmentActuatorsCombined[module - 1].Add(boomA);
                            }
                            if (!treatmentActuatorsCombined[module - 1].Contains(boomB))
                            {
                                treatmentActuatorsCombined[module - 1].Add(boomB);
                            }

                            // This reverse lookup must contain every boom number that has a mapped
                            // treatment, otherwise it throws.
                            string treatIdA = validationSettings.FlippedTreatmentMapping[boomA.BoomNumber];
                            string treatIdB = validationSettings.FlippedTreatmentMapping[boomB.BoomNumber];

                            if (!treatmentStringsTotal[module - 1].Contains(treatIdA))
                            {
                                treatmentStringsTotal[module - 1].Add(treatIdA);
                            }

                            if (!treatmentStringsTotal[module - 1].Contains(treatIdB))
                            {
                                treatmentStringsTotal[module - 1].Add(treatIdB);
                            }
                        }
                    }
                }

                // If the total number of actuators to fire in a module is greater than the protection count then
                // we add that treatment string to the list
                if (treatmentActuatorsCombined[module - 1].Count > 0)
                {
                    /*
                       In case the module is configured without a protector and the ModuleOverloaded event never fires.
                     * So we manually reject the treatment by adding it to list of conflicting treatments.
                       We use the passed maximum boom count as a last check in case there's an error 
                       with the protector.
                     */
                    int maxSimultaneousActuations = treatmentActuatorsCombined[module - 1][0].Protector.MaxSimultaneousActuations;
                    if (treatmentActuatorsCombined[module - 1].Count > maxSimultaneousActuations)
                    {
                        // Only treatments from overlapping booms in this module are added. A
                        // module that is over the limit because of air actuators alone adds
                        // nothing here.
                        conflictingTreatments.AddRange(treatmentStringsTotal[module - 1]);
                    }
                }
            }

            return conflictingTreatments;
        }

        private bool CheckPlotForConflicts(IEnumerable<string> plotTreatments, ValidationSettings validationSettings)
        {
            // The single-plot check builds its per-module actuator lists in the same way: air
            // actuators first, then one boom per mapped treatment, with duplicates removed.
            var treatmentActuators = new List<IList<ISprayerActuator>>(_sprayerDevice.ConnectedModules);

            for (int index = 0; index < _sprayerDevice.ConnectedModules; index++)
            {
                treatmentActuators.Add(new List<ISprayerActuator>());
            }

            var airActuators = _sprayerDevice.GetAirActuators();
            foreach (var actuator in airActuators)
            {
                if (!treatmentActuators[actuator.ModuleNumber - 1].Contains(actuator))
                {
                    treatmentActuators[actuator.ModuleNumber - 1].Add(actuator);
                }
            }

            // First collect actuators per module for each treatment.
            foreach (string treatment in plotTreatments)
            {
                int gatePosition = validationSettings.TreatmentMapping[treatment];

                if (gatePosition >= 1)
                {
                    ISprayerActuator actuator = _sprayerDevice.GetBoom(gatePosition);
                    if (!treatmentActuators[actuator.ModuleNumber - 1].Contains(actuator))
                    {
                        treatmentActuators[actuator.ModuleNumber - 1].Add(actuator);
                    }
                }
            }

            for (int module = 1; module <= _sprayerDevice.ConnectedModules; module++)
            {
                if (treatmentActuators[module - 1].Count > 0)
                {
                    /*
                       In the event the module is configured without a protector and the ModuleOverloaded event never fires.
                     * So we manually reject the treatment by adding it to list of conflicting treatments.
                       We use the passed maximum boom count as a last check in case there's an error 
                       with the protector.
                     */
                    int maxSimultaneousActuations = treatmentActuators[module - 1][0].Protector.MaxSimultaneousActuations;
                    // The method stops at the first module whose combined count is over its
                    // protector limit.
                    if (treatmentActuators[module - 1].Count > maxSimultaneousActuations)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a tuple of treatment strings that would be in direct conflict for a plot transition in 
        /// a particular direction.
        /// </summary>
        private async Task<(string? plotAString, string? plotBString)> GetAdjacentTreatmentsForPlotTransition(PlotPosition plotPositionA
                                                                                     , PlotPosition plotPositionB, string treatmentId)
        {
            // Treatments are sorted ordinally so that the same set gives the same '+' joined
            // string whatever order the provider returns it in.
            IList<string>? plotATreatments = (await _sprayerMapProvider.GetPlotTreatments(treatmentId, plotPositionA))?.ToList().ToSortedList(string.CompareOrdinal);
            IList<string>? plotBTreatments = (await _sprayerMapProvider.GetPlotTreatments(treatmentId, plotPositionB))?.ToList().ToSortedList(string.CompareOrdinal);
            // Technically this shouldn't happen, but just in case it ever does. 
            if (plotATreatments == null && plotBTreatments == null)
                return (null, null);
            string? treatmentsStringA = plotATreatments == null ? null : string.Join('+'.ToString(), plotATreatments);
            string? treatmentsStringB = plotBTreatments == null ? null : string.Join('+'.ToString(), plotBTreatments);
            // Either one is blank, we pass both because we want to check Hitch A and B separately to make sure it's fired safely.
            // If the reverse was used a good way would be to check if A + B is a combo map and not a treatment map. You shouldn't
            // pass the same hitch treatment to the plot. 
            if (plotATreatments == null)
                return (treatmentsStringB, null);
            if (plotBTreatments == null)
                return (treatmentsStringA, null);

            // We need to prevent duplicates, shouldn't happen 99% of the time. We can skip the check if one item only(probably won't be the case).
            return string.CompareOrdinal(treatmentsStringA, treatmentsStringB) switch
            {
               { } x when x < 0  => (treatmentsStringA, treatmentsStringB),
               { } x when x == 0 => plotATreatments.Count <= 1 ? (null, null) : (treatmentsStringA, treatmentsStringA), /* {A}, {A} ... {A * n} */
               _ /* => 1 */ => (treatmentsStringB, treatmentsStringA)
            };
        }

        /// <summary>
        /// Returns an IReadOnlyList of tuples holding treatment string for plot A and plot B that are conflicting if they pass through a given 
        /// plot in row direction.
        /// </summary>
        private async Task<IReadOnlyList<(string? plotA, string? plotB)>> GetAdjacentTreatmentsHorizontally(string treatmentId)
        {
            var adjacentTreatments = new List<(string? plotA, string? plotB)>();

            // From each range column, cycle each pair of plots(horizontal, they have the same range)
            // in car coordinate pairs like (1, 1) and (1, 2) that should be provided with a range value
            // that we loop through.
            for (int range = 1; range <= RangesDeep; range++)
            {
                int row = 1;
                int nextRow = 2;

                // Each row is paired with the next row in the same range, giving RowsWide-1 pairs
                // per range. With a single row, no pairs are produced.
                while (nextRow <= RowsWide)
                {
                    var adjacentPlots = await GetAdjacentTreatmentsForPlotTransition(new PlotPosition(range, row), new PlotPosition(range, nextRow), treatmentId);
                    var treatmentStrings = (adjacentPlots.plotAString, adjacentPlots.plotBString);
                    if (!string.IsNullOrEmpty(treatmentStrings.plotAString) || !string.IsNullOrEmpty(treatmentStrings.plotBString))
                    {
                        if (!adjacentTreatments.Contains(treatmentStrings))
                        {
                            adjacentTreatments.Add(treatmentStrings);
                        }
                    }

                    row++;
                    nextRow++;
                }
            }

            return adjacentTreatments;
        }

        /// <summary>
        /// Returns an IReadOnlyList of tuples holding treatment string for plot A and plot B that are conflicting if they pass through a given 
        /// plot in range direction.
        /// </summary>
        private async Task<IReadOnlyList<(string? plotA, string? plotB)>> GetAdjacentTreatmentsVertically(string treatmentId)
        {
            var adjacentTreatments = new List<(string? plotA, string? plotB)>();

            // From each row column, cycle each pair of plots(vertical, they have the same row)
            // in car coordinate pairs like (1, 1) and (2, 1) that should be provided with a row value
            // that we loop through.
            for (int row = 1; row <= RowsWide; row++)
            {
                int range = 1;
                int nextRange = 2;

                // Each range is paired with the next range in the same row. With a single range,
                // no pairs are produced.
                while (nextRange <= RangesDeep)
                {
                    var adjacentPlots = await GetAdjacentTreatmentsForPlotTransition(new PlotPosition(range, row), 
                        new PlotPosition(nextRange, row), treatmentId);

                    var treatmentStrings = (adjacentPlots.plotAString, adjacentPlots.plotBString);
                    if (!string.IsNullOrEmpty(treatmentStrings.plotAString) || !string.IsNullOrEmpty(treatmentStrings.plotBString))
                    {
                        if (!adjacentTreatments.Contains(treatmentStrings))
                        {
                            adjacentTreatments.Add(treatmentStrings);
                        }
                    }

                    range++;
                    nextRange++;
                }
            }

            return adjacentTreatments;
        }

        /// <summary>
        /// Returns the distinct treatment strings found in the treatment map.
        /// </summary>
        private async Task<IReadOnlyList<string>> GetAllTreatmentsStrings(string treatmentId)
        {
            var treatmentsStrings = new List<string>();
            // Cycle all plots in the map.
            for (int range = 1; range <= RangesDeep; range++)
            {
                for (int row = 1; row <= RowsWide; row++)
                {
                    IList<string>? treatments = (await _sprayerMapProvider.GetPlotTreatments(treatmentId, new PlotPosition(range, row)))?.ToList().ToSortedList(string.CompareOrdinal);
                    if(treatments != null)
                    {
                        // Fixes ordering of treatments that may vary for hitch treatments.
                        string treatmentString = string.Join('+'.ToString(), treatments);
                        // Each distinct treatment string is checked once, whatever number of plots
                        // use it.
                        if (!treatmentsStrings.Contains(treatmentString))
                        {
                            treatmentsStrings.Add(treatmentString);
                        }
                    }
                }
            }

            return treatmentsStrings;
        }

        private async Task<IReadOnlyList<string>> GetConflictingTreatmentsAutoMode(ValidationSettings validationSettings)
        {
            // Vertical checks transitions between ranges, and any other direction checks
            // transitions between rows.
            if (validationSettings.Direction == PatternDirection.Vertical)
            {
                IReadOnlyList<(string? plotA, string? plotB)> adjacentTreatmentsVertically =
                    await GetAdjacentTreatmentsVertically(validationSettings.TreatmentId);

                // Count treatments for informational bit.
                _logger.LogInformation("The number of adjacent treatments found is {0}.", adjacentTreatmentsVertically.Count);

                var conflictingTreatments = new List<string>();
                foreach (var adjTrUnit in adjacentTreatmentsVertically)
                {
                    var conflicts = CheckForConflictingTreatments(adjTrUnit.plotA, adjTrUnit.plotB, validationSettings);

                    foreach (var conflict in conflicts)
                    {
                        if (!conflictingTreatments.Contains(conflict))
                        {
                            conflictingTreatments.Add(conflict);
                        }
                    }
                }

                return conflictingTreatments;
            }
            else
            {
                IReadOnlyList<(string? plotA, string? plotB)> adjacentTreatmentsHorizontally =
                    await GetAdjacentTreatmentsHorizontally(validationSettings.TreatmentId);

                // Count treatments for informational bit.
                _logger.LogInformation("The number of adjacent treatments found is {0}.", adjacentTreatmentsHorizontally.Count);

                var conflictingTreatments = new List<string>();
                foreach (var adjTrUnit in adjacentTreatmentsHorizontally)
                {
                    var conflicts = CheckForConflictingTreatments(adjTrUnit.plotA, adjTrUnit.plotB, validationSettings);

                    foreach (var conflict in conflicts)
                    {
                        if (!conflictingTreatments.Contains(conflict))
                        {
                            conflictingTreatments.Add(conflict);
                        }
                    }
                }

                return conflictingTreatments;
            }
        }

        private async Task<IReadOnlyList<string>> GetConflictingTreatmentsManualMode(ValidationSettings validationSettings)
        {
            IReadOnlyList<string> allTreatments = await GetAllTreatmentsStrings(validationSettings.TreatmentId);

            // Count treatments for informational bit.
            _logger.LogInformation("The number of treatments strings found is {0}.", allTreatments.Count);

            var conflictingTreatments = new List<string>();

            // In manual mode each plot's treatment set is checked alone, passing null for the
            // second plot, with no adjacency between plots.
            foreach (string trUnit in allTreatments)
            {
                var conflicts = CheckForConflictingTreatments(trUnit, null, validationSettings);

                foreach (var conflict in conflicts)
                {
                    if (!conflictingTreatments.Contains(conflict))
                    {
                        conflictingTreatments.Add(conflict);
                    }
                }
            }

            return conflictingTreatments;
        }
    }
}
