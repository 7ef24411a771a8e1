/*
 * Passes one GNSS position to asynchronous event handlers, together with the surrounding plots and
 * a field creator. IsInsideField asks that creator once, on first read, and reuses the answer.
 */
using ELBELIA.Alta.Gnss;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    public class FieldLocationEventArgs : AsyncEventArgs
    {
        readonly FieldCreator _fieldCreator;
        readonly SpatialPlot _nextPlot;
        /// <summary>
        /// Null until IsInsideField is first read, then holds the creator's answer so later reads
        /// skip the containment test.
        /// </summary>
        bool? _insideField;

        /// <summary>
        /// Leaves the previous and next plots null, for callers that know only the current plot.
        /// </summary>
        public FieldLocationEventArgs(
            GnssPosition location,
            SpatialPlot currentPlot,
            FieldCreator fieldCreator,
            IGnssAttachment gnssAttachment) :
            this(location, null, currentPlot, null, fieldCreator, gnssAttachment)
        {

        }

        public FieldLocationEventArgs(
            GnssPosition location,
            SpatialPlot previousPlot,
            SpatialPlot currentPlot,
            SpatialPlot nextPlot,
            FieldCreator fieldCreator,
            IGnssAttachment gnssAttachment)
        {
            Location = location;
            PreviousPlot = previousPlot;
            CurrentPlot = currentPlot;
            _nextPlot = nextPlot;
            _fieldCreator = fieldCreator;
            GnssAttachment = gnssAttachment;
        }

        public SpatialPlot CurrentPlot { get; }
        public IGnssAttachment GnssAttachment { get; }

        public bool IsInsideField
        {
            get
            {
                // A cached false must also count as known, hence the nullable flag rather than a
                // plain bool.
                if (_insideField is not null)
                {
                    return _insideField.Value;
                }

                // First use of the creator, so a null creator fails here.
                var inside = _fieldCreator.ContainsPoint(Location);

                _insideField = inside;

                return inside;
            }
        }

        public GnssPosition Location { get; }
        public SpatialPlot PreviousPlot { get; }
    }
}
