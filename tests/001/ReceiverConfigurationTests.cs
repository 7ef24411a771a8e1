// Receiver configurations held in a container, saved to and loaded from a setting store.
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Embedded.Tests.Garrinix.GnssTestDoubles;

namespace Embedded.Tests.Garrinix;

public class ReceiverConfigurationTests
{
    private const int NtripGroup = 7;

    [Fact]
    public void Persistable_configurations_are_saved_and_loaded_back()
    {
        var (container, ntrip, mountPoints) = NewNtripContainer();
        // The mount point list starts disabled while the caster settings are still empty.
        Assert.False(mountPoints.IsEnabled);
        ntrip.CasterParameter.Value = "127.0.0.1";
        ntrip.PortParameter.Value = "2101";
        ntrip.UsernameParameter.Value = "user";
        ntrip.PasswordParameter.Value = "secret";
        ntrip.SendGgaParamater.IsChecked = true;
        ((StringConfigurationParameter)mountPoints.Parameters[1]).Value = "MOUNT1";
        // The store lives in memory, so the second container can only get these values through
        // what Save wrote.
        var store = new MemorySettingStore();

        container.Save(store);

        // A second, separate container, so nothing can carry over through shared objects.
        var (loadedContainer, loaded, loadedMountPoints) = NewNtripContainer();
        // Single() also checks that both configurations landed in the one registered group.
        foreach (var configuration in loadedContainer.Configurations.Children.Single().Configurations)
        {
            ((IPersistableConfiguration)configuration).OnRefresh(store);
        }

        // The port was saved as the text "2101" and is read back as the number 2101.
        Assert.Equal(("127.0.0.1", 2101, "user", "secret", true),
            (loaded.CasterParameter.Value, loaded.Port, loaded.UsernameParameter.Value, loaded.PasswordParameter.Value,
                loaded.SendGgaParamater.IsChecked));
        Assert.Equal(new byte[] { 127, 0, 0, 1 }, loaded.HostAddress);
        Assert.True(loaded.IsValid);
        Assert.Equal("MOUNT1", loadedMountPoints.SelectedMountPoint);
        // The mount point list follows the caster settings once they are valid.
        Assert.True(loadedMountPoints.IsEnabled);
    }

    [Fact]
    public void Registering_a_configuration_again_moves_it_to_the_new_group()
    {
        var container = new ConfigurationContainer(NullLogger.Instance);
        container.RegisterConfigurationGroup(1, "First");
        container.RegisterConfigurationGroup(2, "Second");
        container.Register(new NtripConfiguration(null), 1);

        var replacement = new NtripConfiguration(null);
        container.Register(replacement, 2);

        // Registering under an existing key replaces the entry, so the count stays at 1.
        Assert.Equal(1, container.TotalConfigurations);
        Assert.Same(replacement, container.GetConfiguration(NtripConfiguration.NtripConfigurationKey));
        var groups = container.Configurations.Children;
        Assert.Empty(groups.Single(g => g.GroupKey == 1).Configurations);
        Assert.Same(replacement, Assert.Single(groups.Single(g => g.GroupKey == 2).Configurations));
    }

    private static (ConfigurationContainer, NtripConfiguration, NtripMountPointsConfig) NewNtripContainer()
    {
        var container = new ConfigurationContainer(NullLogger.Instance);
        container.RegisterConfigurationGroup(NtripGroup, "NTRIP");
        var ntrip = new NtripConfiguration(null);
        // The mount point configuration is built on the NTRIP one, so it can follow that
        // configuration's caster settings.
        var mountPoints = new NtripMountPointsConfig(ntrip, null);
        container.Register(ntrip, NtripGroup);
        container.Register(mountPoints, NtripGroup);
        return (container, ntrip, mountPoints);
    }
}
