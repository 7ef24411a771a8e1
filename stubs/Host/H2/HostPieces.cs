// Stands in for the host pieces the H-Series plugins call besides the device: the calibration contracts and the
// calibration settings group (ELBELIA.Devices.Calibration, .HSeriesGG.Calibration, ELBELIA.Alta.ViewModels.Setup),
// the setting description view (ELBELIA.Alta.Views.Setup), the developer-mode application setting, the framework's
// actuator controls view model (ELBELIA.Devices), and the maker's task helpers (fire-and-forget with a logger,
// awaiting a wait handle).
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.Calibration
{
    /// <summary>One calibration a device offers (a named procedure the calibration screen runs).</summary>
    public interface ICalibrator
    {
        bool Advanced { get; set; }
    }

    /// <summary>The calibrations a device offers for its current setup.</summary>
    public interface ICalibratorProvider
    {
        IList<ICalibrator>? Calibrators { get; }
    }
}

namespace ELBELIA.Devices.HSeriesGG.Calibration
{
    /// <summary>The gateway's slope and motion calibration: a calibration cycle on the gauge, its weight taken as the reference.</summary>
    public class GatewaySlopeAndMotionCalibrator : ICalibrator
    {
        public GatewaySlopeAndMotionCalibrator(IVCGDevice device, ILoggerFactory loggerFactory)
        {
        }

        public bool Advanced { get; set; }
    }
}

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <summary>The settings panel group listing a device's calibrations (those of its calibrator provider).</summary>
    public class CalibrationSetupGroup : SettingPanelItem
    {
        private readonly ICalibratorProvider _provider;
        private readonly IVCGDevice _device;
        private readonly IApplicationSettingsProvider _applicationSettings;

        public CalibrationSetupGroup(ICalibratorProvider provider, IVCGDevice device, ELBELIA.Devices.IDescriptionProvider? descriptionProvider,
            object owner, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory,
            IApplicationSettingsProvider applicationSettings)
            : base(viewFactory, viewModelLocator, loggerFactory)
        {
            _provider = provider;
            _device = device;
            _applicationSettings = applicationSettings;
        }

        public override string Name => "Calibration";

        public override string DisplayName => "Calibration";

        /// <summary>The calibrations shown: the advanced ones only in developer mode.</summary>
        public IReadOnlyList<ICalibrator> Calibrators =>
            (_provider.Calibrators ?? []).Where(c => !c.Advanced || ReservedApplicationSettings.GetDeveloperModeEnabled(_applicationSettings)).ToList();

        public override bool HasChildren => Calibrators.Count > 0;

        public override bool IsVisible => _device.IsEnabled && HasChildren;

        protected override List<ISettingPanelItem>? GetChildren() => null;

        protected override object OnCreateView() => ViewFactory.CreateViewFor(GetType());
    }
}

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <summary>
    /// The settings panel item listing the firmware of a device's hardware modules: one child per module, with the
    /// version read from the module when the item is selected.
    /// </summary>
    public class FirmwareListItem : SettingPanelItem
    {
        private readonly ELBELIA.Devices.VCG.IVCGFirmwareDevice _firmwareDevice;
        private readonly ELBELIA.Devices.IDevice _device;
        private readonly Dictionary<ELBELIA.Devices.IDeviceModule, ELBELIA.Devices.Firmware.FirmwareVersion?> _versions = new();

        public FirmwareListItem(ELBELIA.Devices.VCG.IVCGFirmwareDevice firmwareDevice, ELBELIA.Devices.IDevice device, IViewNavigation viewNavigation,
            IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
            : base(viewFactory, viewModelLocator, loggerFactory)
        {
            _firmwareDevice = firmwareDevice;
            _device = device;
        }

        public override string Name => "Firmware";

        public override string DisplayName => "Firmware";

        public override bool HasChildren => _firmwareDevice.GetHardwareModules().Count > 0;

        public override bool IsVisible => _device.IsEnabled;

        /// <summary>Reads each module's firmware version (2 s at most each).</summary>
        public override async ValueTask OnSelected()
        {
            foreach (var module in _firmwareDevice.GetHardwareModules())
            {
                _versions[module] = module is ELBELIA.Devices.Firmware.IFirmwareVersionSource source
                    ? await source.ReadFirmwareVersion(2000).ConfigureAwait(false)
                    : null;
            }
        }

        protected override List<ISettingPanelItem>? GetChildren() =>
            _firmwareDevice.GetHardwareModules()
                .Select(m => (ISettingPanelItem)new FirmwareModuleItem(m, () => _versions.GetValueOrDefault(m), ViewFactory, ViewModelLocator))
                .ToList();

        protected override object OnCreateView() => ViewFactory.CreateViewFor(GetType());

        /// <summary>One module and its firmware version.</summary>
        public sealed class FirmwareModuleItem : SettingPanelItem
        {
            private readonly Func<ELBELIA.Devices.Firmware.FirmwareVersion?> _version;

            public FirmwareModuleItem(ELBELIA.Devices.IDeviceModule module, Func<ELBELIA.Devices.Firmware.FirmwareVersion?> version,
                IViewFactory viewFactory, IViewModelLocator viewModelLocator)
                : base(viewFactory, viewModelLocator, NullLoggerFactory.Instance)
            {
                Module = module;
                _version = version;
            }

            public ELBELIA.Devices.IDeviceModule Module { get; }

            public ELBELIA.Devices.Firmware.FirmwareVersion? Version => _version();

            public override string Name => Module.Name;

            public override string DisplayName => $"{Module.ModuleName ?? Module.Name}: {Version?.ToString() ?? "unknown"}";

            public override bool HasChildren => false;

            protected override List<ISettingPanelItem>? GetChildren() => null;

            protected override object OnCreateView() => ViewFactory.CreateViewFor(GetType());
        }
    }
}

