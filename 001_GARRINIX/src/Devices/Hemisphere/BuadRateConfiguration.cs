/*
 * Shows and sets the baud rate of the port this connection uses on a Hemisphere receiver, through
 * a single BaudRateParameter pick list. Refresh and Save both read the current rate from the
 * receiver's cached JSHOW configuration, and re-query it once when it is missing or expired. Save
 * sends a change only when the selected rate differs from that reading.
 */
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    internal class BuadRateConfiguration : ReceiverConfiguration
    {
        public BuadRateConfiguration()
            : base(HemisphereConfigurations.BaudRate)
        {
            DisplayName = Resources.BaudRate;

            Parameters.Add(new BaudRateParameter(this));
        }

        /// <summary>
        /// Returns Unspecified if the configuration is still missing or expired after one re-query.
        /// Otherwise it looks up this port's name in the JSHOW response and reads that port's baud
        /// rate.
        /// </summary>
        private static BaudRate GetCurrentRate(HemisphereReceiver hemisphere)
        {
            if (hemisphere.ActiveConfiguration == null || hemisphere.ActiveConfiguration.Expired)
            {
                hemisphere.InvalidateConfiguration();
                if (hemisphere.ActiveConfiguration == null || hemisphere.ActiveConfiguration.Expired)
                {
                    return BaudRate.Unspecified;
                }
            }

            var configuration = hemisphere.ActiveConfiguration.Response;
            var thisPortName = configuration.GetThisPortName();
            return JshowCommand.GetBaudRate(configuration, thisPortName);
        }

        /// <summary>
        ///     Refreshes the <see cref="ReceiverConfiguration" /> from the <paramref name="receiver" />
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;
            if (hemisphere.ActiveConfiguration == null || hemisphere.ActiveConfiguration.Expired)
            {
                hemisphere.InvalidateConfiguration();
            }

            if (hemisphere.ActiveConfiguration == null || hemisphere.ActiveConfiguration.Expired)
            {
                receiver.Logger.Error("Failed to refresh baud rate");
                return;
            }

            var currentRate = GetCurrentRate(hemisphere);
            var parameter = (BaudRateParameter) Parameters.First();
            // If no item matches, the previous selection stays. This happens, for example, when
            // the rate is Unspecified or is a rate that BaudRateParameter filters out, such as
            // B4800.
            foreach (var pickListItem in parameter.AvailableItems)
            {
                if ((BaudRate) pickListItem.Item == currentRate)
                {
                    parameter.SelectedItem = pickListItem;
                    break;
                }
            }
        }

        /// <summary>
        ///     Saves the <see cref="ReceiverConfiguration" /> to the <paramref name="receiver" />
        /// </summary>
        public override void Save(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;
            // When the rate cannot be read it comes back as Unspecified, so any selected rate
            // other than Unspecified is sent.
            var currentRate = GetCurrentRate(hemisphere);
            var parameter = (BaudRateParameter) Parameters.First();
            if (parameter.SelectedItem == null)
            {
                return;
            }

            var rate = (BaudRate) parameter.SelectedItem.Item;
            if (currentRate != rate)
            {
                hemisphere.UpdateBaudRate(rate);
            }
            else
            {
                receiver.Logger.DebugFormatted("The baud rate is already set at {0}", currentRate);
            }
        }
    }
}
