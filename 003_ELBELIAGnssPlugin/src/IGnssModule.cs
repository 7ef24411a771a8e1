/*
 * Describes a GNSS module that is both a device module and a GNSS device. It exposes receiver
 * readings and dilutions, serial port settings, emulator access, NTRIP management, and property
 * groups for configuration, settings and diagnostics. Enable, Disable and IsEnabled are redeclared
 * with new. Calls made through an IGnssModule reference therefore reach these members, while the
 * same object used as an IGnssDevice reaches the inherited ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using SELVEREN.Common;
using DevicePropertyGrouping = ELBELIA.Devices.DeviceProperties.DevicePropertyGrouping;

namespace ELBELIA.Gnss.Plugin
{
    public interface IGnssModule : IDeviceModule, IGnssDevice
    {
        double Altitude { get; set; }

        int BaudRate { get; set; }

        DevicePropertyGrouping ConfigurationGroup { get; }

        bool ConnectionAvailable { get; }

        DevicePropertyGrouping DiagnosticsPositionGroup { get; }

        bool DisableDataTimeout { get; set; }

        /// <summary>
        /// Both emulator accessors are asynchronous, as are EnableEmulator and ResetEmulator.
        /// </summary>
        Task<NmeaEmulator> GetEmulator();

        Task<FloatingGnssEmulatorControl> GetEmulatorControl();

        bool EmulatorEnabled { get; }
        
        event EventHandler<AsyncEventArgs> Disconnected;

        Task EnableEmulator();

        /// <summary>
        /// The module's Task forms, which hide the blocking Enable and Disable of the library's
        /// IGnssDevice.
        /// </summary>
        new Task Enable();

        new Task Disable();

        /// <summary>
        /// The module's own enabled state (as a device module), not the receiver connection's.
        /// </summary>
        new bool IsEnabled { get; }

        ReceiverType ReceiverType { get; set; }

        int SatellitesInFix { get; set; }

        double ErrorSigma { get; set; }

        List<ErrorSourceSettings> ErrorSourceSettings { get; set; }

        double EstimatedHorizontalError { get; set; }

        /// <summary>
        /// GnssDeviceChanged carries ValueChangedEventArgs when this reference changes.
        /// </summary>
        IGnssDevice GnssDevice { get; }

        event EventHandler<ValueChangedEventArgs<IGnssDevice>> GnssDeviceChanged;

        double Heading { get; set; }

        double HorizontalDilution { get; set; }

        GnssPosition LastReceived { get; }

        double Latitude { get; }

        double Longitude { get; }

        GnssNtripManager NtripManager { get; }

        string PortName { get; set; }

        double PositionalDilution { get; set; }

        DeviceProperty PositionDatasource { get; }

        double ReceiverUpdateRate { get; }

        DevicePropertyGrouping SettingsGroup { get; }

        double Speed { get; set; }

        double ThresholdHeading { get; set; }

        double VerticalDilution { get; set; }
        Task ResetEmulator();
        
        /// <summary>
        /// ReceiverType defaults to Auto, so a call giving only port name and baud rate uses that
        /// type.
        /// </summary>
        Task Reconnect(string portName, int baudRate, ReceiverType type = ReceiverType.Auto);
    }
}
