using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using SELVEREN.Common.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
/// Screen view model that contains child steps used in Ab-line capture setup.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class HarvestAbLineCaptureSetupViewModel : ScreenViewModel<HarvestAbLineCaptureSetupMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly IView _failureView;
    private readonly HarvestAbLineCaptureSetupFailureViewModel _failureViewModel;

    private readonly IGeoMapStorage _mapStorage;

    private readonly IView _step1View;
    private readonly HarvestAbLineCaptureSetupStep1ViewModel _step1ViewModel;

    private readonly IView _step2View;
    private readonly HarvestAbLineCaptureSetupStep2ViewModel _step2ViewModel;

    private readonly IView _step3View;
    private readonly HarvestAbLineCaptureSetupStep3ViewModel _step3ViewModel;

    [ObservableProperty]
    private IView _currentStepView;
    private IHarvestAbLineCaptureSetupStep _currentStepViewModel;

    public HarvestAbLineCaptureSetupViewModel(IGeoMapStorage mapStorage, IViewFactory viewFactory, IViewModelLocator viewModelLocator)
    {
        _mapStorage = mapStorage ?? throw new ArgumentNullException(nameof(mapStorage));

        _failureViewModel = viewModelLocator.GetViewModel<HarvestAbLineCaptureSetupFailureViewModel>();
        _failureView = viewFactory.CreateView<HarvestAbLineCaptureSetupFailureView>();
        _failureView.BindViewModel(_failureViewModel);

        _step1ViewModel = viewModelLocator.GetViewModel<HarvestAbLineCaptureSetupStep1ViewModel>();
        _step1View = viewFactory.CreateView<HarvestAbLineCaptureSetupStep1View>();
        _step1View.BindViewModel(_step1ViewModel);

        _step2ViewModel = viewModelLocator.GetViewModel<HarvestAbLineCaptureSetupStep2ViewModel>();
        _step2View = viewFactory.CreateView<HarvestAbLineCaptureSetupStep2View>();
        _step2View.BindViewModel(_step2ViewModel);

        _step3ViewModel = viewModelLocator.GetViewModel<HarvestAbLineCaptureSetupStep3ViewModel>();
        _step3View = viewFactory.CreateView<HarvestAbLineCaptureSetupStep3View>();
        _step3View.BindViewModel(_step3ViewModel);

        // The constructor starts at step 1, so _currentStepViewModel is set from the start and the
        // null fallbacks in IsValid and CanGoBack only apply if SetStep throws.
        SetStep(HarvestAbLineCaptureSetupStep.Step1);
    }

    /// <summary>
    /// Gets or sets the failure screen view model.
    /// </summary>
    public HarvestAbLineCaptureSetupFailureViewModel FailScreen { get; set; }

    /// <summary>
    /// Gets a value indicating whether the current step is valid.
    /// </summary>
    public bool IsValid => _currentStepViewModel?.IsValid ?? true;

    /// <summary>
    /// Gets the current map info.
    /// </summary>
    public MapInfo MapInfo { get; private set; }

    /// <summary>
    /// Gets the current navigation direction.
    /// </summary>
    public NavigationDirection? NavigationDirection
    {
        // Navigation direction lives in step 1; this property only forwards to it, so setting it
        // here changes what step 1 shows.
        get => _step1ViewModel.NavigationDirection;
        set => _step1ViewModel.NavigationDirection = value;
    }

    public override async Task OnAppeared(HarvestAbLineCaptureSetupMessage message)
    {
        await base.OnAppeared(message);
        // Both values are read every time the screen appears, so a reused instance shows the
        // stored map and plot dimensions rather than values from an earlier visit.
        MapInfo = await _mapStorage.GetMapInfo();
        _step2ViewModel.SetPlotDimensions(await _mapStorage.GetPlotDimensions());
    }

    /// <summary>
    /// Check if the current step supports moving to the previous step.
    /// </summary>
    public bool CanGoBack() => _currentStepViewModel?.CanMovePrevious ?? true;

    /// <summary>
    /// Raised when the current step of the process has changed.
    /// </summary>
    public event EventHandler CurrentStepChanged;

    /// <summary>
    /// Move to the next step.
    /// </summary>
    /// <returns>Whether there is a next step or not.</returns>
    public async Task<bool> MoveNext()
    {
        // A null current step counts as unable to move forward, so this returns false instead of
        // throwing.
        if (_currentStepViewModel?.CanMoveNext != true)
            return false;
        var next = _currentStepViewModel.GetNextStep();
        if (next == HarvestAbLineCaptureSetupStep.NoStep)
        {
            // Finishing always saves the capture flag, even when capture was turned off, so
            // switching it off is stored too.
            await SaveCaptureFlag();
            // Plot dimensions are only written when capture is on; with capture off, anything
            // entered in step 2 is discarded.
            if (_step1ViewModel.CaptureAbLineInHarvest)
                await SaveFieldDimensions();
            return false;
        }

        if (next == HarvestAbLineCaptureSetupStep.Failure)
        {
            // The failure step is filled in before SetStep runs, so the failure view already holds
            // the message and the step to return to when it is shown.
            _failureViewModel.Message = _currentStepViewModel.ErrorMessage;
            _failureViewModel.PreviousStep = _currentStepViewModel.Step;
        }

        SetStep(next);
        return true;
    }

    /// <summary>
    /// Move to the previous step.
    /// </summary>
    /// <returns>Whether there is a previous step or not.</returns>
    public bool MovePrevious()
    {
        // Same rule as MoveNext: with no current step, or a step that forbids it, nothing changes
        // and false is returned.
        if (_currentStepViewModel?.CanMovePrevious != true)
            return false;
        var prev = _currentStepViewModel.GetPreviousStep();
        // NoStep going back means the first step was reached; SetStep would throw on NoStep, so it
        // must not be passed on.
        if (prev == HarvestAbLineCaptureSetupStep.NoStep)
            return false;
        SetStep(prev);
        return true;
    }

    private void OnCurrentStepValidityChanged(object sender, EventArgs e)
    {
        RaiseValidityChanged();
    }

    private void RaiseCurrentStepChanged()
    {
        CurrentStepChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseValidityChanged()
    {
        ValidityChanged?.Invoke(this, EventArgs.Empty);
    }

    private Task SaveCaptureFlag()
    {
        return _mapStorage.SaveHarvestAbLineCaptureFlag(_step1ViewModel.CaptureAbLineInHarvest);
    }

    /// <summary>
    /// If the plot dimensions were provided, saves them to the map.
    /// </summary>
    public async Task SaveFieldDimensions()
    {
        var dimensions = _step2ViewModel.GetPlotDimensions();
        if (dimensions == null)
            return;
        // The map is read again here instead of using MapInfo, so the update starts from the
        // stored values.
        var map = await _mapStorage.GetMapInfo();
        // Step 2 gives the values in meters; the map stores alley length in millimeters and plot
        // width in centimeters, so 1.5 m becomes 1500 mm and 1.5 cm... rather 150 cm for width.
        map.AlleyLength = UnitConverter.ConvertValue(dimensions.Value.AlleyLength, Unit.Meter, Unit.Millimeter);
        map.PlotWidth = UnitConverter.ConvertValue(dimensions.Value.Width, Unit.Meter, Unit.Centimeters);
        // Plot length is stored as given, with no unit conversion.
        map.PlotLength = dimensions.Value.Length;
        // The map is updated before rows per plot is saved; if the update fails, rows per plot is
        // not written.
        await _mapStorage.UpdateMapInfo(map);
        await _mapStorage.SaveRowsPerPlot(dimensions.Value.RowsPerPlot);
    }

    /// <summary>
    /// Set the current step configuring our child view model.
    /// </summary>
    public void SetStep(HarvestAbLineCaptureSetupStep stepNumber)
    {
        // Unbind from old validity event.
        if (_currentStepViewModel != null)
            _currentStepViewModel.ValidityChanged -= OnCurrentStepValidityChanged;

        // Set current child viewmodel
        _currentStepViewModel = stepNumber switch
        {
            HarvestAbLineCaptureSetupStep.Step1 => _step1ViewModel,
            HarvestAbLineCaptureSetupStep.Step2 => _step2ViewModel,
            HarvestAbLineCaptureSetupStep.Step3 => _step3ViewModel,
            HarvestAbLineCaptureSetupStep.Failure => _failureViewModel,
            HarvestAbLineCaptureSetupStep.NoStep => throw new ArgumentException(nameof(stepNumber)),
            _ => throw new ArgumentException(nameof(stepNumber))
        };

        // Set current child view
        CurrentStepView = stepNumber switch
        {
            HarvestAbLineCaptureSetupStep.Step1 => _step1View,
            HarvestAbLineCaptureSetupStep.Step2 => _step2View,
            HarvestAbLineCaptureSetupStep.Step3 => _step3View,
            HarvestAbLineCaptureSetupStep.Failure => _failureView,
            HarvestAbLineCaptureSetupStep.NoStep => throw new ArgumentException(nameof(stepNumber)),
            _ => throw new ArgumentException(nameof(stepNumber))
        };

        // Subscribe to validity events
        _currentStepViewModel.ValidityChanged += OnCurrentStepValidityChanged;

        // Validity is raised before the step change so that listeners see IsValid for the new step
        // when they handle CurrentStepChanged.
        RaiseValidityChanged();
        RaiseCurrentStepChanged();
    }

    /// <summary>
    /// Fired when the validity state of the screen has changed.
    /// </summary>
    public event EventHandler ValidityChanged;

    /// <summary>
    /// Creates the message for the parent screen.
    /// </summary>
    /// <returns>The screen state message to use for the parent screen.</returns>
    public IScreenChangeMessage CreateScreenMessage()
    {
        return new HarvestAbLineCaptureSetupMessage();
    }
}
