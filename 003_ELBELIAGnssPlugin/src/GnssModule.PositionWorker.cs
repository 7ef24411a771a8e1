using System.Collections.Concurrent;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

public partial class GnssModule
{
    /// <summary>
    /// Body of the "GNSS" worker thread: hands each queued position to the subscribers of
    /// GnssPositionReceived, in order, off the receiver's thread. It ends when Disable completes the
    /// queue or cancels the token. The token source is created just after the thread starts, so it
    /// may still be null on entry; completing the queue stops the loop in that case.
    /// </summary>
    private void ProcessPositionProc()
    {
        BlockingCollection<GnssPosition>? positions = _positionsToProcess;
        if (positions == null)
            return;

        try
        {
            foreach (GnssPosition position in positions.GetConsumingEnumerable(
                         _positionReceiveThreadCancellationToken?.Token ?? CancellationToken.None))
            {
                try
                {
                    // A failing subscriber is reported and the next position is still delivered.
                    RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error while processing GNSS position");
                    RaiseError(new GnssDeviceErrorEventArgs(ex, false));
                }
            }
        }
        catch (OperationCanceledException)
        {
            Logger.LogDebug("GNSS position processing cancelled.");
        }
        catch (ObjectDisposedException)
        {
            // Disable disposes the queue right after completing it.
            Logger.LogDebug("GNSS position queue closed.");
        }
    }
}
