namespace GARRINIX.Devices.Hemisphere
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using GARRINIX.Devices.Commands;
    using GARRINIX.Devices.Configurations;
    using GARRINIX.Nmea;
    using GARRINIX.Properties;

    /// <summary>
    ///     Configuration for changing status of NMEA messages
    /// </summary>
    internal class NmeaStringsConfiguration : ReceiverConfiguration
    {
        /// <summary>
        ///     The values
        /// </summary>
        private readonly IEnumerable<HemisphereNmeaSentences> _values;

        /// <summary>
        /// Id 1 is the key NmeaTalkerConfiguration.Save uses to look this configuration up, so it
        /// must stay in step with that call.
        /// </summary>
        public NmeaStringsConfiguration()
            : base(HemisphereConfigurations.NmeaStrings)
        {
            DisplayName = Resources.NMEASentences;
            Description = Resources.NMEASentencesDescription;
            // Every enum member becomes one checkbox parameter, so adding a sentence to
            // HemisphereNmeaSentences adds it to the UI and to every Save pass.
            _values = Enum.GetValues(typeof(HemisphereNmeaSentences)).Cast<HemisphereNmeaSentences>();
            foreach (var value in _values)
            {
                Parameters.Add(new HemisphereNmeaSentenceParameter(this, value));
            }
        }

        /// <summary>
        ///     Enables the string.
        /// </summary>
        /// <param name="hemisphere">The hemisphere.</param>
        /// <param name="command">The command.</param>
        /// <param name="item">The item.</param>
        private static void EnableString(HemisphereReceiver hemisphere, JascCommand command, HemisphereNmeaSentenceParameter item)
        {
            // A sentence cannot be enabled at zero rate, so a zero target is raised to one before
            // the rate is capped; this also changes the receiver's target for later calls.
            if (hemisphere.TargetUpdateRate == ReceiverUpdateRates.Zero)
            {
                hemisphere.TargetUpdateRate = ReceiverUpdateRates.One;
            }

            // The requested rate is clamped to what this command id allows on this receiver, so
            // the rate sent may be lower than TargetUpdateRate.
            command.AtRate(UpdateRateConfiguration.GetMaxAllowedRate(command.CommandId, hemisphere, hemisphere.TargetUpdateRate));
            hemisphere.Logger.InfoFormatted("Enabling {0} at {1}", item.Message, hemisphere.TargetUpdateRate);
            hemisphere.SendCommand(command);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;
            // Only asks the receiver again when there is no cached configuration or it has
            // expired; the cache is then read a second time because the request may still have
            // failed.
            if (hemisphere.ActiveConfiguration == null || hemisphere.ActiveConfiguration.Expired)
            {
                hemisphere.InvalidateConfiguration();
            }

            // Without a configuration the sentence states are unknown, so the whole group is
            // disabled instead of showing stale checkboxes.
            if (hemisphere.ActiveConfiguration == null)
            {
                IsEnabled = false;
                return;
            }

            IsEnabled = true;
            var responseCache = hemisphere.ActiveConfiguration.Response;
            var activeSentences = GetEnabledSentences(responseCache);
            foreach (var item in Parameters.OfType<HemisphereNmeaSentenceParameter>())
            {
                // Each checkbox reflects only sentences active on this port at a nonzero rate.
                item.IsChecked = activeSentences.Contains(item);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;
            var activeSentences = new List<HemisphereNmeaSentenceParameter>();
            // An expired configuration is treated as having nothing enabled, so no disable
            // commands are sent from stale data.
            if (hemisphere.ActiveConfiguration != null && !hemisphere.ActiveConfiguration.Expired)
            {
                activeSentences = GetEnabledSentences(hemisphere.ActiveConfiguration.Response);
            }

            // Id 9 is the constellation configuration; the cast fails if that id is registered to
            // another type.
            var constellationConfig = (NmeaTalkerConfiguration)receiver.GetConfiguration(HemisphereConfigurations.NmeaTalker);
            foreach (var item in Parameters.OfType<HemisphereNmeaSentenceParameter>())
            {
                // Each sentence is handled twice, once with the GLONASS-side talker and once with
                // GP, so both variants end up on or off.
                var glonassMessage = new JascCommand(GetGlonassTalker(item.Message), item.Message.ToString().ToUpperInvariant());
                InvalidateString(glonassMessage, hemisphere, item, activeSentences, constellationConfig.IsGlonassEnabled);
                var gpsMessage = new JascCommand("GP", item.Message.ToString().ToUpperInvariant());
                var enabled = constellationConfig.IsGpsEnabled;
                // With no constellation selected, a checked sentence still forces the GP variant
                // on so the user's choice is not lost.
                if (item.IsChecked && !constellationConfig.IsGpsEnabled && !constellationConfig.IsGlonassEnabled)
                {
                    // auto enable GPS if we want to change active strings but have no constellations enabled
                    // will in fact trigger an invalidation of the constellation list, making it visible for the user.
                    enabled = true;
                }

                InvalidateString(gpsMessage, hemisphere, item, activeSentences, enabled);
            }
        }

        /// <summary>
        /// Same filtering as GetEnabledSentences, but returns the raw sentence names with their
        /// talker prefix so mixed talkers can be matched by text.
        /// </summary>
        protected List<string> GetEnabledSentencesWithTalker(IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> configurationData)
        {
            var result = new List<string>();
            var thisCablePort = string.Empty;
            // Without a ThisPort entry the port stays empty, so only replies with two or fewer
            // fields count as this port.
            if (configurationData.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                // this wont change most likely, but right now we are at least sure we are parsing at the correct port.
                thisCablePort = configurationData[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            foreach (var response in configurationData)
            {
                var type = response.Key;
                switch (type)
                {
                    case JshowCommand.JshowType.Asc:
                        // A reply counts when its rate field is above zero and it has no port
                        // field or its port matches this one; a name like "GNGGA" is kept if it
                        // contains any known sentence name.
                        result.AddRange(response.Value.Where(reply => reply.Data.Count >= 2)
                                               .Select(reply => new { reply, updateRate = reply.GetDouble(1) })
                                               .Select(a => new { a, isThisPort = a.reply.Data.Count <= 2 || a.reply.Data[2] == thisCablePort })
                                               .Where(a => a.a.updateRate > 0 && a.isThisPort)
                                               .Select(a => a.a.reply.Data[0])
                                               .SelectMany(message => _values, (message, sentence) => new { message, sentence })
                                               .Where(a => a.message.ToUpperInvariant().Contains(a.sentence.ToString().ToUpperInvariant()))
                                               .Select(a => a.message));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        ///     Gets the enabled sentences.
        /// </summary>
        /// <param name="configurationData">The configuration data.</param>
        /// <returns>Parameters that are enabled</returns>
        private List<HemisphereNmeaSentenceParameter> GetEnabledSentences(IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> configurationData)
        {
            var result = new List<HemisphereNmeaSentenceParameter>();
            var thisCablePort = string.Empty;
            if (configurationData.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                // this wont change most likely, but right now we are at least sure we are parsing at the correct port.
                thisCablePort = configurationData[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            foreach (var response in configurationData)
            {
                var type = response.Key;
                switch (type)
                {
                    case JshowCommand.JshowType.Asc:
                        // Each active name is wrapped as "$name," so NmeaString.GetMessage can
                        // strip the talker; for example "GPGGA" matches Gga only by exact
                        // case-insensitive name.
                        result.AddRange(response.Value.Where(reply => reply.Data.Count >= 2)
                                               .Select(reply => new { reply, updateRate = reply.GetDouble(1) })
                                               .Select(a => new { a, isThisPort = a.reply.Data.Count <= 2 || a.reply.Data[2] == thisCablePort })
                                               .Where(a => a.a.updateRate > 0 && a.isThisPort)
                                               .Select(a => a.a.reply.Data[0])
                                               .Select(activeString => NmeaString.GetMessage("$" + activeString + ","))
                                               .SelectMany(message => _values, (message, sentence) => new { message, sentence })
                                               .Where(a => a.message.ToUpperInvariant() == a.sentence.ToString().ToUpperInvariant())
                                               .Select(a => Parameters.OfType<HemisphereNmeaSentenceParameter>().FirstOrDefault(p => p.Message == a.sentence)));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        ///     Gets the glonass talker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The glonass talker if the message requires it</returns>
        private string GetGlonassTalker(HemisphereNmeaSentences message)
        {
            // These four sentences use the combined GN talker when GLONASS is on; all others use
            // GL.
            switch (message)
            {
                case HemisphereNmeaSentences.Rmc:
                case HemisphereNmeaSentences.Gga:
                case HemisphereNmeaSentences.Vtg:
                case HemisphereNmeaSentences.Gsa:
                    return "GN";
                default:
                    return "GL";
            }
        }

        /// <summary>
        ///     Invalidates the string.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="hemisphere">The hemisphere.</param>
        /// <param name="item">The item.</param>
        /// <param name="activeSentences">The active sentences.</param>
        private void InvalidateString(JascCommand command, HemisphereReceiver hemisphere, HemisphereNmeaSentenceParameter item, ICollection<HemisphereNmeaSentenceParameter> activeSentences, bool isEnabled)
        {
            // Enabling needs both the checkbox and the constellation; otherwise the sentence is
            // only turned off if it was active on this port.
            if (item.IsChecked && isEnabled)
            {
                EnableString(hemisphere, command, item);
            }
            else if (activeSentences.Contains(item))
            {
                // only disable a message at 0 Hz if we had it in our config, and it is enabled for this port
                // we do not want to accidently disable string that other ports.
                if (!command.CommandId.Contains("GP"))
                {
                    // GP strings will always trigger a disable command
                    // glonass talkers can potentially be added
                    // we do not want to mess around with mixed tokens, if the active strings include them.
                    var activeStrings = GetEnabledSentencesWithTalker(hemisphere.ActiveConfiguration.Response);
                    var glonassActive = activeStrings.Any(sentence => command.CommandId.Contains(sentence));
                    if (!glonassActive)
                    {
                        return;
                    }
                }

                hemisphere.Logger.DebugFormatted("Disabling {0}", item.Message);
                // Rate zero is what turns a sentence off on the receiver.
                command.AtRate(ReceiverUpdateRates.Zero);
                hemisphere.SendCommand(command);
            }
        }
    }
}
