// Stand-in for the host program's map projects and storage (ELBELIA.Alta.Storage, .Storage.Map, .Storage.System,
// and the GNSS storage extensions of ELBELIA.Alta.Gnss): map projects kept as JSON files (map info plus named
// settings) in a maps folder under the configuration root, opened and activated through IMapProjectManager.
using System.IO;
using DorneBex.Core;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using GARRINIX;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace ELBELIA.Alta.Storage.System
{
    /// <summary>A part of a map project; <see cref="None" /> is the whole map.</summary>
    public sealed record SubMapIdentifier(string? Name)
    {
        public static readonly SubMapIdentifier None = new((string?)null);
    }

    /// <summary>A map project as the system lists it.</summary>
    public class SystemMapInfo
    {
        public SystemMapInfo(MapProjectIdentifier projectIdentifier, string name, string path)
        {
            ProjectIdentifier = projectIdentifier;
            Name = name;
            Path = path;
        }

        public MapProjectIdentifier ProjectIdentifier { get; }
        public string Name { get; }
        public string Path { get; }
    }
}

namespace ELBELIA.Alta.Storage
{
    /// <summary>Names a map project by its name and id.</summary>
    public sealed record MapProjectIdentifier(string Name, string Id);

    public class CreateMapRequest
    {
        public CreateMapRequest(MapInfo mapInfo) => MapInfo = mapInfo;

        public MapInfo MapInfo { get; }

        public string? ProjectId { get; set; }
    }

    public interface IMapProjectManager
    {
        /// <summary>The active map (not loaded while none is active); the same object for the host's lifetime.</summary>
        IMapStorageAccess MapAccess { get; }

        event EventHandler<AsyncEventArgs>? ActiveMapChanged;

        Task ActivateMap(MapProjectIdentifier identifier, SubMapIdentifier subMap);

        Task DeactivateMap();

        Task<IMapStorageAccess> OpenMapProject(MapProjectIdentifier identifier, SubMapIdentifier subMap);

        Task<SystemMapInfo?> GetMap(MapProjectIdentifier identifier);

        /// <summary>Every map project of the system (the host's map list shows them).</summary>
        Task<IReadOnlyList<SystemMapInfo>> GetMaps();

        Task<SystemMapInfo> CreateNewMap(CreateMapRequest request);
    }

    /// <summary>Map projects as JSON files in one folder.</summary>
    public class MapProjectManager : IMapProjectManager
    {
        private readonly string _mapsDirectory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        private readonly MapStorageAccess _active;

        public MapProjectManager(string mapsDirectory, ILoggerFactory? loggerFactory = null)
        {
            _mapsDirectory = mapsDirectory;
            _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            _logger = _loggerFactory.CreateLogger<MapProjectManager>();
            _active = new MapStorageAccess(_loggerFactory.CreateLogger<MapStorageAccess>());
        }

        public IMapStorageAccess MapAccess => _active;

        public event EventHandler<AsyncEventArgs>? ActiveMapChanged;

        private string PathOf(MapProjectIdentifier identifier) =>
            Path.Combine(_mapsDirectory, (identifier.Id ?? identifier.Name) + ".json");

        public async Task ActivateMap(MapProjectIdentifier identifier, SubMapIdentifier subMap)
        {
            var path = PathOf(identifier);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"Map {identifier.Name} does not exist.", path);
            }

            _active.Load(new JsonMapStorage(identifier, path));
            _logger.LogInformation("Activated map {Map}", identifier.Name);
            await ActiveMapChanged.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        public async Task DeactivateMap()
        {
            if (!_active.IsLoaded)
            {
                return;
            }

            _active.Unload();
            _logger.LogInformation("Deactivated the map");
            await ActiveMapChanged.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        public Task<IMapStorageAccess> OpenMapProject(MapProjectIdentifier identifier, SubMapIdentifier subMap)
        {
            var path = PathOf(identifier);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"Map {identifier.Name} does not exist.", path);
            }

