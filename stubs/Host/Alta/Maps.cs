// Stand-in for the host program's map model (ELBELIA.Alta.Map, ELBELIA.Alta.Gnss): map info and size, plot
// positions and keys, and the AB line a field is laid out from. Called members only.
using GARRINIX;
using GARRINIX.Geometry;
using Newtonsoft.Json;

namespace ELBELIA.Alta.Map
{
    /// <summary>A field of RangesDeep ranges by RowsWide rows.</summary>
    public class MapSize : IEquatable<MapSize>
    {
        [JsonConstructor]
        public MapSize(int rangesDeep, int rowsWide)
        {
            RangesDeep = rangesDeep;
            RowsWide = rowsWide;
        }

        public int RangesDeep { get; }
        public int RowsWide { get; }

        public bool Equals(MapSize? other) => other is not null && other.RangesDeep == RangesDeep && other.RowsWide == RowsWide;
        public override bool Equals(object? obj) => Equals(obj as MapSize);
        public override int GetHashCode() => HashCode.Combine(RangesDeep, RowsWide);
        public override string ToString() => $"{RangesDeep}x{RowsWide}";
    }

    /// <summary>A plot by its range (depth) and row (width), both from 1.</summary>
    public class PlotPosition : IEquatable<PlotPosition>
    {
        [JsonConstructor]
        public PlotPosition(int range, int row)
        {
            Range = range;
            Row = row;
        }

        public int Range { get; set; }
        public int Row { get; set; }

        public bool Equals(PlotPosition? other) => other is not null && other.Range == Range && other.Row == Row;
        public override bool Equals(object? obj) => Equals(obj as PlotPosition);
        public override int GetHashCode() => HashCode.Combine(Range, Row);
        public override string ToString() => $"{Range},{Row}";

        public static bool operator ==(PlotPosition? a, PlotPosition? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(PlotPosition? a, PlotPosition? b) => !(a == b);
    }

    /// <summary>The key of a plot (and of a sub-plot within it).</summary>
    public sealed record PlotKey(int Range, int Row, int SubRange = 0, int SubRow = 0)
    {
        public PlotKey(PlotPosition position)
            : this(position.Range, position.Row)
        {
        }

        public override string ToString() => $"{Range},{Row}";
    }

    /// <summary>
    /// The description of a map. Lengths are kept in the map units: plot length in m, plot width in cm, alley
    /// length in mm (see <see cref="MapUnits" />).
    /// </summary>
    public class MapInfo
    {
        public MapInfo()
        {
        }

        public MapInfo(string name, MapSize mapSize, PlotPosition startPlot)
        {
            Name = name;
            MapSize = mapSize;
            StartPlot = startPlot;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public MapSize MapSize { get; set; }
        public PlotPosition StartPlot { get; set; } = new(1, 1);
        public double PlotLength { get; set; }
        public double PlotWidth { get; set; }
        public double AlleyLength { get; set; }
        public double FieldWidth { get; set; }
        public double FieldDepth { get; set; }
        public DateTime CreationDate { get; set; } = DateTime.Now;
    }

    /// <summary>The units the map dimensions are kept in (default) and shown in.</summary>
    public static class MapUnits
    {
        public static readonly ELBELIA.Devices.DeviceProperties.DevicePropertyUnits PlotLength =
            new(SELVEREN.Common.Units.Unit.Meter, SELVEREN.Common.Units.Unit.Meter, SELVEREN.Common.Units.Unit.Feet);

        public static readonly ELBELIA.Devices.DeviceProperties.DevicePropertyUnits PlotWidth =
            new(SELVEREN.Common.Units.Unit.Centimeter, SELVEREN.Common.Units.Unit.Centimeter, SELVEREN.Common.Units.Unit.Inches);

        public static readonly ELBELIA.Devices.DeviceProperties.DevicePropertyUnits AlleyLength =
            new(SELVEREN.Common.Units.Unit.Millimeter, SELVEREN.Common.Units.Unit.Centimeter, SELVEREN.Common.Units.Unit.Inches);
    }
}

namespace ELBELIA.Alta.Gnss
{
    using ELBELIA.Alta.Map;

    /// <summary>A straight line between two points of a field.</summary>
    public class FieldLine
    {
        public FieldLine(Point2D pointA, Point2D pointB)
        {
            PointA = pointA;
            PointB = pointB;
        }

        public Point2D PointA { get; }
        public Point2D PointB { get; }
    }

    /// <summary>
    /// The AB line a field (or a region of it) is laid out from: A is the corner the orientation starts at, B a
    /// point along the edge it names. The four bearings give the field's up and right directions.
    /// </summary>
    public class FieldABLine
    {
        public FieldABLine(Point2D pointA, Point2D pointB, ABLineOrientation orientation, int rangesDeep, int rowsWide)
            : this(pointA, pointB, orientation, 1, 1, rangesDeep, rowsWide)
        {
        }

