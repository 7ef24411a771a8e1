/*
 * Provides the sensors diagnostics view, and each view created gets a new SprayerSensorsViewModel
 * for the sprayer device. A view model's settings are enabled only if the harvest watcher reports
 * no harvest when the view is made. The advanced flag turns on raw values. It is applied at
 * creation and pushed through the setter to view models that already exist.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.ViewModels;

namespace ELBELIA.Sprayer;

public class SprayerSensorDiagnosticsViewProvider : DiagnosticViewProvider
{
    private readonly IAsyncDispatcher _asyncDispatcher;
    private readonly SprayerHarvestWatcher _harvestWatcher;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISprayerDevice _sprayer;
    public IEnumerable<HarvestButton> HarvestButtons { get; } = Array.Empty<HarvestButton>();
    private bool _isAdvancedEnabled;

    public SprayerSensorDiagnosticsViewProvider(
        ISprayerDevice sprayer,
        SprayerHarvestWatcher harvestWatcher,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        IAsyncDispatcher asyncDispatcher,
        ILoggerFactory loggerFactory
    ) : base(viewFactory, viewModelLocator, loggerFactory)

    {
        _asyncDispatcher = asyncDispatcher ?? throw new ArgumentNullException(nameof(asyncDispatcher));
        _harvestWatcher = harvestWatcher ?? throw new ArgumentNullException(nameof(harvestWatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _sprayer = sprayer ?? throw new ArgumentNullException(nameof(sprayer));
    }

    public override string DisplayName => Properties.Resources.SprayerSensorDiagnosticsViewProvider_DisplayName_Sensors;

    public override ButtonIcons Icon => ButtonIcons.Sensor;

    public override bool IsAdvancedEnabled
    {
        get => _isAdvancedEnabled;
        set
        {
            _isAdvancedEnabled = value;
            // This reaches only view models the base class already tracks; views created later
            // take the flag in CreateView.
            foreach (var vm in ViewModels.OfType<SprayerSensorsViewModel>())
            {
                vm.ShowRawValues = value;
            }
        }
    }

    public override int SortOrder => -1;

    protected override IView CreateView()
    {
        var view = ViewFactory.CreateView<Views.SprayerSensorsView>();

        var vm = new SprayerSensorsViewModel(_sprayer, _asyncDispatcher, _loggerFactory);

        // The check runs once at creation, so a harvest that starts or ends later does not change
        // this view model's settings.
        if (!_harvestWatcher.IsInHarvest)
        {
            vm.EnableSettings();
        }

        // The value is copied at creation, and later changes come only through the
        // IsAdvancedEnabled setter.
        vm.ShowRawValues = IsAdvancedEnabled;

        view.BindViewModel(vm);

        return view;
    }
}
