/*
 * Defines the GNSS attachment, which joins the plot collector attachment and GNSS plugin
 * contracts. It exposes plot and alley geometry, antenna offsets, averaged update rate, speed and
 * clock offset, the distance tripper, and the trip action and origin settings. Several values come
 * as a double paired with an IDeviceProperty, such as AlleyLength with AlleyLengthProperty.
 * ApplyOffset turns a received position into an offset position for a given observer, and change
 * events report the parent, offset positions, trip action and trip origin.
 */
using System;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.ViewModels;
using SELVEREN.Common.Core.Units;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace ELBELIA.Gnss.Plugin
{
    public interface IGnssAttachment :
        IPlotCollectorAttachment,
        IGnssPlugin
    {
        AdditionalTripAction AdditionalTripAction { get; }

        double AlleyLength { get; set; }

        IDeviceProperty AlleyLengthProperty { get; }

        IPlotCollector AttachedParent { get; }

        double AverageClockOffset { get; }

        Speed AverageSpeed { get; }

        double AverageUpdateRate { get; }

        GnssCollectionType CollectionType { get; set; }

        IDistanceTripper DistanceTripper { get; }

        double LengthOffset { get; set; }

        IDeviceProperty LengthOffsetProperty { get; }

        /// <summary>
        /// Gets or sets the latitudinal offset of the antenna relative
        /// the toolbar. Left is negative, Right is positive.
        /// </summary>
        double OffsetLatitude { get; set; }

        IDeviceProperty OffsetLatitudeDatasource { get; }

        /// <summary>
        /// Gets or sets the longitude offset of the antenna relative
        /// the toolbar. Forward is positive, Rear is negative.
        /// </summary>
        double OffsetLongitude { get; set; }

        IDeviceProperty OffsetLongitudeDatasource { get; }

        double PlotLength { get; set; }

        IDeviceProperty PlotLengthProperty { get; }

        double PlotWidth { get; set; }

        /// <summary>
        /// Selects AntennaPosition or OffsetPosition. Changes surface through TripPositionChanged,
        /// whose arguments carry TripOrigin values.
        /// </summary>
        TripOrigin TripOrigin { get; set; }

        double UpdateRate { get; }

        /// <summary>
        /// Unlike LengthOffset, OffsetLatitude and OffsetLongitude, WidthOffset has no setter here.
        /// </summary>
        double WidthOffset { get; }

        IDeviceProperty WidthOffsetProperty { get; }

        /// <summary>
        /// The first overload also takes the previous position; both overloads default observer to
        /// 1.
        /// </summary>
        GnssPosition ApplyOffset(GnssPosition position, GnssPosition previousPosition, int observer = 1);

        GnssPosition ApplyOffset(GnssPosition currentPosition, int observer = 1);

        event EventHandler AttachedParentChanged;

        UnitValue GetObserverOffset(int observer);

        event EventHandler<GnssPositionReceivedEventArgs> OffsetPositionReceived;

        event EventHandler<DevicePropertyChangedEventArgs<AdditionalTripAction>> TripActionChanged;

        event EventHandler<DevicePropertyChangedEventArgs<TripOrigin>> TripPositionChanged;
    }
}
