/*
 * Builds, owns and tears down a fixed set of planter actuators on one firmware device, and keeps a
 * list of the ones currently connected. FindActuators disposes any existing set, creates eight
 * proxied actuators for consecutive SDO indices, then recomputes the connected list. After that,
 * each actuator's connection-change event recomputes it again. The three settings methods walk
 * that list and query or store chosen properties on each actuator. They keep going after a failure
 * and return false if any single call failed. Positions 0, 1 and 2 of the created list are exposed
 * as the cone, splitter and alley actuators.
 */
namespace ELBELIA.Cone.Device.Actuators
{
    using ELBELIA.Devices.DeviceProperties;
    using ELBELIA.Devices.VCG;
    using ELBELIA.Devices.VCG.Commands;
    using Microsoft.Extensions.Logging;
    
    public sealed class PlanterActuatorHost(IVCGFirmwareDevice firmwareDevice, ILoggerFactory loggerFactory) : IPlanterActuatorHost, IAsyncDisposable
    {
        private readonly IVCGFirmwareDevice _firmwareDevice
            = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));

        private readonly ILoggerFactory _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        private readonly ILogger _logger = loggerFactory.CreateLogger<PlanterActuatorHost>();
        private List<IPlanterActuator>? _actuators;

        /// <summary>
        /// Before FindActuators has built the list, _actuators is null and this yields null despite
        /// the suppression; index 2 is the actuator created for SDO index 0x5112.
        /// </summary>
        public IPlanterActuator AlleyActuator => _actuators?[2]!;

        /// <summary>
        /// Falls back to an empty read-only list while no actuators exist, so callers can enumerate
        /// without a null check.
        /// </summary>
        public IReadOnlyList<IPlanterActuator> Actuators
            => _actuators?.AsReadOnly() ?? Array.Empty<IPlanterActuator>().AsReadOnly();

        /// <summary>
        /// Has no initializer, so it is null until FindActuators or DisposeAsync first assigns it.
        /// </summary>
        public IReadOnlyList<IPlanterActuator> ConnectedActuators { get; private set; }

        public IPlanterActuator ConeActuator => _actuators?[0]!;

        /// <summary>
        /// Old actuators are unsubscribed and disposed before new ones are built, so their events
        /// cannot touch the new state. The final recompute is needed because actuators subscribe
        /// only after Initialize, so connection changes during initialization are not seen by the
        /// handler.
        /// </summary>
        public async Task FindActuators()
        {
            await DisposeActuators();
            await CreateActuators();

            InvalidateConnectedActuators();
        }

        public async Task<bool> QueryMutableActuatorSettings()
        {
            _logger.LogInformation("Querying all connected actuators' mutable settings.");

            // Selectors choose which properties to read from each actuator; they are the same
            // three that StoreMutableActuatorSettings writes.
            Func<IActuatorProperties, IDevicePropertySetting>[] actuatorProperties
                =
                [
                    actuator => actuator.ActuatorTypeProperty,
                    actuator => actuator.OpenTransitionTimeProperty,
                    actuator => actuator.CloseTransitionTimeProperty,
                ];

            var result = true;

            // One failure does not stop the loop. For example, three connected actuators give nine
            // queries, and a single failed one makes the whole result false.
            foreach (var actuator in ConnectedActuators)
            {
                foreach (var selectProperty in actuatorProperties)
                {
                    var deviceProperty = selectProperty(actuator);

                    try
                    {
                        // Any exception from this awaited call, including from the two-second
                        // limit, only clears result and is not rethrown.
                        await deviceProperty.QueryPropertyValue()
                            .WithTimeout(TimeSpan.FromSeconds(2));
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }

            if (!result)
            {
                _logger.LogError("Failed to query mutable settings from all connected actuators.");
            }

            return result;
        }

        /// <summary>
        /// Unlike the other two methods, this first writes false to both limit-switch flags on each
        /// actuator and then stores them. Those SetValueAsync calls sit outside the try, so an
        /// exception there ends the method instead of clearing result.
        /// </summary>
        public async Task<bool> StoreImmutableActuatorSettings()
        {
            _logger.LogInformation("Storing all connected actuators' immutable settings.");

            Func<IActuatorProperties, IDevicePropertySetting>[] actuatorProperties
                =
                [
                    actuator => actuator.LimitSwitchOnOpenProperty,
                    actuator => actuator.LimitSwitchOnCloseProperty,
                ];

            var result = true;

            foreach (var actuator in ConnectedActuators)
            {
                await actuator.LimitSwitchOnOpenProperty.SetValueAsync(false).ConfigureAwait(false);
                await actuator.LimitSwitchOnCloseProperty.SetValueAsync(false).ConfigureAwait(false);

                // Persists the two values just written above, each within its own two-second
                // limit.
                foreach (var selectProperty in actuatorProperties)
                {
                    var deviceProperty = selectProperty(actuator);

                    try
                    {
                        await deviceProperty.StorePropertyValue()
                            .WithTimeout(TimeSpan.FromSeconds(2));
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }

            if (!result)
            {
                _logger.LogError("Failed to store immutable settings to all connected actuators.");
            }

            return result;
        }

        /// <summary>
        /// Counterpart of QueryMutableActuatorSettings: it stores the same three properties instead
        /// of reading them back.
        /// </summary>
        public async Task<bool> StoreMutableActuatorSettings()
        {
            _logger.LogInformation("Storing all connected actuators' mutable settings.");

            Func<IActuatorProperties, IDevicePropertySetting>[] actuatorProperties
                =
                [
                    actuator => actuator.ActuatorTypeProperty,
                    actuator => actuator.OpenTransitionTimeProperty,
                    actuator => actuator.CloseTransitionTimeProperty,
                ];

            var result = true;

            foreach (var actuator in ConnectedActuators)
            {
                foreach (var selectProperty in actuatorProperties)
                {
                    var deviceProperty = selectProperty(actuator);

                    try
                    {
                        await deviceProperty.StorePropertyValue()
                            .WithTimeout(TimeSpan.FromSeconds(2));
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }

            if (!result)
            {
                _logger.LogError("Failed to store mutable settings to all connected actuators.");
            }

            return result;
        }

        /// <summary>
        /// Builds a fresh list rather than editing the old one, so a caller still enumerating the
        /// previous snapshot is not affected.
        /// </summary>
        public void InvalidateConnectedActuators()
        {
            ConnectedActuators = Actuators.Where(a => a.IsConnected).ToList();
        }

        public IPlanterActuator SplitterActuator => _actuators?[1]!;

        public async ValueTask DisposeAsync()
        {
            await DisposeActuators();
        }

        private async Task CreateActuators()
        {
            var actuators = new List<IPlanterActuator>();

            // Eight actuators, SDO indices 0x5110 through 0x5117 inclusive; the values fit easily
            // in a short.
            for (short sdoIndex = 0x5110; sdoIndex <= 0x5117; sdoIndex++)
            {
                // The CAN id is the SDO index plus a fixed offset, e.g. 0x5110 gives 0x405110.
                var canId = 0x400000 + sdoIndex;

                var proxy = new PlanterActuatorProxy(
                    sdoIndex,
                    canId,
                    _firmwareDevice,
                    gatewayNodeId: 64,
                    _loggerFactory);

                var actuator = new PlanterActuator(proxy);
                // Initialize is awaited before the handler is attached, so this actuator's early
                // connection changes do not trigger a recompute.
                await actuator.Initialize();

                actuators.Add(actuator);

                actuator.IsConnectedChanged += OnIsConnectedChanged;
            }

            // Published only after all eight are built, so Actuators reads as empty while the loop
            // runs.
            _actuators = actuators;
        }

        /// <summary>
        /// Does nothing when no actuators were created. Otherwise each actuator is unsubscribed
        /// first, so any connection change raised while marking it disconnected does not call back
        /// into this host.
        /// </summary>
        private async Task DisposeActuators()
        {
            if (_actuators == null || _actuators.Count == 0)
            {
                return;
            }

            foreach (var actuator in _actuators)
            {
                actuator.IsConnectedChanged -= OnIsConnectedChanged;

                await actuator.InvalidateConnected(false);
                actuator.Dispose();
            }

            _actuators = null;

            // Reset to empty, matching Actuators now that _actuators is null.
            ConnectedActuators = [];
        }

        /// <summary>
        /// Any single actuator's change triggers a full recompute of the connected list, not an
        /// incremental update.
        /// </summary>
        private void OnIsConnectedChanged(object sender, EventArgs args)
        {
            InvalidateConnectedActuators();
        }
    }
}
