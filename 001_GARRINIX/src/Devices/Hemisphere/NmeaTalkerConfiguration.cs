namespace GARRINIX.Devices.Hemisphere
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using GARRINIX.Devices.Configurations;
    using GARRINIX.Nmea;
    using GARRINIX.Properties;

    /// <summary>
    /// Both properties below assume a GP parameter and a GL or GLN parameter exist; First throws
    /// otherwise.
    /// </summary>
    public class NmeaTalkerConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="NmeaTalkerConfiguration" /> class.
        /// </summary>
        public NmeaTalkerConfiguration()
            : base(HemisphereConfigurations.NmeaTalker)
        {
            // id 9 is the jmode configuration of the constellations.
            // this allows the responses to affect the configuration
            DisplayName = Resources.ActiveGNSSConstellations;
            Description = Resources.ActiveConstellationsDescription;
            var values = Enum.GetValues(typeof(NmeaTalker)).Cast<NmeaTalker>();
            foreach (var value in values)
            {
                // GN has no checkbox of its own; GLONASS output is shown through the GL parameter.
                if (value == NmeaTalker.Gn)
                {
                    continue;
                }

                // this is quite confusing, and the JMODE Setting itself is also confusing
                Parameters.Add(new NmeaTalkerParameter(this, value));
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is glonass enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is glonass enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsGlonassEnabled
        {
            get
            {
                return Parameters.OfType<NmeaTalkerParameter>().First(p => p.Value == NmeaTalker.Gl).IsChecked;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is GPS enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is GPS enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsGpsEnabled
        {
            get
            {
                return Parameters.OfType<NmeaTalkerParameter>().First(p => p.Value == NmeaTalker.Gp).IsChecked;
            }
        }

        public void OnPersistData(ISettingStore settingStorage)
        {
        }

        public void OnRefresh(ISettingStore settingStore)
        {
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;
            // Fetches a fresh JSHOW configuration; null means the receiver gave no reply.
            var command = hemisphere.InvalidateConfiguration();
            if (command == null)
            {
                receiver.Logger.Warn("Failed to refresh nmea talker configuration because jshow command did not reply");
                // no command? then you cant refresh this config
                return;
            }

            var enableGlonass = false;
            // Without subscription info GLONASS is assumed possible, so the option stays
            // available.
            if (hemisphere.ActiveSubscription != null)
            {
                var subscriptions = hemisphere.ActiveSubscription.GetFeatureSubscriptions();
                if (subscriptions.HasFlag(SubscriptionFeatures.Glonass))
                {
                    // Device has a glonass subscription, lets display that feature as a configuration
                    enableGlonass = true;
                }
            }
            else
            {
                // lets guess its enabled if missing, since that is the worst case scenario.
                receiver.Logger.Warn("Could not determine active subscription info, showing GLONASS option anyway");
                enableGlonass = true;
            }

            if (!enableGlonass)
            {
                // Without a GLONASS subscription the option is cleared and locked; it may be
                // unlocked again below if GLONASS output is found.
                var glonassStrings = Parameters.OfType<NmeaTalkerParameter>().FirstOrDefault(p => p.Value == NmeaTalker.Gl);
                if (glonassStrings != null)
                {
                    glonassStrings.IsChecked = false;
                    glonassStrings.IsEditable = false;
                }
            }

            // Without ASC entries no sentence is output at all, so both constellations show as
            // off.
            if (!command.Response.ContainsKey(JshowCommand.JshowType.Asc))
            {
                // if there is no data with JASC keys, there is no GNSS configured at all.
                foreach (var item in Parameters.OfType<NmeaTalkerParameter>())
                {
                    // we would actually never know if there was glonass for sure in this case, but for now we do assume gnss type output.
                    item.IsChecked = false;
                }

                return;
            }

            var ascItems = command.Response[JshowCommand.JshowType.Asc];
            var isGpsConfigured = false;
            var isGlonassConfigured = false;
            var thisCablePort = string.Empty;
            if (command.Response.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                // this wont change most likely, but right now we are at least sure we are parsing at the correct port.
                thisCablePort = command.Response[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            foreach (var item in ascItems)
            {
                // Skips entries with no fields, since the talker is read from field zero.
                if (item.Data.Count <= 0)
                {
                    continue;
                }

                // we know by known stream messages which constellations that are being output.
                // GL messages are also disabled as active stream properties when disabled via jmode
                // GPS messages are also disabled when we disable it via jmode, so we dont have any entries of it, only GL.
                var talker = item.Data[0];
                // An entry with no port field is treated as belonging to this port.
                var isThisPort = item.Data.Count <= 2 || item.Data[2] == thisCablePort;
                if (!isThisPort)
                {
                    // when another port is looking for a message, we do not want to use that configuration due to mixed tokens configured for another port.
                    // in essance, this port might not have any of these types of messages configured or mixed tokens.
                    continue;
                }

                // Matches text anywhere in the name, so "GP" is found in any GP-prefixed sentence
                // and GN counts as GLONASS.
                if (talker.Contains("GP"))
                {
                    var setting = Parameters.OfType<NmeaTalkerParameter>().First(c => c.Value == NmeaTalker.Gp);
                    setting.IsChecked = true;
                    isGpsConfigured = true;
                }
                else if (talker.Contains("GN") || talker.Contains("GL"))
                {
                    isGlonassConfigured = true;
                    var setting = Parameters.OfType<NmeaTalkerParameter>().First(c => c.Value == NmeaTalker.Gl);
                    setting.IsChecked = true;
                }

                if (isGpsConfigured && isGlonassConfigured)
                {
                    // we dont want to continue parsing the list if we already know the state of both talkers
                    break;
                }
            }

            // Parameters are only set to true in the loop, so the false state must be applied
            // after it.
            if (!isGpsConfigured)
            {
                // there was no GP configured message, so we must have deactivated it for all ports
                var parameter = Parameters.OfType<NmeaTalkerParameter>().First(c => c.Value == NmeaTalker.Gp);
                parameter.IsChecked = false;
            }

            if (!isGlonassConfigured)
            {
                // there was no GLmessage configured message, so we must have deactivated it
                var parameter = Parameters.OfType<NmeaTalkerParameter>().First(c => c.Value == NmeaTalker.Gl);
                parameter.IsChecked = false;
            }
            else
            {
                // there are glonass messages enabled, but subscription indicates its disabled
                if (!enableGlonass)
                {
                    var glonassStrings = Parameters.OfType<NmeaTalkerParameter>().FirstOrDefault(p => p.Value == NmeaTalker.Gl);
                    receiver.Logger.Warn("Subscription states there is no Glonass, but there are Glonass messages enabled");
                    // Unlocking lets the user turn off GLONASS output that the subscription does
                    // not cover.
                    if (glonassStrings != null)
                    {
                        // we dont have to overwrite it here, we just need to alert the user about a subscriptioncompatible applied IsEditable
                        // which is needed to disable the talker if the user choose to.
                        glonassStrings.IsEditable = true;
                    }
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            // Sentences are saved first, through configuration id 1, which reads this
            // configuration's GPS and GLONASS flags.
            var sentencesConfig = receiver.GetConfiguration(HemisphereConfigurations.NmeaStrings);
            sentencesConfig.Save(receiver);

            // if we store that glonass should be false, and it is not editable (e.g. not in subscription)
            // we need to send jmode commands to actually update this setting in the receiver.
            // jasc will look more consistent when we store with SaveConfiguration.
            if (IsGlonassEnabled)
            {
                var item = Parameters.OfType<NmeaTalkerParameter>().FirstOrDefault(p => p.Value == NmeaTalker.Gl);
                // First or default can return null here only if no GL or GLN parameter exists,
                // which the constructor prevents for GL.
                if (item.IsEditable)
                {
                    // these commands disables glonass, but keep the original state of the receiver if this were to be a /PERMANENT = YES
                    // thoise limitations has been addressed on the trimble receivers, but lets not assume the Hemisphere have done the same yet.
                    // - consider a reboot between these commands as risky, and in-between state might be on a GPS mode, but transition between modes
                    // potentially might keep that state - causing a trimble specific type of issue.
                    var glonassCommand = new JModeCommand(JMode.GloOff).AsDisabled();
                    // Both JMODE commands are sent in this order, GloOff before GpsOnly, each
                    // waiting for its reply.
                    receiver.SendCommand(glonassCommand, true);
                    glonassCommand = new JModeCommand(JMode.GpsOnly).AsDisabled();
                    receiver.SendCommand(glonassCommand, true);
                }
                else
                {
                    receiver.Logger.Error("Glonass talker should not be enabled when the parameter is not editable");
                }
            }

            // no need to configure GPS here, due to its distinct nmea strings.
        }
    }
}
