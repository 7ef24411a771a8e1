// Stand-in for the host program's spatial export model (ELBELIA.Alta.Spatial) and map list view models
// (ELBELIA.Alta.ViewModels.Maps): the attributes a map export writes. Called members only.
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Spatial
{
    public enum SpatialAttributeType
    {
        Property,
        Attribute,
        Trait,
        Identifier
    }

    /// <summary>One column of a map export: a plot property or a trait.</summary>
    public class SpatialAttribute : IEquatable<SpatialAttribute>
    {
        public static readonly SpatialAttribute Range = new(nameof(Range), SpatialAttributeType.Property);
        public static readonly SpatialAttribute Row = new(nameof(Row), SpatialAttributeType.Property);
        public static readonly SpatialAttribute Cycle = new(nameof(Cycle), SpatialAttributeType.Property);
        public static readonly SpatialAttribute CollectionDate = new(nameof(CollectionDate), SpatialAttributeType.Property);
        public static readonly SpatialAttribute SequenceNumber = new(nameof(SequenceNumber), SpatialAttributeType.Property);

        public SpatialAttribute(string name, SpatialAttributeType type)
        {
            Name = name;
            SpatialAttributeType = type;
        }

        public SpatialAttribute(Trait trait)
            : this(trait.Name, SpatialAttributeType.Trait)
        {
            Attribute = trait;
        }

        public string Name { get; }
        public SpatialAttributeType SpatialAttributeType { get; }

        /// <summary>The trait behind a trait column.</summary>
        public Trait? Attribute { get; }

        public bool Equals(SpatialAttribute? other) =>
            other is not null && other.Name == Name && other.SpatialAttributeType == SpatialAttributeType;

        public override bool Equals(object? obj) => Equals(obj as SpatialAttribute);
        public override int GetHashCode() => HashCode.Combine(Name, SpatialAttributeType);
        public static bool operator ==(SpatialAttribute? a, SpatialAttribute? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(SpatialAttribute? a, SpatialAttribute? b) => !(a == b);
        public override string ToString() => Name;
    }
}

namespace ELBELIA.Alta.ViewModels.Maps
{
    /// <summary>A map of the map list.</summary>
    public class MapInfoViewModel
    {
        public MapInfoViewModel(SystemMapInfo mapInfo) => SystemMapInfo = mapInfo;

        public SystemMapInfo SystemMapInfo { get; }
    }
}

namespace ELBELIA.Alta.Spatial
{
    using System.Globalization;
    using System.IO;
    using ELBELIA.Alta.Storage.Map;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    public enum ExportType
    {
        Standard
    }

    public enum RowDataType
    {
        Plot,
        Cycle,
        SubCycle
    }

    /// <summary>Turns field positions into the labels the user sees (the map may start at another range/row).</summary>
    public class PhysicalToDisplayConverter
    {
        public PhysicalToDisplayConverter(PlotPosition startPlot) => StartPlot = startPlot;

        public PlotPosition StartPlot { get; }

        public PlotPosition ToDisplay(PlotPosition position) =>
            new(position.Range + StartPlot.Range - 1, position.Row + StartPlot.Row - 1);

        public string CalculateDisplayStringPosition(PlotPosition position)
        {
            var display = ToDisplay(position);
            return $"{display.Range}-{display.Row}";
        }
    }

    /// <summary>How many cycles (and sub-cycles per cycle) a plot has data for.</summary>
    public sealed record CycleCounts(int Cycles);

    /// <summary>The row an export is at: a plot, a cycle of it, or a sub-cycle of a cycle.</summary>
    public sealed class MapRowDataPosition
    {
        public MapRowDataPosition(PlotPosition plot, CycleCounts? cycleCounts, int cycle, int subCycle, object? tag)
        {
            Plot = plot;
            CycleCounts = cycleCounts;
            Cycle = cycle;
            SubCycle = subCycle;
            Tag = tag;
        }

        public PlotPosition Plot { get; }
        public CycleCounts? CycleCounts { get; }
        public int Cycle { get; }
        public int SubCycle { get; }
        public object? Tag { get; }
        public PlotKey Key => new(Plot);
        public RowDataType RowType => SubCycle > 0 ? RowDataType.SubCycle : Cycle > 0 ? RowDataType.Cycle : RowDataType.Plot;

        public override string ToString() => $"{Plot} cycle {Cycle}.{SubCycle} {Tag}";
    }

    /// <summary>The rows of a map export, one list of cells per row.</summary>
    public abstract class MapDataEnumerable : IAsyncEnumerable<IReadOnlyList<string>>
    {
        protected MapDataEnumerable(IMapStorage storage, ELBELIA.Alta.Storage.System.SubMapIdentifier subMapIdentifier,
            IReadOnlyList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, ExportType type = ExportType.Standard,
            bool includeCycleDataRows = false)
        {
            MapStorage = storage;
            SubMapIdentifier = subMapIdentifier;
            ExportAttributes = exportAttributes;
            LoggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            ExportType = type;
            IncludeCycleDataRows = includeCycleDataRows;
        }

        public IMapStorage MapStorage { get; }
        public ELBELIA.Alta.Storage.System.SubMapIdentifier SubMapIdentifier { get; }
        public IReadOnlyList<SpatialAttribute> ExportAttributes { get; }
        public ILoggerFactory LoggerFactory { get; }
        public ExportType ExportType { get; }
        public bool IncludeCycleDataRows { get; }
        public PhysicalToDisplayConverter DisplayConverter { get; internal set; } = new(new PlotPosition(1, 1));

        protected abstract IAsyncEnumerator<IReadOnlyList<string>> GetMapDataEnumerator();

        /// <summary>The export lines (rows whose cells are null are left out).</summary>
        public IAsyncEnumerator<IReadOnlyList<string>> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            var enumerator = GetMapDataEnumerator();
            return enumerator is MapDataEnumerator rows ? new LineEnumerator(rows) : enumerator;
        }

        private sealed class LineEnumerator : IAsyncEnumerator<IReadOnlyList<string>>
        {
            private readonly MapDataEnumerator _rows;

            public LineEnumerator(MapDataEnumerator rows) => _rows = rows;

            public IReadOnlyList<string> Current => _rows.Current;

            public ValueTask<bool> MoveNextAsync() => _rows.MoveToNextLineAsync();

            public ValueTask DisposeAsync() => _rows.DisposeAsync();
        }
    }

    /// <summary>
    /// Walks the plots range by range (with their cycle rows before the plot row when cycle rows are exported)
    /// and gives each row's cells: Range, Row and Cycle from the position, traits from the map's data.
    /// </summary>
    public class MapDataEnumerator : IAsyncEnumerator<IReadOnlyList<string>>
    {
        private MapSize? _size;
        private bool _started;

        public MapDataEnumerator(MapDataEnumerable mapDataEnumerable, ILoggerFactory loggerFactory)
        {
            MapDataEnumerable = mapDataEnumerable;
            Logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(GetType());
            DataPosition = new MapRowDataPosition(new PlotPosition(1, 0), null, 0, 0, null);
        }

        public MapDataEnumerable MapDataEnumerable { get; }

        protected ILogger Logger { get; }

        public MapRowDataPosition DataPosition { get; protected set; }

        public bool ExportingCycleDataRows => MapDataEnumerable.IncludeCycleDataRows;

        public IReadOnlyList<string> Current { get; private set; } = Array.Empty<string>();

        /// <summary>Moves to the next row; false at the end.</summary>
        public virtual async ValueTask<bool> MoveNextAsync()
        {
            _size ??= (await MapDataEnumerable.MapStorage.GetMapInfo().ConfigureAwait(false))?.MapSize ?? new MapSize(0, 0);
            var position = DataPosition;
            if (_started && position.RowType == RowDataType.Cycle && ExportingCycleDataRows &&
                position.Cycle < (position.CycleCounts?.Cycles ?? 0))
            {
                DataPosition = new MapRowDataPosition(position.Plot, position.CycleCounts, position.Cycle + 1, 0, null);
                return true;
            }

            if (_started && position.RowType == RowDataType.Cycle)
            {
                DataPosition = new MapRowDataPosition(position.Plot, position.CycleCounts, 0, 0, null);
                return true;
            }

            var next = NextPlot(_started ? position.Plot : null);
            _started = true;
            if (next == null)
            {
                DataPosition = new MapRowDataPosition(position.Plot, null, 0, 0, null);
                return false;
            }

            var cycles = await MapDataEnumerable.MapStorage.GetCycleCount(new PlotKey(next)).ConfigureAwait(false);
            var counts = new CycleCounts(cycles);
            DataPosition = new MapRowDataPosition(next, counts, ExportingCycleDataRows && cycles > 0 ? 1 : 0, 0, null);
            return true;
        }

        private PlotPosition? NextPlot(PlotPosition? current)
        {
            var size = _size!;
            if (size.RangesDeep <= 0 || size.RowsWide <= 0)
            {
                return null;
            }

            if (current == null)
            {
                return new PlotPosition(1, 1);
            }

            if (current.Row < size.RowsWide)
            {
                return new PlotPosition(current.Range, current.Row + 1);
            }

            return current.Range < size.RangesDeep ? new PlotPosition(current.Range + 1, 1) : null;
        }

        /// <summary>The cells of one row; null skips the row.</summary>
        protected virtual async Task<IReadOnlyList<string>?> GetCurrentExportLine(MapRowDataPosition dataPosition,
            IReadOnlyList<SpatialAttribute> exportAttributes, PhysicalToDisplayConverter displayConverter, IMapStorage mapAccess)
        {
            var display = displayConverter.ToDisplay(dataPosition.Plot);
            var row = new List<string>(exportAttributes.Count);
            foreach (var attribute in exportAttributes)
            {
                if (attribute == MapExporter.Range)
                {
                    row.Add(display.Range.ToString(CultureInfo.InvariantCulture));
                }
                else if (attribute == MapExporter.Row)
                {
                    row.Add(display.Row.ToString(CultureInfo.InvariantCulture));
                }
                else if (attribute == MapExporter.Cycle)
                {
                    row.Add(dataPosition.Cycle > 0 ? dataPosition.Cycle.ToString(CultureInfo.InvariantCulture) : string.Empty);
                }
                else
                {
                    var key = new TraitDataKey(attribute.Name, dataPosition.Key);
                    var data = dataPosition.SubCycle > 0
                        ? await mapAccess.GetSubCycleData(key, dataPosition.Cycle, dataPosition.SubCycle).ConfigureAwait(false)
                        : dataPosition.Cycle > 0
                            ? await mapAccess.GetCycleData(key, dataPosition.Cycle).ConfigureAwait(false)
                            : await mapAccess.GetPlotData(key).ConfigureAwait(false);
                    row.Add(data?.StringValue ?? string.Empty);
                }
            }

            return row;
        }

        /// <summary>Moves to the next row that has cells, and makes them <see cref="Current" />.</summary>
        internal async ValueTask<bool> MoveToNextLineAsync()
        {
            while (await MoveNextAsync().ConfigureAwait(false))
            {
                var line = await GetCurrentExportLine(DataPosition, MapDataEnumerable.ExportAttributes, MapDataEnumerable.DisplayConverter,
                    MapDataEnumerable.MapStorage).ConfigureAwait(false);
                if (line != null)
                {
                    Current = line;
                    return true;
                }
            }

            return false;
        }

        public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Writes a map's data as CSV: a header of the attribute names, then one line per row.</summary>
    public class MapExporter : ELBELIA.Alta.Plugins.IMapExporter
    {
        public static readonly SpatialAttribute Range = SpatialAttribute.Range;
        public static readonly SpatialAttribute Row = SpatialAttribute.Row;
        public static readonly SpatialAttribute Cycle = SpatialAttribute.Cycle;
        public static readonly SpatialAttribute HarvestSequenceNumber = new(nameof(HarvestSequenceNumber), SpatialAttributeType.Property);

        public MapExporter(IMapStorageAccess mapAccess, ELBELIA.Alta.Storage.System.SubMapIdentifier subMapIdentifier,
            IList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, bool includeAdditionalCycleData = false)
        {
            MapAccess = mapAccess;
            SubMapIdentifier = subMapIdentifier;
            ExportAttributes = exportAttributes as List<SpatialAttribute> ?? new List<SpatialAttribute>(exportAttributes);
            LoggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            IncludeAdditionalCycleData = includeAdditionalCycleData;
            Logger = LoggerFactory.CreateLogger(GetType());
        }

        public IMapStorageAccess MapAccess { get; }
        public ELBELIA.Alta.Storage.System.SubMapIdentifier SubMapIdentifier { get; }
        public List<SpatialAttribute> ExportAttributes { get; }
        public ILoggerFactory LoggerFactory { get; }
        public bool IncludeAdditionalCycleData { get; }
        protected ILogger Logger { get; }

        public virtual async Task Export(string filepath)
        {
            var rows = GetDataExtractor(ExportType.Standard);
            if (rows is MapDataEnumerable enumerable)
            {
                enumerable.DisplayConverter = MapAccess.PlotDisplayConverter;
            }

            var lines = new List<string> { string.Join(",", ExportAttributes.Select(a => Escape(a.Name))) };
            await foreach (var row in rows.ConfigureAwait(false))
            {
                lines.Add(string.Join(",", row.Select(Escape)));
            }

            await File.WriteAllLinesAsync(filepath, lines).ConfigureAwait(false);
            Logger.LogInformation("Exported {Rows} rows to {File}", lines.Count - 1, filepath);
        }

        protected virtual IAsyncEnumerable<IReadOnlyList<string>> GetDataExtractor(ExportType type) =>
            new PlainDataExtractor(MapAccess.Storage, SubMapIdentifier, ExportAttributes.ToList(), LoggerFactory, type, IncludeAdditionalCycleData);

        private static string Escape(string? cell) =>
            cell == null ? string.Empty : cell.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;

        private sealed class PlainDataExtractor : MapDataEnumerable
        {
            public PlainDataExtractor(IMapStorage storage, ELBELIA.Alta.Storage.System.SubMapIdentifier subMap,
                IReadOnlyList<SpatialAttribute> attributes, ILoggerFactory loggerFactory, ExportType type, bool includeCycleRows)
                : base(storage, subMap, attributes, loggerFactory, type, includeCycleRows)
            {
            }

            protected override IAsyncEnumerator<IReadOnlyList<string>> GetMapDataEnumerator() => new MapDataEnumerator(this, LoggerFactory);
        }
    }
}
