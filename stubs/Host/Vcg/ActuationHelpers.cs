// Stands in for the host actuator framework's helpers (ELBELIA.Devices.Actuators ActuationException and AsyncSpinWait):
// the error raised when an actuator cannot be driven, and an asynchronous wait that polls a condition until it holds
// or a timeout passes.
namespace ELBELIA.Devices.Actuators
{
    /// <summary>Raised when an actuator cannot carry out an actuation (for example one is still pending).</summary>
    public class ActuationException : Exception
    {
        public ActuationException(string message) : base(message)
        {
        }

        public ActuationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class AsyncSpinWait
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(10);

        /// <summary>True as soon as the condition holds; false if it still does not once the timeout has passed.</summary>
        public static async Task<bool> SpinUntil(Func<bool> condition, TimeSpan timeout)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (timeout != Timeout.InfiniteTimeSpan && stopwatch.Elapsed >= timeout)
                    return false;
                await Task.Delay(PollInterval).ConfigureAwait(false);
            }

            return true;
        }
    }
}