        [JsonConstructor]
        public FieldABLine(Point2D pointA, Point2D pointB, ABLineOrientation orientation, int range, [JsonProperty(nameof(Row))] int rowStart,
            int rangesDeep, int rowsWide)
        {
            PointA = pointA is null ? null : new Point2D(pointA.X, pointA.Y);
            PointB = pointB is null ? null : new Point2D(pointB.X, pointB.Y);
            Orientation = orientation;
            Range = range;
            Row = rowStart;
            RangesDeep = rangesDeep;
            RowsWide = rowsWide;
        }

        public Point2D PointA { get; }
        public Point2D PointB { get; }
        public ABLineOrientation Orientation { get; }

        /// <summary>The first range of the region this line lays out.</summary>
        public int Range { get; }

        /// <summary>The first row of the region this line lays out.</summary>
        public int Row { get; }

        public int RangesDeep { get; }
        public int RowsWide { get; }

        [JsonIgnore]
        public double ABLineBearing => GreatCircle.GetBearing(PointA, PointB);

        /// <summary>The field's "up" direction (towards higher ranges).</summary>
        [JsonIgnore]
        public double BottomToTopBearing
        {
            get
            {
                var ab = ABLineBearing;
                switch (Orientation)
                {
                    case ABLineOrientation.BottomLeftToTopLeft:
                    case ABLineOrientation.BottomRightToTopRight:
                        return Normalize(ab);
                    case ABLineOrientation.TopLeftToBottomLeft:
                    case ABLineOrientation.TopRightToBottomRight:
                        return Normalize(ab + 180);
                    case ABLineOrientation.BottomLeftToBottomRight:
                    case ABLineOrientation.TopLeftToTopRight:
                        return Normalize(ab - 90);
                    default:
                        return Normalize(ab + 90);
                }
            }
        }

        [JsonIgnore]
        public double TopToBottomBearing => Normalize(BottomToTopBearing + 180);

        /// <summary>The field's "right" direction (towards higher rows).</summary>
        [JsonIgnore]
        public double LeftToRightBearing => Normalize(BottomToTopBearing + 90);

        [JsonIgnore]
        public double RightToLeftBearing => Normalize(BottomToTopBearing + 270);

        private static double Normalize(double bearing) => ((bearing % 360) + 360) % 360;
    }
}

namespace ELBELIA.Alta.Map
{
    public enum DataType
    {
        String,
        Number,
        Integer,
        Decimal,
        Boolean,
        Date
    }

    /// <summary>A value recorded for plots.</summary>
    public class Trait
    {
        public Trait(string name, DataType dataType)
            : this(name, name, dataType)
        {
        }

        public Trait(string name, string displayName, DataType dataType)
        {
            Name = name;
            DisplayName = displayName;
            DataType = dataType;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public DataType DataType { get; }
        public bool Repetitive { get; set; }
        public int Precision { get; set; } = 3;
        public SELVEREN.Common.Units.Unit? DefaultUnit { get; private set; }
        public SELVEREN.Common.Units.Unit? MetricUnit { get; private set; }
        public SELVEREN.Common.Units.Unit? EnglishUnit { get; private set; }

        public void SetUnits(SELVEREN.Common.Units.Unit unit) => SetUnits(unit, unit, unit);

        public void SetUnits(SELVEREN.Common.Units.Unit defaultUnit, SELVEREN.Common.Units.Unit metricUnit, SELVEREN.Common.Units.Unit englishUnit)
        {
            DefaultUnit = defaultUnit;
            MetricUnit = metricUnit;
            EnglishUnit = englishUnit;
        }

        public override bool Equals(object? obj) => obj is Trait other && other.Name == Name;

        public override int GetHashCode() => Name.GetHashCode();
    }

    /// <summary>The traits the host itself defines.</summary>
    public static class ReservedTraits
    {
        public static readonly Trait WeightTrait = new("Weight", DataType.Number);
        public static readonly Trait MoistureTrait = new("Moisture", DataType.Number);
        public static readonly Trait TestWeightTrait = new("TestWeight", DataType.Number);
    }

    /// <summary>One trait of one plot.</summary>
    public sealed record TraitDataKey(string TraitName, PlotKey Key)
    {
        /// <summary>One trait of one plot in one dated repetition of a repetitive trait.</summary>
        public TraitDataKey(string traitName, ELBELIA.Alta.Storage.Map.RepetitiveId repId, PlotKey key) : this(traitName, key) =>
            RepId = repId;

        public ELBELIA.Alta.Storage.Map.RepetitiveId RepId { get; init; }

        public PlotKey PlotKey => Key;
    }

    /// <summary>A recorded trait value.</summary>
    public sealed record TraitData(TraitDataKey Key, string? StringValue)
    {
        /// <summary>The trait the value is recorded under (set when it comes from a device's data source).</summary>
        public Trait? Trait { get; init; }

        /// <summary>A data source's value for a plot, as the map keeps it (invariant text).</summary>
        public static TraitData Create(PlotKey plotKey, Trait trait, ELBELIA.Devices.DeviceProperties.IDeviceProperty property, object? value) =>
            new(new TraitDataKey(trait.Name, plotKey),
                value is IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString())
            {
                Trait = trait
            };

        public double? NumericValue =>
            double.TryParse(StringValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
