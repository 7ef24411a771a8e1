/*
 * Exposes a receiver's configuration group, its container and its count. GetConfiguration looks up
 * one configuration by integer key and may return null.
 */
#nullable enable
namespace GARRINIX.Devices.Configurations
{
    public interface IConfigurationManager
    {
        ConfigurationGroup Configurations { get; }
        ConfigurationContainer Container { get; }

        int TotalConfigurations { get; }

        ReceiverConfiguration? GetConfiguration(int key);
    }
}
