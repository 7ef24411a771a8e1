// Stand-in for the host program's device property model (ELBELIA.Devices.DeviceProperties): properties with
// metadata, validators, formatters, units, dependencies, and the groupings that place them in the settings,
// diagnostics and data-source lists of a device. Called members only.
using System.Collections.Immutable;
using System.Globalization;
using ELBELIA.Devices;
using SELVEREN.Common.Core.Units;
using SELVEREN.Common.Units;

namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary>The unit system values are shown in.</summary>
    public enum Units
    {
        Metric,
        Imperial,
        English,
        Us,
        Standard,
        Si,
        Meters,
        MetricRelative
    }

    /// <summary>How a property of a group is recognized by the host's detection.</summary>
    public enum DetectableProperty
    {
        None,
        RecognizedByPropertyNameOnly
    }

    public interface IDevicePropertyValueFormatter
    {
        string GetValueAsString(object value, Units unit);

        object GetValueFromString(string value);
    }

    public interface IDevicePropertyValueValidator
    {
        /// <summary>Returns null when the value is valid, otherwise the reason.</summary>
        string? Validate(object? value);

        /// <summary>Brings the value into the allowed range.</summary>
        object? Coerce(object? value);
    }

    public static class DevicePropertyValueFormatterExtensions
    {
        public static string GetValueAsString(this IDevicePropertyValueFormatter formatter, object value) =>
            formatter.GetValueAsString(value, DevicePropertyFormatter.DisplayUnits);
    }

    /// <summary>A formatter whose values are picked from a list.</summary>
    public abstract class PickListValueFormatter : IDevicePropertyValueFormatter
    {
        public abstract IList<string> PickListValues { get; }

        public abstract int? GetValueAsInt(object value);

        public abstract string GetValueAsString(object value, Units unit);

        public abstract object GetValueFromInt(int value);

        public abstract object GetValueFromString(string value);
    }

    public class DecimalValueFormatter : IDevicePropertyValueFormatter
    {
        public DecimalValueFormatter(int wholeDigits, int decimalPlaces)
            : this(wholeDigits, decimalPlaces, wholeDigits, decimalPlaces)
        {
        }

        public DecimalValueFormatter(int wholeDigits, int decimalPlaces, int englishWholeDigits, int englishDecimalPlaces)
        {
            WholeDigits = wholeDigits;
            DecimalPlaces = decimalPlaces;
            EnglishWholeDigits = englishWholeDigits;
            EnglishDecimalPlaces = englishDecimalPlaces;
        }

        public int WholeDigits { get; }
        public int DecimalPlaces { get; }
        public int EnglishWholeDigits { get; }
        public int EnglishDecimalPlaces { get; }
        public bool UseSignificantFigures { get; set; } = true;

        public string GetValueAsString(object value, Units unit)
        {
            if (value == null)
            {
                return null;
            }

            var places = DevicePropertyFormatter.IsImperial(unit) ? EnglishDecimalPlaces : DecimalPlaces;
            var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return UseSignificantFigures
                ? Math.Round(number, places).ToString(CultureInfo.InvariantCulture)
                : number.ToString("F" + places, CultureInfo.InvariantCulture);
        }

        public object GetValueFromString(string value) =>
            string.IsNullOrWhiteSpace(value) ? 0d : double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public class NumericValueFormatter : IDevicePropertyValueFormatter
    {
        public string GetValueAsString(object value, Units unit) =>
            value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        public object GetValueFromString(string value) =>
            string.IsNullOrWhiteSpace(value) ? 0 : (int)Math.Round(double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture));
    }

    public class YesNoBooleanFormatter : PickListValueFormatter
    {
        protected virtual string TrueText => "Yes";
        protected virtual string FalseText => "No";

        public override IList<string> PickListValues => new[] { TrueText, FalseText };

        public override int? GetValueAsInt(object value) => value is bool b ? (b ? 1 : 0) : null;

        public override string GetValueAsString(object value, Units unit) =>
            value is bool b ? (b ? TrueText : FalseText) : Convert.ToString(value);

        public override object GetValueFromInt(int value) => value != 0;

        public override object GetValueFromString(string value) =>
            string.Equals(value, TrueText, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }

    public class EnableDisableBooleanFormatter : YesNoBooleanFormatter
    {
        protected override string TrueText => "Enabled";
        protected override string FalseText => "Disabled";
    }

    /// <summary>The serial ports of this machine.</summary>
    public class PortPickList : PickListValueFormatter
    {
        public override IList<string> PickListValues => System.IO.Ports.SerialPort.GetPortNames();

        public override int? GetValueAsInt(object value) => value is string s ? PickListValues.IndexOf(s) : null;

        public override string GetValueAsString(object value, Units unit) => value as string;

        public override object GetValueFromInt(int value) =>
            value >= 0 && value < PickListValues.Count ? PickListValues[value] : null;

        public override object GetValueFromString(string value) => value;
    }

    /// <summary>The usual serial baud rates.</summary>
    public class BaudRatePickList : PickListValueFormatter
    {
        private static readonly int[] BaudRates = { 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800 };

        public override IList<string> PickListValues =>
            BaudRates.Select(b => b.ToString(CultureInfo.InvariantCulture)).ToList();

        public override int? GetValueAsInt(object value) => value == null ? null : Convert.ToInt32(value);

        public override string GetValueAsString(object value, Units unit) =>
            value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        public override object GetValueFromInt(int value) => value;

        public override object GetValueFromString(string value) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    public class DecimalPropertyValueValidator : IDevicePropertyValueValidator
    {
        public DecimalPropertyValueValidator(double minimum, double maximum, int decimalPlaces)
        {
            Minimum = minimum;
            Maximum = maximum;
            DecimalPlaces = decimalPlaces;
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public int DecimalPlaces { get; }

        public string? Validate(object? value)
        {
            if (value == null)
            {
                return null;
            }

            var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return d < Minimum || d > Maximum ? $"The value {d} is outside {Minimum} to {Maximum}." : null;
        }

        public object? Coerce(object? value) =>
            value == null ? null : Math.Clamp(Convert.ToDouble(value, CultureInfo.InvariantCulture), Minimum, Maximum);
    }

    /// <summary>Accepts any text.</summary>
    public class StringPropertyValueValidator : IDevicePropertyValueValidator
    {
        private readonly Func<string, string?>? _validate;
        private readonly Func<object, string>? _toText;

        public StringPropertyValueValidator()
        {
        }

        /// <summary>Text checked by <paramref name="validate" /> (null: any), other values made text by <paramref name="toText" />.</summary>
        public StringPropertyValueValidator(Func<string, string?>? validate, Func<object, string>? toText)
        {
            _validate = validate;
            _toText = toText;
        }

        public string? Validate(object? value) => value switch
        {
            null => null,
            string s => _validate?.Invoke(s),
            _ => _toText == null ? $"{value} is not text." : _validate?.Invoke(_toText(value)),
        };

        public object? Coerce(object? value) => value == null ? null : _toText?.Invoke(value) ?? value.ToString();
    }

    /// <summary>Shows a value as its text.</summary>
    public class TextValueFormatter : IDevicePropertyValueFormatter
    {
        public string GetValueAsString(object value, Units unit) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public object GetValueFromString(string value) => value;
    }

    /// <summary>Accepts values of one type.</summary>
    public class DefaultPropertyValueValidator : IDevicePropertyValueValidator
    {
        public DefaultPropertyValueValidator(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        public string? Validate(object? value) =>
            value is null || ValueType.IsInstanceOfType(value) ? null : $"{value} is not a {ValueType.Name}.";

        public object? Coerce(object? value) => Validate(value) == null ? value : null;
    }

    public class NumericPropertyValueValidator : IDevicePropertyValueValidator
    {
        public NumericPropertyValueValidator(int min, int max)
        {
            Minimum = min;
            Maximum = max;
        }

        public int Minimum { get; }
        public int Maximum { get; }
        public int IncrementSize { get; set; } = 1;

        public int MinimumValue => Minimum;

        public string? Validate(object? value)
        {
            if (value == null)
            {
                return null;
            }

            var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return d < Minimum || d > Maximum ? $"The value {d} is outside {Minimum} to {Maximum}." : null;
        }

        public object? Coerce(object? value) =>
            value == null ? null : (int)Math.Clamp(Convert.ToDouble(value, CultureInfo.InvariantCulture), Minimum, Maximum);
    }

    /// <summary>The units a property is kept in (default) and shown in (metric or English display).</summary>
    public class DevicePropertyUnits
    {
        public static readonly DevicePropertyUnits None = new DevicePropertyUnits(null, null, null);

        public DevicePropertyUnits(Unit defaultUnit)
            : this(defaultUnit, defaultUnit, defaultUnit)
        {
        }

        public DevicePropertyUnits(Unit defaultUnit, Unit metricUnit, Unit englishUnit)
        {
            DefaultUnit = defaultUnit;
            MetricUnit = metricUnit;
            EnglishUnit = englishUnit;
        }

        public Unit DefaultUnit { get; }
        public Unit MetricUnit { get; }
        public Unit EnglishUnit { get; }

        public Unit GetDisplayUnit(Units units) => DevicePropertyFormatter.IsImperial(units) ? EnglishUnit : MetricUnit;

        public string ConvertToDisplayUnitsShort() => DevicePropertyFormatter.ConvertToDisplayUnitsShort(this);
    }

    public class DevicePropertyMetadata
    {
        public DevicePropertyMetadata(string displayName, string description = null, bool isAdvanced = false)
        {
            DisplayName = displayName;
            Description = description;
            IsAdvanced = isAdvanced;
        }

        public DevicePropertyMetadata(string displayName, bool isAdvanced)
            : this(displayName, null, isAdvanced)
        {
        }

        public string DisplayName { get; }
        public string Description { get; }
        public bool IsAdvanced { get; }
    }

    public class DevicePropertyValueMetadata
    {
        public DevicePropertyValueMetadata()
        {
        }

        public DevicePropertyValueMetadata(IDevicePropertyValueValidator validator, IDevicePropertyValueFormatter formatter,
            DevicePropertyUnits units)
        {
            Validator = validator;
            Formatter = formatter;
            Units = units ?? DevicePropertyUnits.None;
        }

        public DevicePropertyValueMetadata(IDevicePropertyValueValidator validator, IDevicePropertyValueFormatter formatter)
            : this(validator, formatter, null)
        {
        }

        public DevicePropertyValueMetadata(IDevicePropertyValueFormatter formatter)
            : this(null, formatter, null)
        {
        }

        public DevicePropertyValueMetadata(IDevicePropertyValueFormatter formatter, DevicePropertyUnits units)
            : this(null, formatter, units)
        {
        }

        public DevicePropertyValueMetadata(IDevicePropertyValueValidator validator, DevicePropertyUnits units)
            : this(validator, null, units)
        {
        }

        public IDevicePropertyValueValidator Validator { get; }
        public IDevicePropertyValueFormatter Formatter { get; }
        /// <summary>The property's units; <see cref="DevicePropertyUnits.None" /> for a value without units.</summary>
        public DevicePropertyUnits Units { get; } = DevicePropertyUnits.None;
    }

    /// <summary>A category and group under which settings or diagnostics are listed.</summary>
    public class DevicePropertyGrouping
    {
        public DevicePropertyGrouping(string categoryName, string groupName,
            DetectableProperty detectable = DetectableProperty.None)
        {
            CategoryName = categoryName;
            GroupName = groupName;
            Detectable = detectable;
            CategoryDisplayName = categoryName;
            GroupDisplayName = groupName;
        }

        public DevicePropertyGrouping(string categoryName, string groupName, int groupOrder)
            : this(categoryName, groupName)
        {
            GroupOrder = groupOrder;
        }

        public DevicePropertyGrouping(string categoryName, string groupName, int categoryOrder, int groupOrder)
            : this(categoryName, groupName)
        {
            CategoryOrder = categoryOrder;
            GroupOrder = groupOrder;
        }

        public string CategoryName { get; }
        public string GroupName { get; }
        public string CategoryDisplayName { get; set; }
        public string GroupDisplayName { get; set; }
        public DetectableProperty Detectable { get; }
        public int CategoryOrder { get; }
        public int GroupOrder { get; }
    }

    public interface IDeviceProperty
    {
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        Type ValueType { get; }
        object? Value { get; }
        event EventHandler<DevicePropertyValueReceivedEventArgs>? ValueReceived;
        UnitValue UnitValue { get; }
        string DisplayValue { get; }
        string DisplayUnits { get; }
        IDevicePropertyValueFormatter Formatter { get; }
        IDevicePropertyValueValidator Validator { get; }
        DevicePropertyUnits DevicePropertyUnits { get; }
        IComponentContainer Owner { get; }
        IReadOnlyList<IDeviceProperty> Dependencies { get; }
        DevicePropertyIdentifier GetId();
        DevicePropertyValueCapture CaptureValue() => new DevicePropertyValueCapture(this, Value);
        void SetValue(object? value);
        ValueTask SetValueAsync(object? value);
        bool HasDependency(string name);
        void RegisterDependency(IDeviceProperty dependency);
        void UnregisterDependency(string name);
        IDeviceProperty WithNamingPrefix(string? prefix);
        IDeviceProperty WithName(string name);
        IDeviceProperty WithDisplayName(string displayName);
        IDeviceProperty WithValue(object? value);
    }

    public interface IDataSourceProperty : IDeviceProperty
    {
    }

    public interface IDeviceDiagnostic : IDeviceProperty
    {
    }

    public interface IDeviceSetting : IDeviceProperty
    {
    }

    /// <summary>One registered property of a device or module.</summary>
    public class DeviceProperty : IDataSourceProperty, IDeviceDiagnostic, IDeviceSetting
    {
        private readonly List<IDeviceProperty> _dependencies = new();
        private object? _value;

        public DeviceProperty(IComponentContainer owner, string name, Type valueType, DevicePropertyMetadata metadata,
            DevicePropertyValueMetadata valueMetadata, object? defaultValue)
        {
            Owner = owner;
            Name = name;
            ValueType = valueType;
            Metadata = metadata ?? new DevicePropertyMetadata(name);
            ValueMetadata = valueMetadata ?? new DevicePropertyValueMetadata();
            DisplayName = Metadata.DisplayName ?? name;
            _value = defaultValue;
        }

        /// <summary>A property built on its own (registered on a container later), of any value type.</summary>
        public DeviceProperty(string name, string displayName, IDevicePropertyValueValidator? validatorOfValue = null,
            IDevicePropertyValueFormatter? valueFormatter = null, DevicePropertyUnits? units = null)
            : this(null!, name, typeof(object), new DevicePropertyMetadata(displayName),
                new DevicePropertyValueMetadata(validatorOfValue, valueFormatter, units), null)
        {
        }

        public IComponentContainer Owner { get; internal set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string Description => Metadata.Description;
        public Type ValueType { get; }
        public DevicePropertyMetadata Metadata { get; private set; }
        public DevicePropertyValueMetadata ValueMetadata { get; private set; }

        /// <summary>Replaces the name shown and the description (a container's OverrideMetadata).</summary>
        internal void Override(DevicePropertyMetadata metadata)
        {
            Metadata = metadata;
            DisplayName = metadata.DisplayName ?? Name;
        }

        /// <summary>Replaces the validator, formatter and units (a container's OverrideMetadata).</summary>
        internal void Override(DevicePropertyValueMetadata valueMetadata) => ValueMetadata = valueMetadata;
        public IDevicePropertyValueFormatter Formatter => ValueMetadata.Formatter ?? DefaultFormatter.Instance;
        public IDevicePropertyValueValidator Validator => ValueMetadata.Validator;
        public DevicePropertyUnits DevicePropertyUnits => ValueMetadata.Units;
        // A snapshot: the plugins register further dependencies while they walk this list.
        public IReadOnlyList<IDeviceProperty> Dependencies => _dependencies.ToArray();

        public bool IsSetting => SettingGroup != null;
        public DevicePropertyGrouping? SettingGroup { get; internal set; }
        public bool IsDiagnostic => DiagnosticGroup != null;
        public DevicePropertyGrouping? DiagnosticGroup { get; internal set; }
        public bool IsDataSource { get; internal set; }

        /// <summary>Where the property is listed among its group's.</summary>
        public int? SortOrder { get; set; }

        /// <summary>Off while the device does not deliver this value (a sensor switched off).</summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>Raised each time a value is set, changed or not.</summary>
        public event EventHandler<DevicePropertyValueReceivedEventArgs>? ValueReceived;

        internal void RaiseValueReceived(object? previous, object? value) =>
            ValueReceived?.Invoke(this, new DevicePropertyValueReceivedEventArgs(this, value, previous));

        public object? Value => _value;

        public UnitValue UnitValue =>
            new UnitValue(_value is IConvertible && _value is not string ? Convert.ToDouble(_value, CultureInfo.InvariantCulture) : null,
                DevicePropertyUnits?.DefaultUnit);

        public string DisplayValue =>
            Formatter.GetValueAsString(DevicePropertyFormatter.GetConvertedValueInDisplayUnits(this),
                DevicePropertyFormatter.DisplayUnits);

        public string DisplayUnits => DevicePropertyFormatter.GetDisplayUnit(this)?.ToString() ?? string.Empty;

        /// <summary>A value kept in the default unit, as text in the display unit.</summary>
        public string GetConvertedValueAsStringInDisplayUnits(object? value)
        {
            var converted = value is IConvertible and not string and not bool and not Enum
                ? DevicePropertyFormatter.GetConvertedValueInDisplayUnits(DevicePropertyUnits, Convert.ToDouble(value, CultureInfo.InvariantCulture))
                : value;
            return Formatter.GetValueAsString(converted, DevicePropertyFormatter.DisplayUnits);
        }

        /// <summary>The current value (or the one given) captured for plot and cycle values.</summary>
        public DevicePropertyValueCapture CaptureValue() => new DevicePropertyValueCapture(this, _value);

        public DevicePropertyIdentifier GetId() => new DevicePropertyIdentifier(Owner?.Name ?? OwnerName, Name);

        /// <summary>Stores the value without validation or events (the container validates and raises).</summary>
        internal void StoreValue(object? value) => _value = value;

        public void SetValue(object? value)
        {
            if (Owner != null)
            {
                Owner.SetPropertyValue(Name, value);
            }
            else
            {
                var previous = _value;
                _value = value;
                RaiseValueReceived(previous, value);
            }
        }

        /// <summary>Sets the value if it converts and validates; false (value kept) otherwise.</summary>
        public bool TrySetValue(object? value)
        {
            if (Owner != null)
            {
                return Owner.TrySetPropertyValue(Name, value);
            }

            if (Validator?.Validate(value) != null)
            {
                return false;
            }

            SetValue(value);
            return true;
        }

        public ValueTask SetValueAsync(object? value)
        {
            SetValue(value);
            return ValueTask.CompletedTask;
        }

        public DeviceProperty AsDiagnostic(DevicePropertyGrouping? group = null)
        {
            DiagnosticGroup = group ?? new DevicePropertyGrouping("Diagnostics", "Diagnostics");
            (Owner as ComponentContainer)?.OnPropertyListed(this);
            return this;
        }

        public DeviceProperty AsSetting(DevicePropertyGrouping? group = null)
        {
            SettingGroup = group ?? new DevicePropertyGrouping("Settings", "Settings");
            (Owner as ComponentContainer)?.OnPropertyListed(this);
            return this;
        }

        public DeviceProperty AsDataSource()
        {
            IsDataSource = true;
            (Owner as ComponentContainer)?.OnPropertyListed(this);
            return this;
        }

        /// <summary>Makes this property a dependency of the given data source.</summary>
        public DeviceProperty AsDependency(DeviceProperty dataSource)
        {
            dataSource?.RegisterDependency(this);
            return this;
        }

        public bool HasDependency(string name) => _dependencies.Any(d => d.Name == name);

        public void RegisterDependency(IDeviceProperty dependency)
        {
            if (dependency != null && !HasDependency(dependency.Name))
            {
                _dependencies.Add(dependency);
            }
        }

        public void UnregisterDependency(string name) => _dependencies.RemoveAll(d => d.Name == name);

        public IDeviceProperty WithNamingPrefix(string? prefix) =>
            string.IsNullOrEmpty(prefix) ? this : Copy(prefix + Name, prefix + " " + DisplayName, _value);

        public IDeviceProperty WithName(string name) => Copy(name, DisplayName, _value);

        public IDeviceProperty WithDisplayName(string displayName) => Copy(Name, displayName, _value);

        public IDeviceProperty WithValue(object? value) => Copy(Name, DisplayName, value);

        private DeviceProperty Copy(string name, string displayName, object? value)
        {
            // A copy is detached: it carries the owner for identification only and keeps its own value.
            var copy = new DeviceProperty(null, name, ValueType, Metadata, ValueMetadata, value)
            {
                DisplayName = displayName,
                IsDataSource = IsDataSource,
                OwnerName = Owner?.Name ?? OwnerName,
            };
            copy._dependencies.AddRange(_dependencies);
            return copy;
        }

        private string? OwnerName { get; init; }

        public override bool Equals(object? obj) =>
            obj is DeviceProperty other && (ReferenceEquals(this, other) ||
                                            (other.Name == Name && ReferenceEquals(other.Owner, Owner) && Owner != null));

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => $"{Name}={_value}";

        private sealed class DefaultFormatter : IDevicePropertyValueFormatter
        {
            public static readonly DefaultFormatter Instance = new();

            public string GetValueAsString(object value, Units unit) =>
                value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

            public object GetValueFromString(string value) => value;
        }
    }

    /// <summary>Identifies a property by its owner and name.</summary>
    public readonly record struct DevicePropertyIdentifier(string? OwnerName, string Name);

    /// <summary>A property's value captured at one moment.</summary>
    public class DevicePropertyValueCapture
    {
        public DevicePropertyValueCapture(IDeviceProperty property, object? value)
        {
            Property = property;
            Value = value;
        }

        public IDeviceProperty Property { get; }
        public object? Value { get; }
    }

    public class DevicePropertyChangedEventArgs : EventArgs
    {
        public DevicePropertyChangedEventArgs(IDeviceProperty property, object? oldValue, object? newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public IDeviceProperty Property { get; }
        public object? OldValue { get; }
        public object? NewValue { get; }
    }

    public class DevicePropertyChangedEventArgs<T> : EventArgs
    {
        public DevicePropertyChangedEventArgs(IDeviceProperty property, T oldValue, T newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public IDeviceProperty Property { get; }
        public T OldValue { get; }
        public T NewValue { get; }
    }

    public class DevicePropertyValueReceivedEventArgs : AsyncEventArgs
    {
        public DevicePropertyValueReceivedEventArgs(IDeviceProperty property, object? value, object? previous)
        {
            Property = property;
            Value = value;
            Previous = previous;
        }

        public IDeviceProperty Property { get; }
        public object? Value { get; }
        public object? Previous { get; }
    }

    /// <summary>Raised by the template so a device may rename the trait made from one of its properties.</summary>
    public class DevicePropertyTraitCustomizationEventArgs : EventArgs
    {
        public DevicePropertyTraitCustomizationEventArgs(IDeviceProperty deviceProperty)
        {
            DeviceProperty = deviceProperty;
            Name = deviceProperty.Name;
            DisplayName = deviceProperty.DisplayName;
        }

        public IDeviceProperty DeviceProperty { get; }
        public bool Handled { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsRepetitive { get; set; }
    }

    public class PropertyValueValidationException : Exception
    {
        public PropertyValueValidationException(string propertyName, object? value, string reason)
            : base($"Invalid value '{value}' for {propertyName}: {reason}")
        {
            PropertyName = propertyName;
            Value = value;
        }

        public string PropertyName { get; }
        public object? Value { get; }
    }

    /// <summary>Converts between the units a property is kept in and the units it is shown in.</summary>
    public static class DevicePropertyFormatter
    {
        public static Units DisplayUnits { get; set; } = Units.Metric;

        public static bool IsImperial(Units units) =>
            units is Units.Imperial or Units.English or Units.Us or Units.Standard;

        public static Unit? GetDisplayUnit(DevicePropertyUnits units) => units?.GetDisplayUnit(DisplayUnits);

        public static Unit? GetDisplayUnit(IDeviceProperty property) => GetDisplayUnit(property?.DevicePropertyUnits);

        /// <summary>A value kept in the default unit, converted to the display unit.</summary>
        public static double GetConvertedValueInDisplayUnits(DevicePropertyUnits units, double value) =>
            units?.DefaultUnit == null || GetDisplayUnit(units) is not { } display
                ? value
                : UnitConverter.ConvertValue(value, units.DefaultUnit, display);

        public static object? GetConvertedValueInDisplayUnits(IDeviceProperty property)
        {
            var value = property.Value;
            if (value is null || value is string || value is bool || value is Enum || value is not IConvertible)
            {
                return value;
            }

            return GetConvertedValueInDisplayUnits(property.DevicePropertyUnits, Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        /// <summary>A value shown in the display unit, converted back to the default unit.</summary>
        public static double ConvertBackToDeviceUnits(double displayValue, DevicePropertyUnits units) =>
            units?.DefaultUnit == null || GetDisplayUnit(units) is not { } display
                ? displayValue
                : UnitConverter.ConvertValue(displayValue, display, units.DefaultUnit);

        /// <summary>A value kept in the default unit, converted to the display unit and formatted.</summary>
        public static string GetConvertedValueAsStringInDisplayUnits(IDevicePropertyValueFormatter formatter, DevicePropertyUnits units, double value) =>
            formatter.GetValueAsString(GetConvertedValueInDisplayUnits(units, value), DisplayUnits);

        /// <summary>A property's value in its display units, formatted.</summary>
        public static string GetConvertedValueAsStringInDisplayUnits(IDeviceProperty property) =>
            property.Value is double or float or decimal or int or long or short or byte && property.DevicePropertyUnits?.DefaultUnit != null && property.Formatter != null
                ? GetConvertedValueAsStringInDisplayUnits(property.Formatter, property.DevicePropertyUnits, Convert.ToDouble(property.Value, System.Globalization.CultureInfo.InvariantCulture))
                : property.DisplayValue;

        public static string ConvertToDisplayUnitsShort(DevicePropertyUnits units) =>
            GetDisplayUnit(units)?.ToString() ?? string.Empty;
    }

    /// <summary>Read access to what a device shows about itself.</summary>
    public interface IInfoProvider
    {
        string Name { get; }

        string DisplayName { get; }

        string ImagePath { get; }
    }

    /// <summary>Properties listed by category and group.</summary>
    public class CategorizedPropertyContainer<T> where T : IDeviceProperty
    {
        public CategorizedPropertyContainer(string categoryName, string categoryDisplayName)
        {
            CategoryName = categoryName;
            CategoryDisplayName = categoryDisplayName;
        }

        public string CategoryName { get; }
        public string CategoryDisplayName { get; }
        public List<PropertyGroup<T>> PropertyGroups { get; } = new();
    }

    public class PropertyGroup<T> where T : IDeviceProperty
    {
        public PropertyGroup(string groupName, string groupDisplayName)
        {
            GroupName = groupName;
            GroupDisplayName = groupDisplayName;
        }

        public string GroupName { get; }
        public string GroupDisplayName { get; }
        public List<T> Properties { get; } = new();
    }

    public interface ISettingsProvider
    {
        IReadOnlyList<CategorizedPropertyContainer<IDeviceSetting>> Settings { get; }
    }

}
