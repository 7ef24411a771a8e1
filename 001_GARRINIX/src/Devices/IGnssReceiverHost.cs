/*
 * Owns the current receiver and finds or connects one for a data provider. Receiver types are
 * registered by type, optionally appended at the end. Detection can use the host's own provider
 * and return a bool, or take a given provider and return the receiver or null, optionally leaving
 * it enabled.
 */
using System;
using System.Collections.Generic;

#nullable enable
namespace GARRINIX.Devices
{
    public interface IGnssReceiverHost : IDisposable
    {
        IGnssReceiver? Current { get; }

        bool Connect<T>(IGnssDataProvider provider)
            where T : IGnssReceiver;

        event EventHandler CurrentGnssDeviceChanged;

        bool DetectReceiverType(string? receiverTypeHint = null);

        IGnssReceiver? DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false,
            string? receiverTypeHint = null);

        IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider);

        event EventHandler<GnssDeviceErrorEventArgs> ReceiverError;

        void RegisterReceiver<T>() where T : GnssReceiver;

        void RegisterReceiver<T>(bool appendToEnd)
            where T : GnssReceiver;

        void UpdateDataProvider(IGnssDataProvider dataProvider);
    }
}
