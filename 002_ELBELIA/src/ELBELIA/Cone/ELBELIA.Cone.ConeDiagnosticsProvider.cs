#nullable enable

namespace ELBELIA.Cone;

using System.Collections.Immutable;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Cone.Device;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

/// <summary>
/// Class ConeDiagnosticsProvider.
/// Implements the <see cref="ELBELIA.Alta.Plugins.CustomDiagnosticsProvider" />
/// </summary>
/// <seealso cref="ELBELIA.Alta.Plugins.CustomDiagnosticsProvider" />
internal class ConeDiagnosticsProvider : CustomDiagnosticsProvider
{
    private readonly ConeDevice _cone;

    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;
    private readonly INavigatorManager _navigatorManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConeDiagnosticsProvider"/> class.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="navigatorManager">The navigator manager.</param>
    /// <param name="viewFactory">The view factory.</param>
    /// <param name="viewModelLocator">The view model locator.</param>
    /// <param name="dispatcher">The dispatcher.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <exception cref="System.ArgumentNullException">
    /// loggerFactory.
    /// </exception>
    public ConeDiagnosticsProvider(ConeDevice device, INavigatorManager navigatorManager, IViewFactory viewFactory, IViewModelLocator viewModelLocator, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
        : base(device, viewFactory, viewModelLocator)
    {
        // Only loggerFactory throws on null. The device and navigator manager are stored
        // unchecked.
        this._cone = device;
        _dispatcher = dispatcher;
        _navigatorManager = navigatorManager;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <inheritdoc />
    public override string DisplayName => this._cone.DisplayName;

    /// <inheritdoc />
    public override IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons()
    {
        // There are no extra buttons. Diagnostics for this device come only through the custom
        // category view.
        return Array.Empty<IconButtonViewModel>();
    }

    /// <inheritdoc />
    public override IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews()
    {
        // Every call builds a new provider with its own view model list. The device is passed as
        // the plot collector, so ConeDevice must also be an IPlotCollector.
        return new[] {
            new ConeActuatorDiagnosticsViewProvider(_cone, _cone.Actuators, _navigatorManager, ViewFactory, ViewModelLocator, _dispatcher, _loggerFactory),
        };
    }

    /// <inheritdoc />
    public override IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews()
    {
        // There are no grouped views. The shared empty immutable dictionary avoids an allocation
        // on each call.
        return ImmutableDictionary<string, IList<DiagnosticViewProvider>>.Empty;
    }
}
