using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Ublox;
using Microsoft.Extensions.Logging.Abstractions;
using Receivers;
using SELVEREN.Common.Core.Units;
using Xunit;

namespace Embedded.Tests.Garrinix
{
    public class UbloxReceiverTests
    {
        [Fact]
        public void DetectedReceiverSavesAndReadsBackRateNavigationEngineAndSbas()
        {
            // Detection builds the receiver through ReceiverServices, using its logger
            // constructor.
            using var host = new GnssReceiverHost(new GnssTestDoubles.ReceiverServices(), NullLogger.Instance);
            host.RegisterReceiver<UbloxReceiver>();
            // true leaves the provider enabled so the receiver stays connected for the saves
            // below.
            var receiver = Assert.IsType<UbloxReceiver>(host.DetectReceiverType(NewReceiver(), true));
            Assert.Same(receiver, host.Current);
            receiver.OnPreviewSave();

            var rate = receiver.GetConfiguration(UbloxConfigurationKeys.UpdateRate);
            var ratePick = (PickListConfigurationParameter)rate.Parameters.Single();
            // Refresh reads the receiver's current value, so the default 1 Hz is seen before the
            // change.
            rate.Refresh(receiver);
            Assert.Equal(ReceiverUpdateRates.One, ratePick.SelectedItem.Item);
            // Items are matched by the value they carry, not by reference.
            ratePick.SelectedItem = ratePick.AvailableItems.Single(i => ReceiverUpdateRates.Five.Equals(i.Item));
            rate.Save(receiver);

            var environment = receiver.GetConfiguration(UbloxConfigurationKeys.Environment);
            var platform = (UbloxPlatformPickList)environment.Parameters.Single();
            environment.Refresh(receiver);
            Assert.Equal(UbloxPlatform.Portable, platform.SelectedItem.Item);
            platform.Select(UbloxPlatform.Pedestrian);
            environment.Save(receiver);

            // The static hold goes in a NAV5 message of its own, whose mask leaves the platform just saved alone.
            var hold = (StaticHoldThresholdConfiguration)receiver.GetConfiguration(UbloxConfigurationKeys.StaticHoldThreshold);
            Assert.True(hold.StaticHoldThresholdParameter.Validate("9", UnitSystem.Metric));
            hold.StaticHoldThresholdParameter.Value = "9";
            hold.StaticHoldDistanceParameter.Value = 25;
            hold.Save(receiver);

            var sbas = receiver.GetConfiguration(UbloxConfigurationKeys.Sbas);
            var sbasPick = (PickListConfigurationParameter)sbas.Parameters.Single();
            sbas.Refresh(receiver);
            Assert.Equal(SBAS.Auto, sbasPick.SelectedItem.Item);
            sbasPick.SelectedItem = sbasPick.AvailableItems.Single(i => SBAS.EGNOS.Equals(i.Item));
            sbas.Save(receiver);
            // Each configuration has already been saved to the receiver; this stores the
            // receiver's own settings as well.
            receiver.Save(new MemorySettingStore());

            // Clearing the values means the refresh below can only restore them from the receiver.
            hold.StaticHoldThresholdParameter.Value = null;
            hold.StaticHoldDistanceParameter.Value = 0;
            // Everything is refreshed after all the saves, so each value must have survived the
            // saves that came after it.
            foreach (var configuration in new[] { rate, environment, hold, sbas }) configuration.Refresh(receiver);
            Assert.Equal(ReceiverUpdateRates.Five, ratePick.SelectedItem.Item);
            Assert.Equal(UbloxPlatform.Pedestrian, platform.SelectedItem.Item);
            Assert.Equal("9", hold.StaticHoldThresholdParameter.Value);
            Assert.Equal(25, hold.StaticHoldDistanceParameter.Value);
            Assert.Equal(SBAS.EGNOS, sbasPick.SelectedItem.Item);
        }

        [Fact]
        public void SentenceTheFirmwareRefusesFailsTheSave()
        {
            using var host = new GnssReceiverHost(new GnssTestDoubles.ReceiverServices(), NullLogger.Instance);
            host.RegisterReceiver<UbloxReceiver>();
            // The firmware here lacks GNS, so asking for it is refused.
            var provider = NewReceiver().WithoutNmeaMessage((byte)UbloxNmeaMessages.Gns);
            var receiver = (UbloxReceiver)host.DetectReceiverType(provider, true);

            var sentences = receiver.GetConfiguration(UbloxConfigurationKeys.NmeaMessages);
            sentences.Refresh(receiver);
            Sentence(sentences, UbloxNmeaMessages.Zda).IsChecked = true;
            Sentence(sentences, UbloxNmeaMessages.Gns).IsChecked = true;
            // A refused sentence surfaces as a warning exception from Save.
            Assert.Throws<ConfigurationWarningException>(() => sentences.Save(receiver));

            // Sentences are set in id order, so ZDA was set before GNS was refused.
            Sentence(sentences, UbloxNmeaMessages.Zda).IsChecked = false;
            // The refresh reads ZDA back from the receiver, so a checked box shows it was set
            // despite the throw.
            sentences.Refresh(receiver);
            Assert.True(Sentence(sentences, UbloxNmeaMessages.Zda).IsChecked);
        }

        /// <summary>
        /// A new provider on each call, so the tests share no receiver state.
        /// </summary>
        private static UbloxDataProvider NewReceiver() =>
            new UbloxDataProvider("ROM CORE 3.01 (107888)", "00080000", "FWVER=SPG 3.01", "PROTVER=18.00", "MOD=NEO-M8N-0");

        private static CheckboxConfigurationParameter Sentence(ReceiverConfiguration sentences, UbloxNmeaMessages message) =>
            sentences.Parameters.OfType<CheckboxConfigurationParameter>()
                .Single(p => p.DisplayName == message.ToString().ToUpperInvariant());
    }
}