            var access = new MapStorageAccess(_loggerFactory.CreateLogger<MapStorageAccess>());
            access.Load(new JsonMapStorage(identifier, path));
            return Task.FromResult<IMapStorageAccess>(access);
        }

        public Task<SystemMapInfo?> GetMap(MapProjectIdentifier identifier)
        {
            var path = PathOf(identifier);
            return Task.FromResult(File.Exists(path) ? new SystemMapInfo(identifier, identifier.Name, path) : null);
        }

        public Task<IReadOnlyList<SystemMapInfo>> GetMaps()
        {
            var maps = new List<SystemMapInfo>();
            if (Directory.Exists(_mapsDirectory))
            {
                foreach (var path in Directory.GetFiles(_mapsDirectory, "*.json"))
                {
                    var id = Path.GetFileNameWithoutExtension(path);
                    var name = new JsonMapStorage(new MapProjectIdentifier(id, id), path).Info?.Name ?? id;
                    maps.Add(new SystemMapInfo(new MapProjectIdentifier(name, id), name, path));
                }
            }

            return Task.FromResult<IReadOnlyList<SystemMapInfo>>(maps);
        }

        public async Task<SystemMapInfo> CreateNewMap(CreateMapRequest request)
        {
            var identifier = new MapProjectIdentifier(request.MapInfo.Name, request.ProjectId ?? Guid.NewGuid().ToString());
            Directory.CreateDirectory(_mapsDirectory);
            var path = PathOf(identifier);
            var storage = new JsonMapStorage(identifier, path);
            await storage.UpdateMapInfo(request.MapInfo).ConfigureAwait(false);
            _logger.LogInformation("Created map {Map} at {Path}", identifier.Name, path);
            return new SystemMapInfo(identifier, identifier.Name, path);
        }
    }
}

namespace ELBELIA.Alta.Storage.Map
{
    /// <summary>Map info plus named settings of one map project.</summary>
    public interface IMapStorage
    {
        ELBELIA.Alta.Storage.MapProjectIdentifier MapProjectIdentifier { get; }

        Task<MapInfo> GetMapInfo();

        Task UpdateMapInfo(MapInfo mapInfo);

        Task<bool> HasSetting(string name);

        Task<T> GetSetting<T>(string name, Func<string, T> convert);

        Task SetSetting(string name, string value);

        Task DeleteSetting(string name);

        /// <summary>Runs the work with the storage; the file is written once, when the work completes.</summary>
        Task DoInTransaction(Func<IMapStorage, Task> work);

        /// <summary>The value a trait has for a whole plot; null when none is recorded.</summary>
        Task<TraitData?> GetPlotData(TraitDataKey key);

        Task<TraitData?> GetCycleData(TraitDataKey key, int cycle);

        Task<TraitData?> GetSubCycleData(TraitDataKey key, int cycle, int subCycle);

        /// <summary>Records a trait value; cycle 0 is the plot value.</summary>
        Task SaveData(TraitDataKey key, string? value, int cycle = 0, int subCycle = 0);

        /// <summary>How many cycles a plot has data for.</summary>
        Task<int> GetCycleCount(PlotKey plot);

        /// <summary>Same as <see cref="SetSetting" />.</summary>
        Task SaveSetting(string name, string value);

        /// <summary>Runs the work with the storage and hands back its result; the file is written once, at the end.</summary>
        Task<T> DoInTransaction<T>(Func<IMapStorage, Task<T>> work, CancellationToken cancellationToken);

        /// <summary>The trait data is recorded under; null when the map has none of that name.</summary>
        Task<Trait?> GetTrait(string traitName);

        /// <summary>Removes a trait and all its data.</summary>
        Task DeleteTrait(string traitName);

        /// <summary>Records the values of one cycle of a plot (and their traits).</summary>
        Task SaveCycleData(ILogger logger, PlotKey plotKey, int cycle, IEnumerable<TraitData> traits);

