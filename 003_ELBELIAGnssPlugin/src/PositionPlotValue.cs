/*
 * Extends the base plot value record with three optional GNSS positions (averaged, start and end)
 * carried alongside the value, units and captured dependency values. The constructor forwards
 * value, units and dependencies to the base record and stores the positions itself. Deconstruct
 * returns all six parts in constructor order, so a caller can write var (value, avg, start, end,
 * units, deps) = plotValue.
 */
using GARRINIX.Positioning;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// A plot value image that includes GNSS position information.
    /// </summary>
    public record PositionPlotValue : PlotValue
    {
        public PositionPlotValue(
            object? Value,
            GnssPosition? AveragedPosition,
            GnssPosition? StartPosition,
            GnssPosition? EndPosition,
            DevicePropertyUnits Units,
            IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues) : base(Value, Units, DependencyValues)
        {
            this.AveragedPosition = AveragedPosition;
            this.StartPosition = StartPosition;
            this.EndPosition = EndPosition;            
        }

        /// <summary>
        /// Init-only, so a copy with a different position can be made with a with expression while
        /// the original instance stays unchanged.
        /// </summary>
        public GnssPosition? AveragedPosition { get; init; }
        public GnssPosition? StartPosition { get; init; }
        public GnssPosition? EndPosition { get; init; }

        public void Deconstruct(
            out object? Value,
            out GnssPosition? AveragedPosition,
            out GnssPosition? StartPosition,
            out GnssPosition? EndPosition,
            out DevicePropertyUnits Units,
            out IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
        {
            Value = base.Value;
            AveragedPosition = this.AveragedPosition;
            StartPosition = this.StartPosition;
            EndPosition = this.EndPosition;
            Units = base.Units;
            DependencyValues = base.DependencyValues;
        }
    }
}
