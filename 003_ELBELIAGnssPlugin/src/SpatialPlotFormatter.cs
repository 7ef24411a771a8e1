using System;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Property value formatter for spatial plots.
    /// </summary>
    public class SpatialPlotFormatter : IDevicePropertyValueFormatter
    {
        private readonly IFieldObserver _fieldObserver;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpatialPlotFormatter"/> class.
        /// </summary>
        /// <param name="fieldObserver"></param>
        public SpatialPlotFormatter(IFieldObserver fieldObserver)
        {
            _fieldObserver = fieldObserver;
        }

        /// <inheritdoc />
        public string GetValueAsString(object value, Units unit)
        {
            // The unit argument is ignored. A SpatialPlot is shown as its range and row, and null
            // becomes an empty string.
            if (value is SpatialPlot spatialPlot)
            {
                return new PlotPosition(spatialPlot.Range, spatialPlot.Row).ToString();
            }

            return value == null ? string.Empty : value.ToString()!;
        }

        /// <inheritdoc />
        public object GetValueFromString(string value)
        {
            // This formatter only converts to text; parsing is not supported.
            throw new NotSupportedException();
        }
    }
}
