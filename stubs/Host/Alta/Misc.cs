// Stand-in for smaller host program types (ELBELIA.Alta.Properties, ELBELIA.Devices.Properties, ELBELIA.Alta.Messaging,
// ELBELIA.Alta.Map identifiers, ELBELIA.Alta.Spatial providers): the host's shared strings, the back-navigation
// message, plot identifiers and the spatial (map drawing) provider base. Called members only.
using System.Collections.Concurrent;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Properties
{
    /// <summary>The host's shared strings.</summary>
    public static class Resource
    {
        public static string Yes => "Yes";
        public static string No => "No";
        public static string On => "On";
        public static string Off => "Off";
        public static string Settings => "Settings";
        public static string FactoryReset => "Factory Reset";
        public static string FactoryResetDescription => "Restores the device's factory default settings.";
        public static string ResettingToFactoryDefaultsMessage => "Resetting to factory defaults...";
        public static string InitiateFactoryResetMessage => "All settings of the device will be reset to their factory defaults. Continue?";
        public static string Tare => "Tare";
        public static string Taring__0__ => "Taring {0}...";
        public static string CalibrationViewModel_Tare_Tare_Error => "Tare Error";
        public static string SavedSettingsFileFormat => "Saved settings to {0}";
        public static string SettingsSaved => "Settings Saved";
        public static string RestoringCONFIRM => "Restoring settings...";
        public static string NotRecognized => "The file was not recognized.";
        public static string EmptyInvalidFile => "Empty or Invalid File";
        public static string SettingsFileFound => "Settings File Found";
        public static string UseCollectorSettingsConfirmFormat => "Use the settings in {0}? The current settings will be overwritten.";
        public static string FailedToPushFormat => "Failed to push {0}";
        public static string FailedToSave => "Failed to Save";
        public static string WarningOverwriteSettings => "The current settings will be overwritten. Continue?";
        public static string UnsavedSettingsWillBeOverwriten => "Unsaved settings will be overwritten";
        public static string ImportingSettings => "Importing settings...";
        public static string UnableToParseDevice => "Unable to parse the device settings";
        public static string FailedToImport => "Failed to Import";
        public static string ImportedSettings => "Settings imported";
        public static string Abort_Failed => "Abort Failed";
        public static string Proceed => "Proceed";
        public static string An_error_occurred_while_aborting_cycle => "An error occurred while aborting the cycle.";
        public static string Yes_Button_Text => "Yes";
        public static string No_Button_Text => "No";
        public static string Discard => "Discard";
        public static string Cancel_Button_Text => "Cancel";
        public static string Error => "Error";
        public static string Validation_0_Is_Required => "{0} is required.";
        public static string Exit_Harvest => "Exit Harvest";
        public static string Advanced => "Advanced";
        public static string Plot => "Plot";
        public static string PlotWidth => "Plot Width";
        public static string RepetitiveIdentifierDisplayName => "Repetition";
        public static string DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators => "Actuators";
        public static string ActuatorControlsViewModel_StartCommandWatchdog_Failed_to_actuate__0__ => "Failed to actuate {0}.";
        public static string ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed => "Actuator Command Failed";
        public static string ActuatorControlsViewModel_StartCommandWatchdog_Pending_actuation___0___never_completed_on___1__ =>
            "Pending actuation ({0}) never completed on {1}.";
    }
}

