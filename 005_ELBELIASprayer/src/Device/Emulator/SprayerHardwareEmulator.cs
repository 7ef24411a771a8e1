using AsyncAwaitBestPractices;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator;
using ELBELIA.Devices.VCG.Emulator.H2;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Device.Emulator
{
    /// <summary>
    /// Emulates a set of sprayer actuator modules and mirrors each actuator's state onto a digital
    /// sensor input, so boom sensors follow the valves during tests.
    /// </summary>
    public class SprayerHardwareEmulator : ELBELIA.Devices.VCG.Emulator.Emulator
    {
        public SprayerHardwareEmulator(string storagePath, ILoggerFactory loggerFactory, int actuatorModuleCount, ITimerProvider timerProvider)
            : base(storagePath, loggerFactory)
        {
            var sprayerModules = new List<EmulatedSprayerActuatorModule>();
            for (var i = 1; i <= actuatorModuleCount; i++)
            {
                var emulatedSprayerModule = new EmulatedSprayerActuatorModule(i, this, timerProvider, loggerFactory);
                // Subscribed before registration so no actuator state change after construction is
                // missed.
                emulatedSprayerModule.Actuators.ForEach(actuator => actuator.StateChanged += OnActuatorStateChanged);
                sprayerModules.Add(emulatedSprayerModule);
            }

            // Assigned before the loop below because RegisterModule and the event handler both
            // read SprayerModules.
            SprayerModules = sprayerModules;

            foreach (var module in SprayerModules)
            {
                module.PcbRevision = 4;
                module.BomRevision = 3;
                RegisterModule(module);
            }
        }

        public IReadOnlyList<EmulatedSprayerActuatorModule> SprayerModules { get; }

        /// <summary>
        /// Waits for the digital input processing to complete.
        /// </summary>
        /// <remarks>
        /// Mocked communication is performed after a 1ms delay. To account for this, we
        /// await an upcoming dummy packet that will always eventually be sent their way.
        /// Once awaited, we continue and allow the timers to process.  A cancellation will throw
        /// a TaskCanceledException, so handling that will be required in client code.
        /// 
        /// This action should not be done in parallel with another sensor, or delays will be
        /// doubled.  All actions as be singularly requested and awaited before the next.
        /// </remarks>
        public async Task AwaitDigitalInputProcessing(DigitalInputDataTpdoCommand digitalInputDataCommand, CancellationToken token = default)
        {
            // An unregistered command never receives packets, so awaiting one would never
            // complete; in that case the method returns at once.
            if (digitalInputDataCommand.Device.CommandRegistry.IsRegistered(digitalInputDataCommand))
            {
                var taskCompletionSource = new TaskCompletionSource<object?>();
                using var reg = token.Register(() => taskCompletionSource.TrySetCanceled());

                // Only the fake packet completes the wait, and it is marked handled so it is not
                // processed as real sensor data.
                void OnDummyPacketSent(object? sender, DigitalInputCanDataReceivedEventArgs args)
                {
                    if (args.CanData is FakeCanData)
                    {
                        taskCompletionSource.TrySetResult(null);
                        args.Handled = true;
                    }
                }

                digitalInputDataCommand.PreviewDigitalInputCanData += OnDummyPacketSent;

                await Send(new FakeCanData(0, digitalInputDataCommand.ReceiverNodeId, 0, null, PacketType.TPDO4));

                // Completes when the fake packet sent above is previewed, or throws
                // TaskCanceledException if the token fires first.
                await taskCompletionSource.Task;

                // Skipped when the await throws, so the handler stays attached after a
                // cancellation.
                digitalInputDataCommand.PreviewDigitalInputCanData -= OnDummyPacketSent;
            }
        }

        public Task BroadcastDigitalSensorData()
        {
            return Task.WhenAll(SprayerModules.Select(module => module.BroadcastDigitalSensorData()));
        }

        void OnActuatorStateChanged(object sender, SELVEREN.Common.ValueChangedEventArgs<VCGActuatorState> e)
        {
            var actuator = ((ActuatorController)sender);
            // The upper nibble of the id is the module number and the lower nibble the actuator
            // number; for example 0x23 gives module 2, actuator 3.
            var vcgActuatorModuleNumber = (actuator.VCGActuatorId & 0b1111_0000) >> 4;
            var vcgActuatorNumber = actuator.VCGActuatorId & 0b1111;
            // Module 2 gives base 8, and with actuator 3 the digital input is 8 + 3 + 1 = 12.
            var baseActuatorNumber = (vcgActuatorModuleNumber - 1) * 8;
            //+1 because the first digital input is the main gate sensor
            var digitalInputNumber = baseActuatorNumber + vcgActuatorNumber + 1;

            // Input 12 maps to module 2, port 4; ports run 1 to 8 within each module.
            var digitalInputModule = (digitalInputNumber - 1) / 8 + 1;
            var digitalInputPort = digitalInputNumber - ((digitalInputModule - 1) * 8);

            // The last actuator on the last module maps past the final module because of the +1
            // offset, and that input is dropped.
            if (digitalInputModule > SprayerModules.Count)
            {
                return;
            }

            // Runs in the background without awaiting
            Task.Run(() => SprayerModules[digitalInputModule - 1].UpdateDigitalSensor(digitalInputPort, actuator.State))
                .SafeFireAndForget();
        }
    }
}
