/*
 * Keeps a process-wide count of MapData instances that have not been disposed: each construction
 * increments it and each Dispose decrements it. FakeMapData also completes a task when it is
 * disposed, so WaitForSave callers resume once the instance is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Device.Sensors;

internal record FakeMapData : MapData
{
    private readonly TaskCompletionSource _taskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // TrySetResult does nothing if cancellation already completed the source.
            _taskCompletionSource.TrySetResult();
        }

        base.Dispose(disposing);
    }

    public async Task WaitForSave(CancellationToken token)
    {
        // The registration is disposed after the await, so a later cancel of this token does not
        // touch the source.
        using var _ = token.Register(() => _taskCompletionSource.TrySetCanceled());
        await _taskCompletionSource.Task.ConfigureAwait(false);
    }
}

public abstract record MapData : IDisposable
{
    /// <summary>
    /// A single counter shared by every derived record type.
    /// </summary>
    private static int _pending;

    protected MapData()
    {
        Interlocked.Increment(ref _pending);
    }

    public static int Pending => _pending;

    public static void Reset()
    {
        // Sets the count to zero whatever instances are still alive, and their later disposals
        // then decrement it below zero.
        Interlocked.Exchange(ref _pending, 0);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        Interlocked.Decrement(ref _pending);
    }
}
