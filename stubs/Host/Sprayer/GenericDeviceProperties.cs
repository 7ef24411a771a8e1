// Stands in for the host's typed device properties (ELBELIA.Devices.DeviceProperties.DeviceProperty<T> and
// DeviceSetting<T>) that the VCG-era devices build themselves and then register on their module or device:
// a typed value over the plain DeviceProperty, validated against its validator, ValueReceived raised on each set.
using System.Globalization;
using GARRINIX.Devices.Commands;

namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary>A property with a typed value, built before it is registered on a container.</summary>
    public class DeviceProperty<T> : DeviceProperty
    {
        public DeviceProperty(string name, string displayName, string? description = null, bool isReadOnly = false,
            DevicePropertyGrouping? group = null, IDevicePropertyValueValidator? validator = null,
            IDevicePropertyValueFormatter? formatter = null, DevicePropertyUnits? units = null, T value = default!)
            : base(null!, name, typeof(T), new DevicePropertyMetadata(displayName, description),
                new DevicePropertyValueMetadata(validator, formatter, units), value)
        {
            IsReadOnly = isReadOnly;
            PropertyGroup = group;
            DefaultValue = value;
        }

        public bool IsReadOnly { get; }

        /// <summary>The group the property is listed in when it is registered as a setting or diagnostic.</summary>
        public DevicePropertyGrouping? PropertyGroup { get; }

        public T DefaultValue { get; }

        /// <summary>Hidden unless advanced settings are shown.</summary>
        public bool Advanced { get; set; }

        public new T Value => base.Value is T typed ? typed : ConvertValue(base.Value);

        /// <summary>Sets the value; true when it differs from the one held.</summary>
        public bool SetValue(T value)
        {
            var changed = !EqualityComparer<T>.Default.Equals(Value, value);
            base.SetValue(value);
            return changed;
        }

        public ValueTask SetValueAsync(T value) => base.SetValueAsync(value);

        /// <summary>Sets the value if the validator accepts it; false (value kept) otherwise.</summary>
        public bool TrySetValue(T value)
        {
            if (Validator?.Validate(value) != null)
            {
                return false;
            }

            base.SetValue(value);
            return true;
        }

        /// <summary>
        /// Sets the value if the validator accepts it; <paramref name="overrideLockout" /> sets it even while settings are locked.
        /// Without <paramref name="raiseEvents" /> its container does not report the change (the value is still received).
        /// </summary>
        public ValueTask<bool> TrySetValueAsync(T value, bool overrideLockout = false, bool raiseEvents = true) =>
            ValueTask.FromResult(Owner is ComponentContainer container
                ? container.TrySetPropertyValue(Name, value, false, raiseEvents)
                : TrySetValue(value));

        public new DeviceProperty<T> AsDataSource()
        {
            base.AsDataSource();
            return this;
        }

        public new DeviceProperty<T> AsDiagnostic(DevicePropertyGrouping? group = null)
        {
            base.AsDiagnostic(group ?? PropertyGroup);
            return this;
        }

        public new DeviceProperty<T> AsSetting(DevicePropertyGrouping? group = null)
        {
            base.AsSetting(group ?? PropertyGroup);
            return this;
        }

        private static T ConvertValue(object? value)
        {
            if (value == null)
            {
                return default!;
            }

            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
            {
                return (T)(value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value));
            }

            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A typed setting: a property listed in its group once registered as a setting.</summary>
    public class DeviceSetting<T> : DeviceProperty<T>, IDeviceSetting
    {
        public DeviceSetting(string name, string displayName, string? description = null,
            DevicePropertyGrouping? group = null, IDeviceCommandResult? commandResult = null,
            Func<T, Task>? valueSetter = null, bool isReadOnly = false,
            IDevicePropertyValueValidator? validator = null, IDevicePropertyValueFormatter? formatter = null,
            DevicePropertyUnits? units = null, T defaultValue = default!)
            : base(name, displayName, description, isReadOnly, group, validator, formatter, units, defaultValue)
        {
            CommandResult = commandResult;
        }

        /// <summary>A setting with its formatter, and its units, validator and default when it has them (the cone's and the sprayer's settings).</summary>
        public DeviceSetting(string name, string displayName, string description, DevicePropertyGrouping group,
            IDevicePropertyValueFormatter valueFormatter, DevicePropertyUnits? unitType = null, IDevicePropertyValueValidator? valueValidator = null,
            T defaultValue = default!, IDevicePropertyValueValidator? validator = null, DevicePropertyUnits? units = null)
            : this(name, displayName, description, group, validator: valueValidator ?? validator, formatter: valueFormatter,
                units: unitType ?? units, defaultValue: defaultValue)
        {
        }

        /// <summary>The command that writes the setting to the device, when it has one.</summary>
        public IDeviceCommandResult? CommandResult { get; }
    }
}
