// Stands in for the host's setting editors (ELBELIA.Alta.ViewModels.Setup.DeviceSettingViewModel and
// DecimalSettingViewModel): a view model over one device setting that holds the value being edited and,
// on Save, writes it back to the setting.
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SELVEREN.Common;

namespace ELBELIA.Alta.ViewModels.Setup
{
    public class DeviceSettingViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase
    {
        private object? _value;

        public DeviceSettingViewModel(IDeviceSetting setting, string? displayName, string? description, ILogger? logger)
            : base(logger ?? NullLogger.Instance)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            DisplayName = displayName ?? setting.DisplayName;
            Description = description ?? setting.Description;
            _value = setting.Value;
        }

        public IDeviceSetting Setting { get; }

        public string DisplayName { get; }

        public string Description { get; }

        /// <summary>Raised when the edited value changes (before it is saved).</summary>
        public event EventHandler<ValueChangedEventArgs<object>>? ValueChanged;

        /// <summary>The value being edited, in the setting's own units.</summary>
        public virtual object? Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                    return;
                var old = _value;
                _value = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsInvalid));
                ValueChanged?.Invoke(this, new ValueChangedEventArgs<object>(value!, old!));
            }
        }

        /// <summary>True while the edited value fails the setting's validator.</summary>
        public bool IsInvalid => Setting.Validator?.Validate(_value) is not null;

        /// <summary>Writes the edited value to the setting when it differs.</summary>
        public virtual async Task Save()
        {
            if (!Equals(Setting.Value, _value))
                await Setting.SetValueAsync(_value);
        }

        /// <summary>The editor that fits the setting's value type.</summary>
        public static DeviceSettingViewModel GetViewModel(IDeviceSetting setting, string? displayName = null,
            string? description = null, ILoggerFactory? loggerFactory = null)
        {
            var type = Nullable.GetUnderlyingType(setting.ValueType) ?? setting.ValueType;
            return type == typeof(double) || type == typeof(float) || type == typeof(decimal)
                ? new DecimalSettingViewModel(setting, displayName, description, loggerFactory?.CreateLogger<DecimalSettingViewModel>())
                : new DeviceSettingViewModel(setting, displayName, description, loggerFactory?.CreateLogger<DeviceSettingViewModel>());
        }
    }

    /// <summary>A numeric setting (the host edits it in the display units, metric or imperial).</summary>
    public class DecimalSettingViewModel : DeviceSettingViewModel
    {
        public DecimalSettingViewModel(IDeviceSetting setting, string? displayName, string? description, ILogger? logger)
            : base(setting, displayName, description, logger)
        {
        }
    }
}
