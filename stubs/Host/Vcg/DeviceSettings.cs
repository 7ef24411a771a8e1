// Stands in for the host device framework's setting helpers that the VCG-era devices and modules call
// (ELBELIA.Devices: ComponentContainer.RegisterSetting in its two forms, HasSetting, OverrideMetadata, the value
// accessors by property name; Device.RefreshSettings/SkipSettingsRefresh/RaiseSettingsChanged), the enum validator
// and pick-list formatter those settings use, and the settings a VCG module keeps in its object dictionary
// (VCGDeviceSetting<T>: stored to and queried from the module by SDO), and a property's value captured for plot data.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using GARRINIX.Devices.Commands;

namespace ELBELIA.Devices
{
    public abstract partial class ComponentContainer
    {
        /// <summary>Builds a typed setting and registers it as a setting listed in <paramref name="group" />.</summary>
        public DeviceSetting<T> RegisterSetting<T>(string propertyName, string displayName, string description,
            DevicePropertyGrouping group, IDeviceCommandResult? commandResult, Func<T, Task>? valueSetter, bool isReadOnly,
            IDevicePropertyValueValidator validator, IDevicePropertyValueFormatter formatter, DevicePropertyUnits units,
            T defaultValue)
        {
            var setting = new DeviceSetting<T>(propertyName, displayName, description, group, commandResult, valueSetter,
                isReadOnly, validator, formatter, units, defaultValue);
            return RegisterSetting(setting, group);
        }

        /// <summary>
        /// Builds a typed setting and registers it as a setting listed in <paramref name="group" />. The callers name the
        /// validator and formatter two ways (validator/valueValidator, valueFormatter/formatter); the one given is used.
        /// An auto-hidden setting is shown with the advanced settings only.
        /// </summary>
        public DeviceSetting<T> RegisterSetting<T>(string propertyName, string displayName, string description,
            DevicePropertyGrouping group, bool autoHide = false, IDevicePropertyValueValidator<T>? validator = null,
            IDevicePropertyValueFormatter? valueFormatter = null, IDevicePropertyValueFormatter? formatter = null,
            IDevicePropertyValueValidator? valueValidator = null, DevicePropertyUnits? units = null, T defaultValue = default!)
        {
            var setting = new DeviceSetting<T>(propertyName, displayName, description, group,
                validator: (IDevicePropertyValueValidator?)validator ?? valueValidator, formatter: valueFormatter ?? formatter,
                units: units, defaultValue: defaultValue)
            {
                Advanced = autoHide,
            };
            return RegisterSetting(setting, group);
        }

        public bool HasSetting(IDeviceProperty? setting) =>
            setting is DeviceProperty { IsSetting: true } property && ReferenceEquals(GetPropertyOrNull(property.Name), property);

        public DeviceProperty OverrideMetadata(string propertyName, DevicePropertyMetadata metadata)
        {
            var property = GetOwnProperty(propertyName);
            property.Override(metadata);
            return property;
        }

        public DeviceProperty OverrideMetadata(string propertyName, DevicePropertyValueMetadata valueMetadata)
        {
            var property = GetOwnProperty(propertyName);
            property.Override(valueMetadata);
            return property;
        }

        /// <summary>Properties of this container that are not registered at the moment (settings listed only while connected).</summary>
        protected virtual IEnumerable<DeviceProperty> UnregisteredProperties => Enumerable.Empty<DeviceProperty>();

        private DeviceProperty GetOwnProperty(string propertyName) =>
            GetPropertyOrNull(propertyName) ?? UnregisteredProperties.FirstOrDefault(p => p.Name == propertyName) ??
            throw new KeyNotFoundException($"{Name} has no property named {propertyName}.");

        public T GetValue<T>(string propertyName) => GetPropertyValue<T>(propertyName);

        public void SetValue<T>(T value, string propertyName) => SetPropertyValue(propertyName, value);

        public void TrySetValue<T>(T value, bool coerce, string propertyName) => TrySetPropertyValue(propertyName, value, coerce);
    }

    public abstract partial class Device
    {
        /// <summary>Set to skip the next refresh of the settings from the hardware (the settings were just written).</summary>
        public bool SkipSettingsRefresh { get; set; }

        /// <summary>Reads the settings back from the hardware, unless a refresh was asked to be skipped.</summary>
        public async Task RefreshSettings()
        {
            if (SkipSettingsRefresh)
            {
                SkipSettingsRefresh = false;
                return;
            }

            await RefreshSettingsCore().ConfigureAwait(false);
        }

