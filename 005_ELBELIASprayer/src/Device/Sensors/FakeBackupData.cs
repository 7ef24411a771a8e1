namespace ELBELIA.Sprayer.Device.Sensors;

using System.Threading;
using System.Threading.Tasks;

/// <inheritdoc />
public record FakeBackupData : BackupData
{
    /// <summary>
    /// Completed by Log, so a waiter resumes once the data has been logged; SetResult throws if Log
    /// is called a second time.
    /// </summary>
    private readonly TaskCompletionSource<object> _taskCompletionSource = new();

    /// <inheritdoc />
    public override void Log()
    {
        _taskCompletionSource.SetResult(null);
    }

    /// <summary>
    /// Allows code to wait for the data to be logged. Doesn't have the side effect of causing the data to be written.
    /// </summary>
    public async Task WaitForLog(CancellationToken token)
    {
        // ReSharper disable once AccessToDisposedClosure
        using var _ = token.Register(() => _taskCompletionSource.TrySetCanceled());
        
        // Cancelling the token cancels the source, so this await throws instead of hanging; the
        // registration is removed when the method returns.
        await _taskCompletionSource.Task;
    }
}
