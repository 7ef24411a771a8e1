// Stands in for the maker library's UI-thread observation operator (DorneBex.Mvvm ObserveOnUI): every notification of
// the source is passed on through the given dispatcher, queued in order on the dispatcher's thread.
namespace DorneBex.Mvvm
{
    public static class DispatcherObservableExtensions
    {
        public static IObservable<T> ObserveOnUI<T>(this IObservable<T> source, IAsyncDispatcher dispatcher) =>
            new DispatcherObservable<T>(source, dispatcher);

        private sealed class DispatcherObservable<T>(IObservable<T> source, IAsyncDispatcher dispatcher) : IObservable<T>
        {
            public IDisposable Subscribe(IObserver<T> observer) => source.Subscribe(new DispatchingObserver(observer, dispatcher));

            private sealed class DispatchingObserver(IObserver<T> observer, IAsyncDispatcher dispatcher) : IObserver<T>
            {
                public void OnNext(T value) => Run(() => observer.OnNext(value));

                public void OnError(Exception error) => Run(() => observer.OnError(error));

                public void OnCompleted() => Run(observer.OnCompleted);

                // Queued like any dispatcher work, so notifications keep their order and the source is never blocked.
                private void Run(Action action) => _ = dispatcher.BeginInvoke(action);
            }
        }
    }
}
