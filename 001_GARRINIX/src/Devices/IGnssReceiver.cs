/*
 * Contract for a GNSS receiver driver. It combines NMEA device events with configuration lookup,
 * and adds a data provider, logger, NMEA processor and receiver name. Commands go out as
 * ReceiverCommand objects, optionally waited on, and yield a DeviceCommandResult; the plain string
 * overload returns nothing. Detect reports how probing a given provider for this receiver went.
 */
using System;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;

#nullable enable

namespace GARRINIX.Devices
{
    public interface IGnssReceiver : INmeaGnssDevice, IConfigurationManager
    {
        IGnssDataProvider DataProvider { get; }
        ReceiverUpdateRates EstimatedUpdateRate { get; }
        bool IsConnected { get; }
        ILogger Logger { get; }
        INmeaProcessor NmeaProcessor { get; }
        string ReceiverName { get; }

        /// <summary>
        ///     Occurs when the <see cref="ISerialGnssDataProvider.SerialPort" /> has a BaudRate change requested.
        /// </summary>
        event EventHandler<int>? BaudRateChanged;

        event EventHandler<ReceiverCommand>? CommandTimeout;

        event EventHandler<GnssProcessedDataEventArgs> DataProcessed;

        DetectionResult Detect(IGnssDataProvider dataProvider);

        void OnPreviewSave();

        void Save(ISettingStore storage);

        DeviceCommandResult SendCommand(ReceiverCommand command, bool wait);

        DeviceCommandResult SendCommand(ReceiverCommand command);
        void SendCommand(string command);
    }
}
