using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.ViewModels;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Disposable, so the owner must dispose it to release whatever it holds.
    /// </summary>
    public interface IFieldObserver : IDisposable
    {
        DeviceProperty ABProjectedBottomLeftLatitudeProperty { get; }

        DeviceProperty ABProjectedBottomLeftLongitudeProperty { get; }

        /// <summary>
        /// Gets the adjusted position which has been adjusted
        /// by the <see cref="IDistanceTripper"/> positional offsets.
        /// </summary>
        GnssPosition AdjustedPosition { get; }

        /// <summary>
        /// Gets the <see cref="SpatialPlot"/> that the GPS is
        /// currently over for navigation.
        /// </summary>
        SpatialPlot CurrentPlot { get; }

        /// <summary>
        /// Gets the <see cref="GeoDistance"/> from the last
        /// trip to the next point that will trigger a trip.
        /// </summary>
        GeoDistance DistanceToTrip { get; }

        /// <summary>
        /// When <see cref="IGnssAttachment.AdditionalTripAction"/> is
        /// <see cref="AdditionalTripAction.RemoteEnter"/> this value
        /// specifies the offset from the trip time to use for the
        /// field entering event.
        /// </summary>
        TimeSpan EntryEventOffset { get; set; }

        /// <summary>
        /// Separate from CurrentPlot, which is the plot the GPS is currently over.
        /// </summary>
        SpatialPlot EstimatedPlotPosition { get; }

        /// <summary>
        /// When <see cref="IGnssAttachment.AdditionalTripAction"/> is
        /// <see cref="AdditionalTripAction.RemoteEnter"/> this value
        /// specifies the offset from the trip time to use for the
        /// field exiting event.
        /// </summary>
        TimeSpan ExitEventOffset { get; set; }

        /// <summary>
        /// Gets the <see cref="FieldCreator"/> responsible 
        /// for logging regions that are disconnected from
        /// RTLS.
        /// </summary>
        FieldCreator FieldCreator { get; }

        /// <summary>
        /// Gets the most recent position that entered the field.
        /// </summary>
        GnssPosition FieldEntry { get; }

        /// <summary>
        /// Gets the estimated position that was entered
        /// </summary>
        GnssPosition InterpolatedPosition { get; }

        /// <summary>
        /// True if the field observer is enabled and is using the
        /// offsets in its behavior.
        /// </summary>
        bool IsUsingOffsets { get; }

        /// <summary>
        /// Gets the error from the last trip.
        /// This represents the error of the
        /// perpendicular line in the direction of travel
        /// relative to the direction of travel.
        /// </summary>
        double LastTripError { get; }

        /// <summary>
        /// LastTripPointChanged is raised with the new point.
        /// </summary>
        GnssPosition LastTripPoint { get; }

        /// <summary>
        /// Gets the <see cref="FieldABLine"/> for the observer.
        /// </summary>
        FieldABLine LocalAbLine { get; }

        /// <summary>
        /// Gets the allowable error for the width of the plot.
        /// Used when generated perpendicular lines for trip detection.
        /// </summary>
        [Obsolete]
        double MarginOfError { get; }

        /// <summary>
        /// Gets the <see cref="PlotDimension"/> for the observer.
        /// </summary>
        PlotDimension PlotDimensions { get; }

        /// <summary>
        /// Map project manager used by the observer.
        /// </summary>
        IMapProjectManager MapProject { get; }

        bool TripTrackingEnabled { get; set; }

        /// <summary>
        /// Fires when the observers propagated position is changed.
        /// </summary>
        [Obsolete]
        event EventHandler<FieldLocationEventArgs> AdjustPositionChanged;

        /// <summary>
        /// Fires when the tracker has detected a tracked position entering
        /// the tracked field.
        /// </summary>
        event EventHandler<FieldLocationEventArgs> FieldEntered;

        /// <summary>
        /// Fires when the tracker has detected a tracked position exiting
        /// the tracked field.
        /// </summary>
        event EventHandler<FieldLocationEventArgs> FieldExited;

        /// <summary>
        /// Returns the last field region.
        /// </summary>
        FieldRegion GetLastRegion();

        event EventHandler<GnssPosition> LastTripPointChanged;

        /// <summary>
        /// Lock and Unlock are declared as a pair. Callers that lock should unlock on every path.
        /// </summary>
        void Lock();

        /// <summary>
        /// Fires when the tracker has detected a tracked position
        /// entering a plot.
        /// </summary>
        event EventHandler<PlotEventArgs> PlotEntered;

        /// <summary>
        /// Fires when the tracker has detected a tracked unit exiting
        /// a plot.
        /// </summary>
        event EventHandler<PlotEventArgs> PlotExited;

        /// <summary>
        /// Raised with the received position.
        /// </summary>
        event EventHandler<GnssPositionReceivedEventArgs> PositionReceived;

        event EventHandler<AdditionalOffsetEventArgs> PreviewApplyForwardOffset;

        event EventHandler<AdditionalOffsetEventArgs> PreviewApplyLeftOffset;

        /// <summary>
        /// Must be matched by UnregisterDependencyProperties with the same attachment when the
        /// observer is detached.
        /// </summary>
        void RegisterDependencyProperties(GnssAttachment attachment);

        event EventHandler<TripEventArgs> Trip;

        event EventHandler TripTrackingChanged;

        void Unlock();

        void UnregisterDependencyProperties(GnssAttachment attachment);

        /// <summary>
        /// Asynchronous. Await it before relying on LocalAbLine reflecting the new lines.
        /// </summary>
        Task UpdateAbLines(FieldABLine[] abLines);
    }
}
