/*
 * Parses raw NMEA data from a provider that can be replaced, raising DataProviderChanged when it
 * is. It reports the estimated update rate and the last receive time.
 */
using System;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

#nullable enable
namespace GARRINIX.Devices
{
    public interface INmeaProcessor : INmeaGnssDevice, IDisposable
    {
        IGnssDataProvider? DataProvider { get; set; }

        ReceiverUpdateRates EstimatedUpdateRate { get; }

        TimeSpan LastReceiveTime { get; }

        event EventHandler<EventArgs> DataProviderChanged;

        void ProcessRawNmeaData(GnssDataReceivedEventArgs e);
    }
}
