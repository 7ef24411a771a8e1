// Stand-in for the maker's notifications (DorneBex.Mvvm.Notification): toasts, user notifications with their
// actions, blocking notifications and progress overlays. Without a screen they are written to the log
// (NotificationCenter.Logger) and raised as NotificationCenter.Posted; the action a user would pick is answered by
// NotificationCenter.Answer (set by the start or a test), none when it is unset.
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Mvvm.Notification
{
    /// <summary>How urgently a notification is put before the user.</summary>
    public enum NotificationPriority
    {
        Low,
        Normal,
        High
    }

    public enum NotificationSeverity
    {
        Normal,
        Information,
        Informational = Information,
        Success,
        Warning,
        Error
    }

    public enum NotificationKind
    {
        Toast,
        User,
        Blocking,
        Progress
    }

    /// <summary>A button of a notification.</summary>
    public sealed class NotificationAction
    {
        private readonly Func<Task> _action;

        private NotificationAction(string text, Func<Task> action, bool closeNotificationOnAction)
        {
            Text = text;
            _action = action;
            CloseNotificationOnAction = closeNotificationOnAction;
        }

        public string Text { get; }

        public bool CloseNotificationOnAction { get; }

        /// <summary>The button shown as the default one.</summary>
        public bool IsDefault { get; private init; }

        public Task Execute() => _action();

        public static NotificationAction ForAction(Action action, string text, bool closeNotificationOnAction = true, bool isDefault = false) =>
            new(text, () =>
            {
                action();
                return Task.CompletedTask;
            }, closeNotificationOnAction) { IsDefault = isDefault };

        public static NotificationAction ForAction(Func<Task> action, string text, bool closeNotificationOnAction = true, bool isDefault = false) =>
            new(text, action, closeNotificationOnAction) { IsDefault = isDefault };

        public static NotificationAction NoOp(string text) => new(text, () => Task.CompletedTask, true);
    }

    public sealed record NotificationRecord(NotificationKind Kind, NotificationSeverity Severity, string Message, string Title,
        IReadOnlyList<NotificationAction> Actions)
    {
        public DateTime TimeStamp { get; } = DateTime.Now;

        public ProgressMessage? Progress { get; init; }
    }

    public static class NotificationCenter
    {
        private static ILogger _logger = NullLogger.Instance;

        /// <summary>Where notifications are written.</summary>
        public static ILogger Logger
        {
            get => _logger;
            set => _logger = value ?? NullLogger.Instance;
        }

        /// <summary>Picks the action the user takes on a notification with actions; null picks none.</summary>
        public static Func<NotificationRecord, NotificationAction?>? Answer { get; set; }

        public static event EventHandler<NotificationRecord>? Posted;

        /// <summary>Writes the notification to the log and raises <see cref="Posted"/>.</summary>
        public static void Post(NotificationRecord record)
        {
            var level = record.Severity switch
            {
                NotificationSeverity.Error => LogLevel.Error,
                NotificationSeverity.Warning => LogLevel.Warning,
                _ => LogLevel.Information
            };
            Logger.Log(level, "{Kind} notification [{Severity}] {Title}: {Message}{Actions}", record.Kind, record.Severity, record.Title,
                record.Message, record.Actions.Count > 0 ? " (" + string.Join(" / ", record.Actions.Select(a => a.Text)) + ")" : string.Empty);
            Posted?.Invoke(null, record);
        }

        /// <summary>Posts the notification and runs the action <see cref="Answer"/> picks, if any.</summary>
        public static async Task PostAndAnswer(NotificationRecord record)
        {
            Post(record);
            var action = record.Actions.Count > 0 ? Answer?.Invoke(record) : null;
            if (action is not null)
            {
                Logger.LogInformation("Notification {Title} answered: {Action}", record.Title, action.Text);
                await action.Execute().ConfigureAwait(false);
            }
        }

        internal static NotificationRecord Make(NotificationKind kind, NotificationSeverity severity, string message, string title,
            NotificationAction[]? actions) =>
            new(kind, severity, message ?? string.Empty, title ?? string.Empty, actions ?? Array.Empty<NotificationAction>());
    }

    /// <summary>Toasts posted without waiting; each returns the toast so it can be dismissed.</summary>
    public static class ToastNotificationPost
    {
        public static ToastNotification Send(string message, string title, NotificationSeverity severity = NotificationSeverity.Normal)
        {
            var toast = new ToastNotification(message, title, severity);
            NotificationCenter.Post(NotificationCenter.Make(NotificationKind.Toast, severity, message, title, null));
            return toast;
        }

        public static ToastNotification SendSuccess(string message, string title) => Send(message, title, NotificationSeverity.Success);

        public static ToastNotification SendWarning(string message, string title) => Send(message, title, NotificationSeverity.Warning);

        public static ToastNotification SendError(string message, string title) => Send(message, title, NotificationSeverity.Error);

        public static ToastNotification SendFailure(string message, string title) => Send(message, title, NotificationSeverity.Error);
    }

    /// <summary>A toast: shown until it times out or is dismissed.</summary>
    public sealed class ToastNotification
    {
        internal ToastNotification(string message, string title, NotificationSeverity severity)
        {
            Message = message;
            Title = title;
            Severity = severity;
        }

        public string Message { get; }

        public string Title { get; }

        public NotificationSeverity Severity { get; }

        public DateTime TimeStamp { get; } = DateTime.Now;

        public bool IsDismissed { get; private set; }

        public void Dismiss()
        {
            if (IsDismissed)
                return;
            IsDismissed = true;
            NotificationCenter.Logger.LogInformation("Toast {Title} dismissed", Title);
        }

        public static Task Show(string message, string title, NotificationSeverity severity = NotificationSeverity.Normal)
        {
            ToastNotificationPost.Send(message, title, severity);
            return Task.CompletedTask;
        }

        public static Task ShowSuccess(string message, string title) => Show(message, title, NotificationSeverity.Success);

        public static Task ShowWarning(string message, string title) => Show(message, title, NotificationSeverity.Warning);

        public static Task ShowError(string message, string title) => Show(message, title, NotificationSeverity.Error);

        public static Task ShowError(string message) => ShowError(message, string.Empty);
    }

    /// <summary>User notifications (with actions) posted without waiting for the answer; each returns the notification so it can be dismissed.</summary>
    public static class UserNotificationPost
    {
        public static UserNotification Send(string message, string title, NotificationSeverity severity, params NotificationAction[] actions)
        {
            _ = NotificationCenter.PostAndAnswer(NotificationCenter.Make(NotificationKind.User, severity, message, title, actions));
            return new UserNotification(message, title);
        }

        public static UserNotification SendNormal(string message, string title, params NotificationAction[] actions) =>
            Send(message, title, NotificationSeverity.Normal, actions);

        public static UserNotification SendSuccess(string message, string title, params NotificationAction[] actions) =>
            Send(message, title, NotificationSeverity.Success, actions);

        public static UserNotification SendWarning(string message, string title = "", params NotificationAction[] actions) =>
            Send(message, title, NotificationSeverity.Warning, actions);

        public static UserNotification SendError(string message, string title, params NotificationAction[] actions) =>
            Send(message, title, NotificationSeverity.Error, actions);

        /// <summary>A Yes/No question; the response gives a <see cref="ConfirmationNotification"/> under the answer given.</summary>
        public static async Task<PromptResponse> SendPrompt(string message, string title)
        {
            var confirmed = false;
            await NotificationCenter.PostAndAnswer(NotificationCenter.Make(NotificationKind.User, NotificationSeverity.Warning, message, title,
                new[] { NotificationAction.ForAction(() => confirmed = true, "Yes"), NotificationAction.NoOp("No") })).ConfigureAwait(false);
            return new PromptResponse(confirmed, new ConfirmationNotification(message, title));
        }

        /// <summary>Asks a yes/no question; the answer is the action picked (none when the token is cancelled first).</summary>
        public static async Task<QuestionResponse> SendQuestion(string title, string message, CancellationToken cancellationToken = default)
        {
            var response = QuestionResponse.None;
            await NotificationCenter.PostAndAnswer(NotificationCenter.Make(NotificationKind.User, NotificationSeverity.Normal, message, title, new[]
            {
                NotificationAction.ForAction(() => response = QuestionResponse.Yes, "Yes"),
                NotificationAction.ForAction(() => response = QuestionResponse.No, "No"),
            })).WaitAsync(cancellationToken).ConfigureAwait(false);
            return response;
        }
    }

    /// <summary>The answer to a question.</summary>
    public enum QuestionResponse
    {
        None,
        Yes,
        No
    }

    public static class QuestionResponseExtensions
    {
        public static bool IsYes(this QuestionResponse response) => response == QuestionResponse.Yes;
    }

    /// <summary>The answer to a prompt: indexed by an answer, the notification when that was the answer given (else null).</summary>
    public sealed class PromptResponse
    {
        private readonly bool _answer;
        private readonly UserNotification _notification;

        public PromptResponse(bool answer, UserNotification notification)
        {
            _answer = answer;
            _notification = notification;
        }

        public UserNotification? this[bool answer] => answer == _answer ? _notification : null;
    }

    /// <summary>A prompt the user confirmed.</summary>
    public sealed class ConfirmationNotification : UserNotification
    {
        public ConfirmationNotification(string message, string title)
            : base(message, title)
        {
        }
    }

    /// <summary>User notifications (with actions) awaited until answered; an instance is a posted one, which can be dismissed.</summary>
    public class UserNotification
    {
        public UserNotification(string message, string title)
        {
            Message = message;
            Title = title;
        }

        public string Message { get; }

        public string Title { get; }

        public bool IsDismissed { get; private set; }

        public void Dismiss()
        {
            if (IsDismissed)
                return;
            IsDismissed = true;
            NotificationCenter.Logger.LogInformation("Notification {Title} dismissed", Title);
        }

        public static Task Show(string message, string title, NotificationSeverity severity, params NotificationAction[] actions) =>
            NotificationCenter.PostAndAnswer(NotificationCenter.Make(NotificationKind.User, severity, message, title, actions));

        public static Task Show(string message, string header, NotificationSeverity severity, NotificationPriority priority,
            params NotificationAction[] actions) =>
            Show(message, header, severity, actions);

        public static Task ShowNormal(string message, string title, params NotificationAction[] actions) =>
            Show(message, title, NotificationSeverity.Normal, actions);

        public static Task ShowWarning(string message, string title = "", params NotificationAction[] actions) =>
            Show(message, title, NotificationSeverity.Warning, actions);

        public static Task ShowError(string message, string title, params NotificationAction[] actions) =>
            Show(message, title, NotificationSeverity.Error, actions);
    }

    /// <summary>
    /// Notifications that block the screen until answered: the outer task completes once shown, the inner one once
    /// the picked action has run.
    /// </summary>
    public static class BlockingUserNotification
    {
        public static Task<Task> Show(string message, string title, NotificationSeverity severity, params NotificationAction[] actions) =>
            Task.FromResult(NotificationCenter.PostAndAnswer(NotificationCenter.Make(NotificationKind.Blocking, severity, message, title, actions)));

        public static Task<Task> ShowWarning(string message, string title, params NotificationAction[] actions) =>
            Show(message, title, NotificationSeverity.Warning, actions);

        public static Task<Task> ShowError(string message, string title, params NotificationAction[] actions) =>
            Show(message, title, NotificationSeverity.Error, actions);
    }

    /// <summary>Progress overlays posted with a cancel callback.</summary>
    public static class ProgressMessagePost
    {
        public static Task<ProgressMessage> Send(string text, Action? onCancel = null) =>
            Task.FromResult(new ProgressMessage(null, text, onCancel is not null, onCancel));
    }
}
