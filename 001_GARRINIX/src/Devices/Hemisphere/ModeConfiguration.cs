/*
 * Offers seven JMode values as checkable parameters, one JModeParameter each. Refresh checks the
 * modes the receiver reports as enabled. Save compares each checkbox with those reported modes. It
 * sends a JModeCommand to enable, or its AsDisabled form to disable, only where the two differ.
 */
using System;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using System.Linq;
using SELVEREN.Common.Logging;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    internal class ModeConfiguration : ReceiverConfiguration
    {
        public ModeConfiguration()
            : base(HemisphereConfigurations.Mode)
        {
            DisplayName = Resources.ReceiverMode;
            Description = Resources.ReceiverModeDescription;

            // Only the modes listed in the switch become parameters; every other JMode value, such
            // as GloOff, gets none.
            var options = Enum.GetValues(typeof (JMode)).Cast<JMode>();
            foreach (var option in options)
            {
                switch (option)
                {
                    case JMode.GloFix:
                    case JMode.GpsOnly:
                    case JMode.Mixed:
                    case JMode.NullNmea:
                    case JMode.SbasR:
                    case JMode.SureTrack:
                    case JMode.Tunnel:
                        Parameters.Add(new JModeParameter(this, option));
                        break;
                }
            }
        }

        #region Overrides of ReceiverConfiguration
        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            var modeCommand = hemisphereReceiver.InvalidateConfiguration();
            if (modeCommand == null)
            {
                receiver.Logger.Warn("Failed to refresh receiver mode");
                return;
            }

            // May send the JSHOW command when no response is cached, and includes the
            // GloOff/GpsOnly pairing added by GetEnabledModes.
            var enabledModes = modeCommand.GetEnabledModes(receiver);
            if (enabledModes == null)
            {
                // When modes cannot be read, every box is cleared rather than left showing stale
                // state.
                foreach (var mode in Parameters.OfType<JModeParameter>())
                {
                    mode.IsChecked = false;
                }

                receiver.Logger.WarnFormatted("No modes were not found in {0}", modeCommand);
                return;
            }

            foreach (var mode in Parameters.OfType<JModeParameter>())
            {
                if (enabledModes.Contains(mode.Value))
                {
                    mode.IsChecked = true;
                    continue;
                }

                mode.IsChecked = false;
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            var modeCommand = hemisphereReceiver.InvalidateConfiguration();
            // An unreadable mode list counts as nothing enabled, so each checked mode is sent as
            // an enable and nothing is disabled.
            var enabledModes = modeCommand.GetEnabledModes(receiver) ?? new JMode[] { };
            
            foreach (var mode in Parameters.OfType<JModeParameter>())
            {
                var command = new JModeCommand(mode.Value);
                // Example: GpsOnly is checked but not reported, so the enable command is sent.
                // Tunnel is unchecked but reported, so its disabled form is sent. Matching states
                // send nothing.
                if (mode.IsChecked)
                {
                    if (!enabledModes.Contains(mode.Value))
                    {
                        receiver.Logger.InfoFormatted("Enabling {0}", mode.Value);
                        receiver.SendCommand(command, true);
                    }

                    continue;
                }

                if (enabledModes.Contains(mode.Value))
                {
                    receiver.Logger.DebugFormatted("Disabling {0}", mode.Value);
                    receiver.SendCommand(command.AsDisabled(), true);
                }
            }
        }
        #endregion
    }
}