        /// <summary>Records the whole-plot values of a plot (and their traits).</summary>
        Task SavePlotData(ILogger logger, PlotKey plotKey, IEnumerable<TraitData> traits);

        /// <summary>The dated repetitions a trait has data for, newest first; with Today when asked.</summary>
        Task<IReadOnlyList<RepetitiveId>> GetRepetitiveIds(string traitName, bool includeToday);

        /// <summary>An identifier's value for a plot; null when the map has none.</summary>
        Task<IdentifierData?> GetIdentifierData(IdentifierDataKey key);

        /// <summary>The identifiers the map was imported with.</summary>
        Task<IReadOnlyList<Identifier>> GetAllIdentifiers();

        /// <summary>Sets an identifier's value for a plot, as a map import does.</summary>
        Task SaveIdentifierData(IdentifierDataKey key, string? value);

        event EventHandler<SettingChangedEventArgs>? SettingChanged;

        event EventHandler<MapInfoUpdatedEventArgs>? MapInfoUpdated;

        /// <summary>A trait value of a plot was recorded.</summary>
        event EventHandler<PlotDataChangedEventArgs<TraitDataKey>>? TraitDataChanged;
    }

    public class SettingChangedEventArgs : AsyncEventArgs
    {
        public SettingChangedEventArgs(string name) => Name = name;

        public string Name { get; }
    }

    public class MapInfoUpdatedEventArgs : AsyncEventArgs
    {
        public MapInfoUpdatedEventArgs(MapInfo mapInfo) => MapInfo = mapInfo;

        public MapInfo MapInfo { get; }
    }

    /// <summary>What the map layout says about the loaded map.</summary>
    public class MapContext : ELBELIA.Alta.Plugins.MapProjectContext
    {
        public MapContext(string name, MapSize mapSize) : base(new MapProjectIdentifier(name, name))
        {
            Name = name;
            MapSize = mapSize;
        }

        public string Name { get; }
        public MapSize MapSize { get; }
    }

    /// <summary>Access to one opened map; <see cref="IsLoaded" /> is false while nothing is opened.</summary>
    public interface IMapStorageAccess : IDisposable
    {
        bool IsLoaded { get; }

        bool IsDisposed { get; }

        ELBELIA.Alta.Gnss.IGeoMapStorage Storage { get; }

        ELBELIA.Alta.Gnss.IGeoMapStorage CachedStorage { get; }

        MapContext MapContext { get; }

        ELBELIA.Alta.Spatial.PhysicalToDisplayConverter PlotDisplayConverter { get; }

        event EventHandler<SettingChangedEventArgs>? SettingChanged;

        event EventHandler<MapInfoUpdatedEventArgs>? MapInfoUpdated;

        event EventHandler<PlotDataChangedEventArgs<TraitDataKey>>? TraitDataChanged;
    }

    public class MapStorageAccess : IMapStorageAccess
    {
        private readonly ILogger _logger;
        private JsonMapStorage? _storage;

        public MapStorageAccess(ILogger logger) => _logger = logger;

        public bool IsLoaded => _storage != null && !IsDisposed;

        public bool IsDisposed { get; private set; }

        public ELBELIA.Alta.Gnss.IGeoMapStorage Storage => _storage;

        public ELBELIA.Alta.Gnss.IGeoMapStorage CachedStorage => _storage;

        public MapContext MapContext
        {
            get
            {
                if (_storage == null)
                {
                    return null;
                }

                var info = _storage.Info;
                return new MapContext(info?.Name ?? _storage.MapProjectIdentifier.Name, info?.MapSize);
            }
        }

        public ELBELIA.Alta.Spatial.PhysicalToDisplayConverter PlotDisplayConverter =>
            new(_storage?.Info?.StartPlot ?? new PlotPosition(1, 1));

        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        public event EventHandler<MapInfoUpdatedEventArgs>? MapInfoUpdated;

