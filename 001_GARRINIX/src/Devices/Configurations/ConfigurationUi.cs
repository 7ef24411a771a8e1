using System;
using GARRINIX.Devices.Commands;

#nullable enable
namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Signature of the ConfigurationValueChanged event on IConfigurationUi.
    /// </summary>
    public delegate void ConfigurationValueChangedHandler(object sender,
        ConfigurationValueChangedEventArgs e);

    /// <summary>
    ///     Provides an interface for a party wishing to render the receiver configuration.
    /// </summary>
    public interface IConfigurationUi
    {
        /// <summary>
        ///     Occurs when a configuration value has changed.
        /// </summary>
        event ConfigurationValueChangedHandler ConfigurationValueChanged;

        /// <summary>
        ///     Tells the UI to create itself.
        /// </summary>
        void AddConfigurations();
    }

    /// <summary>
    ///     Provides an implementation of a <see cref="IConfigurationUi" />.
    /// </summary>
    public class ConfigurationUi : IConfigurationUi
    {
        /// <summary>
        /// Only the group is checked for null; the title is stored as given.
        /// </summary>
        public ConfigurationUi(string title, ConfigurationGroup configurationGroup)
        {
            PropertyPageTitle = title;
            // A null group is rejected here, so ConfigurationGroup is never null afterwards.
            ConfigurationGroup = configurationGroup ?? throw new ArgumentNullException(nameof(configurationGroup));
        }

        /// <summary>
        ///     Provides the group of configurations to be rendered.
        /// </summary>
        protected ConfigurationGroup ConfigurationGroup { get; }

        /// <summary>
        ///     Gets the title of the container for these configurations.
        /// </summary>
        public string PropertyPageTitle { get; }

        /// <summary>
        ///     Occurs when a configuration value is changed.
        /// </summary>
        public event ConfigurationValueChangedHandler? ConfigurationValueChanged;

        /// <summary>
        ///     Called to tell the UI that things need to be rendered.
        /// </summary>
        public virtual void AddConfigurations()
        {
        }

        /// <summary>
        ///     Tells the UI that a configuration value has been changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">the <see cref="ConfigurationValueChangedEventArgs" /></param>
        protected virtual void OnConfigurationValueChanged(object sender, ConfigurationValueChangedEventArgs e)
        {
            // Does nothing when there are no subscribers. The sender passed in is forwarded
            // unchanged, not replaced by this instance.
            ConfigurationValueChanged?.Invoke(sender, e);
        }
    }
}
