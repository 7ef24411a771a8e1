/*
 * Holds one plot's row count, width, length and alley length as an equatable value, and gives each
 * length converted to the user's display units. The constructor rejects a width, length or row
 * count of zero or less, but the public setters and default(PlotDimension) skip those checks. The
 * three unit descriptors are static: each is built on the first read of its property and then
 * shared by every instance. Each Display value passes a stored length, with meters as the base
 * unit, and its descriptor to DevicePropertyFormatter.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Units;
using System;

namespace ELBELIA.Gnss.Plugin
{
    public struct PlotDimension : IEquatable<PlotDimension>
    {
        /// <summary>
        /// Each cache stays null until the first read of its static property, which builds the
        /// descriptor and stores it.
        /// </summary>
        private static DevicePropertyUnits _units;
        private static DevicePropertyUnits _alleyUnits;
        private static DevicePropertyUnits _widthUnits;

        /// <summary>
        /// Two values are equal only when all four fields match; the double fields use Equals, so
        /// two NaN values count as equal.
        /// </summary>
        public bool Equals(PlotDimension other) => AlleyLength.Equals(other.AlleyLength) && Length.Equals(other.Length) && Width.Equals(other.Width) && RowsPerPlot == other.RowsPerPlot;

        public override bool Equals(object obj) => obj is PlotDimension other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = AlleyLength.GetHashCode();
                // Multiplying by 397 before each XOR makes field order matter, and unchecked lets
                // the product wrap on overflow instead of throwing.
                hashCode = (hashCode * 397) ^ Length.GetHashCode();
                hashCode = (hashCode * 397) ^ Width.GetHashCode();
                hashCode = (hashCode * 397) ^ RowsPerPlot;
                return hashCode;
            }
        }

        public static bool operator ==(PlotDimension left, PlotDimension right) => left.Equals(right);

        public static bool operator !=(PlotDimension left, PlotDimension right) => !left.Equals(right);

        public PlotDimension(int rowsPerPlot, double width, double length, double alleyLength)
        {
            // The properties are auto-properties, so the struct must be fully assigned before
            // their setters are called; assigning default first does that.
            this = default(PlotDimension);
            if (width <= 0) throw new ArgumentException(Properties.Resources.TheWidthMustBeGreaterThan0);
            if (length <= 0) throw new ArgumentException(Properties.Resources.TheLengthMustBeGreaterThan0);
            // Alley length gets no check here, so zero and negative alleys are accepted.
            if (rowsPerPlot <= 0) throw new ArgumentException();

            Width = width;
            Length = length;
            AlleyLength = alleyLength;
            RowsPerPlot = rowsPerPlot;
        }

        public double AlleyLength { get; set; }

        public double Length { get; set; }

        public double Width { get; set; }

        public int RowsPerPlot { get; set; }

        /// <summary>
        /// Width is split evenly across the rows, for example 3.0 m over 4 rows gives 0.75 m; with
        /// RowsPerPlot at 0, as in a default value, the result is NaN or infinity rather than an
        /// exception.
        /// </summary>
        public double RowWidth => Width / RowsPerPlot;

        public static DevicePropertyUnits PlotLengthUnits => _units ?? (_units = new DevicePropertyUnits(Unit.Meter, MapUnits.PlotLength.MetricUnit, MapUnits.PlotLength.EnglishUnit));

        public static DevicePropertyUnits PlotWidthUnits => _widthUnits ?? (_widthUnits = new DevicePropertyUnits(Unit.Meter, MapUnits.PlotWidth.MetricUnit, MapUnits.PlotWidth.EnglishUnit));

        public static DevicePropertyUnits AlleyLengthUnits => _alleyUnits ?? (_alleyUnits = new DevicePropertyUnits(Unit.Meter, MapUnits.AlleyLength.MetricUnit, MapUnits.AlleyLength.EnglishUnit));

        public double DisplayAlleyLength => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(AlleyLengthUnits, AlleyLength);

        public string DisplayAlleyUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(AlleyLengthUnits);

        public double DisplayPlotLength => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotLengthUnits, Length);

        public string DisplayPlotLengthUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(PlotLengthUnits);

        public double DisplayRowWidth => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotWidthUnits, RowWidth);

        public string DisplayRowWidthUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(PlotWidthUnits);

        public double DisplayPlotWidth => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotWidthUnits, Width);

        public string DisplayPlotWidthUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(PlotWidthUnits);
    }
}
