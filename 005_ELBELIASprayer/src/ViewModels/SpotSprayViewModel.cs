/*
 * Drives a lightbox screen that lists sprayer actuators for spot spraying and lets the user hide
 * some of them from the normal view, keeping that choice in the device settings. The message class
 * carries the device and navigator into the view model and forwards lifecycle calls and query
 * parameters to it. OnAppeared builds the actuator controls, waits briefly for the actuator list
 * to fill, wraps each actuator with a hidden flag, applies the stored hidden numbers and then
 * works out what to show. Edit mode shows every actuator plus the hide-all and show-all buttons,
 * and leaving edit mode writes the hidden set back and saves it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DotNext;
using DotNext.Threading;
using ELBELIA.Alta.Navigation;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Views;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System.Collections.Specialized;
using ELBELIA.Devices;

namespace ELBELIA.Sprayer.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class SpotSprayViewModel : ScreenViewModel<SpotSprayLightboxMessage>
{
    /// <summary>
    /// Starts unset and is set by the first CollectionChanged event on the actuator list, so
    /// OnAppeared can wait for the list to fill.
    /// </summary>
    private readonly AsyncManualResetEvent _actuatorsLoaded;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly IconButtonViewModel _hideAllButton;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IconButtonViewModel _showAllButton;
    private readonly IconButtonViewModel _toggleEditButton;

    /// <summary>
    /// Assigned in OnAppeared; every method that reads these expects OnAppeared to have run first.
    /// </summary>
    private List<HideableActuator> _actuators = null!;
    private INavigatorManager _navigatorManager = null!;
    private ISprayerDevice _sprayerDevice = null!;
    
    [ObservableProperty]
    private bool _isEditMode;

    /// <summary>
    /// In edit mode this is the same list instance as _actuators; otherwise it is a filtered copy.
    /// </summary>
    [ObservableProperty]
    private List<HideableActuator> _visibleActuators = default!;
    
    public SpotSprayViewModel(
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        _actuatorsLoaded = new AsyncManualResetEvent(false);

        _toggleEditButton = new IconButtonViewModel(ToggleEditMode, _loggerFactory)
        {
            CustomContent = "Pencil",
            DisplayName = Properties.Resources.SpotSpray_Edit,
        };

        // Hide-all and show-all change only the in-memory flags; nothing is saved until edit mode
        // is left through the toggle button.
        _hideAllButton = new IconButtonViewModel(() => SetAllHidden(true), _loggerFactory)
        {
            CustomContent = "SelectOff",
            DisplayName = Properties.Resources.SpotSpray_HideAll,
        };

        _showAllButton = new IconButtonViewModel(() => SetAllHidden(false), _loggerFactory)
        {
            CustomContent = "SelectAll",
            DisplayName = Properties.Resources.SpotSpray_ShowAll,
        };

        ToolbarButtons = [
            _toggleEditButton,
            _hideAllButton,
            _showAllButton,
        ];
    }

    public ActuatorControlsViewModel ActuatorControlsViewModel { get; set; } = null!;

    public List<IconButtonViewModel> ToolbarButtons { get; }

    [RelayCommand]
    private Task Close() => Message.TryHide();
    
    protected override void Dispose(bool disposing)
    {
        _actuatorsLoaded.Dispose();
        base.Dispose(disposing);
    }
    
    private void LoadHiddenActuatorsFromSettings()
    {
        // The setting holds absolute actuator numbers, not positions in the list.
        var hiddenActuators = _sprayerDevice.StoredSettings.SpotSprayHiddenActuators;

        if (hiddenActuators is null)
        {
            // If the setting is null, we don't have any hidden actuators to unhide, and there isn't anything else to do
            return;
        }

        // A stored number with no matching actuator yields null and is dropped. For example,
        // stored [3, 99] with actuators 1 to 4 hides only actuator 3.
        var hiddenActuatorVMs = hiddenActuators
            .Select(hiddenActuator => _actuators.FirstOrDefault(
                act => act.Actuator.Actuator.AbsoluteActuatorNumber == hiddenActuator))
            .Where(hiddenActuatorIfAny => hiddenActuatorIfAny is not null);

        foreach (var hiddenActuatorVM in hiddenActuatorVMs)
        {
            hiddenActuatorVM!.Hidden = true;
        }
    }

    public override async Task OnAppeared(SpotSprayLightboxMessage message)
    {
        _sprayerDevice = message.SprayerDevice;
        _navigatorManager = message.NavigatorManager;

        ActuatorControlsViewModel = new ActuatorControlsViewModel(
            _sprayerDevice,
            _sprayerDevice.SprayerFirmwareDevice.Actuators,
            _dispatcher,
            _navigatorManager,
            _loggerFactory.CreateLogger<ActuatorControlsViewModel>());

        // Subscribed before the count check so a fill that happens between the two still sets the
        // event.
        // The collection's CollectionChanged is public only through INotifyCollectionChanged.
        ((INotifyCollectionChanged)ActuatorControlsViewModel.Actuators).CollectionChanged += OnActuatorsInitialized;

        // If the list is still empty, wait at most 3 seconds. The wait result is ignored, so after
        // a timeout the code goes on with whatever the list holds, possibly nothing.
        if (ActuatorControlsViewModel.Actuators.Count is 0)
        {
            await _actuatorsLoaded.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }

        // Taken as a copy, so later changes to Actuators are not reflected in _actuators.
        _actuators = ActuatorControlsViewModel.Actuators.Select(act => new HideableActuator(act)).ToList();

        // Must run after _actuators is built and before UpdateVisibleActuators, so stored hidden
        // actuators are already filtered out on first display.
        LoadHiddenActuatorsFromSettings();

        UpdateVisibleActuators();
        UpdateVisibleToolbarButtons();
    }

    /// <summary>
    /// Any change, whether an add or a reset, sets the event, and it stays set because it is a
    /// manual reset event.
    /// </summary>
    private void OnActuatorsInitialized(object? sender, NotifyCollectionChangedEventArgs e) => _actuatorsLoaded.Set();

    private Task SaveHiddenActuatorsToSettings()
    {
        // Replaces the whole stored list. When nothing is hidden it stores an empty list rather
        // than null.
        _sprayerDevice.StoredSettings.SpotSprayHiddenActuators = _actuators
            .Where(act => act.Hidden)
            .Select(act => act.Actuator.Actuator.AbsoluteActuatorNumber)
            .ToList();

        return _sprayerDevice.SaveSettings();
    }

    private Task SetAllHidden(bool hidden)
    {
        _actuators.ForEach(act => act.Hidden = hidden);

        UpdateVisibleActuators();
        return Task.CompletedTask;
    }

    private async Task ToggleEditMode()
    {
        // Flipped first, so the branch below tests the new state.
        IsEditMode = !IsEditMode;

        if (IsEditMode)
        {
            _toggleEditButton.DisplayName = Properties.Resources.SpotSpray_FinishEditing;
            _toggleEditButton.CustomContent = "Save";
        }
        else
        {
            _toggleEditButton.DisplayName = Properties.Resources.SpotSpray_Edit;
            _toggleEditButton.CustomContent = "Pencil";
            // The save is awaited before the lists refresh, so if SaveSettings throws, the visible
            // actuators and buttons are not updated.
            await SaveHiddenActuatorsToSettings();
        }

        UpdateVisibleActuators();
        UpdateVisibleToolbarButtons();
    }

    private void UpdateVisibleActuators()
    {
        // Edit mode shows all actuators, hidden ones included, so they can be unhidden.
        VisibleActuators = IsEditMode ? _actuators : _actuators.Where(act => !act.Hidden).ToList();
    }

    private void UpdateVisibleToolbarButtons()
    {
        _hideAllButton.IsVisible = IsEditMode;
        _showAllButton.IsVisible = IsEditMode;
    }

    public partial class HideableActuator : ObservableObject
    {
        /// <summary>
        /// Pairs an actuator view model with a hidden flag that only affects this screen and what
        /// gets saved.
        /// </summary>
        public HideableActuator(ActuatorViewModel actuator) => Actuator = actuator;

        public ActuatorViewModel Actuator { get; }

        [ObservableProperty]
        private bool _hidden;
    }
}

/// <summary>
/// The parameterless constructor opens the screen as a lightbox. The Uri constructor, reached
/// through Create, is used for routed requests.
/// </summary>
[ScreenMessage]
public class SpotSprayLightboxMessage : ScreenChangeMessage<SpotSprayViewModel>, IRoutableScreenRequest
{
    private NameValueCollection? _query;
    public string RouteName { get; } = "SpotSprayLightbox";

    public SpotSprayLightboxMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.Lightbox;
    }

    public INavigatorManager NavigatorManager { get; set; } = null!;

    public ISprayerDevice SprayerDevice { get; set; } = null!;

    private SpotSprayLightboxMessage(Uri uri) : base(uri)
    {
    }

    public static SpotSprayLightboxMessage Create(Uri uri)
    {
        return new SpotSprayLightboxMessage(uri);
    }

    /// <summary>
    /// Values are URL-decoded and kept in _query, so OnAppearing can pass them on once the view
    /// model exists. They are also handled at once.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var col = new NameValueCollection();
        foreach (var param in parameters)
        {
            col.Add(param.Key, System.Net.WebUtility.UrlDecode(param.Value));
        }

        _query = col;
        HandleQueryParameters(col);
    }

    protected override sealed async Task OnAppearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The stored query goes to the view model once and is then cleared, so a later reshow does
        // not apply it again.
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected override sealed async Task OnAppeared(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        // The view model's OnAppeared, including the wait of up to 3 seconds for actuators,
        // completes before the base OnAppeared runs.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected override sealed async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected override sealed async Task OnDisappearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow,
        System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // The view model can cancel the disappearing step, and in that case the base
            // OnDisappearing is skipped.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // Also forwarded to the view model, but only once it exists; before that the copy kept in
        // _query covers it.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
