/*
 * Presents the Hemisphere binary messages as ON/OFF checkboxes and keeps them in step with the
 * receiver. The constructor builds one HemisphereBinaryMessageParameter for each enum member
 * except Handler, Bin66 and Bin76. Refresh and Save both re-query the receiver's JSHOW
 * configuration through InvalidateConfiguration and pass the result to GetEnabledSentences, which
 * lists the messages the receiver reports as running on this port. Refresh copies that list into
 * the checkboxes. Save turns on every checked message, and sends a zero-rate command only for
 * unchecked messages that the list shows as running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    internal class BinaryMessagesConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Holds every member of HemisphereBinaryMessages, including the members skipped for
        /// checkboxes; GetEnabledSentences pairs reply message numbers against it.
        /// </summary>
        private readonly IEnumerable<HemisphereBinaryMessages> _values;

        public BinaryMessagesConfiguration() : base(HemisphereConfigurations.BinaryMessages)
        {
            DisplayName = Resources.BinaryMessages;
            Description = Resources.BinaryMessagesDescription;
            _values = Enum.GetValues(typeof(HemisphereBinaryMessages)).Cast<HemisphereBinaryMessages>();
            // Handler, Bin66 and Bin76 get no checkbox, so GetEnabledSentences never reports them
            // as enabled and Save never changes them.
            foreach (var sentence in _values)
            {
                if (sentence == HemisphereBinaryMessages.Handler)
                {
                    continue;
                }

                if (sentence == HemisphereBinaryMessages.Bin66)
                {
                    continue;
                }

                if (sentence == HemisphereBinaryMessages.Bin76)
                {
                    continue;
                }

                var parameter = new HemisphereBinaryMessageParameter(this, sentence);
                Parameters.Add(parameter);
            }
        }

        /// <summary>
        ///     Refreshes the <see cref="ReceiverConfiguration" /> from the <paramref name="receiver" />
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            var gpsReceiver = (HemisphereReceiver) receiver;
            var enabledMessages = GetEnabledSentences(
                gpsReceiver.InvalidateConfiguration());
            foreach (var messages in Parameters.OfType<HemisphereBinaryMessageParameter>())
            {
                // A message with no enabled entry is unchecked, so after this loop the checkboxes
                // match the reply exactly.
                messages.IsChecked = enabledMessages.Contains(messages.Value);
            }
        }

        /// <summary>
        ///     Saves the <see cref="ReceiverConfiguration" /> to the <paramref name="receiver" />
        /// </summary>
        public override void Save(IGnssReceiver receiver)
        {
            var gpsReceiver = (HemisphereReceiver) receiver;
            var enabledMessages = GetEnabledSentences(
                gpsReceiver.InvalidateConfiguration());
            foreach (var messages in Parameters.OfType<HemisphereBinaryMessageParameter>())
            {
                var command = new JBinCommand(messages.Value, gpsReceiver.TargetUpdateRate);
                if (messages.IsChecked)
                {
                    // This writes to the receiver itself, so a Zero target becomes One for this
                    // message and for every later checked message in the loop.
                    if (gpsReceiver.TargetUpdateRate == ReceiverUpdateRates.Zero)
                    {
                        gpsReceiver.TargetUpdateRate = ReceiverUpdateRates.One;
                    }

                    // The rate actually sent comes from GetMaxAllowedRate, called with the command
                    // id, the receiver and the target rate; it replaces the rate passed to the
                    // constructor.
                    command.AtRate(
                        UpdateRateConfiguration.GetMaxAllowedRate(
                            command.CommandId, receiver, gpsReceiver.TargetUpdateRate));

                    receiver.Logger.InfoFormatted(
                        "Enabling {0} at {1}", messages.Value, gpsReceiver.TargetUpdateRate);

                    receiver.SendCommand(command);
                }
                else if (enabledMessages.Contains(messages.Value))
                {
                    // Only messages the receiver currently reports as running get a disable
                    // command; unchecked messages that are already idle send nothing.
                    receiver.Logger.DebugFormatted("Disabling {0}", messages.Value);
                    command.AtRate(ReceiverUpdateRates.Zero);
                    receiver.SendCommand(command);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when JSHOW gave no response. Several Bin replies for one message
        /// add duplicate entries, which only feed Contains checks.
        /// </summary>
        private List<HemisphereBinaryMessages> GetEnabledSentences(JshowCommand configCommand)
        {
            var initalConfig = configCommand.Response;
            if (initalConfig == null)
            {
                return new List<HemisphereBinaryMessages>();
            }

            var enabledSentences = new List<HemisphereBinaryMessages>();
            var thisPort = string.Empty;
            if (initalConfig.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                // The first field of the first ThisPort reply names the port this connection uses.
                // A Bin reply that carries a third field counts only if that field equals this
                // name.
                var data = initalConfig[JshowCommand.JshowType.ThisPort].First().Data;
                thisPort = data[0];
            }

            foreach (var entry in initalConfig)
            {
                switch (entry.Key)
                {
                    case JshowCommand.JshowType.Bin:
                        // Each Bin reply needs at least a message number and a rate, and the rate
                        // must be above zero. For example, a reply with fields '1' and '0.5' has
                        // no port field, so it counts for this port; it yields the member whose
                        // integer value is 1, provided that member has a checkbox. The first field
                        // goes through Convert.ToInt32, so a non-numeric field throws
                        // FormatException.
                        var binEnabled = entry.Value
                            .Where(reply => reply.Data.Count >= 2)
                            .Select(reply => new
                            {
                                reply,
                                updateRate = reply.GetDouble(1)
                            })
                            .Select(a => new
                            {
                                a,
                                isThisPort = a.reply.Data.Count <= 2
                                             || a.reply.Data[2] == thisPort
                            })
                            .Where(a => a.a.updateRate > 0 && a.isThisPort)
                            .Select(a => a.a.reply.Data[0])
                            .SelectMany(message => _values, (message, sentence) => new {message, sentence})
                            .Where(a => Convert.ToInt32(a.message) == (int) a.sentence)
                            .Select(a => Parameters.OfType<HemisphereBinaryMessageParameter>()
                                .FirstOrDefault(p => p.Value == a.sentence))
                            .Where(parameter => parameter != null)
                            .Select(parameter => parameter.Value);

                        enabledSentences.AddRange(binEnabled);
                        break;
                }
            }

            return enabledSentences;
        }
    }
}
