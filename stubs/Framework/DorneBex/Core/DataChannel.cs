// Stands in for the maker library's data channel (DorneBex.Core.DataChannel): items written to it are handed, one at
// a time and in order, to a handler running in the background; disposing waits for the items already written.
using System.Threading.Channels;

namespace DorneBex.Core
{
    public static class DataChannel
    {
        public static ValueDataChannel<T> CreateUnbounded<T>(Func<T, CancellationToken, ValueTask> handler) =>
            new(Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = true }), handler);

        public static DataChannel<T> CreateUnbounded<T>(Func<T, CancellationToken, Task> handler, Action<Exception>? onError = null) =>
            new(Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = true }), handler, onError);

        /// <summary>A channel holding at most <paramref name="capacity"/> waiting items; writing to a full one drops the
        /// oldest waiting item, handed to <paramref name="onDropped"/>.</summary>
        public static DataChannel<T> CreateBoundedWithDropOldest<T>(int capacity, Func<T, CancellationToken, Task> handler,
            Action<Exception>? onError, bool singleWriter, Action<T>? onDropped) =>
            new(Channel.CreateBounded<T>(new BoundedChannelOptions(capacity)
            {
                SingleReader = true,
                SingleWriter = singleWriter,
                FullMode = BoundedChannelFullMode.DropOldest
            }, onDropped), handler, onError);
    }

    public sealed class ValueDataChannel<T> : IAsyncDisposable
    {
        private readonly Channel<T> _channel;
        private readonly Func<T, CancellationToken, ValueTask> _handler;
        private readonly CancellationTokenSource _cancellation = new();
        private readonly Task _reader;

        internal ValueDataChannel(Channel<T> channel, Func<T, CancellationToken, ValueTask> handler)
        {
            _channel = channel;
            _handler = handler;
            _reader = Task.Run(ReadAsync);
        }

        /// <summary>Queues an item; false once the channel is disposed.</summary>
        public bool TryWrite(T item) => _channel.Writer.TryWrite(item);

        private async Task ReadAsync()
        {
            await foreach (var item in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    await _handler(item, _cancellation.Token).ConfigureAwait(false);
                }
                catch (Exception) when (_cancellation.IsCancellationRequested)
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            _channel.Writer.TryComplete();
            await _reader.ConfigureAwait(false);
            _cancellation.Dispose();
        }
    }
}
