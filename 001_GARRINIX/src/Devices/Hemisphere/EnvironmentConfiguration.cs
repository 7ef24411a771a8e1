/*
 * Maps a Hemisphere receiver's enabled positioning modes and mask angle to one of three named
 * environments (open sky, forest or fast) or to custom. Refresh reads the JSHOW configuration and
 * selects the environment whose mode set and mask match exactly. Save passes the selected
 * environment to ConfigureEnvironment, which re-queries JSHOW and sends only the mode and mask
 * commands needed to reach the target. Forest and fast share one mode set and differ only by mask
 * angle. Open sky and forest share a mask angle and differ only by SureTrack versus SbasR.
 */
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    public class EnvironmentConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// These are the mask angles for each environment. Forest and open sky both use 10, so only
        /// their mode sets tell them apart.
        /// </summary>
        public const int FastMaskAngle = 5;
        public const int ForestMaskAngle = 10;
        public const int OpenSkyMaskAngle = 10;

        /// <summary>
        /// Each environment's set lists the modes that must be enabled; every other mode gets
        /// disabled. FastModes and ForestModes hold the same four modes.
        /// </summary>
        protected static readonly ICollection<JMode> FastModes = new List<JMode>
        {
            JMode.GloFix,
            JMode.Mixed,
            JMode.SbasR,
            JMode.NullNmea
        };

        public EnvironmentConfiguration()
            : base(HemisphereConfigurations.Environment)
        {
            DisplayName = Resources.Environment;
            Description = Resources.EnvironmentDescription;
            Parameters.Add(new EnvironmentPickList(this));
        }

        protected static readonly ICollection<JMode> ForestModes = new List<JMode>
        {
            JMode.GloFix,
            JMode.Mixed,
            JMode.SbasR,
            JMode.NullNmea
        };

        protected static readonly ICollection<JMode> OpenSkyModes = new List<JMode>
        {
            JMode.GloFix,
            JMode.Mixed,
            JMode.SureTrack,
            JMode.NullNmea
        };

        /// <summary>
        /// Re-queries JSHOW so the differences are worked out against the receiver's current modes
        /// and mask. Custom, and any value without a case, sends nothing.
        /// </summary>
        public static void ConfigureEnvironment(HemisphereReceiver receiver, ReceiverEnvironment environment)
        {
            var modeCommand = receiver.InvalidateConfiguration();
            if (modeCommand?.Response == null)
            {
                receiver.Logger.Warn(
                    "Failed to save environment setting because JSHOW did not respond");
                return;
            }

            var existingModes = modeCommand.Response.GetEnabledModes();
            var existingMask = modeCommand.Response.GetMask();
            receiver.Logger.DebugFormatted("Configuring receiver for {0} environment", environment);
            switch (environment)
            {
                case ReceiverEnvironment.OpenSky:
                {
                    var requiredModes = OpenSkyModes;
                    receiver.Logger.Info("Updating receiver environment to open sky");
                    UpdateEnvironment(existingModes, requiredModes, existingMask, OpenSkyMaskAngle, receiver);
                    break;
                }
                case ReceiverEnvironment.Forest:
                {
                    var requiredModes = ForestModes;
                    receiver.Logger.Info("Updating receiver environment to forest");
                    UpdateEnvironment(existingModes, requiredModes, existingMask, ForestMaskAngle, receiver);
                    break;
                }
                case ReceiverEnvironment.Fast:
                {
                    var requiredModes = FastModes;
                    receiver.Logger.Info("Updating receiver environment to fast");
                    UpdateEnvironment(existingModes, requiredModes, existingMask, FastMaskAngle, receiver);
                    break;
                }
            }
        }

        /// <summary>
        /// Disables existing modes outside the required set, then enables required modes not
        /// already on, then sends the mask if it is unknown or different. For example, going from
        /// forest at mask 10 to open sky disables SbasR, enables SureTrack and sends no mask
        /// command. A null existingModes enables every required mode and disables none.
        /// </summary>
        private static void UpdateEnvironment(
            ICollection<JMode> existingModes,
            ICollection<JMode> requiredModes,
            int? existingMask,
            int requiredMask,
            IGnssReceiver receiver)
        {
            if (existingModes != null)
            {
                foreach (var mode in existingModes)
                {
                    if (!requiredModes.Contains(mode))
                    {
                        receiver.Logger.DebugFormatted("Disabling mode {0} for environment", mode);
                        var disable = new JModeCommand(mode)
                        {
                            IsDisabled = true
                        };
                        receiver.SendCommand(disable);
                    }
                }
            }

            foreach (var mode in requiredModes)
            {
                if (existingModes == null || !existingModes.Contains(mode))
                {
                    receiver.Logger.DebugFormatted("Enabling mode {0} for environment", mode);
                    var enable = new JModeCommand(mode);
                    receiver.SendCommand(enable);
                }
            }

            if (!existingMask.HasValue || existingMask != requiredMask)
            {
                receiver.Logger.DebugFormatted(
                    "Updating mask angle from {0} to {1} for environment",
                    existingMask,
                    requiredMask);
                var mask = new JMaskCommand
                {
                    Value = requiredMask
                };
                receiver.SendCommand(mask);
            }
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            // IsEnabled is cleared while the receiver is queried and set again afterwards,
            // including when JSHOW returned no data.
            IsEnabled = false;
            var gpsReceiver = (HemisphereReceiver) receiver;
            var command = gpsReceiver.InvalidateConfiguration();
            if (command.Response != null)
                Refresh(command.Response);
            else
                receiver.Logger.Warn("Could not determine active environment because JSHOW did not respond with data");

            IsEnabled = true;
        }

        public override void Save(IGnssReceiver receiver)
        {
            var environmentParameter = (EnvironmentPickList) Parameters.First();
            if (environmentParameter.SelectedItem == null)
            {
                return;
            }

            var environment = (ReceiverEnvironment) environmentParameter.SelectedItem.Item;
            var gpsReceiver = (HemisphereReceiver) receiver;

            ConfigureEnvironment(gpsReceiver, environment);
        }

        /// <summary>
        /// Checks run in the order open sky, forest, fast. Each needs the exact mask and a mode
        /// list of the same size drawn from that environment's set, which equals the set when the
        /// list has no duplicates. For example, mask 5 with GloFix, Mixed, SbasR and NullNmea fails
        /// open sky on SbasR and forest on the mask, so fast is selected; the same modes at mask 10
        /// give forest.
        /// </summary>
        private void Refresh(IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            var mask = response.GetMask();
            var modes = response.GetEnabledModes();

            var pickListParameter = (EnvironmentPickList) Parameters.First();
            // When no modes are reported, Custom is selected because no named environment can
            // match.
            if (modes == null || modes.Count == 0)
            {
                pickListParameter.Select(ReceiverEnvironment.Custom);
            }
            else if (mask == OpenSkyMaskAngle
                     && modes.All(mode => OpenSkyModes.Contains(mode))
                     && modes.Count == OpenSkyModes.Count
            )
            {
                pickListParameter.Select(ReceiverEnvironment.OpenSky);
            }
            else if (mask == ForestMaskAngle
                     && modes.All(mode => ForestModes.Contains(mode))
                     && modes.Count == ForestModes.Count
            )
            {
                pickListParameter.Select(ReceiverEnvironment.Forest);
            }
            else if (mask == FastMaskAngle
                     && modes.All(mode => FastModes.Contains(mode))
                     && modes.Count == FastModes.Count
            )
            {
                pickListParameter.Select(ReceiverEnvironment.Fast);
            }
            else
            {
                pickListParameter.Select(ReceiverEnvironment.Custom);
            }
        }
    }
}
