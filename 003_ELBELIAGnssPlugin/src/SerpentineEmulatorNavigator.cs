/*
 * Emulates a vehicle driving back and forth across the active map's field. It reads the first AB
 * line and the map's plot dimensions, turns them into a serpentine list of GNSS waypoints, and
 * feeds them to an inner WaypointEmulatorNavigator that does the actual movement. Instances are
 * built through Create, which runs SetupForCurrentMap once. After that, each ActiveMapChanged
 * event and each Reset clears the queue and rebuilds it. Update tops the queue up with a fresh
 * pattern whenever one waypoint or none is left. Speed, heading and their change events are those
 * of the inner navigator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Microsoft.Extensions.DependencyInjection;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// An emulator navigator that creates waypoints in a serpentine pattern based on the current map and ab line.
    /// </summary>
    public class SerpentineEmulatorNavigator : ISpeedHeadingEmulatorNavigator, ISpeedChangeableNavigatorEmulator
    {
        /// <summary>
        /// Owns the waypoint queue and the speed and heading state; all movement in this class is
        /// delegated to it.
        /// </summary>
        private readonly WaypointEmulatorNavigator _internalNavigator;
        private readonly IServiceProvider _serviceProvider;
        private readonly IMapProjectManager _mapProjectManager;
        /// <summary>
        /// Both _abLine and _fieldCreator stay null until SetupForCurrentMap finds an AB line, and
        /// PushNavigatorWaypoints does nothing while either is null.
        /// </summary>
        private FieldABLine _abLine = null!;
        private FieldCreator _fieldCreator = null!;
        private GeoDistance _fieldDepth;
        /// <summary>
        /// Pattern dimensions are computed in SetupForCurrentMap from the map info and read by
        /// PushNavigatorWaypoints.
        /// </summary>
        private int _passCount;
        private int _rowsPerPass;
        private GeoDistance _rowWidth;
        private GeoDistance _turnDistance;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerpentineEmulatorNavigator"/> class.
        /// </summary>
        private SerpentineEmulatorNavigator(IServiceProvider serviceProvider)
        {
            _internalNavigator = new WaypointEmulatorNavigator();
            _serviceProvider = serviceProvider;
            _mapProjectManager = _serviceProvider.GetRequiredService<IMapProjectManager>();
            // Subscribing here means a map switch rebuilds the route for as long as this instance
            // lives; the handler passes a null position.
            _mapProjectManager.ActiveMapChanged += WhenActiveMapActiveMapChanged;
            // Goes through the clamping setter below, so the inner navigator starts at 1.0 and
            // raises SpeedChanged before any caller can have subscribed.
            Speed = 1.0;
        }

        /// <inheritdoc />
        public event EventHandler<ValueChangedEventArgs<double>>? HeadingChanged
        {
            // Handlers are attached to the inner navigator itself, so the sender they receive is
            // the WaypointEmulatorNavigator, not this object.
            add => _internalNavigator.HeadingChanged += value;
            remove => _internalNavigator.HeadingChanged -= value;
        }

        /// <inheritdoc />
        public event EventHandler<ValueChangedEventArgs<double>>? SpeedChanged
        {
            add => _internalNavigator.SpeedChanged += value;
            remove => _internalNavigator.SpeedChanged -= value;
        }

        /// <inheritdoc />
        public double Heading => _internalNavigator.Heading;

        /// <inheritdoc />
        public double Speed
        {
            get => _internalNavigator.Speed;
            // Negative values are clamped, e.g. -2.0 becomes 0, which keeps the inner navigator in
            // place because its step distance is interval times speed.
            set => _internalNavigator.Speed = value >= 0 ? value : 0;
        }

        /// <inheritdoc />
        public Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position)
        {
            // Refilling at one remaining waypoint rather than zero appends a new pattern behind
            // the last waypoint, so movement continues without a stop. If no AB line is set,
            // nothing is pushed and the inner navigator returns the position unchanged.
            if (_internalNavigator.Waypoints.Count <= 1)
            {
                PushNavigatorWaypoints(position);
            }

            return _internalNavigator.Update(interval, position);
        }

        private async void WhenActiveMapActiveMapChanged(object? sender, AsyncEventArgs e)
        {
            // Rebuilds the route through the event args' HandleAsync, passing null because the
            // event carries no current position.
            await e.HandleAsync(
                async () => await SetupForCurrentMap(null)
            );
        }

        /// <summary>
        /// Creates a new instance of the <see cref="SerpentineEmulatorNavigator"/> class.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="position">The current position of the emulator.</param>
        /// <returns></returns>
        public static async Task<SerpentineEmulatorNavigator> Create(IServiceProvider provider, GnssPosition position)
        {
            // The constructor is private, so the awaited setup runs through this factory before
            // the instance is returned.
            var emulator = new SerpentineEmulatorNavigator(provider);
            await emulator.SetupForCurrentMap(position);
            return emulator;
        }

        /// <summary>
        /// Resets the emulator until it is updated again.
        /// </summary>
        /// <param name="position">The position to reset with.</param>
        /// <returns></returns>
        public async Task Reset(GnssPosition position)
        {
            // SetupForCurrentMap clears the queue only once a map is loaded; this call empties it
            // even when no map is loaded.
            _internalNavigator.DequeueAll();
            await SetupForCurrentMap(position);
        }

        private static UnitValue NegateOffset(UnitValue offset)
        {
            // Converts to meters before negating, e.g. an offset of 50 cm becomes -0.5 m; the
            // result is always in meters.
            return new UnitValue(-offset.ConvertTo(Unit.Meter).ToDouble(), Unit.Meter);
        }

        private void PushNavigatorWaypoints(GnssPosition position)
        {
            if (_abLine == null || _fieldCreator == null)
            {
                return; //Need both a line and field spec to do anything with this navigator.
            }

            //We technically have full control over if we offset or not, but no good reason to not allow offsets to take
            //effect during the emulator too.
            var plugin = _serviceProvider.GetService<IGnssPlugin>()!;
            var gnssManager = plugin.Manager;
            // The GNSS manager's width and length offsets are used negated when each waypoint is
            // shifted below.
            var offsetCenter = NegateOffset(gnssManager.CenterWidthOffsetProperty.UnitValue);
            var offsetLength = NegateOffset(gnssManager.LengthOffsetProperty.UnitValue);

            var reverse = false;
            // Point A of the AB line, with its Y passed as the first constructor argument and X as
            // the second.
            var startPointA = new GnssPosition(_abLine.PointA.Y, _abLine.PointA.X);
            // The first start point is moved one turn distance along the top-to-bottom bearing. It
            // is then moved half a pass width (rows per pass times row width) along the
            // left-to-right bearing, so the first pass runs down the middle of its band; e.g. 4
            // rows of 0.75 m shift it 1.5 m.
            var startPoint2 = GeoMath.GetDestinationCoordinate(startPointA, _abLine.TopToBottomBearing, _turnDistance.Meters);
            startPoint2 = GeoMath.GetDestinationCoordinate(startPoint2, _abLine.LeftToRightBearing, (_rowsPerPass * _rowWidth.Meters) / 2);
            var passDirection = _abLine.LeftToRightBearing;
            var turningDirection = _abLine.BottomToTopBearing;

            var waypoints = new List<GnssPosition>();

            //Create the waypoints in serpentine
            for (var i = 0; i < _passCount; i++)
            {
                //Calculate the start and end positions for the pass
                var startPosition = GeoMath.GetDestinationCoordinate(startPoint2, passDirection, _rowWidth.Meters * _rowsPerPass * i);
                // Each pass is shifted i whole pass widths sideways and runs field depth plus two
                // turn distances along the bottom-to-top bearing, giving one turn distance of
                // run-out at each end.
                var endPosition = GeoMath.GetDestinationCoordinate(startPosition, turningDirection, _fieldDepth.Meters + _turnDistance.Meters * 2);

                //Use GNSS offsets to adjust the positions
                var bearing = (turningDirection + (reverse ? 180 : 0)) % 360;
                startPosition = GnssAttachment.ApplyOffset(startPosition, offsetCenter, offsetLength, default, bearing);
                endPosition = GnssAttachment.ApplyOffset(endPosition, offsetCenter, offsetLength, default, bearing);

                // Alternating the order gives the serpentine: with 3 passes the queue gets start0,
                // end0, end1, start1, start2, end2.
                if (!reverse)
                {
                    waypoints.Add(startPosition);
                    waypoints.Add(endPosition);
                }
                else
                {
                    waypoints.Add(endPosition);
                    waypoints.Add(startPosition);
                }

                reverse = !reverse;
            }

            //Add the waypoints to the navigator
            if (position != null)
            {
                foreach (var waypoint in waypoints)
                {
                    _internalNavigator.Waypoints.Enqueue(waypoint);
                }
            }
            else
            {
                foreach (var waypoint in waypoints)
                {
                    _internalNavigator.Waypoints.Enqueue(waypoint);
                }
            }
        }

        /// <summary>
        /// Reloads the first AB line only while a map is loaded. An exception leaves _abLine as it
        /// was, and an empty list sets it to null, which stops waypoint pushing.
        /// </summary>
        private async Task RefreshAbLine()
        {
            if (_mapProjectManager.MapAccess.IsLoaded)
            {
                try
                {
                    var fieldABLines = await _mapProjectManager.MapAccess.Storage.TryGetABLines();
                    _abLine = fieldABLines.FirstOrDefault()!;
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task SetupForCurrentMap(GnssPosition position)
        {
            if (!_mapProjectManager.MapAccess.IsLoaded)
            {
                return;
            }

            // The old route is cleared before the storage reads, so if no AB lines come back the
            // queue stays empty.
            _internalNavigator.DequeueAll();

            var abLines = await _mapProjectManager.MapAccess.Storage.TryGetABLines();

            if (abLines == null)
            {
                return;
            }

            var mapInfo = await _mapProjectManager.MapAccess.Storage.GetMapInfo();
            // Only the first AB line drives the pattern, although the full list is passed to
            // FieldCreator.
            _abLine = abLines.FirstOrDefault()!;

            if (_abLine != null)
            {
                var navigator = _serviceProvider.GetService<INavigator>()!;
                var gnssPlugin = _serviceProvider.GetService<IGnssPlugin>();
                // Field depth is (plot length + alley length / 1000) times the number of ranges
                // deep.
                _fieldDepth = new GeoDistance((mapInfo.PlotLength + (mapInfo.AlleyLength / 1000)) * mapInfo.MapSize.RangesDeep);
                _rowsPerPass = navigator.NumberOfObservers;
                // One pass covers as many rows as the navigator has observers; e.g. 10 rows wide
                // with 4 observers gives Ceiling(2.5) = 3 passes.
                _passCount = (int)Math.Ceiling((double)mapInfo.MapSize.RowsWide / _rowsPerPass);
                // Row width is plot width divided by 100, and the turn run-out is half a plot
                // length.
                _rowWidth = new GeoDistance(mapInfo.PlotWidth / 100);
                _turnDistance = new GeoDistance(mapInfo.PlotLength / 2);

                var mapSize = mapInfo.MapSize;
                var plotDimensions = await _mapProjectManager.MapAccess.Storage.GetPlotDimensions();
                // A missing GNSS plugin gives the default stacked plot info.
                _fieldCreator = new FieldCreator(mapSize, plotDimensions, gnssPlugin?.GetStackedPlotInfo() ?? default, abLines);

                // Pushes the pattern at once, so the queue is filled before the next Update.
                PushNavigatorWaypoints(position);
            }
        }
    }
}
