namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    ///     The BINARY 1 Message is a multipurpose message that is intended to support a great deal of rapidly updating
    ///     information
    ///     for position, velocity, and timing in an efficient binary format.
    ///     It is ideally suited for any application that demands maximum information in minimal time.
    /// </summary>
    public struct Binary1Message
    {
        /// <summary>
        ///     The age of the differential information used to calculate the current position solution.
        /// </summary>
        public byte AgeOfDifferential;

        /// <summary>
        ///     The number of satellites being used in the current position solution. This value does not reflect how many
        ///     satellites are being tracked.
        /// </summary>
        public byte NumberOfSatellites;

        /// <summary>
        ///     The GPS week number since midnight between January 5/6, 1980.
        /// </summary>
        public ushort GpsWeek;

        /// <summary>
        ///     The GPS time. This is the time elapsed since Sunday midnight of current week in seconds.
        /// </summary>
        public double GpsTimeOfWeek;

        /// <summary>
        ///     The estimated WGS84 latitude in degrees.
        /// </summary>
        public double Latitude;

        /// <summary>
        ///     The estimated WGS84 longitude in degrees.
        /// </summary>
        public double Longitude;

        /// <summary>
        ///     The estimated WGS84 height in meters, as computed from the
        ///     current position solution, using the current antenna
        ///     baseline measurement specified in ANT.
        /// </summary>
        public float Height;

        /// <summary>
        ///     Velocity in North direction, in meters per second.
        /// </summary>
        public float VelocityNorth;

        /// <summary>
        ///     Velocity in East direction, in meters per second.
        /// </summary>
        public float VelocityEast;

        /// <summary>
        ///     Velocity in vertical direction, in meters per second.
        /// </summary>
        public float VelocityUp;

        /// <summary>
        ///     The standard deviation of the pseudorange measurements used in the current position solution, in meters.
        /// </summary>
        public float StandardDeviationOfResiduals;

        /// <summary>
        ///     <para>Byte   Meaning</para>
        ///     <para>0      No solution</para>
        ///     <para>1      2D with no differential corrections</para>
        ///     <para>2      3D with no differential corrections</para>
        ///     <para>3      2D with differential corrections*</para>
        ///     <para>4      3D with differential corrections*</para>
        ///     <para>5      RTK float</para>
        ///     <para>6      RTK fixed</para>
        ///     <para>7      Manual Input</para>
        /// </summary>
        public ushort NavMode;

        /// <summary>
        ///     The age of the differential information used to calculate the current position solution.
        /// </summary>
        public ushort LongAgeOfDifferential;

        /// <summary>
        ///     Checksum
        /// </summary>
        public ushort CheckSum;
    }
}
