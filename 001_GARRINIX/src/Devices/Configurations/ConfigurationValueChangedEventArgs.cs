using System;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Defines event arguments when a configuration value has changed.
    /// </summary>
    public class ConfigurationValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets a boolean indicating that the configuration should be applied live.
        /// </summary>
        public bool ApplyChangeLive { get; }

        /// <summary>
        /// Gets the <see cref="ConfigurationParameter"/> instance that was changed.
        /// </summary>
        public ConfigurationParameter Parameter { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationValueChangedEventArgs"/> class.
        /// </summary>
        /// <param name="parameter">The parameter that was changed.</param>
        /// <param name="live">(Optional) Boolean specifying whether the change should be applied live.  The default is false.</param>
        public ConfigurationValueChangedEventArgs(ConfigurationParameter parameter, bool live = false)
        {
            // Stored as given, with no null check.
            Parameter = parameter;
            // False unless the caller passes true.
            ApplyChangeLive = live;
        }
    }
}
