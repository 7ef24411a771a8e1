/*
 * A SensorData whose Save only completes a one-shot task, so WaitForSave resumes after Save runs
 * or ends cancelled if its token fires first.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Device.Sensors
{
    public record FakeSensorData : SensorData
    {
        private readonly TaskCompletionSource<object?> _taskCompletionSource = new();

        public override void Save()
        {
            _taskCompletionSource.SetResult(null);
        }

        public async Task WaitForSave(CancellationToken token)
        {
            using var _ = token.Register(() => _taskCompletionSource.TrySetCanceled());
            await _taskCompletionSource.Task;
        }
    }
}
