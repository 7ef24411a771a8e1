using System.Text.RegularExpressions;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using SELVEREN.Common.Units;

namespace ELBELIA.Sprayer.Device.Actuators;

#nullable enable

public sealed class SprayerActuator : VCGActuatorCommandsWrapper<SprayerActuatorProxy>, ISprayerActuator
{
    /// <summary>
    /// Matches the generated names (Air or Wash with an optional number, Boom with a required
    /// number) so that ApplyFunction renames only outputs the user has not renamed.
    /// </summary>
    private static readonly Regex DefaultNameRegex = new($"^(?:{Properties.Resources.Air}(\\s*?\\(?\\d+\\)?)?|{Properties.Resources.Wash}(\\s*?\\(?\\d+\\)?)?|{Properties.Resources.Boom}\\s*?\\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private int _disposed;
    private SprayerActuatorFunction? _lastActuatorFunction;
    private bool _openStateTimePropertyIsAlwaysHidden;
    private int _sequenceNumber;

    public SprayerActuator(SprayerActuatorProxy actuatorImplementation, ModuleProtector moduleProtector)
    {
        ActuatorImplementation = actuatorImplementation ?? throw new ArgumentNullException(nameof(actuatorImplementation));
        Protector = moduleProtector ?? throw new ArgumentNullException(nameof(moduleProtector));
        // Registered with the protector so the count of running outputs includes this one before
        // any can be turned on.
        Protector.RegisterActuator(this);
        Protector.MaxSimultaneousActuationsChanged += WhenProtectorMaxSimultaneousActuationsChanges;
        IsConnectedChanged += WhenIsConnectedChanged;
        ActuatorImplementation.Unregister += WhenUnregisteringActuatorSettings;
        ActuatorImplementation.Register += WhenRegisteringActuatorSettings;
        ActuatorTypeProperty.ValueReceived += WhenActuatorTypeChanges;
        // On and Off are swapped: a closed valve means the output is on, which matches IsOn
        // mapping to IsClosed.
        CustomOpenNameProperty.SetValue(Resource.Off);
        CustomCloseNameProperty.SetValue(Resource.On);
        OverridePropertyMetadata();
        RemoveIncompatibleSettings();
        CreateSettings();
    }

    public (int BoomNumber, double BoomSpacing)? PreviousBoomInfo { get; private set; }

    public bool IsDisposed
    {
        // Compares 1 with 1, so it reads the flag atomically without changing it.
        get => Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;
    }

    public override void Dispose()
    {
        // Only the first call goes past this; a second Dispose returns at once.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) { return; }

        Protector.MaxSimultaneousActuationsChanged -= WhenProtectorMaxSimultaneousActuationsChanges;
        IsConnectedChanged -= WhenIsConnectedChanged;
        ActuatorImplementation.Unregister -= WhenUnregisteringActuatorSettings;
        ActuatorImplementation.Register -= WhenRegisteringActuatorSettings;
        ActuatorTypeProperty.ValueReceived -= WhenActuatorTypeChanges;
        ActuatorImplementation.Dispose();
        UnregisterSettings();
    }

    public IModuleProtector Protector { get; }

    public bool CanTurnOn()
    {
        // The null argument asks whether one more output may close without naming which one.
        return Protector.CanCloseAnotherActuator(null);
    }

    public bool IsOn => IsClosed;

    public Task ForceInvalidateSettings()
    {
        return ActuatorImplementation.ForceInvalidateSettings();
    }

    public bool IsOff => IsOpen;

    public bool IsOnPending => ClosePending;

    public bool IsOffPending => OpenPending;

    public int BoomNumber
    {
        // Only Boom outputs have a boom number; every other function reports 0.
        get => ActuatorFunction == SprayerActuatorFunction.Boom ? _sequenceNumber : 0;
    }

    public DeviceSetting<double>? BoomSpacingProperty { get; private set; }

    public Task TurnOn()
    {
        // Turning on closes the valve, and that goes through the protector so the limit on outputs
        // running at once is kept.
        return Protector.CloseActuatorSafely(this);
    }

    public Task TurnOff()
    {
        return Protector.OpenActuatorSafely(this);
    }

    public double BoomSpacing => BoomSpacingProperty?.Value ?? 0.0;

    public DeviceSetting<SprayerActuatorFunction> ActuatorFunctionProperty { get; private set; } = null!;

    public SprayerActuatorFunction ActuatorFunction => ActuatorFunctionProperty.Value;

    public SettingsChangeResult SetOpenStateTimePropertyIsAlwaysHidden(bool isHidden)
    {
        _openStateTimePropertyIsAlwaysHidden = isHidden;
        return UpdateOpenStateTimePropertyIsAdvanced();
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        // Settings are rebuilt once the base has initialised, since connection state decides which
        // of them are shown.
        InvalidateSettings();
    }

    public async Task<SettingsChangeResult> ApplyFunction(int? sequenceNumber = null)
    {
        var result = SettingsChangeResult.Ok;
        _sequenceNumber = sequenceNumber ?? _sequenceNumber;
        ConfigureActuatorFunction(ActuatorFunction);
        if (UpdateOpenStateTimePropertyIsAdvanced() == SettingsChangeResult.RequiresSettingsRefresh)
        {
            result = SettingsChangeResult.RequiresSettingsRefresh;
        }

        // A default or aux name is regenerated because the number or function may have changed; a
        // custom name is left alone.
        if (IsDefaultName(DisplayName) || string.Equals(this.GetAuxDisplayName(), DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            UpdateName();
        }

        // The group heading follows the display name, and the proxy settings are invalidated first
        // so the new heading is picked up.
        if (PropertyGroup != null && PropertyGroup.GroupDisplayName != DisplayName)
        {
            await ForceInvalidateSettings();
            PropertyGroup.GroupDisplayName = DisplayName;
            result = SettingsChangeResult.RequiresSettingsRefresh;
        }

        // The spacing label carries the boom number, so a renumbered boom needs its property
        // rebuilt rather than relabelled.
        var expectedName = string.Format(Properties.Resources.Boom__0__Spacing, BoomNumber);
        if (BoomSpacingProperty != null && BoomSpacingProperty.DisplayName != expectedName)
        {
            DisableBoomSpacingProperty();
            if (ActuatorFunction == SprayerActuatorFunction.Boom && IsConnected)
            {
                EnableBoomSpacingProperty();
            }

            result = SettingsChangeResult.RequiresSettingsRefresh;
        }
        else
        {
            // ensure boom spacing property is still registered to our proxy
            var expectsBoomSpacingProperty = ActuatorFunction == SprayerActuatorFunction.Boom && IsConnected;
            // The property may still exist here while the proxy has dropped it, for example after
            // an unregister, so registration is checked on the container and not just by null.
            var containsBoomSpacingProperty = BoomSpacingProperty != null && ActuatorImplementation.PropertyContainer.HasSetting(BoomSpacingProperty);
            if (expectsBoomSpacingProperty && !containsBoomSpacingProperty)
            {
                EnableBoomSpacingProperty();
                result = SettingsChangeResult.RequiresSettingsRefresh;
            }
            else if (!expectsBoomSpacingProperty && containsBoomSpacingProperty)
            {
                DisableBoomSpacingProperty();
                result = SettingsChangeResult.RequiresSettingsRefresh;
            }
        }

        return result;
    }

    private void ConfigureActuatorFunction(SprayerActuatorFunction function)
    {
        // Only the None function runs as normally closed; every other function is latching. The
        // value is written only when it differs, so an unchanged type is never resent.
        var actuatorType = function == SprayerActuatorFunction.None ? ActuatorType.NormallyClosed : ActuatorType.Latching;
        if (ActuatorTypeProperty.Value != actuatorType)
        {
            ActuatorTypeProperty.SetValue(actuatorType);
        }
    }

    private void CreateActuatorFunctionProperty()
    {
        var propertyName = $"ActuatorFunction{PropertyNameSuffix}";
        var propertyDisplayName = Properties.Resources.ActuatorFunction;
        // The description quotes the limit minus one, for example a limit of 5 shows 4.
        var propertyDescription = string.Format(Properties.Resources.ActuatorFunctionDescription, Protector.MaxSimultaneousActuations - 1);
        var propertyGroup = PropertyGroup;
        var defaultValue = SprayerActuatorFunction.Boom;
        IDevicePropertyValueFormatter valueFormatter = new EnumPickListValueFormatter<SprayerActuatorFunction>(x => x.ToString());
        ActuatorFunctionProperty = new DeviceSetting<SprayerActuatorFunction>(propertyName, propertyDisplayName, propertyDescription, propertyGroup, defaultValue: defaultValue, validator: new EnumValidator<SprayerActuatorFunction>(), valueFormatter: valueFormatter) { SortOrder = 1 };
        OpenStateTimeProperty.SortOrder = 2;
        CustomNameProperty.SortOrder = 3;
        CustomOpenNameProperty.SortOrder = 4;
        CustomCloseNameProperty.SortOrder = 5;
        // Restores the function chosen before a rebuild; on first creation this is null and the
        // default of Boom stands.
        if (_lastActuatorFunction != null) { ActuatorFunctionProperty.SetValue(_lastActuatorFunction); }
        ConfigureActuatorFunction(ActuatorFunction);
    }

    private void CreateBoomSpacingProperty()
    {
        // Boom 1 gets an extra note, because its spacing is measured against no previous boom.
        var propertyDescription = BoomNumber == 1 ? Properties.Resources.The_spacing_between_this_boom_and_the_previous_boom_ + "\n\n" + Properties.Resources.The_Boom_1_Spacing_is_typically_set_to_0 : Properties.Resources.The_spacing_between_this_boom_and_the_previous_boom_;
        var propertyName = $"BoomSpacingProperty{PropertyNameSuffix}";
        var propertyDisplayName = string.Format(Properties.Resources.Boom__0__Spacing, BoomNumber);
        var propertyGroup = new DevicePropertyGrouping(Properties.Resources.Offsets, Properties.Resources.Offsets) { CategoryDisplayName = Properties.Resources.Offsets, GroupDisplayName = Properties.Resources.Offsets };
        IDevicePropertyValueFormatter valueFormatter = new DecimalValueFormatter(4, 1);
        // Allowed range is 0 to 1000 with two decimals, stored in centimetres, and sorting follows
        // the absolute actuator number so booms list in wiring order.
        BoomSpacingProperty = new DeviceSetting<double>(propertyName, propertyDisplayName, propertyDescription, propertyGroup, defaultValue: 0.0, validator: new DecimalPropertyValueValidator(0.0, 1000.0, 2), valueFormatter: valueFormatter, units: new DevicePropertyUnits(Unit.Centimeters, Unit.Centimeters, Unit.Inches)) { SortOrder = ActuatorImplementation.AbsoluteActuatorNumber };
        // Seeds the spacing from the last known boom value, so it is kept when the property is
        // rebuilt or the function changes back to Boom.
        if (PreviousBoomInfo != null)
        {
            BoomSpacingProperty.SetValue(PreviousBoomInfo.Value.BoomSpacing);
        }

        // Every spacing change is recorded in PreviousBoomInfo so the value can be restored later.
        BoomSpacingProperty.ValueReceived += WhenBoomSpacingChanges;
    }

    private void CreateSettings()
    {
        // Sequence number counts eight outputs per module, so module 1 output 3 is 3 and module 2
        // output 3 is 11; it becomes the boom number and the numbered Air or Wash name.
        _sequenceNumber = (ModuleNumber - 1) * 8 + RelativeModuleActuatorNumber;
        CreateActuatorFunctionProperty();
        if (ActuatorFunction == SprayerActuatorFunction.Boom)
        {
            CreateBoomSpacingProperty();
        }

        // update default name after BoomNumber has been calculated
        UpdateName();
    }

    private void DisableBoomSpacingProperty()
    {
        if (BoomSpacingProperty == null) { return; }

        if (ActuatorImplementation.PropertyContainer.HasSetting(BoomSpacingProperty))
        {
            ActuatorImplementation.PropertyContainer.UnregisterSetting(BoomSpacingProperty);
        }

        // Unhooked before the reference is dropped, so a discarded property never updates
        // PreviousBoomInfo.
        BoomSpacingProperty.ValueReceived -= WhenBoomSpacingChanges;
        BoomSpacingProperty = null;
    }

    private void EnableBoomSpacingProperty()
    {
        if (BoomSpacingProperty == null)
        {
            CreateBoomSpacingProperty();
        }

        // The return guards the case where no property could be created; normally the group is set
        // in CreateBoomSpacingProperty.
        if (BoomSpacingProperty?.PropertyGroup == null) { return; }

        if (!ActuatorImplementation.PropertyContainer.HasSetting(BoomSpacingProperty))
        {
            ActuatorImplementation.PropertyContainer.RegisterSetting(BoomSpacingProperty, BoomSpacingProperty.PropertyGroup);
        }
    }

    private static string GetDefaultDisplayName(SprayerActuator actuator, SprayerActuatorFunction? function = null)
    {
        return (function ?? actuator.ActuatorFunction) switch
        {
            SprayerActuatorFunction.Boom => string.Format(Properties.Resources.Boom__0_, actuator.BoomNumber),
            SprayerActuatorFunction.Air => actuator._sequenceNumber > 0 ? string.Format(Properties.Resources.Air__0_, actuator._sequenceNumber) : Properties.Resources.Air,
            SprayerActuatorFunction.Wash => actuator._sequenceNumber > 0 ? string.Format(Properties.Resources.Wash__0_, actuator._sequenceNumber) : Properties.Resources.Wash,
            _ => actuator.GetAuxDisplayName()
        };
    }

    /// <summary>
    /// Settings are always removed first; they are added back only while connected, so a
    /// disconnected output shows none.
    /// </summary>
    private void InvalidateSettings()
    {
        UnregisterSettings();
        if (!IsConnected) { return; }

        RemoveIncompatibleSettings();
        RegisterSettings();
    }

    public static bool IsDefaultName(string displayName)
    {
        return DefaultNameRegex.IsMatch(displayName);
    }

    private void OverridePropertyMetadata()
    {
        ActuatorImplementation.PropertyContainer.OverrideMetadata(OpenStateTimeProperty.Name, new DevicePropertyMetadata(OpenStateTimeProperty.DisplayName, Properties.Resources.OpenStateTimeDescription));
    }

    private void RegisterSettings()
    {
        if (ActuatorFunction == SprayerActuatorFunction.Boom)
        {
            EnableBoomSpacingProperty();
        }
        else
        {
            DisableBoomSpacingProperty();
        }

        if (PropertyGroup != null)
        {
            ActuatorImplementation.PropertyContainer.RegisterSetting(ActuatorFunctionProperty, PropertyGroup);
        }
    }

    /// <summary>
    /// Limit switch and actuator type settings do not apply here, since the type is driven by the
    /// function.
    /// </summary>
    private void RemoveIncompatibleSettings()
    {
        if (ActuatorImplementation.PropertyContainer.HasSetting(LimitSwitchOnCloseProperty))
        {
            ActuatorImplementation.PropertyContainer.UnregisterSetting(LimitSwitchOnCloseProperty);
        }

        if (ActuatorImplementation.PropertyContainer.HasSetting(LimitSwitchOnOpenProperty))
        {
            ActuatorImplementation.PropertyContainer.UnregisterSetting(LimitSwitchOnOpenProperty);
        }

        if (ActuatorImplementation.PropertyContainer.HasSetting(ActuatorTypeProperty))
        {
            ActuatorImplementation.PropertyContainer.UnregisterSetting(ActuatorTypeProperty);
        }
    }

    /// <summary>
    /// Captures the current boom number and spacing for outputs set to Boom; any other function
    /// clears it.
    /// </summary>
    public void ResetPreviousBoomInfo()
    {
        PreviousBoomInfo = null;
        if (ActuatorFunction == SprayerActuatorFunction.Boom)
        {
            PreviousBoomInfo = (BoomNumber, BoomSpacing);
        }
    }

    private void UnregisterSettings()
    {
        if (ActuatorImplementation.PropertyContainer.HasSetting(BoomSpacingProperty))
        {
            ActuatorImplementation.PropertyContainer.UnregisterSetting(BoomSpacingProperty);
        }

        if (ActuatorImplementation.PropertyContainer.HasSetting(ActuatorFunctionProperty))
        {
            ActuatorImplementation.PropertyContainer.UnregisterSetting(ActuatorFunctionProperty);
        }
    }

    private void UpdateName(string? name = null)
    {
        name ??= GetDefaultDisplayName(this);
        if (CustomNameProperty.Value != name)
        {
            CustomNameProperty.SetValue(name);
        }
    }

    private SettingsChangeResult UpdateOpenStateTimePropertyIsAdvanced()
    {
        // Timing is moved to advanced for every function but Boom, or always when the caller hides
        // it.
        var expectedIsAdvanced = _openStateTimePropertyIsAlwaysHidden || ActuatorFunction != SprayerActuatorFunction.Boom;
        if (OpenStateTimeProperty.Advanced != expectedIsAdvanced)
        {
            // The proxy and the local property are both updated so the next comparison sees the
            // new state.
            ActuatorImplementation.SetOpenStateTimePropertyIsAdvanced(expectedIsAdvanced);
            OpenStateTimeProperty.Advanced = expectedIsAdvanced;
            return SettingsChangeResult.RequiresSettingsRefresh;
        }

        return SettingsChangeResult.Ok;
    }

    /// <summary>
    /// The actuator type is not shown to the user, so any type the device reports is forced back to
    /// the one the current function requires.
    /// </summary>
    private void WhenActuatorTypeChanges(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        ConfigureActuatorFunction(ActuatorFunction);
    }

    private void WhenBoomSpacingChanges(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        PreviousBoomInfo = (BoomNumber, Convert.ToDouble(e.Value));
    }

    private void WhenIsConnectedChanged(object? sender, AsyncEventArgs args)
    {
        InvalidateSettings();
    }

    /// <summary>
    /// The function description shows the protector's limit minus one, so the setting is rebuilt
    /// and its current value carried over through _lastActuatorFunction before the new property is
    /// created.
    /// </summary>
    private void WhenProtectorMaxSimultaneousActuationsChanges(object? sender, EventArgs e)
    {
        _lastActuatorFunction = ActuatorFunction;
        UnregisterSettings();
        CreateActuatorFunctionProperty();
        RegisterSettings();
    }

    private void WhenRegisteringActuatorSettings(object? sender, EventArgs e)
    {
        if (!IsConnected) { return; }

        RemoveIncompatibleSettings();
        RegisterSettings();
    }

    private void WhenUnregisteringActuatorSettings(object? sender, EventArgs e)
    {
        UnregisterSettings();
    }
}
