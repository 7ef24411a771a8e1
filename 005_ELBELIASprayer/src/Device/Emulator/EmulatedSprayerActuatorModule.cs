/*
 * Emulates a sprayer actuator module on the VCG CAN bus. The constructor subscribes to each
 * actuator's state changes and registers three periodic broadcasts: heartbeat every 500 ms, module
 * status every 1000 ms and digital sensor frequencies every 200 ms. Incoming RPDO1 packets switch
 * the digital input mode, which gates the sensor broadcast and is reported in the status byte.
 * RPDO2 packets open, close or cycle one actuator. UpdateDigitalSensor turns an actuator state
 * into a flow frequency, stores it in an eight-slot array and rebroadcasts the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator;
using ELBELIA.Devices.VCG.Emulator.H2;
using Microsoft.Extensions.Logging;
using DorneBex.Core;
using SELVEREN.Common;
using DorneBex.Core.Timers;
using AsyncAwaitBestPractices;

namespace ELBELIA.Sprayer.Device.Emulator;

using static ELBELIA.Devices.VCG.VCG;
using static ELBELIA.Devices.VCG.VCG.DigitalInputMode;
using static ELBELIA.Devices.VCG.VCG.LEDState;

/// <summary>
/// Only forwards its arguments, including the packet type, to the CanData constructor and adds no
/// members.
/// </summary>
public class FakeCanData : CanData
{
    public FakeCanData(byte index, byte sender, byte receiver, byte[] data, PacketType packetType) : 
        base(index, sender, receiver, data, packetType)
    {
    }
}

public class EmulatedSprayerActuatorModule : EmulatedActuatorModule
{
    /// <summary>
    /// Period, in milliseconds, for which new values will be sent.
    /// </summary>
    public const int DigitalInputReadingDataPeriod = 200;
    /// <summary>
    /// Max output value for flow rate.
    /// </summary>
    public const float FlowRateFrequencyMaxValue = 300f;
    /// <summary>
    /// Frequency emitted by pressure sensor
    /// </summary>
    public const float PressureFrequency = 577.54f;
    /// <summary>
    /// Locks use of parsing data digital sensor emulator array
    /// </summary>
    private readonly object _digitalSensorLock = new();
    /// <summary>
    /// Contains a frequency value for each digital sensor port (0-based indexing).
    /// </summary>
    private readonly float[] _digitalSensorValues = new float[8];

    /// <summary>
    /// LoadActuatorConfiguration indexes this array by the low nibble of an actuator id minus one,
    /// so it expects those nibbles to fall between 1 and 8.
    /// </summary>
    [MultiIndexSdo(0x5110, 8)]
    public SprayerActuatorConfiguration[] ActuatorConfiguration { get; set; }
    /// <summary>
    /// Changed only by HandleRpdo1, so it keeps its default value until the first RPDO1 packet
    /// arrives.
    /// </summary>
    public DigitalInputMode DigitalInputMode { get; private set; }
    [Sdo(0x5100, 0)]
    public bool HaltOnLimitSwitchTimeout { get; set; }

    public EmulatedSprayerActuatorModule(int actuatorModuleNumber, ELBELIA.Devices.VCG.Emulator.Emulator parent, ITimerProvider timerProvider, ILoggerFactory loggerFactory) : base(actuatorModuleNumber, parent, timerProvider, loggerFactory)
    {
        RegisterActuatorModuleHooks();
        RegisterCyclicEvent(CyclicEvent.Heartbeat, BroadcastHeartbeat, 500);
        RegisterCyclicEvent(CyclicEvent.ActuatorModuleStatus, BroadcastActuatorModuleStatus, 1000);
        RegisterCyclicEvent(CyclicEvent.DigitalSensorData, BroadcastDigitalSensorData, DigitalInputReadingDataPeriod);

        // Filled with eight default entries so LoadActuatorConfiguration can index the array
        // before any SDO write.
        ActuatorConfiguration = Enumerable.Range(0, 8).Select(_ => new SprayerActuatorConfiguration()).ToArray();

        // Only module 1 starts with the pressure frequency on port 1 (index 0); every other module
        // starts with all ports at zero.
        if (actuatorModuleNumber == 1)
        {
            _digitalSensorValues[0] = PressureFrequency;
        }

        MajorVersion = (byte)SprayerFirmwareDevice.FirmwareVersionRequirement.RequiredVersion.Version.Major;
        MinorVersion = (byte)SprayerFirmwareDevice.FirmwareVersionRequirement.RequiredVersion.Version.Minor;
    }
    
    private async Task BroadcastActuatorModuleStatus()
    {
        // Sets bit 1 of an otherwise zero status byte when the digital input mode is Fill.
        var statusMask = new byte[] { ((byte)0).SetBit(1, DigitalInputMode == Fill) };
        await Parent.Send(CanData.CreateTpdo1Data(statusMask, Address));
    }

    private async Task BroadcastActuatorStatus(ActuatorController actuatorController)
    {
        // The TPDO4 payload is the actuator's number within the module (low nibble of its id), its
        // raw state, and a motion code: 1 while opening, 2 while closing, 0 otherwise.
        await Parent.Send(CanDataBuilder.CreateTpdo4((byte)1, Address)
            .AddByte((byte)(actuatorController.VCGActuatorId & 15))
            .AddByte((byte) actuatorController.State)
            .AddByte(actuatorController.State switch
            {
                VCGActuatorState.Opening => 1,
                VCGActuatorState.Closing => 2,
                _ => 0
            }).Build());
    }

    public Task BroadcastDigitalSensorData()
    {
        // Outside Fill mode no sensor packets go out, whether the call comes from the 200 ms cycle
        // or from UpdateDigitalSensor.
        if (DigitalInputMode != Fill) return Task.CompletedTask;
        var taskList = new List<Task>();

        lock (_digitalSensorLock)
        {
            for (int portIndex = 0; portIndex < 8; portIndex++)
            {
                var value = _digitalSensorValues[portIndex];
                // Each port gets its own TPDO2 packet, keyed by the 0-based port index and
                // carrying the frequency as four little-endian float bytes; sends start inside the
                // lock and are awaited together outside it.
                var sendTask = Parent.Send(
                    CanDataBuilder.CreateTpdo2((byte)portIndex, Address)
                        .AddBytes(EndianAwareBitConverter.GetBytes(value, Endianness.LittleEndian))
                        .Build()).AsTask();
                taskList.Add(sendTask);
            }
        }
        return Task.WhenAll(taskList);
    }

    private enum CyclicEvent
    {
        Heartbeat,
        ActuatorModuleStatus,
        DigitalSensorData
    }

    private async Task BroadcastHeartbeat()
    {
        // The NMT payload is the single byte of the current NodeState, which Start sets to
        // Operational.
        await Parent.Send(CanData.CreateNmtData(new[] { (byte) NodeState }, Address));
    }

    protected override ValueTask HandleLegacyPacket(CanData data)
    {
        const byte IdentifyActuatorModule = 9;

        // Command 9 replies to the sender with the high bit set on the command id (9 | 0x80 =
        // 0x89), the same sequence number, both version bytes and the On LED state; every other
        // command goes to the base handler.
        if (data.CommandId == IdentifyActuatorModule)
        {
            byte[] blinkData = new byte[] { 0, MajorVersion, MinorVersion, 0x00, 0x00, (byte)On };
            var blinkPacket = new CanData(
                (byte)(data.CommandId | 0x80),
                data.SequenceNumber,
                Address,
                data.Sender,
                blinkData);
            return Parent.Send(blinkPacket);
        }

        return base.HandleLegacyPacket(data);
    }

    protected override async ValueTask HandleRpdo1(byte[] data)
    {
        // The mode comes from bit 2 of the first byte. An unchanged mode sends nothing; a change
        // is reported at once rather than waiting for the next 1 s status cycle.
        var digitalInputMode = (DigitalInputMode) (byte) data[0].GetBit(2);
        if (digitalInputMode == DigitalInputMode)
        {
            return;
        }

        DigitalInputMode = digitalInputMode;
        await BroadcastActuatorModuleStatus();
    }

    /// <summary>
    /// Open, Close, Cycle actuator command
    /// </summary>
    protected override async ValueTask HandleRpdo2(byte[] data)
    {
        // Shift binds looser than addition, so this is ((Address - 64 + 1) << 4) + data[1]: at
        // Address 64 and data[1] = 3 the id is 16 + 3 = 19.
        var actuatorId = (Address - 64 + 1 << 4) + data[1];

        switch (data[0])
        {
            // Both None and any unrecognised command byte throw NotSupportedException.
            case (byte)ActuatorCommandType.None:
            {
                throw new NotSupportedException();
            }

            case (byte)ActuatorCommandType.Open:
            {
                // If no actuator has the computed id, actuator is null, nothing is awaited and the
                // command is ignored.
                var actuator = Actuators.FirstOrDefault(act => actuatorId == act.VCGActuatorId);
                var task = actuator?.Open();
                if (task is not null) await task;
                break;
            }
            case (byte)ActuatorCommandType.Close:
            {
                var actuator = Actuators.FirstOrDefault(act => actuatorId == act.VCGActuatorId);
                var task = actuator?.Close();
                if (task is not null) await task;
                break;
            }
            case (byte)ActuatorCommandType.Cycle:
            {
                var actuator = Actuators.FirstOrDefault(act => actuatorId == act.VCGActuatorId);
                // The cycle argument is a little-endian 16-bit value read from bytes 2 and 3.
                var task = actuator?.Cycle(EndianAwareBitConverter.ToInt16(data, 2, Endianness.LittleEndian));
                if (task is not null) await task;
                break;
            }
            default:
            {
                throw new NotSupportedException();
            }
        }
    }

    protected override void LoadActuatorConfiguration()
    {
        foreach (var actuatorController in Actuators)
        {
            // For id 19, 19 & 15 = 3, so entry 2 is used.
            var actuatorConfigurationSimple =
                ActuatorConfiguration[(actuatorController.VCGActuatorId & 15) - 1];
            actuatorController.OpenTransitionTime = actuatorConfigurationSimple.OpenTransitionTime;
            actuatorController.CloseTransitionTime = actuatorConfigurationSimple.CloseTransitionTime;
        }
    }

    private void OnActuatorStateChanged(object sender, ValueChangedEventArgs<VCGActuatorState> e)
    {
        var actuatorController = (ActuatorController)sender;
        // The broadcast is pushed to the thread pool and not awaited, so raising StateChanged
        // never waits on the CAN send; SafeFireAndForget observes any exception.
        Task.Run(() => BroadcastActuatorStatus(actuatorController)).SafeFireAndForget();
    }

    /// <summary>
    /// Runs from the constructor, so it covers only actuators present in Actuators at that point.
    /// </summary>
    private void RegisterActuatorModuleHooks()
    {
        foreach (var actuatorController in Actuators)
        {
            actuatorController.StateChanged += OnActuatorStateChanged;
        }
    }

    /// <summary>
    /// Starts emulator task execution.
    /// </summary>
    protected override async Task Start()
    {
        // The base start runs first, then the node is set Operational, which the heartbeat
        // reports.
        await base.Start();
        // Until we have real library support, we'll set this here
        await SetNodeState(NodeState.Operational);
    }

    /// <summary>
    /// The port is 1-based: port 1 writes index 0, and ports outside 1 to 8 fall outside the array.
    /// Forced states report 150, half of the 300 maximum, and any state not listed throws.
    /// </summary>
    public Task UpdateDigitalSensor(int digitalInputPort, VCGActuatorState actuatorState)
    {
        // A closed valve is a boom that sprays (SprayerActuator: On = Closed), so closed and closing
        // report full flow while open and opening report none.
        float frequency = actuatorState switch
        {
            VCGActuatorState.FullyClosed => FlowRateFrequencyMaxValue,
            VCGActuatorState.FullyOpen => 0,
            VCGActuatorState.OpenedPartially => 0,
            VCGActuatorState.OpeningForced => 150,
            VCGActuatorState.ClosingForced => 150,
            VCGActuatorState.Closing => FlowRateFrequencyMaxValue,
            VCGActuatorState.Opening => 0,
            _ => throw new InvalidOperationException("Invalid Actuator State")
        };

        _digitalSensorValues[digitalInputPort - 1] = frequency;

        return BroadcastDigitalSensorData();
    }
}

/// <summary>
/// The SDO sub-indices are 0 type, 2 open time, 3 close time, 4 and 5 limit switches, which is not
/// the order of the properties. LoadActuatorConfiguration reads only the two transition times.
/// </summary>
public class SprayerActuatorConfiguration
{
    [Sdo(0)]
    public ActuatorType ActuatorType { get; set; }
    [Sdo(3)]
    public int CloseTransitionTime { get; set; }
    [Sdo(4)]
    public bool LimitSwitchOnClose { get; set; }
    [Sdo(5)]
    public bool LimitSwitchOnOpen { get; set; }
    [Sdo(2)]
    public int OpenTransitionTime { get; set; }
}
