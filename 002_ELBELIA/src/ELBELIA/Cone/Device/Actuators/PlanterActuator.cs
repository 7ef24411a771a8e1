/*
 * Adapts a proxy gate actuator into an on/off planter actuator, where "on" means the gate is
 * closed and "off" means it is open. The constructor subscribes to connection changes and the
 * proxy's Register event, overrides timing metadata, removes limit-switch settings and sets the
 * display name from the relative actuator number. While connected, the limit-switch settings are
 * removed again after Initialize, on each connection change and on each Register event. Dispose
 * unsubscribes both handlers and disposes the proxy once.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using SELVEREN.Common.Units;

namespace ELBELIA.Cone.Device.Actuators
{
    public sealed class PlanterActuator : VCGActuatorCommandsWrapper<PlanterActuatorProxy>, IPlanterActuator
    {
        /// <summary>
        /// Relative actuator numbers 1 to 3 select their own display names, and 1 and 2 their own
        /// descriptions; any other number falls back to defaults.
        /// </summary>
        public const int ConeActuatorNumber = 1;
        public const int SplitterActuatorNumber = 2;
        public const int AlleyActuatorNumber = 3;

        private bool _disposed;

        public PlanterActuator(PlanterActuatorProxy actuatorImplementation)
        {
            // This must be set first, because the subscriptions and metadata calls below all go
            // through ActuatorImplementation.
            ActuatorImplementation = actuatorImplementation ?? throw new ArgumentNullException(nameof(actuatorImplementation));

            IsConnectedChanged += WhenIsConnectedChanged;

            ActuatorImplementation.Register += WhenRegisteringActuatorSettings;

            OverridePropertyMetadata();
            // This call runs whether or not the actuator is connected, unlike the later calls made
            // through InvalidateSettings.
            RemoveIncompatibleSettings();
            CreateSettings();
        }

        public bool IsOn => IsClosed;

        public Task ForceInvalidateSettings() => ActuatorImplementation.ForceInvalidateSettings();

        public bool IsOff => IsOpen;

        public bool IsOnPending => ClosePending;

        public bool IsOffPending => OpenPending;

        public Task TurnOn() => ActuatorImplementation.Close();

        public Task TurnOff() => ActuatorImplementation.Open();

        public override async Task Initialize()
        {
            await base.Initialize();

            // After base initialization, the limit-switch settings are stripped again if the
            // actuator is connected.
            InvalidateSettings();
        }

        public override void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing, so the proxy is disposed at most
            // once.
            if (_disposed)
            {
                return;
            }

            IsConnectedChanged -= WhenIsConnectedChanged;

            ActuatorImplementation.Register -= WhenRegisteringActuatorSettings;
            ActuatorImplementation.Dispose();

            _disposed = true;
        }

        /// <summary>
        /// For example, number 2 gives the splitter name, while number 4 uses GetAuxDisplayName.
        /// </summary>
        private static string GetDefaultDisplayName(PlanterActuator actuator) => actuator.RelativeModuleActuatorNumber switch
        {
            ConeActuatorNumber => Properties.Resources.Cone_Actuator,
            SplitterActuatorNumber => Properties.Resources.Splitter_Actuator,
            AlleyActuatorNumber => Properties.Resources.Alley_Actuator,
            _ => actuator.GetAuxDisplayName()
        };

        private void CreateSettings()
        {
            UpdateName();
        }

        private void InvalidateSettings()
        {
            if (!IsConnected)
            {
                return;
            }

            RemoveIncompatibleSettings();
        }

        private void OverridePropertyMetadata()
        {
            // Number 3 has no description of its own here, so it keeps the property's existing
            // description.
            var openStateTimeDescription = RelativeModuleActuatorNumber switch
            {
                ConeActuatorNumber => Properties.Resources.Cone_OpenStateTimeDescription,
                SplitterActuatorNumber => Properties.Resources.Splitter_OpenStateTimeDescription,
                _ => OpenStateTimeProperty.Description
            };

            _ = ActuatorImplementation.PropertyContainer.OverrideMetadata(OpenStateTimeProperty.Name, new DevicePropertyMetadata(OpenStateTimeProperty.DisplayName, openStateTimeDescription));

            // Open state time is limited to 0 to 2000 ms in 50 ms steps, and the two transition
            // times below to 0 to 200 ms in 50 ms steps.
            _ = ActuatorImplementation.PropertyContainer.OverrideMetadata(OpenStateTimeProperty.Name, new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, 2_000) { IncrementSize = 50 }, new DevicePropertyUnits(Unit.Milliseconds)));

            _ = ActuatorImplementation.PropertyContainer.OverrideMetadata(OpenTransitionTimeProperty.Name, new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, 200) { IncrementSize = 50 }, new DevicePropertyUnits(Unit.Milliseconds)));

            _ = ActuatorImplementation.PropertyContainer.OverrideMetadata(CloseTransitionTimeProperty.Name, new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, 200) { IncrementSize = 50 }, new DevicePropertyUnits(Unit.Milliseconds)));
        }

        private void RemoveIncompatibleSettings()
        {
            // Each setting is unregistered only when present, so this can run again after any
            // reconnect or re-registration.
            if (ActuatorImplementation.PropertyContainer.HasSetting(LimitSwitchOnCloseProperty))
            {
                _ = ActuatorImplementation.PropertyContainer.UnregisterSetting(LimitSwitchOnCloseProperty, true);
            }

            if (ActuatorImplementation.PropertyContainer.HasSetting(LimitSwitchOnOpenProperty))
            {
                _ = ActuatorImplementation.PropertyContainer.UnregisterSetting(LimitSwitchOnOpenProperty, true);
            }
        }

        private void UpdateName(string name = null)
        {
            // With no argument, the name comes from the relative actuator number.
            var customName = name ?? GetDefaultDisplayName(this);

            // The property is written only when the name differs from the current value.
            if (CustomNameProperty.Value != customName)
            {
                _ = CustomNameProperty.SetValue(customName);
            }
        }

        private void WhenIsConnectedChanged(object sender, EventArgs e)
        {
            InvalidateSettings();
        }

        private void WhenRegisteringActuatorSettings(object sender, EventArgs e)
        {
            // Settings registered while disconnected are left in place until the next connection
            // change removes them.
            if (!IsConnected)
            {
                return;
            }

            RemoveIncompatibleSettings();
        }
    }
}
