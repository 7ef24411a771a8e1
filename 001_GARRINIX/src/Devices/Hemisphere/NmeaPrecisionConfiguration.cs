/*
 * Exposes the number of NMEA decimal places as one numeric parameter, limited to 1 to 8 with a
 * default of 5. Refresh reads the value from the receiver with a precision query, and Save writes
 * the parameter value back with an NmeaPrecisionCommand.
 */
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    internal class NmeaPrecisionConfiguration : ReceiverConfiguration
    {
        public NmeaPrecisionConfiguration()
            : base(HemisphereConfigurations.NmeaPrecision)
        {
            DisplayName = Resources.NmeaPrecisionConfiguration;
            Description = Resources.NmeaPrecisionDescription;
            Parameters.Add(new NumericConfigurationParameter(this, 0, null, null)
            {
                MinValue = 1,
                MaxValue = 8,
                Value = 5
            });
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var refeshCmd = HemisphereCommands.NmeaPrecisionQuery;
            var result = receiver.SendCommand(refeshCmd, true);
            if (result.CompletedSuccessfully)
            {
                // First() relies on the single numeric parameter added in the constructor.
                var parameter = Parameters.OfType<NumericConfigurationParameter>().First();
                parameter.Value = refeshCmd.Decimals;
            }
            else
            {
                // On failure the parameter keeps its previous value and the exception is only
                // logged.
                receiver.Logger.WarnFormatted("Failed to refresh NMEA precision. {0}", result.Exception);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var parameter = Parameters.OfType<NumericConfigurationParameter>().First();
            var command = new NmeaPrecisionCommand(parameter.Value);
            // The command result is not checked, so a failed write is not reported here.
            receiver.SendCommand(command, true);
        }
    }
}
