/*
 * Exposes the receiver's mask angle as a single numeric parameter limited to 0 through 60 degrees.
 * Refresh reads the value from the JSHOW data of the command returned by InvalidateConfiguration.
 * Save sends JMask only when the value differs from an unexpired cached configuration.
 */
using System.Linq;
using SELVEREN.Common.Units;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    internal class MaskAngleConfiguration : ReceiverConfiguration
    {
        public MaskAngleConfiguration()
            : base(HemisphereConfigurations.Mask)
        {
            DisplayName = Resources.MaskAngle;
            Description = Resources.MaskAngleDescription;

            Parameters.Add(new NumericConfigurationParameter(this, 5, null, null)
            {
                MinValue = 0,
                MaxValue = 60,
                ImperialUnits = Unit.Degrees,
                MetricUnits = Unit.Degrees
            });
        }

        #region Overrides of ReceiverConfiguration
        public override void Refresh(IGnssReceiver receiver)
        {
            var gnssReceiver = (HemisphereReceiver)receiver;
            var maskCommand = gnssReceiver.InvalidateConfiguration();
            var maskValue = maskCommand.Response.GetMask();
            // With no Mask entry, the parameter keeps its previous value and only a warning is
            // logged.
            if (maskValue == null)
            {
                receiver.Logger.Warn("Failed to determine mask angle");
                return;
            }

            // The constructor adds exactly one parameter, so First() is that numeric parameter.
            var parameter = (NumericConfigurationParameter)Parameters.First();
            parameter.Value = maskValue.Value;
        }

        public override void Save(IGnssReceiver receiver)
        {
            var gnssReceiver = (HemisphereReceiver)receiver;
            var activeMask = gnssReceiver.ActiveConfiguration;
            int? receiverMaskAngle = null;
            // The comparison only uses a cached configuration that has not expired; otherwise
            // receiverMaskAngle stays null and the command is always sent.
            if (activeMask != null && !activeMask.Expired)
            {
                receiverMaskAngle = activeMask.Response.GetMask();
            }

            var parameter = (NumericConfigurationParameter)Parameters.First();
            // Example: receiver reports 10 and the parameter is 10, so nothing is sent; with the
            // parameter at 15, JMask 15 is sent.
            if (receiverMaskAngle != null && parameter.Value == receiverMaskAngle)
            {
                return;
            }

            var saveCommand = HemisphereCommands.JMask.WithValue(parameter.Value);
            gnssReceiver.SendCommand(saveCommand, true);
        }
        #endregion
    }
}