namespace ELBELIA.Devices.Properties
{
    /// <summary>The device framework's shared strings.</summary>
    public static class Resource
    {
        public static string Harvest => "Harvest";
        public static string On => "On";
        public static string Off => "Off";
        public static string ActuatorModuleNameFormat => "Actuator Module {0}";
        public static string Failed_to_Synchronize_Settings_with_Device => "Failed to synchronize settings with the device.";
        public static string CanCommunicationTransport_DisplayName => "CAN Communication Transport";
        public static string CanCommunicationTransport_Description => "How the device reaches the CAN bus.";
        public static string System => "System";
        public static string Failed_to_connect_to_all_actuators_over_CAN_port => "Failed to connect to all actuators over CAN port.";
        public static string Yes => "Yes";
        public static string No => "No";
        public static string Close => "Close";
        public static string H2GenericAttachment_DeviceDisplayName => "Generic Attachment";
        public static string H2GenericAttachment_TraitPrefix => "Attachment";
        public static string H2GenericAttachment_CycleStartDelaySettingName => "Cycle Start Delay";
        public static string H2GenericAttachment_CycleStartDelaySettingDescription => "Time to wait after an enter press before the attachment cycles.";
        public static string H2GenericAttachment_TwinModeSettingName => "Twin Mode";
        public static string H2GenericAttachment_TwinModeSettingDescription => "Report the attachment's weights as the second observer of the plot collector.";
        public static string H2GenericAttachment_IncompatibleGrainGageType => "Incompatible Grain Gage";
        public static string H2GenericAttachment_IncompatibleGrainGageTypeMessage => "The generic attachment cannot be used with a Twin or Triple grain gage. It will be disabled.";
        public static string H2Generic_DeviceDisplayName => "Generic Harvest";
        public static string H2Generic_PromptToChangeToGeneric => "The grain gage is not set up as a generic device. Change it now? The device must be enabled again afterwards.";
        public static string H2Generic_InvalidGrainGageType => "Invalid Grain Gage Type";
        public static string H2Generic_LoadCell1CoefficientSettingDescription => "Coefficient of load cell 1.";
        public static string H2Generic_LoadCell2CoefficientSettingDescription => "Coefficient of load cell 2.";
        public static string H2Generic_LoadCell4CoefficientSettingDescription => "Coefficient of load cell 4.";
        public static string H2Generic_SubSampleWeightDataName => "Sub Sample Weight";
        public static string H2Generic_EnableSubSampleWeightSettingName => "Sub Sample Weight";
        public static string H2Generic_EnableSubSampleWeightSettingDescription => "Weigh a sub sample of each cycle in the test weight chamber.";
        public static string H2Generic_SubSampleWeightTareWarningSettingName => "Sub Sample Weight Tare Warning";
        public static string H2Generic_SubSampleWeightTareWarningSettingDescription => "Warn when the empty chamber weighs more than this after a tare.";
    }
}

namespace ELBELIA.Alta.Messaging
{
    /// <summary>Sent when the user navigates back from a screen.</summary>
    public class NavigatingBackMessage : AsyncEventArgs
    {
    }
}

namespace ELBELIA.Alta.Map
{
    /// <summary>Where captured data goes: the plot, and the cycle within it.</summary>
    public class DataPosition
    {
    }

    /// <summary>The identifiers applied to captured data.</summary>
    public class IdentifierConfiguration
    {
    }

    /// <summary>The plot identifiers of the loaded map and the one selected for display.</summary>
    public interface IIdentifierContext
    {
        event EventHandler? SelectedIdChanged;

        ValueTask<string?> GetId1Value(PlotKey plotKey);

        /// <summary>The plot's second identifier (written next to the first in the backup log).</summary>
        ValueTask<string?> GetId2Value(PlotKey plotKey);
    }

    public class IdentifierContext : IIdentifierContext
    {
        private readonly ConcurrentDictionary<PlotKey, string> _ids = new();

        public event EventHandler? SelectedIdChanged;

        public ValueTask<string?> GetId1Value(PlotKey plotKey) =>
            ValueTask.FromResult(_ids.TryGetValue(new PlotKey(plotKey.Range, plotKey.Row), out var value) ? value : null);

        private readonly ConcurrentDictionary<PlotKey, string> _id2s = new();

        public ValueTask<string?> GetId2Value(PlotKey plotKey) =>
            ValueTask.FromResult(_id2s.TryGetValue(new PlotKey(plotKey.Range, plotKey.Row), out var value) ? value : null);
    }
}

