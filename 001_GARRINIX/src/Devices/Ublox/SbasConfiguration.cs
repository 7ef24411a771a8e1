/*
 * Maps the receiver's SBAS state onto a single pick-list choice and writes a chosen choice back as
 * one SBAS configuration command. Refresh and Save each query the receiver afresh through
 * RetrieveSbasConfigurations, so the pick list is the only state kept between calls. Save reuses
 * the receiver's current usage and tracking count, so only the enable flag and the scan mask
 * values change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class SbasConfiguration : ReceiverConfiguration
    {
        #region Dependencies

        /// <summary>
        /// Single pick-list parameter holding one SBAS value; Refresh selects into it and Save
        /// reads its SelectedItem.
        /// </summary>
        private readonly SbasParameter _sbasPickListParameter;

        #endregion

        public SbasConfiguration() : base(UbloxConfigurationKeys.Sbas)
        {
            DisplayName = Resources.SBAS;
            Description = Resources.SBASDescription;
            _sbasPickListParameter = new SbasParameter(this);
            Parameters.Add(_sbasPickListParameter);
        }

        /// <summary>
        /// Resolves the choice in priority order: a disabled or unknown enable flag gives None,
        /// auto-scan gives Auto, and otherwise the scanned PRN list is matched against the known
        /// clusters.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;
            var sbasConfigurations = ublox.RetrieveSbasConfigurations();
            // An unknown auto-scan flag means the configuration could not be read, so it is
            // reported as a warning rather than guessed.
            if (sbasConfigurations.AutoScan == null)
                throw new ConfigurationWarningException(Resources.SBASConfigureWarning, Resources.SBASConfigureWarning);

            if (sbasConfigurations.Enabled == null || !sbasConfigurations.Enabled.Value)
            {
                _sbasPickListParameter.Select(SBAS.None);
                return;
            }

            if (sbasConfigurations.AutoScan.Value)
            {
                _sbasPickListParameter.Select(SBAS.Auto);
                return;
            }

            var configurations = new List<SBAS>();
            // A cluster counts as selected only when every one of its PRN codes appears in
            // ScannedPrns; extra scanned PRNs do not disqualify it, so a scan list covering two
            // clusters matches both.
            foreach (var sbasCluster in SbasCluster.SbasClusters)
            {
                var sbasIsEnabled = true;
                foreach (var prnCode in sbasCluster.PrnCodes)
                {
                    if (sbasConfigurations.ScannedPrns.Contains(Convert.ToInt32(prnCode)))
                        continue;

                    sbasIsEnabled = false;
                    break;
                }

                if (sbasIsEnabled)
                    configurations.Add(sbasCluster.SbasCode);
            }

            // Exactly one match selects that cluster; zero matches and several matches both fall
            // through to Auto, with each match logged as value, index and total, e.g. EGNOS 0/2
            // and WAAS 1/2.
            if (configurations.Count == 1)
                _sbasPickListParameter.Select(configurations.First());
            else
            {
                receiver.Logger.Warn("Multiple SBAS modes detected, defaulting to AUTO");
                foreach (var configuration in configurations)
                    receiver.Logger.WarnFormatted("Detected mode {0} {1}/{2}", configuration,
                        configurations.IndexOf(configuration), configurations.Count);

                _sbasPickListParameter.Select(SBAS.Auto);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;

            var sbasConfigurations = ublox.RetrieveSbasConfigurations();
            // Every field it copies or checks must have been read back, and something must be
            // selected in the pick list; otherwise it aborts before sending anything.
            if (sbasConfigurations.Enabled == null || sbasConfigurations.MaxSBASTracking == null ||
                sbasConfigurations.ScanMode1 == null || sbasConfigurations.ScanMode2 == null ||
                sbasConfigurations.Usage == null ||
                _sbasPickListParameter.SelectedItem == null)
            {
                receiver.Logger.WarnFormatted("Failed to save {0} after requesting configuration", DisplayName);
                throw new ConfigurationWarningException(
                    string.Format(Resources.FailedToRefreshConfigurations, DisplayName), Resources.FailedToSave);
            }

            var sbas = (SBAS) _sbasPickListParameter.SelectedItem.Item;
            receiver.Logger.InfoFormatted("Updating SBAS to {0}", sbas);

            // Every branch keeps the receiver's usage and tracking count and passes zero as the
            // fourth argument; only the enable flag and the fifth argument differ.
            // SbasUsageConfiguration passes ScanMode2 and ScanMode1 in those two positions, so
            // each named system writes its own fixed mask in the ScanMode1 position and clears
            // ScanMode2.
            ConfigureSbasCommand command;
            switch (sbas)
            {
                case SBAS.Auto:
                    command = new ConfigureSbasCommand(true, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0);
                    break;
                case SBAS.EGNOS:
                    command = new ConfigureSbasCommand(true, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0x51);
                    break;
                case SBAS.GAGAN:
                    command = new ConfigureSbasCommand(true, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0x80);
                    break;
                case SBAS.MSAS:
                    command = new ConfigureSbasCommand(true, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0x20200);
                    break;
                case SBAS.SDCM:
                    command = new ConfigureSbasCommand(true, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0x300020);
                    break;
                case SBAS.WAAS:
                    command = new ConfigureSbasCommand(true, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0x4A000);
                    break;
                // None differs from Auto only in the enable flag; both send zero masks.
                case SBAS.None:
                    command = new ConfigureSbasCommand(false, sbasConfigurations.Usage.Value,
                        (byte) sbasConfigurations.MaxSBASTracking.Value, 0, 0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            receiver.SendCommand(command, true);
        }
    }
}
