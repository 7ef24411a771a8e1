namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    ///     Provides constants for the default configuration group's keys.
    /// </summary>
    public static class HemisphereConfigurationGroups
    {
        /// <summary>
        ///     Advanced settings for the <see cref="HemisphereReceiver" />.
        /// </summary>
        public const int Advanced = 2;

        /// <summary>
        /// -1 lies outside the range of configuration keys.
        /// </summary>
        public const int MainGroup = -1;

        /// <summary>
        ///     Nmea settings for the <see cref="HemisphereReceiver" />.
        /// </summary>
        public const int NmeaGroup = HemisphereConfigurations.NmeaStrings;
    }
}
