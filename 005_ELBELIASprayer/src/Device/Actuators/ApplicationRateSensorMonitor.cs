/*
 * Watches an application-rate reading for a sprayer actuator, and checks it only while that
 * actuator's function is Boom. The constructor subscribes to function changes and evaluates the
 * current function once. Each function change turns monitoring and the boom StateChanged
 * subscription on or off together. The boom's on or off state becomes the expectation the base
 * class uses, and each boom state change re-runs the status check.
 */
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using System;

namespace ELBELIA.Sprayer.Device.Actuators
{
    public class ApplicationRateSensorMonitor : SensorMonitor
    {
        SprayerActuatorFunction _lastKnownFunction;

        public ApplicationRateSensorMonitor(
            ISprayerActuator boom,
            IDataSourceProperty applicationRateProperty,
            IDeviceSetting minThresholdProperty,
            IDeviceSetting maxThresholdProperty)
            : base(applicationRateProperty, minThresholdProperty, maxThresholdProperty)
        {
            Boom = boom ?? throw new ArgumentNullException(nameof(boom));
            // Subscribed before the first HandleActuatorFunction call, so function changes that
            // arrive after construction are also handled.
            boom.ActuatorFunctionProperty.ValueReceived += WhenFunctionChanges;

            HandleActuatorFunction();
        }

        protected internal ISprayerActuator Boom { get; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
            {
                return;
            }

            Boom.ActuatorFunctionProperty.ValueReceived -= WhenFunctionChanges;
            // Removing StateChanged has no effect when the function was never Boom, so both
            // handlers can be detached unconditionally.
            Boom.StateChanged -= WhenBoomStateChanges;
        }

        protected override SensorValueExpectation GetExpectation()
        {
            if (Boom.IsOff)
            {
                return SensorValueExpectation.Off;
            }

            if (Boom.IsOn)
            {
                return SensorValueExpectation.On;
            }

            // None covers a boom that is neither on nor off; DetermineStatus then leaves
            // MonitorStatus as it was.
            return SensorValueExpectation.None;
        }

        void HandleActuatorFunction()
        {
            // Comparing with the last handled function means a repeated identical value neither
            // re-subscribes StateChanged nor toggles monitoring again.
            if (Boom.ActuatorFunction == _lastKnownFunction)
            {
                return;
            }

            if (Boom.ActuatorFunction == SprayerActuatorFunction.Boom)
            {
                Boom.StateChanged += WhenBoomStateChanges;
                EnableMonitoring();
            }
            else
            {
                Boom.StateChanged -= WhenBoomStateChanges;
                DisableMonitoring();
            }

            _lastKnownFunction = Boom.ActuatorFunction;
        }

        void WhenBoomStateChanges(object? sender, ActuatorStateChangedEventArgs e)
        {
            DetermineStatus();
        }

        void WhenFunctionChanges(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            HandleActuatorFunction();
        }
    }
}