        /// <summary>Refreshes the device's modules (and the devices working as its modules) with it.</summary>
        protected virtual async Task RefreshSettingsCore()
        {
            foreach (var module in SettingsModules)
            {
                await module.RefreshSettings().ConfigureAwait(false);
            }
        }

        /// <summary>Raises SettingsChanged and waits for the handlers that use HandleAsync.</summary>
        protected ValueTask RaiseSettingsChanged() => RaiseSettingsSaved();
    }
}

namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary>A validator of values of one type.</summary>
    public interface IDevicePropertyValueValidator<T> : IDevicePropertyValueValidator
    {
    }

    /// <summary>Accepts the defined values of an enum.</summary>
    public class EnumValidator<T> : IDevicePropertyValueValidator<T> where T : struct, Enum
    {
        public string? Validate(object? value)
        {
            if (value == null)
            {
                return null;
            }

            var enumValue = value switch
            {
                T typed => typed,
                string s => Enum.TryParse<T>(s, out var parsed) ? parsed : null,
                IConvertible => Enum.ToObject(typeof(T), value),
                _ => null,
            };
            return enumValue != null && Enum.IsDefined(typeof(T), enumValue) ? null : $"{value} is not a {typeof(T).Name}.";
        }

        public object? Coerce(object? value) => Validate(value) == null ? value : default(T);
    }

    /// <summary>Shows an enum's values in a pick list, each under the name the given function makes.</summary>
    public class EnumPickListValueFormatter<T> : PickListValueFormatter where T : struct, Enum
    {
        private readonly Func<T, string> _displayName;

        public EnumPickListValueFormatter(Func<T, string> displayName) => _displayName = displayName;

        public override IList<string> PickListValues => Enum.GetValues<T>().Select(_displayName).ToList();

        public override int? GetValueAsInt(object value) =>
            value is T t ? Array.IndexOf(Enum.GetValues<T>(), t) : null;

        public override string GetValueAsString(object value, Units unit) =>
            value is T t ? _displayName(t) : Convert.ToString(value, CultureInfo.InvariantCulture);

        public override object GetValueFromInt(int value) => Enum.GetValues<T>()[value];

        public override object GetValueFromString(string value) =>
            Enum.GetValues<T>().FirstOrDefault(t => _displayName(t) == value);
    }

    public static class DevicePropertyExtensions
    {
        /// <summary>The property with the value given (an average, a label), as captured for plot and cycle values.</summary>
        public static DevicePropertyValueCapture CaptureValue(this IDeviceProperty property, object? value) => new(property, value);
    }

    public static class EnumDisplayNameExtensions
    {
        /// <summary>The enum value's [Description], or its name.</summary>
        public static string GetDisplayName(this Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }

    /// <summary>A setting whose value lives on the hardware: written to it and read back from it.</summary>
    public interface IDevicePropertySetting : IDeviceSetting
    {
        Task StorePropertyValue();

        Task QueryPropertyValue();
    }
}

namespace ELBELIA.Devices.VCG.DeviceProperties
{
    /// <summary>A setting kept in a VCG module's object dictionary at (index, sub-index), written and read by SDO.</summary>
    public class VCGDeviceSetting<T> : DeviceSetting<T>, IDevicePropertySetting
    {
        private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(2);
        private readonly SdoClientCommand _sdo;

        public VCGDeviceSetting(string name, string displayName, string? description, DevicePropertyGrouping? group,
            SdoClientCommand sdo, int index, int subIndex, IDevicePropertyValueValidator? validator = null,
            IDevicePropertyValueFormatter? formatter = null, DevicePropertyUnits? units = null, T defaultValue = default!)
            : base(name, displayName, description, group, validator: validator, formatter: formatter, units: units,
                defaultValue: defaultValue)
        {
            _sdo = sdo;
            Index = index;
            SubIndex = subIndex;
        }

        public int Index { get; }
        public int SubIndex { get; }

        public Task StorePropertyValue() => _sdo.Write(Index, SubIndex, SdoClientCommand.ToRaw(Value), TransferTimeout);

        public async Task QueryPropertyValue()
        {
            var raw = await _sdo.Read(Index, SubIndex, TransferTimeout).ConfigureAwait(false);
            SetValue(SdoClientCommand.FromRaw<T>(raw));
        }
    }
}
