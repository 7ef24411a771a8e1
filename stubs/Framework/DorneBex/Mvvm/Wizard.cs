// Stand-in for the maker's wizard view models (DorneBex.Mvvm): a wizard step with its next/back/ok commands and
// the lightbox screen that holds the current step. The step's view is built only when a host asks (GetView).
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace DorneBex.Mvvm
{
    public abstract class WizardStep : ViewModelBase
    {
        private bool _showFullScreen;
        private bool _showButtonPanel = true;

        protected WizardStep(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            NextCommand = new AsyncRelayCommand(Next, CanGoNext);
            BackCommand = new AsyncRelayCommand(Back, CanGoBack);
            OkCommand = new AsyncRelayCommand(Ok, CanSelectOk);
        }

        public IAsyncRelayCommand NextCommand { get; }

        public IAsyncRelayCommand BackCommand { get; }

        public IAsyncRelayCommand OkCommand { get; }

        public bool ShowFullScreen
        {
            get => _showFullScreen;
            set => SetProperty(ref _showFullScreen, value);
        }

        public bool ShowButtonPanel
        {
            get => _showButtonPanel;
            set => SetProperty(ref _showButtonPanel, value);
        }

        /// <summary>The step's view, built for a host that shows it.</summary>
        public Task<IView> GetView() => CreateView();

        protected abstract Task<IView> CreateView();

        protected virtual bool CanGoNext() => false;

        protected virtual bool CanGoBack() => false;

        protected virtual bool CanSelectOk() => false;

        protected virtual Task Next() => Task.CompletedTask;

        protected virtual Task Back() => Task.CompletedTask;

        protected virtual Task Ok() => Task.CompletedTask;

        /// <summary>Re-reads whether each command can run.</summary>
        protected virtual void InvalidateCommands()
        {
            NextCommand.NotifyCanExecuteChanged();
            BackCommand.NotifyCanExecuteChanged();
            OkCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>A wizard shown in a lightbox: the screen's view model holding the step on show.</summary>
    public abstract class WizardLightboxViewModel<TMessage, TStep> : ScreenViewModel<TMessage>
        where TMessage : class, IScreenChangeMessage
        where TStep : WizardStep
    {
        private TStep? _currentStep;

        protected WizardLightboxViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        public TStep? CurrentStep
        {
            get => _currentStep;
            private set => SetProperty(ref _currentStep, value);
        }

        protected Task LoadStep(TStep step)
        {
            CurrentStep = step;
            Logger.LogDebug("Wizard step {Step} loaded", step.GetType().Name);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Mvvm.Input
{
    /// <summary>The maker's helper on the toolkit's commands (its users call it wherever they use the commands).</summary>
    public static class RelayCommandExtensions
    {
        /// <summary>Tells the command's users to re-read whether it can run.</summary>
        public static void InvalidateCanExecute(this IRelayCommand command) => command.NotifyCanExecuteChanged();
    }
}

namespace CommunityToolkit.Mvvm.Messaging
{
    /// <summary>The maker's helper on the toolkit's messenger.</summary>
    public static class MessengerExtensions
    {
        /// <summary>Registers the handler unless the recipient already is registered for the message.</summary>
        public static void RegisterSafe<TMessage>(this IMessenger messenger, object recipient, MessageHandler<object, TMessage> handler)
            where TMessage : class
        {
            if (!messenger.IsRegistered<TMessage>(recipient))
                messenger.Register(recipient, handler);
        }
    }
}
