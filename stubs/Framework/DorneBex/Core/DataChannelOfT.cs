// Stands in for the maker library's task-based data channel (DorneBex.Core.DataChannel<T>): items written to it are
// handed, one at a time and in order, to a handler running in the background; a failing handler is reported to the
// error callback and the next item is handled. Disposing stops taking items and cancels the handler's token.
using System.Threading.Channels;

namespace DorneBex.Core
{
    public sealed class DataChannel<T> : IDisposable
    {
        private readonly Channel<T> _channel;
        private readonly Func<T, CancellationToken, Task> _handler;
        private readonly Action<Exception>? _onError;
        private readonly CancellationTokenSource _cancellation = new();

        internal DataChannel(Channel<T> channel, Func<T, CancellationToken, Task> handler, Action<Exception>? onError)
        {
            _channel = channel;
            _handler = handler;
            _onError = onError;
            _ = Task.Run(ReadAsync);
        }

        /// <summary>Queues an item; false once the channel is disposed.</summary>
        public bool TryWrite(T item) => _channel.Writer.TryWrite(item);

        /// <summary>Queues an item; throws once the channel is disposed.</summary>
        public void Write(T item)
        {
            if (!_channel.Writer.TryWrite(item))
                throw new InvalidOperationException("The data channel is closed.");
        }

        private async Task ReadAsync()
        {
            try
            {
                await foreach (var item in _channel.Reader.ReadAllAsync(_cancellation.Token).ConfigureAwait(false))
                {
                    try
                    {
                        await _handler(item, _cancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
                    {
                    }
                    catch (Exception exception)
                    {
                        _onError?.Invoke(exception);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Dispose()
        {
            if (!_channel.Writer.TryComplete())
                return;
            _cancellation.Cancel();
        }
    }
}