namespace ELBELIA.Alta.Views.Setup
{
    /// <summary>A titled setting with its description and a piece of content (a button ...).</summary>
    public class SettingDescriptionView : IView
    {
        public string? Title { get; set; }

        public string? Description { get; set; }

        public object? Content { get; set; }

        public IViewModel? ViewModel { get; private set; }

        public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
    }
}

namespace ELBELIA.Alta
{
    /// <summary>The application settings the host reserves for itself.</summary>
    public static class ReservedApplicationSettings
    {
        public const string DeveloperModeEnabled = "DeveloperModeEnabled";

        public static bool GetDeveloperModeEnabled(IApplicationSettingsProvider settings) =>
            bool.TryParse(settings.TryReadSetting(DeveloperModeEnabled), out var enabled) && enabled;

        public static void SetDeveloperModeEnabled(IApplicationSettingsProvider settings, bool enabled) =>
            settings.WriteSetting(DeveloperModeEnabled, enabled.ToString());
    }
}

namespace ELBELIA.Devices
{
    /// <summary>The view model of the actuator diagnostics view (whose view binds none of its members).</summary>
    public class ActuatorControlsViewModel : ViewModelBase
    {
        public ActuatorControlsViewModel(IPlotCollector plotCollector, IEnumerable<IActuator> actuators, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
        }
    }
}

namespace System.Threading.Tasks
{
    public static class LoggedTaskExtensions
    {
        /// <summary>Runs the task without awaiting it; a failure is written to the logger.</summary>
        public static async void SafeFireAndForget(this Task task, ILogger? logger)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                (logger ?? NullLogger.Instance).LogError(e, "A background task failed");
            }
        }
    }
}

namespace System.Threading
{
    public static class WaitHandleAsyncExtensions
    {
        /// <summary>Waits for the handle without blocking a thread; false when the timeout passes first.</summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, timedOut) => done.TrySetResult(!timedOut), null,
                timeout, true);
            var cancel = cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));
            _ = done.Task.ContinueWith(_ =>
            {
                registration.Unregister(null);
                cancel.Dispose();
            }, TaskScheduler.Default);
            return done.Task;
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken) =>
            handle.WaitOneAsync(Timeout.InfiniteTimeSpan, cancellationToken);
    }
}
