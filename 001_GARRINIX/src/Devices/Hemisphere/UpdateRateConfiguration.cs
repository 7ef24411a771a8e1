/*
 * Exposes the receiver's output rate as a pick list and applies a chosen rate to every message
 * output on the connected port. Refresh reads a fresh configuration, takes the highest rate among
 * qualifying ASC and BIN entries, limits the offered rates by the subscription maximum, and
 * selects the matching item. Save requires some output to be active, records the target rate, and
 * then re-sends each ASC or BIN entry on this port at the chosen rate. Before sending, the rate is
 * capped per message type and by the subscription maximum. Per-entry errors are logged and do not
 * stop the remaining entries.
 */
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    internal class UpdateRateConfiguration : ReceiverConfiguration
    {
        public UpdateRateConfiguration()
            : base(HemisphereConfigurations.UpdateRate)
        {
            DisplayName = Resources.UpdateRate;
            Description = Resources.UpdateRateDescription;

            this.Parameters.Add(new ReceiverUpdateRateParameter(this));
        }

        /// <summary>
        /// Refresh sets this from the subscription, and IsEligible uses it to hide faster rates.
        /// While it is null, no cap applies.
        /// </summary>
        public ReceiverUpdateRates? MaximumRate { get; set; }

        /// <summary>
        /// The per-message cap comes first, and a result of One or less returns without consulting
        /// the subscription. Otherwise the result is the lower of the subscription maximum and the
        /// message cap. Example: an RMC request for Twenty is capped to Ten; with a subscription
        /// maximum of Five, the method returns Five. The incoming updateRate only feeds the message
        /// cap, because it is overwritten by the subscription maximum.
        /// </summary>
        protected internal static ReceiverUpdateRates GetMaxAllowedRate(string commandId, IGnssReceiver receiver, ReceiverUpdateRates updateRate)
        {
            var maxMessageUpdateRate = GetMaximumAllowedMessageRate(commandId, updateRate);
            if (maxMessageUpdateRate <= ReceiverUpdateRates.One)
            {
                return maxMessageUpdateRate;
            }

            var hreceiver = (HemisphereReceiver)receiver;
            if (hreceiver.ActiveSubscription == null)
            {
                // When no subscription is cached, the same command object is sent and then stored
                // as ActiveSubscription, and its GetMaxUpdateRate is read right after.
                var kCommand = HemisphereCommands.JkCommand;
                receiver.SendCommand(kCommand, true);
                hreceiver.ActiveSubscription = kCommand;
            }

            updateRate = hreceiver.ActiveSubscription.GetMaxUpdateRate();
            if (updateRate < maxMessageUpdateRate)
            {
                return updateRate;
            }
            return maxMessageUpdateRate;
        }

        /// <summary>
        /// Only ASC and BIN entries are handled. Data[0] is the message id, Data[1] the current
        /// rate and, when present, Data[2] the port. An entry is treated as this port's when it has
        /// no port field, when the port matches, or when the port field is "THIS". Any exception
        /// from parsing or sending is logged, and processing continues with the next entry.
        /// </summary>
        private static void ChangeConfigurationUpdateRate(IGnssReceiver receiver, JshowCommand.JshowType type, JshowResponse response, string thisPort, ReceiverUpdateRates updateRate)
        {
            try
            {
                string commandId;
                bool isThisPort;
                if (type == (JshowCommand.JshowType.Asc) || type == (JshowCommand.JshowType.Bin))
                {
                    commandId = response.Data[0];
                    isThisPort = response.Data.Count <= 2 || thisPort == response.Data[2] || response.Data[2] == "THIS";
                }
                else
                {
                    return;
                }

                if (!isThisPort)
                {
                    return;
                }

                // The current rate is passed on so that SendCommand can skip entries that already
                // run at the requested rate.
                var existingUpdateRate = response.GetDouble(1);
                SendCommand(commandId, receiver, updateRate, existingUpdateRate, type);
            }
            catch (Exception ex)
            {
                receiver.Logger.ErrorFormatted("Failed to change update rate for {0}", response);
                receiver.Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Matching is done by substring. The listed ASC ids, and BIN ids containing any of the
        /// listed numbers, are capped at One; for example "BIN12" falls in this group because it
        /// contains "2". Ids containing RMC are capped at Ten, and all others pass unchanged. The
        /// caps only ever lower the requested rate.
        /// </summary>
        private static ReceiverUpdateRates GetMaximumAllowedMessageRate(string commandId, ReceiverUpdateRates updateRate)
        {
            if (commandId.Contains("ALM") ||
                commandId.Contains("DTM") ||
                commandId.Contains("GBS") ||
                commandId.Contains("GSA") ||
                commandId.Contains("GST") ||
                commandId.Contains("GSV") ||
                commandId.Contains("RRE") ||
                commandId.Contains("INTLT") ||
                commandId.Contains("GRS") ||
                (commandId.Contains("BIN") && (commandId.Contains("2") ||
                    commandId.Contains("35") ||
                    commandId.Contains("36") ||
                    commandId.Contains("62") ||
                    commandId.Contains("65") ||
                    commandId.Contains("69") ||
                    commandId.Contains("80") ||
                    commandId.Contains("89") ||
                    commandId.Contains("92") ||
                    commandId.Contains("94") ||
                    commandId.Contains("95") ||
                    commandId.Contains("98") ||
                    commandId.Contains("99") ||
                    commandId.Contains("100"))))
            {
                if (updateRate > ReceiverUpdateRates.One)
                {
                    return ReceiverUpdateRates.One;
                }
                return updateRate;
            }

            if (commandId.Contains("RMC"))
            {
                if (updateRate > ReceiverUpdateRates.Ten)
                {
                    updateRate = ReceiverUpdateRates.Ten;
                }
                return updateRate;
            }

            return updateRate;
        }

        /// <summary>
        /// An entry counts only if it is an ASC or BIN entry with exactly two data fields, which
        /// means it has no port field. It also needs a non-empty message that is either a BIN entry
        /// or an ASC message starting with "G" in any case. The result is the largest rate among
        /// those entries. Example: GPGGA at 10, GPGSV at 1 and BIN 1 at 1 give 10.
        /// </summary>
        private static double GetUpdateRateFromConfiguration(JshowCommand configuration)
        {
            var currentRate = 0D;

            var allConfigurations =
                configuration.Response
                    .Where(item => item.Key == JshowCommand.JshowType.Asc || item.Key == JshowCommand.JshowType.Bin)
                    .SelectMany(item => item.Value, (item, response) => new { item, response })
                    .Where(a => a.response.Data.Count == 2)
                    .Select(a => new { cf = a, message = a.response.Data[0] })
                    .Where(a => !string.IsNullOrEmpty(a.message) && (a.message.ToUpperInvariant().StartsWith("G") ||
                        a.cf.item.Key == JshowCommand.JshowType.Bin))
                    .Select(a => a.cf.response.GetDouble(1));

            // Adding 0 to the sequence keeps Max from throwing on an empty sequence. As a result,
            // the result is 0 when nothing qualifies and is never negative.
            currentRate = allConfigurations.Concat(new[] { currentRate }).Max();
            return currentRate;
        }

        /// <summary>
        /// Nothing is sent when the existing rate, converted with ToUpdateRate, already equals the
        /// request. Otherwise the rate is capped, and a BIN id is parsed as an integer to select
        /// the binary message type. A non-numeric id throws here, and the caller logs it.
        /// </summary>
        private static void SendCommand(string commandId, IGnssReceiver receiver, ReceiverUpdateRates updateRate, double existingUpdateRate, JshowCommand.JshowType type)
        {
            if (updateRate != existingUpdateRate.ToUpdateRate())
            {
                // The "BIN" prefix lets BIN entries match the BIN group in
                // GetMaximumAllowedMessageRate.
                updateRate = GetMaxAllowedRate(type == JshowCommand.JshowType.Bin ? "BIN" + commandId : commandId, receiver, updateRate);

                ReceiverCommand command;
                if (type == JshowCommand.JshowType.Bin)
                {
                    var commandType = (HemisphereBinaryMessages)Convert.ToInt32(commandId);

                    command = new JBinCommand(commandType, updateRate);
                }
                else
                {
                    command = new JascCommand(commandId, updateRate);
                }
                receiver.Logger.Debug("Changing update rate");
                receiver.SendCommand(command, true);
            }
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hreceiver = (HemisphereReceiver)receiver;

            var currentRate = 0D;

            // When the configuration cannot be read, an error is logged and the previous selection
            // and MaximumRate are kept.
            var configuration = hreceiver.InvalidateConfiguration();
            if (configuration != null)
            {
                currentRate = GetUpdateRateFromConfiguration(configuration);
            }
            else
            {
                receiver.Logger.Error("Failed to refresh update rate");
                return;
            }

            var param = (ReceiverUpdateRateParameter)Parameters.First();

            // MaximumRate only changes when a subscription exists. The items-changed notification
            // is raised only when the maximum is below Ten, so the list is rebuilt through
            // IsEligible.
            if (hreceiver.ActiveSubscription != null)
            {
                var subscriptionMax = hreceiver.ActiveSubscription.GetMaxUpdateRate();
                MaximumRate = subscriptionMax;
                if (subscriptionMax < ReceiverUpdateRates.Ten)
                {
                    param.RaiseAvailableItemsChanged();
                }
            }


            // A rate of 0 means no qualifying output. That, or any rate above 20, clears the
            // selection.
            if (currentRate <= 0 || currentRate > 20)
            {
                param.SelectedItem = null;
                return;
            }

            // Items are checked in AvailableItems order and the first match wins. TargetUpdateRate
            // is written on each pass, so it ends as the matched item's rate, or as the last
            // item's rate if nothing matched. Example: 1.5 selects Two, and 12 selects Ten.
            foreach (var availableItem in param.AvailableItems)
            {
                var updateRate = (ReceiverUpdateRates)availableItem.Item;
                hreceiver.TargetUpdateRate = updateRate;
                switch (updateRate)
                {
                    case ReceiverUpdateRates.Zero:
                        if (currentRate <= 0)
                        {
                            param.SelectedItem = availableItem;
                            return;
                        }
                        break;
                    case ReceiverUpdateRates.One:
                        if (currentRate <= 1 && currentRate > 0)
                        {
                            param.SelectedItem = availableItem;
                            return;
                        }
                        break;
                    case ReceiverUpdateRates.Two:
                        if (currentRate <= 2 && currentRate > 1)
                        {
                            param.SelectedItem = availableItem;
                            return;
                        }
                        break;
                    case ReceiverUpdateRates.Five:
                        if (currentRate <= 5 && currentRate > 2)
                        {
                            param.SelectedItem = availableItem;
                            return;
                        }
                        break;
                    case ReceiverUpdateRates.Ten:
                        if (currentRate >= 10)
                        {
                            param.SelectedItem = availableItem;
                            return;
                        }
                        break;
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hreceiver = (HemisphereReceiver)receiver;
            var param = (ReceiverUpdateRateParameter)Parameters.First();
            // With nothing selected, a warning is logged and nothing is sent.
            if (param.SelectedItem == null)
            {
                receiver.Logger.Warn("No update rate selected to save");
                return;
            }

            var currentRate = 0D;

            var configuration = hreceiver.InvalidateConfiguration();
            if (configuration != null && configuration.Response != null)
            {
                currentRate = GetUpdateRateFromConfiguration(configuration);
            }

            // This is also reached when the configuration or its response could not be read,
            // because currentRate then stays 0.
            if (currentRate <= 0)
            {
                throw new ConfigurationWarningException(Resources.UpdateConfigurationWarning, Resources.NoLoggingEnabled);
            }

            var updateRate = (ReceiverUpdateRates)param.SelectedItem.Item;
            // TargetUpdateRate is recorded before the ActiveConfiguration check, so it is kept
            // even when no command is sent.
            hreceiver.TargetUpdateRate = updateRate;

            // When no usable configuration is cached, the method returns without sending commands
            // or logging.
            if (hreceiver.ActiveConfiguration == null || hreceiver.ActiveConfiguration.Expired)
            {
                return;
            }

            var allConfigurations = hreceiver.ActiveConfiguration.Response;

            // The connected port's name is used to decide which entries
            // ChangeConfigurationUpdateRate treats as this port's.
            var thisPort = JshowCommandExtensions.GetThisPortName(allConfigurations);

            foreach (var item in allConfigurations)
            {
                if (item.Key == JshowCommand.JshowType.Asc || item.Key == JshowCommand.JshowType.Bin)
                {
                    foreach (var response in item.Value)
                    {
                        ChangeConfigurationUpdateRate(receiver, item.Key, response, thisPort, updateRate);
                    }
                }
            }
        }

        /// <summary>
        /// Holds its parent configuration so that IsEligible can read the MaximumRate set by
        /// Refresh.
        /// </summary>
        internal class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
        {
            private readonly UpdateRateConfiguration _updateRateConfig;

            public ReceiverUpdateRateParameter(UpdateRateConfiguration parent)
                : base(parent)
            {
                this._updateRateConfig = parent;
            }

            /// <summary>
            /// Every enum value has a display text, including those IsEligible excludes. Any value
            /// not listed throws.
            /// </summary>
            protected override string GetDisplayValue(ReceiverUpdateRates type)
            {
                switch (type)
                {
                    case ReceiverUpdateRates.Zero:
                        return Resources.Off;
                    case ReceiverUpdateRates.One:
                        return Resources.Rate1Hz;
                    case ReceiverUpdateRates.Two:
                        return Resources.Rate2Hz;
                    case ReceiverUpdateRates.Four:
                        return Resources.Rate4Hz;
                    case ReceiverUpdateRates.Five:
                        return Resources.Rate5Hz;
                    case ReceiverUpdateRates.Ten:
                        return Resources.Rate10Hz;
                    case ReceiverUpdateRates.Twenty:
                        return Resources.Rate20Hz;
                    case ReceiverUpdateRates.FiveSeconds:
                        return Resources.Rate5Sec;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }

            /// <summary>
            /// Rates above MaximumRate are excluded first. Of the rest, only One, Two, Five and Ten
            /// are eligible, while Zero, Four, Twenty and FiveSeconds are not. Example: with
            /// MaximumRate Five, the eligible items are One, Two and Five.
            /// </summary>
            protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
            {
                if (_updateRateConfig.MaximumRate != null)
                {
                    if (enumValue > _updateRateConfig.MaximumRate.Value)
                    {
                        return false;
                    }
                }

                switch (enumValue)
                {
                    case ReceiverUpdateRates.One:
                    case ReceiverUpdateRates.Two:
                    case ReceiverUpdateRates.Five:
                    case ReceiverUpdateRates.Ten:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
