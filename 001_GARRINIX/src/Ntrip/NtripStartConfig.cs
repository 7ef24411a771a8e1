/*
 * Shows one Start/Stop button that connects or disconnects an NTRIP controller. The connection
 * uses the host, port and credentials from an NTRIP configuration and the mount point selected in
 * a mount-point configuration. The button is enabled only while the mount-point selection is
 * valid. After each click and after each disconnect event, its label and checked state are set
 * from the controller's Connected flag. Both event subscriptions are made once, in the
 * constructor.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System;
using System.Net;

namespace GARRINIX.Ntrip
{
    public class NtripStartConfig : ReceiverConfiguration
    {
        #region Constants

        public const int NtripStartConfigKey = -int.MaxValue + 1;

        #endregion
        #region Constructors

        public NtripStartConfig(NtripController controller, NtripConfiguration ntripConfig, NtripMountPointsConfig mountPointConfig)
            : base(NtripStartConfigKey)
        {
            _controller = controller;
            _ntripConfig = ntripConfig;
            _mountPointConfig = mountPointConfig;

            DisplayName = Resources.NTRIPConnection;

            // StartButtonParameter reads Parameters[0], so this must stay the first parameter
            // added.
            Parameters.Add(new ButtonConfigurationParameter(this, Resources.StartNTRIP, ButtonConfigurationParameter.New(OnStartClicked, Resources.Start), true));

            // The initial state is set here; after that OnNtripValidChanged keeps it in step with
            // the mount-point selection.
            IsEnabled = _mountPointConfig.IsValid;

            _mountPointConfig.IsValidChanged += OnNtripValidChanged;
            _controller.Disconnected += OnNtripControllerDisconnected;
        }

        #endregion
        #region Private Fields

        private readonly NtripController _controller;
        private readonly NtripMountPointsConfig _mountPointConfig;
        private readonly NtripConfiguration _ntripConfig;

        #endregion

        #region Properties

        public ButtonConfigurationParameter StartButtonParameter
        {
            get { return (ButtonConfigurationParameter)Parameters[0]; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Nothing is read back from the receiver; the button state comes only from controller
        /// events and clicks.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Runs on every controller disconnect, expected or not, so the button goes back to Start
        /// when the stream drops without a click.
        /// </summary>
        private void OnNtripControllerDisconnected(object sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            StartButtonParameter.IsChecked = _controller.Connected;
            StartButtonParameter.Label = _controller.Connected ? Resources.StopNTRIP : Resources.StartNTRIP;
            
        }

        private void OnNtripValidChanged(object sender, EventArgs e)
        {
            IsEnabled = _mountPointConfig.IsValid;
        }

        /// <summary>
        /// A click toggles the connection: if the controller is not connected it connects,
        /// otherwise it disconnects.
        /// </summary>
        private void OnStartClicked(IGnssReceiver obj)
        {
            try
            {
                if (!_controller.Connected)
                {
                    _controller.Logger.Info("User starting NTRIP");
                    // Shown while the blocking Connect call runs; the finally block below replaces
                    // it in every case.
                    StartButtonParameter.Label = Resources.Starting_;

                    try
                    {
                        // Always uses Basic authentication; the credentials come from the username
                        // and password parameters, and the GGA flag from the configuration's
                        // checkbox.
                        _controller.Connect(_ntripConfig.HostAddress, _ntripConfig.Port, _mountPointConfig.SelectedMountPoint,
    NTripAuthenticationType.Basic, new NetworkCredential(_ntripConfig.UsernameParameter.Value, _ntripConfig.PasswordParameter.Value),
     _ntripConfig.SendGgaParamater.IsChecked);
                    }
                    catch (Exception)
                    {
                        // Restores the label before rethrowing, so the caller still receives the
                        // original exception.
                        StartButtonParameter.Label = Resources.StartNTRIP;
                        throw;
                    }
                }
                else
                {
                    _controller.Logger.Info("User disconnecting NTRIP");
                    _controller.Disconnect();
                }
            }
            finally
            {
                // Runs after a successful connect, a failed connect or a disconnect, so the label
                // and checked state match the controller's actual Connected value.
                StartButtonParameter.Label = _controller.Connected ? Resources.StopNTRIP : Resources.StartNTRIP;
                StartButtonParameter.IsChecked = _controller.Connected;
            }
        }

        #endregion
    }
}
