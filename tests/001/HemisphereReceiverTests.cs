using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Ntrip;
using Microsoft.Extensions.Logging.Abstractions;
using Receivers;
using SELVEREN.Common;
using Xunit;

namespace Embedded.Tests.Garrinix
{
    /// <summary>
    /// These tests drive a HemisphereReceiver that GnssReceiverHost detects from a
    /// HemisphereDataProvider with scripted outputs, and they check what each configuration saves
    /// and reads back.
    /// </summary>
    public class HemisphereReceiverTests
    {
        [Fact]
        public void DetectedReceiverSavesAndReadsBackEnvironmentRateAndSentences()
        {
            // The second GPGGA output on PORTB does not add a second GGA checkbox: the list read
            // back holds GGA only once.
            var provider = NewReceiver()
                .WithOutput("GPGGA", 1).WithOutput("GPVTG", 1).WithOutput("GPGSA", 1)
                .WithOutput("GPGGA", 1, "PORTB");
            using var host = new GnssReceiverHost(new Services(), NullLogger.Instance);
            host.RegisterReceiver<HemisphereReceiver>();

            var receiver = Assert.IsType<HemisphereReceiver>(host.DetectReceiverType(provider, true));
            Assert.Same(receiver, host.Current);
            receiver.OnPreviewSave();

            var environment = receiver.GetConfiguration(HemisphereConfigurations.Environment);
            var environmentPick = (EnvironmentPickList)environment.Parameters.Single();
            environment.Refresh(receiver);
            Assert.Equal(ReceiverEnvironment.Custom, environmentPick.SelectedItem.Item);
            environmentPick.Select(ReceiverEnvironment.OpenSky);
            environment.Save(receiver);
            environment.Refresh(receiver);
            Assert.Equal(ReceiverEnvironment.OpenSky, environmentPick.SelectedItem.Item);

            var rate = receiver.GetConfiguration(HemisphereConfigurations.UpdateRate);
            var ratePick = (PickListConfigurationParameter)rate.Parameters.Single();
            rate.Refresh(receiver);
            // Every output in the provider runs at 1, so the rate reads back as One.
            Assert.Equal(ReceiverUpdateRates.One, ratePick.SelectedItem.Item);
            ratePick.SelectedItem = ratePick.AvailableItems.Single(i => ReceiverUpdateRates.Five.Equals(i.Item));
            rate.Save(receiver);
            rate.Refresh(receiver);
            Assert.Equal(ReceiverUpdateRates.Five, ratePick.SelectedItem.Item);

            var sentences = receiver.GetConfiguration(HemisphereConfigurations.NmeaStrings);
            sentences.Refresh(receiver);
            // Checked sorts the names, so these comparisons do not depend on the order of the
            // parameters.
            Assert.Equal(new[] { "GGA", "GSA", "VTG" }, Checked(sentences));
            Sentence(sentences, "VTG").IsChecked = false;
            Sentence(sentences, "RMC").IsChecked = true;
            sentences.Save(receiver);
            // The rate, environment and sentence choices saved above must survive Save to a
            // setting store, because the refresh below still reads RMC on.
            receiver.Save(new MemoryStore());
            sentences.Refresh(receiver);
            Assert.Equal(new[] { "GGA", "GSA", "RMC" }, Checked(sentences));

            // RMC came on at the chosen rate, so the rate read back is still 5 Hz.
            rate.Refresh(receiver);
            Assert.Equal(ReceiverUpdateRates.Five, ratePick.SelectedItem.Item);
        }

        [Fact]
        public void UpdateRateCannotBeSavedWhenNoSentenceIsOutput()
        {
            var provider = NewReceiver().WithOutput("GPGGA", 1);
            using var host = new GnssReceiverHost(new Services(), NullLogger.Instance);
            host.RegisterReceiver<HemisphereReceiver>();
            var receiver = (HemisphereReceiver)host.DetectReceiverType(provider, true);

            var sentences = receiver.GetConfiguration(HemisphereConfigurations.NmeaStrings);
            sentences.Refresh(receiver);
            Sentence(sentences, "GGA").IsChecked = false;
            sentences.Save(receiver);

            var rate = receiver.GetConfiguration(HemisphereConfigurations.UpdateRate);
            var ratePick = (PickListConfigurationParameter)rate.Parameters.Single();
            rate.Refresh(receiver);
            // With no sentence output there is no rate to read, and saving any rate throws
            // ConfigurationWarningException.
            Assert.Null(ratePick.SelectedItem);
            ratePick.SelectedItem = ratePick.AvailableItems.First();
            Assert.Throws<ConfigurationWarningException>(() => rate.Save(receiver));
        }

        [Fact]
        public void BinaryMessagesAndBaudRateAreReadBackAfterOtherSaves()
        {
            using var host = new GnssReceiverHost(new Services(), NullLogger.Instance);
            host.RegisterReceiver<HemisphereReceiver>();
            var receiver = (HemisphereReceiver)host.DetectReceiverType(NewReceiver().WithOutput("GPGGA", 1), true);
            var reconfigured = 0;
            receiver.BaudRateChanged += (_, _) => reconfigured++;
            var binary = receiver.GetConfiguration(HemisphereConfigurations.BinaryMessages);
            var baud = receiver.GetConfiguration(HemisphereConfigurations.BaudRate);

            Sentence(binary, "Bin1").IsChecked = true;
            binary.Save(receiver);
            // Turning on the binary message changes the baud rate read back to 19200.
            baud.Refresh(receiver);
            Assert.Equal(BaudRate.B19200, ((PickListConfigurationParameter)baud.Parameters.Single()).SelectedItem?.Item);
            binary.Refresh(receiver);
            Assert.Equal(new[] { "Bin1" }, Checked(binary));
            binary.Save(receiver);
            baud.Save(receiver);
            // Saving the binary messages and the baud rate again keeps the port as it is, so
            // BaudRateChanged never fires.
            Assert.Equal(0, reconfigured);
        }

        private static HemisphereDataProvider NewReceiver() =>
            new HemisphereDataProvider("DF4r", "SBAS", "2099123165", "0")
                .WithModes(5, "AUTO", "GLOFIX", "MIXED", "SBASR");

        private static CheckboxConfigurationParameter Sentence(ReceiverConfiguration sentences, string name) =>
            sentences.Parameters.OfType<CheckboxConfigurationParameter>().Single(p => p.DisplayName == name);

        private static string[] Checked(ReceiverConfiguration sentences) =>
            sentences.Parameters.OfType<CheckboxConfigurationParameter>().Where(p => p.IsChecked)
                .Select(p => p.DisplayName).OrderBy(n => n).ToArray();

        /// <summary>A new receiver for each request, as the host's container hands them out.</summary>
        private sealed class Services : IAppServiceProvider
        {
            public object Get(Type type) => type == typeof(HemisphereReceiver)
                ? new HemisphereReceiver(NullLogger.Instance, new SocketProvider())
                : Activator.CreateInstance(type, NullLogger.Instance);
        }

        /// <summary>
        /// An absent setting gives null or default. The generic Get casts, so reading a value as a
        /// type other than the one saved throws InvalidCastException.
        /// </summary>
        private sealed class MemoryStore : ISettingStore
        {
            private readonly Dictionary<string, object> _values = new();

            public string Get(string setting) => _values.TryGetValue(setting, out var v) ? v?.ToString() : null;

            public T Get<T>(string setting) => _values.TryGetValue(setting, out var v) ? (T)v : default;

            public void Save(string setting, string value) => _values[setting] = value;

            public void Save(string setting, object value) => _values[setting] = value;
        }
    }
}
