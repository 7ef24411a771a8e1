/*
 * Holds mutable stacked-plot settings. The constructor requires at least one plot per stack and an
 * alley length of zero or more, while the public setters and the default value accept any numbers.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Units;
using Newtonsoft.Json;
using System;

namespace ELBELIA.Gnss.Plugin
{
    public struct StackedPlotsConfiguration
    {
        [JsonIgnore] private static DevicePropertyUnits _alleyUnits;

        public StackedPlotsConfiguration(bool hasStackedPlots, int plotsPerStack, double stackAlleyLength)
        {
            if (plotsPerStack <= 0) throw new ArgumentException("Plots per stack must be greater than 0.", nameof(plotsPerStack));
            if (stackAlleyLength < 0) throw new ArgumentException("Stack alley length must be equal to or greater than 0.", nameof(stackAlleyLength));

            HasStackedPlots = hasStackedPlots;
            PlotsPerStack = plotsPerStack;
            StackAlleyLength = stackAlleyLength;
        }

        public bool HasStackedPlots { get; set; }

        public int PlotsPerStack { get; set; }

        public double StackAlleyLength { get; set; }

        /// <summary>
        /// Builds the alley unit descriptor on first read and caches it. It uses the same metric
        /// and English alley units as PlotDimension but keeps its own instance.
        /// </summary>
        public static DevicePropertyUnits StackAlleyLengthUnits => _alleyUnits ?? (_alleyUnits = new DevicePropertyUnits(Unit.Meter, MapUnits.AlleyLength.MetricUnit, MapUnits.AlleyLength.EnglishUnit));

        /// <summary>
        /// Converts the stored alley length from meters into the current display units.
        /// </summary>
        public double DisplayStackAlleyLength => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(StackAlleyLengthUnits, StackAlleyLength);
    }
}
