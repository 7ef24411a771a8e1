using System;
using GARRINIX.Positioning;
using System.Threading.Tasks;

#nullable enable
namespace GARRINIX.Devices
{
    /// <summary>
    ///     Provides a standard pattern for exposing GNSS functionality.
    /// </summary>
    public interface IGnssDevice
    {
        /// <summary>
        ///     Gets the current status of global positioning.
        /// </summary>
        FixQuality FixQuality { get; }

        /// <summary>
        ///     Gets the current receiver fix type.
        /// </summary>
        FixType FixType { get; }

        /// <summary>
        ///     Gets a boolean indicating whether the receiver is currently enabled.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        ///     Gets a <see cref="GnssPosition" /> instance indicating the current position of the receiver.
        /// </summary>
        GnssPosition Position { get; }

        /// <summary>
        ///     Gets the <see cref="GnssSatelliteInfo" /> instance indicating the GPS satellite constellation information.
        /// </summary>
        GnssSatelliteInfo? SatelliteInfo { get; }

        /// <summary>
        ///     Gets a <see cref="GnssPositionStatus" /> indicating the status of global positioning.
        ///     <remarks>This property is overriden by the <see cref="FixQuality" /> when global positioning is disabled.</remarks>
        /// </summary>
        GnssPositionStatus Status { get; }

        /// <summary>
        ///     Disables communication with the receiver.
        /// </summary>
        void Disable();

        /// <summary>
        /// Task-returning counterpart of Disable.
        /// </summary>
        Task DisableAsync();

        /// <summary>
        ///     Enables communication with the receiver.
        /// </summary>
        void Enable();

        /// <summary>
        /// Task-returning counterpart of Enable.
        /// </summary>
        Task EnableAsync();

        /// <summary>
        /// Uses the same argument type as IGnssDataProvider.Error.
        /// </summary>
        event EventHandler<GnssDeviceErrorEventArgs> Error;

        /// <summary>
        ///     Occurs when the receiver provides a new fix quality status.
        /// </summary>
        event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged;

        /// <summary>
        ///     Occurs when the receiver provides a new position.
        /// </summary>
        event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;

        /// <summary>
        ///     Occurs when a new global position status is provided.
        /// </summary>
        event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged;

        /// <summary>
        ///     Occurs when a new satellite transmission is received.
        /// </summary>
        event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived;
    }
}
