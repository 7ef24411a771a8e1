// Stand-in for the maker's MVVM framework (DorneBex.Mvvm): views bound to view models, the view factory that
// builds a view only when asked (a WPF host asks; nothing here creates one on its own), the view-model locator
// over the service container, and the dispatcher that runs work on one thread of its own without WPF.
using System.Collections.Concurrent;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DorneBex.Mvvm
{
    public interface IView
    {
        IViewModel? ViewModel { get; }

        void BindViewModel(IViewModel viewModel);
    }

    public interface IView<out T> : IView
    {
        new T ViewModel { get; }
    }

    public interface IViewRegisterer
    {
        void RegisterViews(IViewFactory factory);
    }

    public interface IViewFactory
    {
        /// <summary>Builds a new view of the given type with its registered factory.</summary>
        IView CreateView<TView>();

        /// <summary>Builds a new view for a view model type registered with <see cref="Register{TViewModel,TView}"/>.</summary>
        IView CreateViewFor(Type viewModelType);

        void Register<TViewModel, TView>(Func<TView> factory);
    }

    /// <summary>Keeps the registered view factories; a view is created only when <see cref="CreateView{TView}"/> is called.</summary>
    public class ViewFactory : IViewFactory
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _viewFactories = new();
        private readonly ConcurrentDictionary<Type, Type> _viewTypes = new();

        public ViewFactory()
        {
        }

        /// <summary>Applies every registerer (the plugins add theirs with <see cref="ViewRegistererExtensions.AddViewRegisterer{T}"/>).</summary>
        public ViewFactory(IEnumerable<IViewRegisterer> registerers)
        {
            foreach (var registerer in registerers)
                registerer.RegisterViews(this);
        }

        public bool IsRegistered<TView>() => _viewFactories.ContainsKey(typeof(TView));

        public Type? GetViewType(Type viewModelType) => _viewTypes.TryGetValue(viewModelType, out var viewType) ? viewType : null;

        public IView CreateView<TView>() => Create(typeof(TView));

        public IView CreateViewFor(Type viewModelType) =>
            Create(GetViewType(viewModelType) ?? throw new InvalidOperationException($"No view is registered for {viewModelType}."));

        public void Register<TViewModel, TView>(Func<TView> factory)
        {
            _viewFactories[typeof(TView)] = () => factory()!;
            _viewTypes[typeof(TViewModel)] = typeof(TView);
        }

        private IView Create(Type viewType)
        {
            var instance = _viewFactories.TryGetValue(viewType, out var factory) ? factory() : Activator.CreateInstance(viewType)!;
            return instance as IView ?? throw new InvalidOperationException($"{viewType} is not a view.");
        }
    }

    public static class ViewRegistererExtensions
    {
        /// <summary>Adds a view registerer the host's view factory applies.</summary>
        public static IServiceCollection AddViewRegisterer<T>(this IServiceCollection services) where T : class, IViewRegisterer
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IViewRegisterer, T>());
            return services;
        }
    }

    public interface IViewModelLocator
    {
        T GetViewModel<T>(ViewContext? context = null) where T : class;

        object GetViewModel(Type viewModelType, ViewContext? context = null);
    }

    /// <summary>Builds view models from the service container (registered or not), one per call for transient ones.</summary>
    public class ViewModelLocator : IViewModelLocator
    {
        private readonly IServiceProvider _services;

        public ViewModelLocator(IServiceProvider services) => _services = services;

        public T GetViewModel<T>(ViewContext? context = null) where T : class => (T)GetViewModel(typeof(T), context);

        public object GetViewModel(Type viewModelType, ViewContext? context = null) =>
            ActivatorUtilities.GetServiceOrCreateInstance(_services, viewModelType);
    }

    /// <summary>Runs work on the application's UI thread.</summary>
    public interface IAsyncDispatcher
    {
        bool CheckAccess();

        /// <summary>Runs the action on the dispatcher's thread and returns once it has run.</summary>
        Task Invoke(Action action);

        /// <summary>Runs the function on the dispatcher's thread and returns its result.</summary>
        T Invoke<T>(Func<T> func);

        /// <summary>Queues the action; the task completes once it has run.</summary>
        Task BeginInvoke(Action action);

        Task InvokeAsync(Action action);

        Task<T> InvokeAsync<T>(Func<T> func);

        Task InvokeAsync(Func<Task> func);
    }

    /// <summary>A dispatcher over a background thread of its own: work queued from elsewhere runs there in order.</summary>
    public sealed class ThreadDispatcher : IAsyncDispatcher, IDisposable
    {
        private readonly BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;

        public ThreadDispatcher(string name = "Dispatcher")
        {
            _thread = new Thread(Run) { IsBackground = true, Name = name };
            _thread.Start();
        }

        public Thread Thread => _thread;

        public bool CheckAccess() => Thread.CurrentThread == _thread;

        public Task Invoke(Action action)
        {
            if (CheckAccess())
                action();
            else
                InvokeAsync(action).GetAwaiter().GetResult();
            return Task.CompletedTask;
        }

        public T Invoke<T>(Func<T> func) => CheckAccess() ? func() : InvokeAsync(func).GetAwaiter().GetResult();

        public Task BeginInvoke(Action action)
        {
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Add(() =>
            {
                try
                {
                    action();
                    completion.SetResult();
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                    throw;
                }
            });
            return completion.Task;
        }

        public Task InvokeAsync(Action action) => InvokeAsync(() =>
        {
            action();
            return true;
        });

        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Work()
            {
                try
                {
                    completion.SetResult(func());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }

            if (CheckAccess())
                Work();
            else
                _queue.Add(Work);
            return completion.Task;
        }

        public Task InvokeAsync(Func<Task> func) => InvokeAsync<Task>(func).Unwrap();

        public void Dispose() => _queue.CompleteAdding();

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Dispatcher work failed: {ex}");
                }
            }
        }
    }
}
