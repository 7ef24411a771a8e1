/*
 * Maps a single numeric parameter, the elevation mask angle, to the receiver. The parameter starts
 * at 5 and is limited to the range 0 to 60. Refresh reads it from the engine settings that
 * RetrieveEngineSettings returns, and Save writes it back in a CFG-NAV5 command.
 */
namespace GARRINIX.Devices.Ublox
{
    using GARRINIX.Devices.Configurations;
    using GARRINIX.Properties;

    public class ElevationMaskAngleConfiguration : ReceiverConfiguration
    {
        public ElevationMaskAngleConfiguration() : base(UbloxConfigurationKeys.MaskAngle)
        {
            DisplayName = Resources.ElevationMaskAngle;
            Description = Resources.ElevationMaskAngleDescription;
            MaskAngleParameter = new NumericConfigurationParameter(this, 5)
            {
                MinValue = 0,
                MaxValue = 60
            };
            Parameters.Add(MaskAngleParameter);
        }


        public NumericConfigurationParameter MaskAngleParameter { get; }

        #region Overrides of ReceiverConfiguration

        public override void Refresh(IGnssReceiver receiver)
        {
            // The cast throws InvalidCastException for any receiver that is not a UbloxReceiver.
            var ublox = (UbloxReceiver)receiver;
            var settings = ublox.RetrieveEngineSettings();
            if (!settings.MinElevation.HasValue)
            {
                throw new Commands.ReceiverCommandFailedException("Failed to refresh elevation mask");
            }
            MaskAngleParameter.Value = settings.MinElevation.Value;
        }

        public override void Save(IGnssReceiver receiver)
        {
            // Only minElevation is given, so MinElevation is the only bit set in the command's
            // mask; values inside the 0 to 60 range fit an sbyte.
            var command = new NavigationEngineSettingsCommand(null, null, (sbyte)MaskAngleParameter.Value);
            receiver.SendCommand(command);
        }

        #endregion
    }
}
