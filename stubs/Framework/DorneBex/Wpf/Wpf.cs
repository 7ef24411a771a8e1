// Stand-in for the maker's WPF layer (DorneBex.Wpf): the WPF view interface, the builder that binds a view to its
// view model through the screen lifecycle, dispatcher helpers, the button icon names and the icon button view
// model. Only the view interface and the dispatcher helpers touch WPF types; the view model does not.
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf
{
    /// <summary>A view that is a WPF element, so the host can size, place and watch it.</summary>
    public interface IWinView : IView
    {
        double ActualHeight { get; }

        double ActualWidth { get; }

        double Height { get; set; }

        double Width { get; set; }

        double MinHeight { get; set; }

        double MinWidth { get; set; }

        double MaxHeight { get; set; }

        double MaxWidth { get; set; }

        Thickness Margin { get; set; }

        HorizontalAlignment HorizontalAlignment { get; set; }

        VerticalAlignment VerticalAlignment { get; set; }

        Visibility Visibility { get; set; }

        object? Tag { get; set; }

        bool IsFocused { get; }

        bool IsVisible { get; }

        bool IsLoaded { get; }

        event DependencyPropertyChangedEventHandler DataContextChanged;

        event DependencyPropertyChangedEventHandler IsVisibleChanged;

        event MouseButtonEventHandler MouseDown;

        event MouseButtonEventHandler MouseUp;

        event RoutedEventHandler Loaded;
    }

    public interface IWinView<out T> : IWinView, IView<T>
    {
    }

    /// <summary>Binds a view to its view model and runs the screen lifecycle of the view model's default message.</summary>
    public class WinViewBuilder
    {
        private readonly IViewFactory _viewFactory;
        private readonly IViewModelLocator _viewModelLocator;

        public WinViewBuilder(IViewFactory viewFactory, IViewModelLocator viewModelLocator)
        {
            _viewFactory = viewFactory;
            _viewModelLocator = viewModelLocator;
        }

        /// <summary>
        /// Runs the appearing part of the lifecycle and binds the view; the returned task runs the appeared part, to be
        /// awaited once the view is placed.
        /// </summary>
        public async Task<(IView View, Task OnAppeared)> InitializeViewWithLifecycle(IView view, IViewModel viewModel, IScreenChangeMessage? message = null)
        {
            message ??= (viewModel as IScreenChangeMessageDefaultProvider)?.CreateScreenMessage();
            var navigation = ScreenNavigation.Current!;
            if (message is not null)
                await message.RaiseAppearing(navigation, viewModel, false).ConfigureAwait(false);
            view.BindViewModel(viewModel);
            var onAppeared = message is null ? Task.CompletedTask : message.RaiseAppeared(navigation, viewModel, false);
            return (view, onAppeared);
        }
    }

    public static class DispatcherExtensions
    {
        /// <summary>Runs the action now when on the dispatcher's thread, else waits for the dispatcher to run it.</summary>
        public static void SafeInvoke(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        public static Task SafeBeginInvoke(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return dispatcher.BeginInvoke(action).Task;
        }

        public static Task SafeInvokeAsync(this Dispatcher dispatcher, Func<Task> func) =>
            dispatcher.CheckAccess() ? func() : dispatcher.InvokeAsync(func).Task.Unwrap();
    }

    /// <summary>The icons of the host's icon set a button can show.</summary>
    public enum ButtonIcons
    {
        Empty = 0,
        Close,
        ConnectionSettings,
        CoordinateView,
        Device,
        FlagWhite,
        Gnss,
        GpsGuidance,
        Info,
        MoreActions,
        Tablet,
        Sensor,
        SaveFile,
        SelectFile,
        SetupArrow,
        Spray,
        Sprayer,
        Tools,
        View_Player_Pause,
        View_Player_Play,
        Lightbulb,
        Debug,
        Download,
        Upload,
        Hydraulic
    }
}

namespace DorneBex.Wpf.ViewModels
{
    using CommunityToolkit.Mvvm.Input;
    using Microsoft.Extensions.Logging;

    /// <summary>A button with an icon and a name; clicking runs its command, or <see cref="OnClick"/> when it has none.</summary>
    public class IconButtonViewModel : ViewModelBase
    {
        private string? _displayName;
        private ButtonIcons _icon;
        private object? _customContent;

        public IconButtonViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            Command = new AsyncRelayCommand(ClickAsync, CanClick);
        }

        /// <summary>True while a click is being handled.</summary>
        public bool IsBusy { get; private set; }

        private async Task ClickAsync()
        {
            IsBusy = true;
            try
            {
                await OnClick();
            }
            finally
            {
                IsBusy = false;
            }
        }

        public IconButtonViewModel(ICommand command, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            Command = command;
        }

        /// <summary>A button whose click runs <paramref name="execute"/>.</summary>
        public IconButtonViewModel(Func<Task> execute, ILoggerFactory loggerFactory) : this(new AsyncRelayCommand(execute), loggerFactory)
        {
        }

        private bool _isVisible = true;

        /// <summary>Whether the button is shown.</summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public ICommand Command { get; }

        public string? DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public ButtonIcons Icon
        {
            get => _icon;
            set => SetProperty(ref _icon, value);
        }

        /// <summary>Content shown instead of the icon (an icon name of the host's set, for example).</summary>
        public object? CustomContent
        {
            get => _customContent;
            set => SetProperty(ref _customContent, value);
        }

        protected virtual Task OnClick() => Task.CompletedTask;

        protected virtual bool CanClick() => true;
    }
}
