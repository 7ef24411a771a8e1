// Stand-in for the public AsyncAwaitBestPractices package (not served by the registry here): SafeFireAndForget,
// which runs a task without awaiting it and hands any exception to the handler (and the default handler) instead
// of leaving it unobserved.
namespace AsyncAwaitBestPractices
{
    public static class SafeFireAndForgetExtensions
    {
        private static Action<Exception>? _defaultExceptionHandler;
        private static bool _shouldAlwaysRethrowException;

        /// <summary>Handler called for every exception a fire-and-forget task throws.</summary>
        public static void SetDefaultExceptionHandling(Action<Exception>? onException) => _defaultExceptionHandler = onException;

        /// <summary>Rethrows the exceptions (on the thread pool) after handling them.</summary>
        public static void Initialize(bool shouldAlwaysRethrowException = false) => _shouldAlwaysRethrowException = shouldAlwaysRethrowException;

        public static async void SafeFireAndForget(this Task task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        {
            try
            {
                await task.ConfigureAwait(continueOnCapturedContext);
            }
            catch (Exception ex) when (Handle(ex, onException))
            {
            }
        }

        public static async void SafeFireAndForget<TException>(this Task task, Action<TException>? onException = null, bool continueOnCapturedContext = false)
            where TException : Exception
        {
            try
            {
                await task.ConfigureAwait(continueOnCapturedContext);
            }
            catch (TException ex) when (Handle(ex, e => onException?.Invoke((TException)e)))
            {
            }
        }

        public static async void SafeFireAndForget(this ValueTask task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        {
            try
            {
                await task.ConfigureAwait(continueOnCapturedContext);
            }
            catch (Exception ex) when (Handle(ex, onException))
            {
            }
        }

        private static bool Handle(Exception exception, Action<Exception>? onException)
        {
            _defaultExceptionHandler?.Invoke(exception);
            onException?.Invoke(exception);
            return !_shouldAlwaysRethrowException;
        }
    }
}