namespace ELBELIA.Alta.Spatial
{
    public interface ISpatialLegendViewModel
    {
    }

    public interface ISpatialSettingsViewModel
    {
    }

    public class SpatialMapInvalidatedEventArgs : EventArgs
    {
    }

    /// <summary>What a map drawing shows for each plot.</summary>
    public interface ISpatialProvider : IDisposable
    {
        ISpatialLegendViewModel? Legend { get; }

        ISpatialSettingsViewModel? Settings { get; }

        Task Load();

        ValueTask<string?> GetPlotText(PlotKey plotKey);

        event EventHandler<SpatialMapInvalidatedEventArgs>? MapInvalidated;
    }

    public abstract class SpatialProvider : ISpatialProvider
    {
        protected SpatialProvider(IMapStorageAccess mapStorageAccess, ILoggerFactory loggerFactory)
        {
            MapStorageAccess = mapStorageAccess;
            Logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(GetType());
        }

        protected IMapStorageAccess MapStorageAccess { get; }

        /// <summary>The map the provider draws.</summary>
        public IMapStorageAccess StorageAccess => MapStorageAccess;

        protected ILogger Logger { get; }

        public abstract ISpatialLegendViewModel? Legend { get; }

        public abstract ISpatialSettingsViewModel? Settings { get; }

        public event EventHandler<SpatialMapInvalidatedEventArgs>? MapInvalidated;

        /// <summary>Some plots must be drawn again.</summary>
        public event EventHandler<SpatialPlotsInvalidatedEventArgs>? PlotsInvalidated;

        public virtual Task Load() => Task.CompletedTask;

        public abstract ValueTask<string?> GetPlotText(PlotKey plotKey);

        /// <summary>How a plot is drawn; the plain style unless the provider colours plots.</summary>
        public virtual ValueTask<SpatialStyle> GetPlotStyle(PlotKey plotKey) => ValueTask.FromResult(SpatialStyle.Default);

        protected void NotifyMapInvalidated() => MapInvalidated?.Invoke(this, new SpatialMapInvalidatedEventArgs());

        protected void NotifyPlotsInvalidated(params PlotKey[] plotKeys) =>
            PlotsInvalidated?.Invoke(this, new SpatialPlotsInvalidatedEventArgs(plotKeys));

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace ELBELIA.Alta.ViewModels.Setup
{
    using DorneBex.Mvvm;
    using DorneBex.Wpf;
    using CommunityToolkit.Mvvm.Input;

    /// <summary>A settings entry that opens a lightbox screen.</summary>
    public class LightboxLaunchViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase
    {
        public LightboxLaunchViewModel(string displayName, string description, string buttonText,
            IScreenChangeMessage message, ILogger logger, ButtonIcons icon)
            : base(logger)
        {
            DisplayName = displayName;
            Description = description;
            ButtonText = buttonText;
            Message = message;
            Icon = icon;
            LaunchCommand = new AsyncRelayCommand(() => Message.Show());
        }

        public string DisplayName { get; }
        public string Description { get; }
        public string ButtonText { get; }
        public IScreenChangeMessage Message { get; }
        public ButtonIcons Icon { get; }
        public IAsyncRelayCommand LaunchCommand { get; }
    }
}

namespace ELBELIA.Alta.Views.Controls
{
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;

    /// <summary>The button view of a settings entry that launches a tool.</summary>
    public class ToolboxLaunchButton : IView
    {
        public IViewModel? ViewModel { get; private set; }

        public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
    }
}

namespace ELBELIA.Alta.Views
{
    /// <summary>The host's floating tool window (a WPF window; created only when a WPF host runs).</summary>
    public class MirusToolWindow : System.Windows.Window
    {
        public MirusToolWindow()
        {
            ShowInTaskbar = false;
            Topmost = true;
            WindowStyle = System.Windows.WindowStyle.ToolWindow;
        }
    }
}
