// Stand-in for the maker's screen navigation (DorneBex.Mvvm): screen-change messages that ask the host to show
// or hide a screen and carry its lifecycle (appearing, appeared, disappearing, disappeared) to the view model.
// The host sets ScreenNavigation.Current; HeadlessViewNavigation shows screens without any view.
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Mvvm
{
    /// <summary>Where a view model lives and when its screen is cleaned up; the host adds its own contexts.</summary>
    public class ViewContext
    {
        public ViewContext(string name) => Name = name;

        public string Name { get; }

        public static readonly ViewContext None = new(nameof(None));
        public static readonly ViewContext Any = new(nameof(Any));
        public static readonly ViewContext CleanOnMain = new(nameof(CleanOnMain));

        public override string ToString() => Name;
    }

    public enum ScreenRequestType
    {
        OpenScreen,
        ShowModalScreen,
        Show,
        /// <summary>Shown over the current screen, which stays underneath.</summary>
        Lightbox
    }

    public interface IScreenChangeMessage
    {
        ScreenRequestType Type { get; }

        ViewContext Context { get; }

        Uri? Uri { get; }

        Type ViewModelType { get; }

        IViewModel? CurrentViewModel { get; }

        bool IsShown { get; }

        /// <summary>Same as <see cref="IsShown" />: the screen is up.</summary>
        bool IsShowing { get; }

        /// <summary>Raised once the screen has been hidden.</summary>
        event EventHandler<AsyncEventArgs>? Hidden;

        Task Show();

        Task<bool> TryHide();

        /// <summary>Runs <paramref name="callback"/> once the screen has been hidden.</summary>
        void OnHidden(Func<Task> callback);

        Task RaiseAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow);

        Task RaiseAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow);

        Task RaiseDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs);

        Task RaiseDisappeared(IViewNavigation viewHost);
    }

    /// <summary>A request made through a route name and query values.</summary>
    public interface IRoutableScreenRequest
    {
        string RouteName { get; }

        void ApplyQueryAttributes(IDictionary<string, string> parameters);
    }

    /// <summary>A view model that can make the message that shows it when navigation starts without one.</summary>
    public interface IScreenChangeMessageDefaultProvider
    {
        IScreenChangeMessage CreateScreenMessage();
    }

    /// <summary>The host's screen navigation.</summary>
    public interface IViewNavigation
    {
        Task ShowScreen(IScreenChangeMessage message);

        Task<bool> HideScreen(IScreenChangeMessage message);
    }

    public static class ScreenNavigation
    {
        /// <summary>The navigation messages are shown through; set by the host.</summary>
        public static IViewNavigation? Current { get; set; }

        internal static IViewNavigation Required =>
            Current ?? throw new InvalidOperationException("No screen navigation has been set up by the host.");
    }

    public abstract class ScreenChangeMessage<TViewModel> : IScreenChangeMessage where TViewModel : class, IViewModel
    {
        private readonly List<Func<Task>> _hiddenCallbacks = new();

        protected ScreenChangeMessage(ViewContext context) => Context = context;

        protected ScreenChangeMessage(Uri uri) : this(ViewContext.None) => Uri = uri;

        protected ScreenChangeMessage(TViewModel viewModel, ViewContext context) : this(context) => ViewModel = viewModel;

        public ScreenRequestType Type { get; set; } = ScreenRequestType.OpenScreen;

        public ViewContext Context { get; }

        public Uri? Uri { get; }

        public Type ViewModelType => typeof(TViewModel);

        public TViewModel? ViewModel { get; private set; }

        IViewModel? IScreenChangeMessage.CurrentViewModel => ViewModel;

        public bool IsShown { get; private set; }

        public bool IsShowing => IsShown;

        public event EventHandler<AsyncEventArgs>? Hidden;

        /// <summary>The query values last handed to the screen.</summary>
        protected NameValueCollection? QueryParameters { get; private set; }

        public Task Show() => ScreenNavigation.Required.ShowScreen(this);

        public Task<bool> TryHide() => IsShown ? ScreenNavigation.Required.HideScreen(this) : Task.FromResult(false);

        public void OnHidden(Func<Task> callback)
        {
            lock (_hiddenCallbacks)
                _hiddenCallbacks.Add(callback);
        }

        Task IScreenChangeMessage.RaiseAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow) => OnAppearing(viewHost, viewModel, isReshow);

        Task IScreenChangeMessage.RaiseAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow) => OnAppeared(viewHost, viewModel, isReshow);

        Task IScreenChangeMessage.RaiseDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs) =>
            OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs);

        async Task IScreenChangeMessage.RaiseDisappeared(IViewNavigation viewHost)
        {
            await OnDisappeared(viewHost).ConfigureAwait(false);
            Func<Task>[] callbacks;
            lock (_hiddenCallbacks)
            {
                callbacks = _hiddenCallbacks.ToArray();
                _hiddenCallbacks.Clear();
            }

            foreach (var callback in callbacks)
                await callback().ConfigureAwait(false);
            Hidden?.Invoke(this, new AsyncEventArgs());
        }

        /// <summary>The screen is about to show <paramref name="viewModel"/>; the message takes it as its view model.</summary>
        protected virtual Task OnAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
        {
            if (viewModel is TViewModel typed)
                ViewModel = typed;
            IsShown = true;
            return Task.CompletedTask;
        }

        protected virtual Task OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow) => Task.CompletedTask;

        protected virtual Task OnDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs) =>
            Task.CompletedTask;

        protected virtual Task OnDisappeared(IViewNavigation viewHost)
        {
            IsShown = false;
            return Task.CompletedTask;
        }

        protected virtual void HandleQueryParameters(NameValueCollection nameValueCollection) => QueryParameters = nameValueCollection;
    }

    public static class ScreenChangeMessageExtensions
    {
        /// <summary>Applies <paramref name="update"/> to the message, then hides its screen.</summary>
        public static Task<bool> TryHide<TMessage>(this TMessage message, Action<TMessage> update) where TMessage : IScreenChangeMessage
        {
            update(message);
            return message.TryHide();
        }

        public static TMessage AfterHidden<TMessage>(this TMessage message, Action<TMessage> callback) where TMessage : IScreenChangeMessage
        {
            message.OnHidden(() =>
            {
                callback(message);
                return Task.CompletedTask;
            });
            return message;
        }

        /// <summary>Runs the callback (awaited when it returns a task) once the screen has been hidden.</summary>
        public static TMessage AfterHidden<TMessage, TResult>(this TMessage message, Func<TMessage, TResult> callback) where TMessage : IScreenChangeMessage
        {
            message.OnHidden(() => callback(message) switch
            {
                Task task => task,
                ValueTask valueTask => valueTask.AsTask(),
                _ => Task.CompletedTask
            });
            return message;
        }
    }

    /// <summary>
    /// Screen navigation without views: shows a message's view model (built by the locator when the message has
    /// none) through its lifecycle, keeps the shown screens, and hides them on request unless the view model cancels.
    /// </summary>
    public class HeadlessViewNavigation : IViewNavigation
    {
        private readonly IViewModelLocator? _locator;
        private readonly ILogger _logger;
        private readonly List<IScreenChangeMessage> _shown = new();

        public HeadlessViewNavigation(IViewModelLocator? locator, ILogger? logger = null)
        {
            _locator = locator;
            _logger = logger ?? NullLogger.Instance;
        }

        /// <summary>Raised once a screen has appeared (a test or the start answers it from here).</summary>
        public event EventHandler<IScreenChangeMessage>? ScreenShown;

        public IReadOnlyList<IScreenChangeMessage> ShownScreens
        {
            get
            {
                lock (_shown)
                    return _shown.ToList();
            }
        }

        public async Task ShowScreen(IScreenChangeMessage message)
        {
            var viewModel = message.CurrentViewModel ?? _locator?.GetViewModel(message.ViewModelType, message.Context) as IViewModel;
            _logger.LogInformation("Showing screen {Screen} ({Type})", message.GetType().Name, message.Type);
            await message.RaiseAppearing(this, viewModel, false).ConfigureAwait(false);
            lock (_shown)
                _shown.Add(message);
            await message.RaiseAppeared(this, viewModel, false).ConfigureAwait(false);
            ScreenShown?.Invoke(this, message);
        }

        public async Task<bool> HideScreen(IScreenChangeMessage message)
        {
            var cancel = new CancelEventArgs();
            await message.RaiseDisappearing(this, message.CurrentViewModel, false, cancel).ConfigureAwait(false);
            if (cancel.Cancel)
            {
                _logger.LogInformation("Hiding screen {Screen} was cancelled", message.GetType().Name);
                return false;
            }

            lock (_shown)
                _shown.Remove(message);
            await message.RaiseDisappeared(this).ConfigureAwait(false);
            _logger.LogInformation("Hid screen {Screen}", message.GetType().Name);
            return true;
        }
    }
}
