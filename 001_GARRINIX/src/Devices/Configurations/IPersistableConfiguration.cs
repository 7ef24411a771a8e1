#nullable enable
namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     Provides an interface for a <see cref="ReceiverConfiguration" /> to support persistence
    ///     of its configuration when it is modified from its original state.
    /// </summary>
    public interface IPersistableConfiguration
    {
        /// <summary>
        ///     Called when a setting needs to be persisted.
        /// </summary>
        /// <param name="settingStorage">The current setting storage established by the calling program.</param>
        void OnPersistData(ISettingStore settingStorage);

        /// <summary>
        ///     Called when a configuration should update itself based upon the underlying configuration information.
        /// </summary>
        /// <param name="settingStore">The current setting storage established by the calling program.</param>
        void OnRefresh(ISettingStore settingStore);
    }
}