        public event EventHandler<PlotDataChangedEventArgs<TraitDataKey>>? TraitDataChanged;

        internal void Load(JsonMapStorage storage)
        {
            Unload();
            _storage = storage;
            _storage.SettingChanged += ForwardSettingChanged;
            _storage.MapInfoUpdated += ForwardMapInfoUpdated;
            _storage.TraitDataChanged += ForwardTraitDataChanged;
            IsDisposed = false;
        }

        internal void Unload()
        {
            if (_storage != null)
            {
                _storage.SettingChanged -= ForwardSettingChanged;
                _storage.MapInfoUpdated -= ForwardMapInfoUpdated;
                _storage.TraitDataChanged -= ForwardTraitDataChanged;
                _storage = null;
            }
        }

        private void ForwardSettingChanged(object? sender, SettingChangedEventArgs e)
        {
            _logger.LogDebug("Map setting {Setting} changed", e.Name);
            SettingChanged?.Invoke(this, e);
        }

        private void ForwardMapInfoUpdated(object? sender, MapInfoUpdatedEventArgs e) => MapInfoUpdated?.Invoke(this, e);

        private void ForwardTraitDataChanged(object? sender, PlotDataChangedEventArgs<TraitDataKey> e) => TraitDataChanged?.Invoke(this, e);

        public void Dispose()
        {
            Unload();
            IsDisposed = true;
        }
    }

    /// <summary>One map project in a JSON file: its map info and its named settings (as text).</summary>
    public class JsonMapStorage : ELBELIA.Alta.Gnss.IGeoMapStorage
    {
        private readonly object _gate = new();
        private readonly string _path;
        private MapFile _file;
        private int _transactionDepth;

        public JsonMapStorage(ELBELIA.Alta.Storage.MapProjectIdentifier identifier, string path)
        {
            MapProjectIdentifier = identifier;
            _path = path;
            _file = File.Exists(path)
                ? JsonConvert.DeserializeObject<MapFile>(File.ReadAllText(path)) ?? new MapFile()
                : new MapFile();
        }

        public ELBELIA.Alta.Storage.MapProjectIdentifier MapProjectIdentifier { get; }

        internal MapInfo? Info => _file.Info;

        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        public event EventHandler<MapInfoUpdatedEventArgs>? MapInfoUpdated;

        public Task<MapInfo> GetMapInfo() => Task.FromResult(_file.Info);

        public async Task UpdateMapInfo(MapInfo mapInfo)
        {
            lock (_gate)
            {
                _file.Info = mapInfo;
                Write();
            }

            await MapInfoUpdated.InvokeAsync(this, new MapInfoUpdatedEventArgs(mapInfo)).ConfigureAwait(false);
        }

        public Task<bool> HasSetting(string name)
        {
            lock (_gate)
            {
                return Task.FromResult(_file.Settings.ContainsKey(name));
            }
        }

        public Task<T> GetSetting<T>(string name, Func<string, T> convert)
        {
            lock (_gate)
            {
                return Task.FromResult(_file.Settings.TryGetValue(name, out var value) ? convert(value) : default!);
            }
        }

        public async Task SetSetting(string name, string value)
        {
            lock (_gate)
            {
                _file.Settings[name] = value;
                Write();
            }

            await SettingChanged.InvokeAsync(this, new SettingChangedEventArgs(name)).ConfigureAwait(false);
        }

        public async Task DeleteSetting(string name)
        {
            bool removed;
            lock (_gate)
            {
                removed = _file.Settings.Remove(name);
                Write();
            }

            if (removed)
            {
                await SettingChanged.InvokeAsync(this, new SettingChangedEventArgs(name)).ConfigureAwait(false);
            }
        }

