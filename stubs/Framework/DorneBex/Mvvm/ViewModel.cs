// Stand-in for the maker's view-model bases (DorneBex.Mvvm.ViewModel): built over CommunityToolkit.Mvvm's
// ObservableValidator, so its source generator serves [ObservableProperty]/[RelayCommand]/[NotifyDataErrorInfo]
// in the classes derived from them. No WPF type is touched.
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Mvvm.ViewModel
{
    public interface IViewModel : INotifyPropertyChanged, IDisposable
    {
        event EventHandler? Disposed;

        bool IsDisposed { get; }
    }

    public abstract class ViewModelBase : ObservableValidator, IViewModel, IDisposableContainer
    {
        private readonly List<IDisposable> _disposables = new();

        protected ViewModelBase() : this(NullLogger.Instance)
        {
        }

        protected ViewModelBase(ILoggerFactory loggerFactory)
        {
            Logger = loggerFactory?.CreateLogger(GetType()) ?? NullLogger.Instance;
        }

        protected ViewModelBase(ILogger logger) => Logger = logger ?? NullLogger.Instance;

        public event EventHandler? Disposed;

        public bool IsDisposed { get; private set; }

        protected ILogger Logger { get; }

        void IDisposableContainer.AddDisposable(IDisposable disposable)
        {
            lock (_disposables)
                _disposables.Add(disposable);
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            IDisposable[] disposables;
            lock (_disposables)
            {
                disposables = _disposables.ToArray();
                _disposables.Clear();
            }

            foreach (var disposable in disposables)
                disposable.Dispose();
        }
    }

    /// <summary>A screen's view model: its message hands it the screen's lifecycle.</summary>
    public abstract class ScreenViewModel<TMessage> : ViewModelBase where TMessage : class, IScreenChangeMessage
    {
        protected ScreenViewModel()
        {
        }

        protected ScreenViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        protected ScreenViewModel(ILogger logger) : base(logger)
        {
        }

        /// <summary>The message the screen is shown by.</summary>
        public TMessage? Message { get; protected set; }

        public virtual Task OnAppearing(TMessage message)
        {
            Message = message;
            return Task.CompletedTask;
        }

        public virtual Task OnAppeared(TMessage message)
        {
            Message ??= message;
            return Task.CompletedTask;
        }

        public virtual Task OnDisappearing(TMessage message, CancelEventArgs cancelEventArgs) => Task.CompletedTask;

        public virtual Task OnDisappeared(TMessage message) => Task.CompletedTask;

        /// <summary>The query values of the request that shows the screen.</summary>
        public virtual void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
        }
    }

    /// <summary>
    /// A progress overlay while work runs; disposing it closes it. It is written to the notification log, and
    /// <see cref="Cancel"/> (the overlay's cancel button) cancels <see cref="CancellationToken"/>.
    /// </summary>
    public class ProgressMessage : IAsyncDisposable, IDisposable, IProgressNotifier
    {
        private readonly CancellationTokenSource _cancellation;
        private readonly Action? _onCancel;
        private string? _status;

        public ProgressMessage(object? owner, string? text, bool isCancelable = false, Action? onCancel = null)
            : this(owner, text, isCancelable, onCancel, null)
        {
        }

        /// <summary>
        /// A progress overlay (cancellable when given <paramref name="cancellationTokenSource"/>), put up by
        /// <see cref="Show"/> and taken down by <see cref="Hide"/>.
        /// </summary>
        public ProgressMessage(string? header = null, Progress? progress = null, bool indeterminate = false,
            CancellationTokenSource? cancellationTokenSource = null)
            : this(null, header, cancellationTokenSource != null, null, cancellationTokenSource)
        {
            Progress = progress ?? ViewModel.Progress.None;
            IsIndeterminate = indeterminate;
        }

        /// <summary>A progress message posted at a priority (with a progress bar that moves on its own when asked).</summary>
        public ProgressMessage(Notification.UserMessagePriority priority, string? text, bool useFakeProgress = false)
            : this(null, text, false, null, null)
        {
            Progress = ViewModel.Progress.None;
            IsIndeterminate = !useFakeProgress;
        }

        /// <summary>A progress whose cancel button cancels the caller's <paramref name="cancellationTokenSource"/>.</summary>
        private ProgressMessage(object? owner, string? text, bool isCancelable, Action? onCancel, CancellationTokenSource? cancellationTokenSource)
        {
            _cancellation = cancellationTokenSource ?? new CancellationTokenSource();
            Owner = owner;
            Text = text;
            IsCancelable = isCancelable;
            _onCancel = onCancel;
            Notification.NotificationCenter.Post(new Notification.NotificationRecord(Notification.NotificationKind.Progress,
                Notification.NotificationSeverity.Information, text ?? string.Empty, string.Empty, Array.Empty<Notification.NotificationAction>())
            {
                Progress = this
            });
        }

        public object? Owner { get; }

        public string? Text { get; }

        public bool IsCancelable { get; }

        public bool IsClosed { get; private set; }

        public string? Status
        {
            get => _status;
            set
            {
                _status = value;
                Notification.NotificationCenter.Logger.LogInformation("Progress {Text}: {Status}", Text, value);
            }
        }

        public CancellationToken CancellationToken => _cancellation.Token;

        /// <summary>The token the overlay's cancel button cancels (the same as <see cref="CancellationToken"/>).</summary>
        public CancellationToken CancellationSource => _cancellation.Token;

        public Progress Progress { get; private set; }

        public bool IsIndeterminate { get; private set; }

        public void UpdateStatus(string status) => Status = status;

        public void UpdateProgress(Progress progress)
        {
            Progress = progress;
            IsIndeterminate = false;
        }

        /// <summary>Shows <paramref name="percent"/> per cent done, with a new status text when given.</summary>
        public void UpdateProgress(int percent, string? text = null)
        {
            if (text is not null)
                Status = text;
            UpdateProgress(new Progress(percent / 100.0));
        }

        /// <summary>Puts the overlay up (it is posted to the notification log when made).</summary>
        public Task Show()
        {
            IsClosed = false;
            return Task.CompletedTask;
        }

        /// <summary>Takes the overlay down.</summary>
        public Task Hide()
        {
            Dispose();
            return Task.CompletedTask;
        }

        public static Task<ProgressMessage> ShowAsync(string? text = null, bool isCanceable = false) =>
            Task.FromResult(new ProgressMessage(null, text, isCanceable));

        public static Task<ProgressMessage> ShowAsync(string? text, string? header, bool isCancelable,
            CancellationTokenSource? cancellationTokenSource) =>
            Task.FromResult(new ProgressMessage(null, header is null ? text : $"{header}: {text}", isCancelable, null, cancellationTokenSource));

        public void Cancel()
        {
            _cancellation.Cancel();
            _onCancel?.Invoke();
        }

        public void Dispose()
        {
            if (IsClosed)
                return;
            IsClosed = true;
            Notification.NotificationCenter.Logger.LogInformation("Progress {Text} closed", Text);
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}

namespace DorneBex.Mvvm.ViewModel.Validation
{
    /// <summary>
    /// A required value whose message is a resource format filled with arguments; each argument that names a
    /// property of <see cref="ErrorArgumentsResourceType"/> is replaced by that resource's text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute
    {
        public object[]? ErrorArguments { get; set; }

        public Type? ErrorArgumentsResourceType { get; set; }

        public override string FormatErrorMessage(string name)
        {
            if (ErrorArguments is not { Length: > 0 })
                return base.FormatErrorMessage(name);
            var arguments = ErrorArguments.Select(ResolveArgument).ToArray();
            return string.Format(ErrorMessageString, arguments);
        }

        private object? ResolveArgument(object argument)
        {
            if (argument is string key && ErrorArgumentsResourceType is not null)
            {
                var property = ErrorArgumentsResourceType.GetProperty(key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (property?.GetValue(null) is string text)
                    return text;
            }

            return argument;
        }
    }
}
