namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    ///     The control command allows configuring the receiver's operating mode.
    /// </summary>
    public enum JMode
    {
        // The receiver is configured to operate as a GPS base receiver by default.
        // The receiver can operate as a base receiver at the start of the survey,
        // before roving between points, and configured to move to stationary mode when it is stopped.
        Base,
        // Enables the receiver to automatically switch to fixed constellation mode
        // once the receiver determines it is stopped and sufficient satellites have been acquired.
        FixLoc,
        // Compensates for long term data-link drop-outs.
        // When enabled, the receiver is less dependent on real-time data and uses knowledge of previous rates-of-change to approximate corrections.
        // It also utilises some internal models.
        // Note: that J mode does not apply when the receiver is in SBAS ('R') mode
        Forest,
        // If enabled the receiver will use GPS and GLONASS satellites in position and velocity computations.
        GloFix,
        // GPS satellites are used for position and velocity computations.
        // This mode is useful when the reference station does not produce valid GLONASS differential corrections.
        GpsOnly,
        // Force the receiver to use GPS L1 derived corrections in all position and velocity computations.
        // This mode is useful when the reference station does not produce valid GPS L2 differential corrections.
        L1Only,
        // Force the receiver to use designated SVs in all the position and velocity computations.
        // This mode is useful when static survey is to be done or when only dual frequency SVs must be used.
        Mixed,
        // This mode is primarily used to benchmark the receiver. When enabled,
        // the receiver will accept current DGPS corrections, but will ignore the corrections in the actual position calculation.
        NullNmea,
        // The SBAS position mode is a specialized mode for applications that are restricted to using SBAS corrections or those receivers that are designed for SBAS corrected positions.
        // If for some reason the SBAS corrected data becomes unavailable, the receiver will revert to the uncorrected GPS(or GPS / GLONASS) fix mode.
        SbasNoRtk,
        // Operating in SBAS rover mode is similar to operating in remote
        // rover  (because the RTCA corrections are applied). However,
        // the SBAS information is also being used to increase the accuracy of the position.
        SbasR,
        // Reduces short spikes in position, especially in horizontal plug-ins
        SureTrack,
        // Tells the receiver to operate under stable environment.
        // When enabled, the receiver does not require a survey-in period and immediately establishes its position.
        TimeKeep,
        // GPS L1 & L2 differential techniques provide very high accuracy in open areas but cannot be used when there are obstructions,
        // such as in tunnels and long bridges.
        Tunnel,
        // When enabled, the GLONASS constellation is not tracked.
        GloOff
    }
}