        public async Task DoInTransaction(Func<IMapStorage, Task> work)
        {
            Interlocked.Increment(ref _transactionDepth);
            try
            {
                await work(this).ConfigureAwait(false);
            }
            finally
            {
                if (Interlocked.Decrement(ref _transactionDepth) == 0)
                {
                    lock (_gate)
                    {
                        Write();
                    }
                }
            }
        }

        public async Task<T> DoInTransaction<T>(Func<IMapStorage, Task<T>> work, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            T result = default!;
            await DoInTransaction(async storage => result = await work(storage).ConfigureAwait(false)).ConfigureAwait(false);
            return result;
        }

        public Task SaveSetting(string name, string value) => SetSetting(name, value);

        /// <summary>A dated repetition's data is kept under the trait name and the date.</summary>
        private static string DataKey(TraitDataKey key, int cycle, int subCycle) =>
            $"{key.TraitName}{(key.RepId.Value is { } date ? "@" + date.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture) : string.Empty)}" +
            $"|{key.Key.Range},{key.Key.Row}|{cycle}|{subCycle}";

        public Task<Trait?> GetTrait(string traitName)
        {
            lock (_gate)
            {
                return Task.FromResult(_file.Traits.TryGetValue(traitName, out var t)
                    ? new Trait(traitName, t.DisplayName, t.DataType) { Repetitive = t.Repetitive }
                    : null);
            }
        }

        public Task DeleteTrait(string traitName)
        {
            lock (_gate)
            {
                _file.Traits.Remove(traitName);
                foreach (var key in _file.Data.Keys.Where(k => k.StartsWith(traitName + "|", StringComparison.Ordinal)
                                                               || k.StartsWith(traitName + "@", StringComparison.Ordinal)).ToList())
                {
                    _file.Data.Remove(key);
                }

                Write();
            }

            return Task.CompletedTask;
        }

        public Task SaveCycleData(ILogger logger, PlotKey plotKey, int cycle, IEnumerable<TraitData> traits) =>
            SaveTraitData(logger, plotKey, cycle, traits);

        public Task SavePlotData(ILogger logger, PlotKey plotKey, IEnumerable<TraitData> traits) =>
            SaveTraitData(logger, plotKey, 0, traits);

        private async Task SaveTraitData(ILogger logger, PlotKey plotKey, int cycle, IEnumerable<TraitData> traits)
        {
            foreach (var data in traits)
            {
                if (data.Trait is { } trait)
                {
                    lock (_gate)
                    {
                        _file.Traits[trait.Name] = new TraitEntry(trait.DisplayName, trait.DataType, trait.Repetitive);
                    }
                }

                await SaveData(data.Key with { Key = plotKey }, data.StringValue, cycle).ConfigureAwait(false);
                logger.LogDebug("Saved {Trait} = {Value} for plot {Plot} cycle {Cycle}", data.Key.TraitName, data.StringValue, plotKey, cycle);
            }
        }

        public Task<IReadOnlyList<RepetitiveId>> GetRepetitiveIds(string traitName, bool includeToday)
        {
            lock (_gate)
            {
                var ids = _file.Data.Keys
                    .Select(k => k.Split('|')[0])
                    .Where(k => k.StartsWith(traitName + "@", StringComparison.Ordinal))
                    .Select(k => DateTime.Parse(k[(traitName.Length + 1)..], global::System.Globalization.CultureInfo.InvariantCulture,
                        global::System.Globalization.DateTimeStyles.RoundtripKind))
                    .Distinct()
                    .OrderByDescending(d => d)
                    .Select(d => new RepetitiveId(d))
                    .ToList();
                if (includeToday)
                {
                    ids.Insert(0, RepetitiveId.Today);
                }

                return Task.FromResult<IReadOnlyList<RepetitiveId>>(ids);
            }
        }

        public Task<IdentifierData?> GetIdentifierData(IdentifierDataKey key)
        {
            lock (_gate)
            {
                return Task.FromResult(_file.Identifiers.TryGetValue(key.IdentifierName, out var values)
                                       && values.TryGetValue($"{key.PlotKey.Range},{key.PlotKey.Row}", out var value)
                    ? new IdentifierData(key, value)
                    : null);
            }
        }

