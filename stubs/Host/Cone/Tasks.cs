// Stand-in for the maker library's task helpers (DorneBex.Core task extensions): a task awaited with a time limit
// (TimeoutException when it has not finished in time) or until a token is cancelled.
namespace System.Threading.Tasks
{
    public static class TaskTimeoutExtensions
    {
        public static Task WithTimeout(this Task task, TimeSpan timeout) => task.WaitAsync(timeout);

        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) => task.WaitAsync(cancellationToken);
    }
}
