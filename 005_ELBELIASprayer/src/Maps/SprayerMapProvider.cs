/*
 * Keeps sprayer settings and plot results in the active map project and mirrors some of those
 * settings in memory. Spray mode, target drive speed, active treatment ID, per-treatment mappings
 * and the list of selectable treatment IDs are stored as string settings, with numbers in
 * invariant culture and collections as JSON. Reset reloads the cached properties and runs whenever
 * the active map or any map setting changes, through handlers attached in the constructor.
 * SaveDataToMap writes cycle and plot traits in one retried transaction and reports failures by
 * toast and background logging, while SaveDataToBackupLog writes the same plot to the backup log.
 */
using AsyncAwaitBestPractices;
using DotNext.Diagnostics;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Sensors;
using ELBELIA.Sprayer.Properties;
using DorneBex.Core;
using DorneBex.Core.Timers;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Maps
{
    /// <summary>
    /// Service which provides access to sprayer map details and state.
    /// </summary>
    [Injectable<ISprayerMapProvider>(DorneBex.Core.InjectAs.Transient)]
    public class SprayerMapProvider : ISprayerMapProvider
    {
        /// <summary>
        /// Default character used to separate multiple treatment names when building the combined treatment name.
        /// </summary>
        public const char DefaultTreatmentNameSeparator = '+';

        /// <summary>
        /// Key used to store a serialized collection of all treatment IDs ever entered (as setting within map).
        /// </summary>
        public const string SelectableTreatmentIdsSettingKey = "SelectableTreatmentIds";

        /// <summary>
        /// Key used to store the sprayer mode (as setting within map).
        /// </summary>
        public const string SprayModeSettingKey = "SprayMode";

        /// <summary>
        /// Key used to store the active treatment ID (as setting within map).
        /// </summary>
        public const string ActiveTreatmentIdSettingKey = "SprayTreatmentId";

        /// <summary>
        /// Key used to store the target drive speed in kilometers per hour (as setting within map).
        /// </summary>
        public const string TargetDriveSpeedSettingKey = "TargetDriveSpeed";

        /// <summary>
        /// Key prefix used to store the serialized activation IDs for a treatment ID (as setting within map).
        /// </summary>
        public const string TreatmentMappingSettingKeyPrefix = "TreatmentMap__";

        /// <summary>
        /// Resilience pipeline used to save data to the map storage.
        /// </summary>
        private static readonly ResiliencePipelineBuilder DataSaveResiliencePipelineBuilder = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                ShouldHandle = new PredicateBuilder().Handle<Exception>(),
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromMilliseconds(100),
            });

        /// <summary>
        /// Receives per-cycle and per-plot entries in SaveDataToBackupLog.
        /// </summary>
        private readonly IBackupLogManager _backupLogManager;

        /// <summary>
        /// Supplies the second identifier value that is written with every backup log entry.
        /// </summary>
        private readonly IIdentifierContext _identifierContext;
        private readonly ILogger<SprayerMapProvider> _logger;
        /// <summary>
        /// Source of the active map access; every storage read and write and both forwarded events
        /// go through it.
        /// </summary>
        private readonly IMapProjectManager _mapProjectManager;
        /// <summary>
        /// Supplies the time stamp passed with each backup log entry.
        /// </summary>
        private readonly ITimerProvider _timerProvider;
        /// <summary>
        /// Resolves the trait that each captured device property is saved under.
        /// </summary>
        private readonly ITraitProvider _traitProvider;

        /// <summary>
        /// Pairs a captured save failure with the device property it is attributed to;
        /// ExceptionDispatchInfo keeps the original exception and stack trace for later background
        /// logging.
        /// </summary>
        private record MapSaveError(
            ExceptionDispatchInfo Exception,
            ELBELIA.Devices.DeviceProperties.IDeviceProperty Property);

        /// <summary>
        /// Initializes a new instance of the <see cref="SprayerMapProvider"/> class.
        /// </summary>
        /// <param name="mapProjectManager">Map storage manager.</param>
        /// <param name="backupLogManager">Backup log manager.</param>
        /// <param name="timerProvider">Timer provider, used to obtain sprayer device date/time values.</param>
        /// <param name="identifierContext">Identifier helper, used to obtain map data.</param>
        /// <param name="traitProvider">Trait provider.</param>
        /// <param name="logger">Logger.</param>
        public SprayerMapProvider(
            IMapProjectManager mapProjectManager,
            IBackupLogManager backupLogManager,
            ITimerProvider timerProvider,
            IIdentifierContext identifierContext,
            ITraitProvider traitProvider,
            ILogger<SprayerMapProvider> logger)
        {
            // All six dependencies are checked before anything else, and _mapProjectManager must
            // be set before the event subscriptions below, because both event accessors
            // dereference it.
            _mapProjectManager = mapProjectManager.ThrowIfNull();
            _logger = logger.ThrowIfNull();
            _backupLogManager = backupLogManager.ThrowIfNull();
            _timerProvider = timerProvider.ThrowIfNull();
            _identifierContext = identifierContext.ThrowIfNull();
            _traitProvider = traitProvider.ThrowIfNull();

            // Any map setting change, including ones this class saves itself, triggers Reset so
            // the cached properties follow the stored values.
            SettingChanged += WhenSettingChanged;
            // A change of the active map also triggers Reset, reloading everything from the new
            // map.
            StorageChanged += WhenStorageChanged;
        }

        /// <inheritdoc/>
        public event EventHandler<AsyncEventArgs>? StorageChanged
        {
            // Forwards straight to the manager, so handlers see the manager's own event arguments.
            add => _mapProjectManager.ActiveMapChanged += value;
            remove => _mapProjectManager.ActiveMapChanged -= value;
        }

        /// <inheritdoc/>
        public event EventHandler<SettingChangedEventArgs>? SettingChanged
        {
            // Attaches to whichever MapAccess instance the manager returns at subscription time;
            // later changes of that instance do not move the handler.
            add => MapStorageAccess.SettingChanged += value;
            remove => MapStorageAccess.SettingChanged -= value;
        }

        /// <summary>
        /// Re-read on every use, so reads and writes always target the map access the manager
        /// currently exposes.
        /// </summary>
        private IMapStorageAccess MapStorageAccess => _mapProjectManager.MapAccess;

        /// <summary>
        /// Most settings reads and writes go through this cached storage, while SaveDataToMap's
        /// action and the MapInfo read in Reset use MapAccess.Storage.
        /// </summary>
        private IMapStorage MapStorage => MapStorageAccess.CachedStorage;

        /// <inheritdoc/>
        public string ActiveTreatmentId { get; private set; } = string.Empty;

        /// <inheritdoc/>
        public ImmutableDictionary<string, int> ActiveTreatmentIdMapping { get; private set; } = ImmutableDictionary<string, int>.Empty;

        /// <inheritdoc/>
        public MapInfo? MapInfo { get; private set; }

        /// <inheritdoc/>
        public MapProjectContext? MapContext => MapStorageAccess.MapContext;

        /// <inheritdoc/>
        public double TargetDriveSpeedKmPh { get; private set; }

        /// <inheritdoc/>
        public bool IsStorageLoaded => _mapProjectManager.MapAccess.IsLoaded;

        /// <summary>
        /// Deletes a trait.
        /// </summary>
        /// <param name="traitName">Trait name.</param>
        /// <returns>Task representing the asynchronous operation.</returns>
        public async Task DeleteTrait(string traitName)
        {
            // Deleting only when the trait exists means an unknown name returns without touching
            // storage.
            Trait? trait = await MapStorage.GetTrait(traitName).ConfigureAwait(false);
            if (trait == null)
            {
                return;
            }

            await MapStorage.DeleteTrait(traitName).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<string> GetActiveTreatmentId()
        {
            // Returns an empty ID either when no map is loaded or when the key was never saved,
            // without calling the storage read.
            if (!MapStorageAccess.IsLoaded || !await MapStorage.HasSetting(ActiveTreatmentIdSettingKey).ConfigureAwait(false))
            {
                return string.Empty;
            }

            // The identity converter returns the stored string as is.
            string? treatmentId = await MapStorage.GetSetting<string?>(
                ActiveTreatmentIdSettingKey,
                s => s).ConfigureAwait(false);

            // Avoid null references (.NET9 nullable reference type)
            return treatmentId ?? string.Empty;
        }

        /// <inheritdoc/>
        public Task<IReadOnlyList<string>> GetPlotTreatments(PlotPosition plotPosition)
        {
            // Uses the cached ActiveTreatmentId, so the result depends on the last Reset.
            return GetPlotTreatments(
                ActiveTreatmentId,
                plotPosition);
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<string>> GetPlotTreatments(string treatmentId, PlotPosition plotPosition)
        {
            // Treatment data for plot can be multiple treatments separated by a comma,can be null if no treatments
            IdentifierData? data = await MapStorage.GetIdentifierData(
                new IdentifierDataKey(
                    treatmentId,
                    new PlotKey(plotPosition))).ConfigureAwait(false);

            // A plot without data or with a null value under this treatment identifier yields an
            // empty list.
            if (data?.Value == null)
            {
                return Array.Empty<string>();
            }

            // Parse treatments, separated by a comma and/or '+', splitting each treatment id into individual treatments
            return ParseTreatments(Convert.ToString(data.Value) ?? string.Empty);
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<string>> GetPossibleTreatmentIds()
        {
            // Get all identifiers
            IReadOnlyList<Identifier> identifiers = await MapStorage.GetAllIdentifiers().ConfigureAwait(false);

            // Ignore unwanted identifiers
            static bool IsValidIdentifier(Identifier id) =>
                !id.Equals(ReservedIdentifiers.RangeRowIdentifier)
                && !id.Name.Equals("RangeRow")
                && !id.Name.Equals("StdId");

            // Return display names of valid identifiers
            return identifiers
                .Where(IsValidIdentifier)
                .Select(static identifier => identifier.DisplayName)
                .ToList();
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyList<string>> GetSelectableTreatmentIds()
        {
            // A map that never had a treatment mapping saved has no such key and gives an empty
            // list.
            if (!await MapStorage.HasSetting(SelectableTreatmentIdsSettingKey).ConfigureAwait(false))
            {
                return Array.Empty<string>();
            }

            try
            {
                // A blank stored value becomes null, which is then turned into an empty list.
                List<string>? treatmentIdList = await MapStorage.GetSetting<List<string>?>(
                    SelectableTreatmentIdsSettingKey,
                    s => string.IsNullOrWhiteSpace(s) ? null : JsonConvert.DeserializeObject<List<string>>(s)).ConfigureAwait(false);

                return treatmentIdList ?? new List<string>();
            }
            catch (JsonException)
            {
                // Malformed JSON is treated as an empty list; other exceptions still propagate.
                return Array.Empty<string>();
            }
        }

        /// <inheritdoc/>
        public Task<SprayMode> GetSprayMode() => MapStorage.GetSetting(SprayModeSettingKey, s => Enum.Parse<SprayMode>(s));

        /// <inheritdoc/>
        public async Task<double> GetTargetDriveSpeed()
        {
            // With no map loaded, the last cached value is returned instead of reading storage.
            if (!MapStorageAccess.IsLoaded)
            {
                return TargetDriveSpeedKmPh;
            }

            // Invariant culture matches SaveTargetDriveSpeed, so 7.5 is stored and read back as
            // "7.5" whatever the device locale.
            return await MapStorage.GetSetting(TargetDriveSpeedSettingKey, s => double.Parse(s, CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyDictionary<string, int>> GetTreatmentMapping(string treatmentId)
        {
            // The key is the prefix plus the ID, for example "TreatmentMap__T1" for treatment ID
            // "T1".
            string settingName = TreatmentMappingSettingKeyPrefix + treatmentId;

            // Unloaded storage or a missing key gives an empty mapping instead of an error.
            if (!MapStorageAccess.IsLoaded || !await MapStorage.HasSetting(settingName).ConfigureAwait(false))
            {
                return ImmutableDictionary<string, int>.Empty;
            }

            // The mapping is stored as a JSON object of name-to-number pairs; a blank value yields
            // null.
            IDictionary<string, int>? treatmentMapDictionary = await MapStorage.GetSetting<IDictionary<string, int>?>(
                settingName,
                s => string.IsNullOrWhiteSpace(s) ? null : JsonConvert.DeserializeObject<IDictionary<string, int>>(s)).ConfigureAwait(false);

            // Avoid null references by converting to separated non-null data types (.NET 9 nullable reference types)
            return treatmentMapDictionary?.AsReadOnly() ?? ImmutableDictionary<string, int>.Empty.AsReadOnly();
        }

        /// <inheritdoc/>
        public async Task SaveDataToBackupLog(PlotMapData mapData)
        {
            // Started first so the logged duration covers the identifier lookup and all log
            // writes.
            var timestamp = new Timestamp();

            // Looked up once per plot and reused for every cycle entry and the total.
            string? id2 = await _identifierContext.GetId2Value(new PlotKey(mapData.PlotPosition)).ConfigureAwait(false);
            // Each cycle entry passes its index plus one, so an index of 0 is logged as cycle 1.
            mapData.CycleData.ForEach((cycleData, index) =>
            {
                _backupLogManager.Logger.LogCycle(
                    _timerProvider.Now,
                    cycleData,
                    index + 1,
                    mapData.PlotPosition,
                    MapStorageAccess.PlotDisplayConverter,
                    id2);
            });

            // The plot total is written after all cycle entries.
            _backupLogManager.Logger.LogPlotTotal(_timerProvider.Now, mapData.PlotData, mapData.PlotPosition, MapStorageAccess.PlotDisplayConverter, id2);

            _logger.LogInformation(
                "Sprayer backup data for plot {PlotPosition} saved in {Elapsed:N0} milliseconds",
                mapData.PlotPosition,
                timestamp.ElapsedMilliseconds);
        }

        /// <inheritdoc/>
        public async Task Reset()
        {
            // Order matters: the mapping below is looked up for the treatment ID read here, so
            // ActiveTreatmentId must be updated first.
            TargetDriveSpeedKmPh = await GetTargetDriveSpeed().ConfigureAwait(false);
            ActiveTreatmentId = await GetActiveTreatmentId().ConfigureAwait(false);
            IReadOnlyDictionary<string, int> treatmentIdMapping = await GetTreatmentMapping(
                ActiveTreatmentId).ConfigureAwait(false);

            // Copied into an immutable dictionary so callers of ActiveTreatmentIdMapping get a
            // snapshot that later resets replace rather than change.
            ActiveTreatmentIdMapping = treatmentIdMapping.ToImmutableDictionary();

            // When no map is loaded, MapInfo keeps its previous value.
            if (_mapProjectManager.MapAccess.IsLoaded)
            {
                MapInfo = await _mapProjectManager.MapAccess.Storage.GetMapInfo().ConfigureAwait(false);
            }
        }

        /// <inheritdoc/>
        public async Task SaveDataToMap(PlotMapData mapData)
        {
            // Timing covers trait resolution, the transaction and any retries.
            var timestamp = new Timestamp();

            // The whole lambda runs inside one storage transaction and is rerun from the start on
            // each retry.
            await SaveToMapWithResilience(async s =>
            {
                // Collects failures that were caught per cycle or for the plot; these are returned
                // instead of thrown, so they do not trigger a retry.
                List<MapSaveError> errors = new();

                // One plot key is shared by all cycle and plot traits of this plot.
                PlotKey plotKey = new(mapData.PlotPosition);

                // Cycle data
                foreach (CycleData cycleData in mapData.CycleData)
                {
                    // Trait lookups sit outside the try below, so a failure here escapes to the
                    // resilience pipeline and reruns the whole action.
                    List<TraitData> cycleDataTraits = await cycleData.AdditionalData.ToAsyncEnumerable().SelectAwait(async d =>
                    {
                        // Each captured property is mapped to its trait before any cycle data is
                        // saved.
                        Trait trait = await _traitProvider
                                .GetTraitForDataSource(d.Capture.Property)
                                .ConfigureAwait(false);

                        return TraitData.Create(plotKey, trait, d.Capture.Property, d.Capture.Value);
                    }).ToListAsync().ConfigureAwait(false);

                    // A failing cycle does not stop the remaining cycles or the plot data from
                    // being saved.
                    try
                    {
                        // Saves all traits of one cycle under its cycle number.
                        await s.SaveCycleData(_logger, plotKey, cycleData.CycleNumber, cycleDataTraits).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Failed to save cycle data
                        DataSourceCycleValue? dataSource = cycleData.AdditionalData.FirstOrDefault();
                        // The failure is attributed to the first additional data entry's property;
                        // with no entry or no property it is not recorded.
                        if (dataSource?.Capture.Property == null)
                        {
                            continue;
                        }

                        // Collect exceptions
                        ExceptionDispatchInfo info = ExceptionDispatchInfo.Capture(ex);
                        // Captured rather than rethrown, so the transaction completes and the
                        // failure is reported after it.
                        errors.Add(new MapSaveError(info, dataSource.Capture.Property));
                    }
                }

                // Plot data
                List<TraitData> plotDataTraits = await mapData.PlotData.AdditionalData.ToAsyncEnumerable().SelectAwait(async d =>
                {
                    // Same trait resolution as for cycles, again outside the try.
                    Trait trait = await _traitProvider
                            .GetTraitForDataSource(d.Capture.Property)
                            .ConfigureAwait(false);

                    return TraitData.Create(plotKey, trait, d.Capture.Property, d.Capture.Value);
                }).ToListAsync().ConfigureAwait(false);

                // Plot data is saved after all cycles.
                try
                {
                    // Saves the plot-level traits under the same plot key.
                    await s.SavePlotData(_logger, plotKey, plotDataTraits).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failed to save plot data
                    DataSourcePlotValue? dataSource = mapData.PlotData.AdditionalData.FirstOrDefault();
                    // With no property to attribute the failure to, only the cycle errors already
                    // collected are returned.
                    if (dataSource?.Capture.Property == null)
                    {
                        // Returns the cycle errors gathered so far; the plot failure itself is not
                        // added.
                        return errors;
                    }

                    // Collect exceptions
                    ExceptionDispatchInfo info = ExceptionDispatchInfo.Capture(ex);
                    errors.Add(new MapSaveError(info, dataSource.Capture.Property));
                }

                // An empty list means every cycle and the plot were saved.
                return errors;
            }).ConfigureAwait(false);

            // Logged after the pipeline finishes, including when some errors were collected; if
            // the final retry throws, this line is not reached.
            _logger.LogInformation(
                "Sprayer map data for plot {PlotPosition} saved in {Elapsed:N0} milliseconds",
                mapData.PlotPosition,
                timestamp.ElapsedMilliseconds);
        }

        /// <inheritdoc/>
        public Task SaveActiveTreatmentId(string treatmentId) => MapStorage.SaveSetting(ActiveTreatmentIdSettingKey, treatmentId);

        /// <inheritdoc/>
        public Task SaveSprayMode(SprayMode sprayMode) => MapStorage.SaveSetting(SprayModeSettingKey, sprayMode.ToString());

        /// <inheritdoc/>
        public Task SaveTargetDriveSpeed(double driveSpeedKmPh) => MapStorage.SaveSetting(TargetDriveSpeedSettingKey, driveSpeedKmPh.ToString(CultureInfo.InvariantCulture));

        /// <inheritdoc/>
        public async Task SaveTreatmentIdMap(string treatmentId, IDictionary<string, int> treatmentMap)
        {
            // Uses the same key format that GetTreatmentMapping reads.
            string settingName = TreatmentMappingSettingKeyPrefix + treatmentId;
            // The mapping is serialized to JSON and replaces any earlier mapping for this
            // treatment ID.
            await MapStorage.SaveSetting(
                settingName,
                JsonConvert.SerializeObject(treatmentMap)).ConfigureAwait(false);

            // Each mapping save also registers the ID, so the selectable list holds every
            // treatment ID that has had a mapping saved.
            await AddSelectableTreatmentId(treatmentId).ConfigureAwait(false);
        }

        /// <summary>
        /// Read-modify-write of the selectable ID list; if the stored JSON is malformed it reads as
        /// empty and is overwritten with a list holding only this ID.
        /// </summary>
        private async Task AddSelectableTreatmentId(string treatmentId)
        {
            // Reads the current list through the same path callers use, including its
            // empty-on-error handling.
            IReadOnlyList<string> treatmentIdList = await GetSelectableTreatmentIds().ConfigureAwait(false);

            // Mutable list
            List<string> treatmentIdSetList = treatmentIdList.ToList();

            // Keeps the list free of duplicates; the comparison is case-sensitive, so "T1" and
            // "t1" are both kept.
            if (!treatmentIdSetList.Contains(treatmentId))
            {
                treatmentIdSetList.Add(treatmentId);
            }

            // The whole list is rewritten on each call.
            string jsonString = JsonConvert.SerializeObject(treatmentIdSetList);

            // Saving this setting also raises SettingChanged, which runs Reset.
            await MapStorage.SaveSetting(
                SelectableTreatmentIdsSettingKey,
                jsonString).ConfigureAwait(false);
        }

        /// <summary>
        /// Splits a treatment ID into individual treatments, separated by a comma and/or '+'.
        /// </summary>
        /// <remarks>
        /// The process is as follows:
        /// <list type="bullet">
        /// <item>Split by commas into written treatment sets, called treatment IDs</item>
        /// <item>Split by '+' into individual treatments</item>
        /// <item>Combine, keeping original order and removing duplicates</item>
        /// </list>
        /// </remarks>
        /// <param name="treatmentsString">Treatments string.</param>
        /// <returns>Parsed treatments.</returns>
        public static IReadOnlyList<string> ParseTreatments(string treatmentsString)
        {
            // Null, empty or whitespace-only input gives an empty list.
            if (string.IsNullOrWhiteSpace(treatmentsString))
            {
                return Array.Empty<string>();
            }

            var treatments = new List<string>();
            // Commas and '+' are split in one pass, so " A+B, B ,C" yields " A", "B", " B " and
            // "C".
            string[] treatmentIds = treatmentsString.Split(',', DefaultTreatmentNameSeparator);

            // Loop over treatment IDs
            foreach (string treatmentId in treatmentIds)
            {
                // Skips empty pieces from adjacent or trailing separators, as in "A,,B".
                if (string.IsNullOrWhiteSpace(treatmentId))
                {
                    continue;
                }

                // Trim surrounding whitespace
                string treatmentIdTrimmed = treatmentId.Trim();
                // Checks the trimmed piece as well before it is added.
                if (string.IsNullOrWhiteSpace(treatmentIdTrimmed))
                {
                    continue;
                }

                // Add, skipping duplicates
                if (!treatments.Contains(treatmentIdTrimmed))
                {
                    // The first occurrence wins, so the example above yields A, B, C in that
                    // order.
                    treatments.Add(treatmentIdTrimmed);
                }
            }

            // Returned as a list even when every piece was skipped, in which case it is empty.
            return treatments;
        }

        /// <summary>
        /// Has to be async void to match the event signature; the Reset call is passed through
        /// e.HandleAsync.
        /// </summary>
        private async void WhenSettingChanged(object? sender, SettingChangedEventArgs e)
        {
            await e.HandleAsync(async () =>
            {
                // Reloads speed, treatment ID, mapping and map info after any map setting change.
                await Reset().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same handling as for setting changes, run when the active map changes.
        /// </summary>
        private async void WhenStorageChanged(object? sender, AsyncEventArgs e)
        {
            await e.HandleAsync(async () =>
            {
                // Reloads all cached values from the newly active map.
                await Reset().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a save action inside a storage transaction under the retry pipeline, then reports
        /// any errors the action returned.
        /// </summary>
        private async Task SaveToMapWithResilience(Func<IMapStorage, Task<IReadOnlyList<MapSaveError>>> storageAction)
        {
            // A new pipeline is built on each call from the shared static builder: up to three
            // retries, 100 ms apart, for any exception.
            ResiliencePipeline resilience = DataSaveResiliencePipelineBuilder.Build();

            // The state tuple supplies the map access; the transaction runs on its cached storage
            // while the action is handed MapAccess.Storage. If the last retry still throws, the
            // exception leaves this method and nothing is reported here.
            IReadOnlyList<MapSaveError>? errors = await resilience.ExecuteAsync(
                async (s, token) => await s.Item2.CachedStorage.DoInTransaction(
                    async _ => await storageAction(_mapProjectManager.MapAccess.Storage).ConfigureAwait(false),
                    token).ConfigureAwait(false),
                (storageTransactionAction: storageAction, mapStorageAccess: _mapProjectManager.MapAccess),
                CancellationToken.None).ConfigureAwait(false);

            // The pattern also covers a null result, so the toast is shown only when at least one
            // error was collected.
            if (errors is { Count: > 0 })
            {
                // Display error to user
                await ToastNotification.ShowError(Resources.SprayerMapProvider_An_error_occurred_while_saving_data).ConfigureAwait(false);

                // Logging and reporting of errors is on background since it is not needed to be displayed to the user immediately
                Task.Run(() =>
                {
                    // Runs on a background task marked with SafeFireAndForget, so the save returns
                    // without waiting for the logging and exceptions from it are not passed back
                    // to the caller.
                    foreach (MapSaveError error in errors)
                    {
                        // Logs each original exception with the name of the property it was
                        // attributed to.
                        _logger.LogError(error.Exception.SourceException, "An error occurred while saving data for property {Property}", error.Property.Name);
                    }
                }).SafeFireAndForget();
            }
        }
    }
}