        public Task<IReadOnlyList<Identifier>> GetAllIdentifiers()
        {
            lock (_gate)
            {
                return Task.FromResult<IReadOnlyList<Identifier>>(_file.Identifiers.Keys.Select(n => new Identifier(n)).ToList());
            }
        }

        /// <summary>Sets an identifier's value for a plot, as a map import does.</summary>
        public Task SaveIdentifierData(IdentifierDataKey key, string? value)
        {
            lock (_gate)
            {
                if (!_file.Identifiers.TryGetValue(key.IdentifierName, out var values))
                {
                    _file.Identifiers[key.IdentifierName] = values = new Dictionary<string, string?>();
                }

                values[$"{key.PlotKey.Range},{key.PlotKey.Row}"] = value;
                Write();
            }

            return Task.CompletedTask;
        }

        private Task<TraitData?> Get(TraitDataKey key, int cycle, int subCycle)
        {
            lock (_gate)
            {
                return Task.FromResult(_file.Data.TryGetValue(DataKey(key, cycle, subCycle), out var value)
                    ? new TraitData(key, value)
                    : null);
            }
        }

        public Task<TraitData?> GetPlotData(TraitDataKey key) => Get(key, 0, 0);

        public Task<TraitData?> GetCycleData(TraitDataKey key, int cycle) => Get(key, cycle, 0);

        public Task<TraitData?> GetSubCycleData(TraitDataKey key, int cycle, int subCycle) => Get(key, cycle, subCycle);

        public event EventHandler<PlotDataChangedEventArgs<TraitDataKey>>? TraitDataChanged;

        public Task SaveData(TraitDataKey key, string? value, int cycle = 0, int subCycle = 0)
        {
            lock (_gate)
            {
                _file.Data[DataKey(key, cycle, subCycle)] = value;
                var plot = $"{key.Key.Range},{key.Key.Row}";
                if (cycle > _file.CycleCounts.GetValueOrDefault(plot))
                {
                    _file.CycleCounts[plot] = cycle;
                }

                Write();
            }

            TraitDataChanged?.Invoke(this, new PlotDataChangedEventArgs<TraitDataKey>(key));
            return Task.CompletedTask;
        }

        public Task<int> GetCycleCount(PlotKey plot)
        {
            lock (_gate)
            {
                return Task.FromResult(_file.CycleCounts.GetValueOrDefault($"{plot.Range},{plot.Row}"));
            }
        }

        private void Write()
        {
            if (Volatile.Read(ref _transactionDepth) > 0)
            {
                return;
            }

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_path, JsonConvert.SerializeObject(_file, Formatting.Indented));
        }

        private sealed class MapFile
        {
            public MapInfo? Info { get; set; }
            public Dictionary<string, string> Settings { get; set; } = new();
            public Dictionary<string, string?> Data { get; set; } = new();
            public Dictionary<string, int> CycleCounts { get; set; } = new();
            public Dictionary<string, TraitEntry> Traits { get; set; } = new();
            /// <summary>Identifier name, then "range,row", then the value.</summary>
            public Dictionary<string, Dictionary<string, string?>> Identifiers { get; set; } = new();
        }

        private sealed record TraitEntry(string DisplayName, DataType DataType, bool Repetitive);
    }
}

namespace ELBELIA.Alta.Gnss
{
    using ELBELIA.Alta.Storage.Map;

    /// <summary>A map storage that also keeps the GNSS layout (AB lines, captured points, driven tracks).</summary>
    public interface IGeoMapStorage : IMapStorage
    {
    }

