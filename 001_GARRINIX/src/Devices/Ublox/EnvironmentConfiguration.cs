/*
 * Exposes the receiver's dynamic platform model as a pick list. Refresh reads DynModel from the
 * engine settings and selects the matching entry. Save sends a CFG-NAV5 command that carries only
 * the selected platform.
 */
namespace GARRINIX.Devices.Ublox
{
    using GARRINIX.Devices.Commands;
    using GARRINIX.Devices.Configurations;
    using GARRINIX.Properties;

    internal class EnvironmentConfiguration : ReceiverConfiguration
    {
        #region Constructors

        public EnvironmentConfiguration(): base(UbloxConfigurationKeys.Environment)
        {
            DisplayName = Resources.Environment;
            Description = Resources.EnvironmentDescription;
            PickList = new UbloxPlatformPickList(this);

            Parameters.Add(PickList);

        }

        #endregion

        #region Properties

        public UbloxPlatformPickList PickList { get; }

        #endregion

        #region Overrides of ReceiverConfiguration
        public override void Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver)receiver;
            var settings = ublox.RetrieveEngineSettings();
            // A settings reply with no dynamic model counts as a failed refresh, and the pick list
            // keeps its earlier selection.
            if (!settings.DynModel.HasValue)
            {
                throw new ReceiverCommandFailedException(Resources.FailedToRefreshEnvironment);
            }

            var environment = settings.DynModel.Value;
            PickList.Select(environment);
        }

        public override void Save(IGnssReceiver receiver)
        {
            // If nothing is selected, the save is skipped with a warning instead of throwing, and
            // no command reaches the receiver.
            if (PickList.SelectedItem?.Item == null)
            {
                receiver.Logger.Warn("Failed to save environment setting because it was not selected");
                return;
            }
            // Every other argument is null, so Dynamic is the only bit set in the command's mask.
            var command = new NavigationEngineSettingsCommand((UbloxPlatform)PickList.SelectedItem.Item, null, null, null, null);
            receiver.SendCommand(command);
        }


        #endregion
    }
}
