namespace GARRINIX.Devices.Hemisphere
{
    using System;
    using System.ComponentModel;

    using GARRINIX.Devices.Configurations;
    using GARRINIX.Nmea;
    using GARRINIX.Properties;

    /// <summary>
    ///     Represents a NMEA talker type
    /// </summary>
    public class NmeaTalkerParameter : CheckboxConfigurationParameter
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="NmeaTalkerParameter" /> class.
        /// </summary>
        /// <param name="parent">
        ///     The parent.
        /// </param>
        /// <param name="value">
        ///     The value.
        /// </param>
        public NmeaTalkerParameter(ReceiverConfiguration parent, NmeaTalker value)
            : base(parent, null, false, "ON", "OFF")
        {
            // Only GP, GN and GL are accepted; any other talker throws, so new enum members must
            // be added here.
            Value = value;
            switch (Value)
            {
                case NmeaTalker.Gp:
                    DisplayName = Resources.GPS;
                    Description = Resources.GPTalkerDescription;
                    break;
                case NmeaTalker.Gn:
                    DisplayName = Resources.GNSS;
                    break;
                case NmeaTalker.Gl:
                    DisplayName = Resources.GLONASS;
                    Description = Resources.GLTalkerDescription;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        ///     Gets the value.
        /// </summary>
        /// <value>
        ///     The value.
        /// </value>
        public NmeaTalker Value { get; }
    }
}