    /// <summary>The GNSS settings of a map, kept as JSON text under reserved setting names.</summary>
    public static class GeoMapStorageExtensions
    {
        public const string ABLinesKey = "ABLines";
        public const string DrivenTracksKey = "DrivenTracks";
        public const string OriginalCapturedAPointKey = "OriginalCapturedAPoint";
        public const string OriginalCapturedBPointKey = "OriginalCapturedBPoint";
        public const string HarvestAbLineCaptureFlagKey = "HarvestAbLineCaptureFlag";
        public const string RowsPerPlotKey = "RowsPerPlot";

        private sealed record StoredLine(double AX, double AY, double BX, double BY, ABLineOrientation Orientation,
            int Range, int Row, int RangesDeep, int RowsWide);

        /// <summary>The stored AB lines; an empty array when none are stored.</summary>
        public static async Task<FieldABLine[]> TryGetABLines(this IMapStorage storage)
        {
            var lines = await storage.GetSetting(ABLinesKey, JsonConvert.DeserializeObject<StoredLine[]>).ConfigureAwait(false);
            return lines?.Select(l => new FieldABLine(new Point2D(l.AX, l.AY), new Point2D(l.BX, l.BY), l.Orientation,
                l.Range, l.Row, l.RangesDeep, l.RowsWide)).ToArray() ?? Array.Empty<FieldABLine>();
        }

        public static async Task<bool> HasABLines(this IMapStorage storage) =>
            (await storage.TryGetABLines().ConfigureAwait(false)).Length > 0;

        public static Task SaveABLines(this IMapStorage storage, IEnumerable<FieldABLine> lines) =>
            storage.SetSetting(ABLinesKey, JsonConvert.SerializeObject(lines.Select(l => new StoredLine(l.PointA.X, l.PointA.Y,
                l.PointB.X, l.PointB.Y, l.Orientation, l.Range, l.Row, l.RangesDeep, l.RowsWide)).ToArray()));

        public static async Task<List<List<Point2D>>> GetDrivenTracks(this IMapStorage storage) =>
            await storage.GetSetting(DrivenTracksKey, JsonConvert.DeserializeObject<List<List<Point2D>>>).ConfigureAwait(false)
            ?? new List<List<Point2D>>();

        public static Task SaveDrivenTracks(this IMapStorage storage, List<List<Point2D>> tracks) =>
            storage.SetSetting(DrivenTracksKey, JsonConvert.SerializeObject(tracks));

        public static Task<Point2D> GetOriginalCapturedAPoint(this IMapStorage storage) =>
            storage.GetSetting(OriginalCapturedAPointKey, JsonConvert.DeserializeObject<Point2D>);

        public static Task<Point2D> GetOriginalCapturedBPoint(this IMapStorage storage) =>
            storage.GetSetting(OriginalCapturedBPointKey, JsonConvert.DeserializeObject<Point2D>);

        public static Task SaveOriginalCapturedAPoint(this IMapStorage storage, Point2D point) =>
            storage.SetSetting(OriginalCapturedAPointKey, JsonConvert.SerializeObject(point == null ? null : new Point2D(point.X, point.Y)));

        public static Task SaveOriginalCapturedBPoint(this IMapStorage storage, Point2D point) =>
            storage.SetSetting(OriginalCapturedBPointKey, JsonConvert.SerializeObject(point == null ? null : new Point2D(point.X, point.Y)));

        public static Task<bool> GetHarvestAbLineCaptureFlag(this IMapStorage storage) =>
            storage.GetSetting(HarvestAbLineCaptureFlagKey, bool.Parse);

        public static Task SaveHarvestAbLineCaptureFlag(this IMapStorage storage, bool capture) =>
            storage.SetSetting(HarvestAbLineCaptureFlagKey, capture.ToString());

        public static Task<int> GetRowsPerPlot(this IMapStorage storage) =>
            storage.GetSetting(RowsPerPlotKey, int.Parse);

        public static Task SaveRowsPerPlot(this IMapStorage storage, int rowsPerPlot) =>
            storage.SetSetting(RowsPerPlotKey, rowsPerPlot.ToString());
    }
}
