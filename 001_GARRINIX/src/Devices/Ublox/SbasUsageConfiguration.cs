/*
 * Exposes SBAS usage as two checkboxes, ranging and differential corrections, and writes their
 * combined flags back to the receiver. Refresh sets the boxes from the receiver's Usage flags.
 * Save re-reads the receiver and sends a configuration command that keeps enablement, tracking
 * count and both scan modes while replacing only the usage.
 */
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class SbasUsageConfiguration : ReceiverConfiguration
    {
        #region Dependencies

        private readonly SbasUsageParameter _differentialCorrectionsParameter;
        private readonly SbasUsageParameter _rangingParameter;

        #endregion

        public SbasUsageConfiguration() : base(UbloxConfigurationKeys.SbasUsage)
        {
            DisplayName = Resources.SBASServices;
            Description = Resources.SBASServicesDescription;

            _rangingParameter = new SbasUsageParameter(this, SbasUsage.Range);
            _differentialCorrectionsParameter = new SbasUsageParameter(this, SbasUsage.DiffCorr);

            Parameters.Add(_rangingParameter);
            Parameters.Add(_differentialCorrectionsParameter);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;
            var sbas = ublox.RetrieveSbasConfigurations();
            // With no Usage reported, the boxes keep whatever state they already had.
            if (sbas.Usage != null)
            {
                _rangingParameter.IsChecked = sbas.Usage.Value.HasFlag(SbasUsage.Range);
                _differentialCorrectionsParameter.IsChecked = sbas.Usage.Value.HasFlag(SbasUsage.DiffCorr);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;

            var sbasConfigurations = ublox.RetrieveSbasConfigurations();
            // Usage itself is not required here because it is replaced by the checkbox value.
            if (sbasConfigurations.Enabled == null || sbasConfigurations.MaxSBASTracking == null ||
                sbasConfigurations.ScanMode1 == null ||
                sbasConfigurations.ScanMode2 == null)
            {
                receiver.Logger.WarnFormatted("Failed to save {0} after requesting configuration", DisplayName);
                throw new ConfigurationWarningException(
                    string.Format(Resources.FailedToRefreshConfigurationFormat, DisplayName), Resources.FailedToSave);
            }

            var newUsage = GetUsage();
            if (newUsage != sbasConfigurations.Usage)
                receiver.Logger.InfoFormatted("Changing receiver SBAS usage from {0} to {1}", sbasConfigurations.Usage,
                    newUsage);

            // ScanMode2 is passed before ScanMode1, so the receiver's current masks go back into
            // the same positions that SbasConfiguration fills with zero and its system mask.
            var command = new ConfigureSbasCommand(sbasConfigurations.Enabled.Value, newUsage,
                (byte) sbasConfigurations.MaxSBASTracking.Value, sbasConfigurations.ScanMode2.Value,
                sbasConfigurations.ScanMode1.Value);

            receiver.SendCommand(command, true);
        }

        /// <summary>
        /// Builds the usage only from the checked SbasUsageParameter entries, so any other usage
        /// flag the receiver had, such as Integrity, is not carried over.
        /// </summary>
        private SbasUsage GetUsage()
        {
            var usages = new List<SbasUsage>();
            foreach (var parameter in Parameters.OfType<SbasUsageParameter>())
            {
                if (parameter.IsChecked)
                    usages.Add(parameter.Usage);
            }

            if (usages.Count == 0)
                return SbasUsage.None;

            // Summing the flag bytes gives the same result as a bitwise OR only when the checked
            // usages share no bits; two single-bit flags 1 and 2 would give 3.
            byte usage = 0;
            foreach (var item in usages)
                usage += (byte) item;

            return (SbasUsage) usage;
        }
    }
}
