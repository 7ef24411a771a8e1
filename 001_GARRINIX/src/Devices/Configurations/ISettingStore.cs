#nullable enable
namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     Provides a simplified interface for setting persistence.
    /// </summary>
    public interface ISettingStore
    {
        string? Get(string setting);
        T Get<T>(string setting);
        /// <summary>
        /// The string overload takes precedence over the object overload when the argument is a
        /// string. Null values are allowed.
        /// </summary>
        void Save(string setting, string? value);
        void Save(string setting, object? value);
    }
}
