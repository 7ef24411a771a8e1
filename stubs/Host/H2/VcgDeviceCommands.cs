// Stands in for the host's H-Series grain gauge command set (ELBELIA.Devices.VCG.Commands): the commands a VCG grain
// gauge device sends to its gauge node and the reports it receives from it (control RPDO, state TPDO, plot data,
// debug stream, heartbeat, the SDO settings of the weight sensor, system, test-weight sensor and diagnostic kernel,
// the actuators), gathered per node in VcgDeviceCommands. Frames go through the device's command processor on its
// CAN port; the frame layout is the one the stand-in gauge (H2GaugeStandIn) speaks, see H2Frames.
using System.Buffers.Binary;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.Actuators
{
    /// <summary>An actuator of a device, listed under the diagnostics categories it belongs to.</summary>
    public interface IActuator : IGateActuator
    {
        IReadOnlyList<string> Categories { get; }
    }

}

namespace ELBELIA.Devices
{
    /// <summary>What an actuator of a grain gauge is used for.</summary>
    public enum ActuatorRole
    {
        None,
        Generic,
        EvacGate,
        Valve,
    }
}

namespace ELBELIA.Devices.VCG
{
    /// <summary>What a VCG node does with the plot: whole plots, or cycle by cycle.</summary>
    public enum GatewayCollectionMode : byte
    {
        Plot = 1,
        Cycle = 2,
    }

    /// <summary>What the gauge is kept from doing during a cycle.</summary>
    public enum CycleLock : byte
    {
        None = 0,
        EvacLock = 1,
    }

    public enum GrainGageType
    {
        GenII = 0,
        Twin = 1,
        Triple = 2,
        GenericAttachment = 3,
        GenericHarvest = 4,
    }

    public enum MoistureSensorType
    {
        Standard = 0,
        HighTemp = 1,
    }
}

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>The frame layout of the H-Series gauge protocol as the stand-ins speak it.</summary>
    public static class H2Frames
    {
        // SDO operations (Data[0]); index in Data[1..2], value as a 32-bit integer in Data[3..6].
        public const byte SdoRead = 0x40;
        public const byte SdoWrite = 0x23;
        public const byte SdoReadReply = 0x43;
        public const byte SdoWriteReply = 0x60;
        public const byte SdoAbort = 0x80;

        // NMT (Data[0] command, Data[1] node).
        public const byte NmtStart = 0x01;

        // State report (TPDO1 Data[0]); Data[1] observer, Data[2] flush flag, Data[3] flush pending.
        public const byte StatePlotStart = 1;
        public const byte StateCycleStart = 2;
        public const byte StateCycleComplete = 3;
        public const byte StatePlotComplete = 4;
        public const byte StateTareCheckComplete = 5;
        public const byte StateEvacConfirmation = 6;

        // Plot data (TPDO2 Data[0]); the value as a 32-bit float in Data[1..4].
        public const byte DataCycleWeight = 1;
        public const byte DataChamberWeight = 2;

        public static byte[] Sdo(byte op, ushort index, int value)
        {
            var data = new byte[7];
            data[0] = op;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(1), index);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(3), value);
            return data;
        }

        public static ushort SdoIndex(byte[] data) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(1));

        public static int SdoValue(byte[] data) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(3));

        public static byte[] Value(byte kind, float value)
        {
            var data = new byte[5];
            data[0] = kind;
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(1), value);
            return data;
        }

        public static float ReadValue(byte[] data) => BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(1));
    }

    /// <summary>The SDO indexes of the gauge's object dictionary the stand-ins use.</summary>
    public static class H2Sdo
    {
        public const ushort GrainGageType = 0x2000;
        public const ushort IsolationGateMode = 0x2001;
        public const ushort AutoTareWeightEnabled = 0x2002;
        public const ushort FactoryReset = 0x2003;
        public const ushort LoadCellCount = 0x2100;
        public const ushort EvacuationDelay = 0x2101;
        public const ushort RealTimeStreamingRate = 0x2102;
        public const ushort LoadCell1Coefficient = 0x2103;
        public const ushort LoadCell2Coefficient = 0x2104;
        public const ushort LoadCell4Coefficient = 0x2105;
        public const ushort CompensatedChamberVolume = 0x2200;
        public const ushort TestWeightTareWarningThreshold = 0x2201;
        public const ushort DebugStreamingEnable = 0x2300;
        public const ushort FirmwareVersion = 0x1018;
    }

    /// <summary>A command of a VCG device: sends through the device's command processor and handles the frames its node sends.</summary>
    public abstract class VcgDeviceCommand : IVCGCommandHandler
    {
        private TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected VcgDeviceCommand(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
        {
            Device = device;
            ReceiverNodeId = nodeId;
            Logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(GetType());
        }

        public IVcgCommandSink Device { get; }

        public virtual int CommandKey => (GetType().Name.GetHashCode() & 0xFFFF) | (ReceiverNodeId << 16);

        public byte ReceiverNodeId { get; }

        protected ILogger Logger { get; }

        /// <summary>Clears what was received, as on a fresh connection.</summary>
        public virtual void Reset()
        {
        }

        /// <summary>Handles a frame from the node; true if it was this command's.</summary>
        public abstract ValueTask<bool> Process(CanData frame);

        public bool IsHandler => true;

        /// <summary>
        /// The processor hands each frame over to the end (the command's handlers finish before the next frame is
        /// handled), unless it lets go of the command meanwhile (it is disabled).
        /// </summary>
        public void ProcessReply(CanDataReceivedEventArgs args)
        {
            if (args.Data.Sender != ReceiverNodeId)
            {
                return;
            }

            var processing = Process(args.Data).AsTask();
            Task.WaitAny(processing, _released.Task);
            args.Handled = processing.IsCompleted && processing.GetAwaiter().GetResult();
        }

        public void AttachProcessor(IVCGCommandProcessor? processor)
        {
            if (processor == null)
            {
                _released.TrySetResult();
            }
            else if (_released.Task.IsCompleted)
            {
                _released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        public void OnTick(DateTime now)
        {
        }

        protected ValueTask Send(CanData frame) => Device.SendFrame(frame);
    }

    /// <summary>Where a command's frames go: the device that owns it (its command processor and CAN port).</summary>
    public interface IVcgCommandSink
    {
        ValueTask SendFrame(CanData frame);
    }

    /// <summary>A property the gauge keeps in its object dictionary, read and written by SDO.</summary>
    public class SdoProperty<T> : DeviceSetting<T>
    {
        private readonly VcgDeviceCommand _owner;
        private TaskCompletionSource<int>? _pending;

        public SdoProperty(VcgDeviceCommand owner, ushort index, string name, string displayName, string? description = null,
            IDevicePropertyValueValidator? validator = null, IDevicePropertyValueFormatter? formatter = null,
            DevicePropertyUnits? units = null, T defaultValue = default!)
            : base(name, displayName, description, VCGPropertyGroups.SystemSettings, validator: validator, formatter: formatter, units: units,
                defaultValue: defaultValue)
        {
            _owner = owner;
            Index = index;
        }

        public ushort Index { get; }

        /// <summary>Reads the value from the gauge (2 s at most).</summary>
        public async Task Read()
        {
            var raw = await Exchange(H2Frames.SdoRead, 0).ConfigureAwait(false);
            ReceiveRaw(raw);
        }

        /// <summary>Writes the current value to the gauge's stored settings.</summary>
        public async Task StorePropertyValue() => await Exchange(H2Frames.SdoWrite, ToRaw(Value)).ConfigureAwait(false);

        internal void ReceiveRaw(int raw)
        {
            object value = typeof(T) == typeof(float) || typeof(T) == typeof(double)
                ? Convert.ChangeType(BitConverter.Int32BitsToSingle(raw), typeof(T))
                : typeof(T) == typeof(bool)
                    ? raw != 0
                    : typeof(T).IsEnum
                        ? Enum.ToObject(typeof(T), raw)
                        : Convert.ChangeType(raw, typeof(T));
            if (Owner != null)
            {
                Owner.TrySetPropertyValue(Name, value);
            }
            else
            {
                base.SetValue((T)value);
            }
        }

        internal bool Complete(byte op, int raw)
        {
            var pending = _pending;
            if (pending == null)
            {
                return false;
            }

            if (op == H2Frames.SdoAbort)
            {
                pending.TrySetException(new DeviceCommandException($"The gauge refused SDO 0x{Index:X4}."));
            }
            else
            {
                pending.TrySetResult(raw);
            }

            return true;
        }

        private static int ToRaw(object? value) => value switch
        {
            null => 0,
            float f => BitConverter.SingleToInt32Bits(f),
            double d => BitConverter.SingleToInt32Bits((float)d),
            bool b => b ? 1 : 0,
            Enum e => Convert.ToInt32(e),
            _ => Convert.ToInt32(value),
        };

        private async Task<int> Exchange(byte op, int value)
        {
            var pending = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending = pending;
            try
            {
                await _owner.Device.SendFrame(new CanData(0, 0, _owner.ReceiverNodeId, H2Frames.Sdo(op, Index, value), PacketType.Sdo))
                    .ConfigureAwait(false);
                var done = await Task.WhenAny(pending.Task, Task.Delay(2000)).ConfigureAwait(false);
                if (done != pending.Task)
                {
                    throw new TimeoutException($"SDO 0x{Index:X4} on node 0x{_owner.ReceiverNodeId:X2} was not answered.");
                }

                return await pending.Task.ConfigureAwait(false);
            }
            finally
            {
                _pending = null;
            }
        }
    }

    /// <summary>A group of SDO settings of one object of the gauge.</summary>
    public abstract class SdoCommand : VcgDeviceCommand
    {
        private readonly List<object> _properties = new();

        protected SdoCommand(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        public IEnumerable<DeviceProperty> Properties => _properties.OfType<DeviceProperty>();

        protected SdoProperty<T> Sdo<T>(ushort index, string name, string displayName, string? description = null,
            IDevicePropertyValueValidator? validator = null, IDevicePropertyValueFormatter? formatter = null,
            DevicePropertyUnits? units = null, T defaultValue = default!)
        {
            var property = new SdoProperty<T>(this, index, name, displayName, description, validator, formatter, units, defaultValue);
            _properties.Add(property);
            return property;
        }

        /// <summary>Reads one of this group's values from the gauge, by its SDO index.</summary>
        public Task Read(Enum index) => Read(Convert.ToUInt16(index));

        public Task Read(ushort index) => ((dynamic)_properties.Single(p => ((dynamic)p).Index == index)).Read();

        public async Task ReadAll()
        {
            foreach (dynamic property in _properties)
            {
                await property.Read();
            }
        }

        public async Task StoreAll()
        {
            foreach (dynamic property in _properties)
            {
                await property.StorePropertyValue();
            }
        }

        public override ValueTask<bool> Process(CanData frame)
        {
            if (frame.PacketType != PacketType.Sdo || frame.Data.Length < 7)
            {
                return ValueTask.FromResult(false);
            }

            var index = H2Frames.SdoIndex(frame.Data);
            foreach (dynamic property in _properties)
            {
                if ((ushort)property.Index == index)
                {
                    return ValueTask.FromResult((bool)property.Complete(frame.Data[0], H2Frames.SdoValue(frame.Data)));
                }
            }

            return ValueTask.FromResult(false);
        }
    }

    /// <summary>The receive PDO 1 of a gauge node: the control word the device sends.</summary>
    public class Rpdo1Command : VcgDeviceCommand
    {
        public enum Commands : byte
        {
            None = 0,
            TareAll = 1,
            EnterHarvestMode = 2,
            ExitHarvest = 3,
            TriggerDataCapture = 4,
            FactoryReset = 5,
        }

        public Rpdo1Command(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        public bool MoistureDisable { get; set; }

        public bool TestWeightDisable { get; set; }

        public bool DiagnosticsDisable { get; set; } = true;

        public CycleLock CurrentLock { get; private set; }

        public GatewayCollectionMode CollectionMode { get; private set; } = GatewayCollectionMode.Plot;

        public Task Send(Commands command) => Send(command, CollectionMode);

        public async Task Send(Commands command, GatewayCollectionMode collectionMode)
        {
            CollectionMode = collectionMode;
            Logger.LogDebug("Sending {Command} ({Mode}, lock {Lock})", command, collectionMode, CurrentLock);
            await Send(ControlFrame(command)).ConfigureAwait(false);
        }

        /// <summary>Sets (or with <see cref="CycleLock.None" /> releases) a cycle lock on the gauge.</summary>
        public async Task Lock(CycleLock cycleLock)
        {
            CurrentLock = cycleLock;
            await Send(ControlFrame(Commands.None)).ConfigureAwait(false);
        }

        public override void Reset()
        {
            CurrentLock = CycleLock.None;
        }

        public override ValueTask<bool> Process(CanData frame) => ValueTask.FromResult(false);

        private CanData ControlFrame(Commands command)
        {
            var flags = (byte)((MoistureDisable ? 1 : 0) | (TestWeightDisable ? 2 : 0) | (DiagnosticsDisable ? 4 : 0));
            return CanData.CreateRpdo1Data([(byte)command, (byte)CollectionMode, (byte)CurrentLock, flags], ReceiverNodeId);
        }
    }

    /// <summary>The H-Series control word (harvest mode, tare, capture, evac lock, sensor disables).</summary>
    public class H2ControlCommands : Rpdo1Command
    {
        public H2ControlCommands(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        public Task ExitHarvestMode() => Send(Commands.ExitHarvest);
    }

    /// <summary>The state PDO a gauge node sends (TPDO1).</summary>
    public abstract class Tpdo1Command : VcgDeviceCommand
    {
        protected Tpdo1Command(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        /// <summary>The gauge asks to confirm an evacuation; a handler that owns the evac sets Handled.</summary>
        public class ConfirmEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }
    }

    public class VCGCycleEventArgs : AsyncEventArgs
    {
        public VCGCycleEventArgs(int observer, bool isFlush)
        {
            Observer = observer;
            IsFlush = isFlush;
        }

        public int Observer { get; }
        public bool IsFlush { get; }
    }

    /// <summary>The H-Series state reports: plot and cycle start/complete, tare check, evac confirmation, flush.</summary>
    public class H2StateInfo : Tpdo1Command
    {
        public H2StateInfo(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        public bool FlushPending { get; private set; }

        /// <summary>Set while a script drives harvest cycles itself (calibration), so they are expected.</summary>
        public bool ExternalHarvestCyclesExpected { get; set; }

        /// <summary>Whether the last evac confirmation request was handled (kept locked) by a handler.</summary>
        public bool LastEvacConfirmationHandled { get; private set; }

        public event EventHandler<VCGCycleEventArgs>? VCGPlotStart;
        public event EventHandler<VCGCycleEventArgs>? VCGPlotComplete;
        public event EventHandler<VCGCycleEventArgs>? VCGCycleStart;
        public event EventHandler<VCGCycleEventArgs>? VCGCycleComplete;
        public event EventHandler? TareCheckComplete;
        public event EventHandler<ConfirmEventArgs>? EvacConfirmationRequested;

        public override void Reset() => FlushPending = false;

        public override async ValueTask<bool> Process(CanData frame)
        {
            if (frame.PacketType != PacketType.TPDO1 || frame.Data.Length < 4)
            {
                return false;
            }

            var observer = frame.Data[1];
            var flush = frame.Data[2] != 0;
            FlushPending = frame.Data[3] != 0;
            switch (frame.Data[0])
            {
                case H2Frames.StatePlotStart:
                    await VCGPlotStart.InvokeAsync(this, new VCGCycleEventArgs(observer, flush)).ConfigureAwait(false);
                    break;
                case H2Frames.StateCycleStart:
                    await VCGCycleStart.InvokeAsync(this, new VCGCycleEventArgs(observer, flush)).ConfigureAwait(false);
                    break;
                case H2Frames.StateCycleComplete:
                    await VCGCycleComplete.InvokeAsync(this, new VCGCycleEventArgs(observer, flush)).ConfigureAwait(false);
                    break;
                case H2Frames.StatePlotComplete:
                    await VCGPlotComplete.InvokeAsync(this, new VCGCycleEventArgs(observer, flush)).ConfigureAwait(false);
                    break;
                case H2Frames.StateTareCheckComplete:
                    TareCheckComplete?.Invoke(this, EventArgs.Empty);
                    break;
                case H2Frames.StateEvacConfirmation:
                    var args = new ConfirmEventArgs();
                    EvacConfirmationRequested?.Invoke(this, args);
                    LastEvacConfirmationHandled = args.Handled;
                    break;
                default:
                    return false;
            }

            return true;
        }
    }

    /// <summary>The H-Series plot data (TPDO2): the weight of each cycle and the chamber (sub-sample) weights.</summary>
    public class H2PlotData : VcgDeviceCommand
    {
        public H2PlotData(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
            var kg = new DevicePropertyUnits(SELVEREN.Common.Units.Unit.Kilograms, SELVEREN.Common.Units.Unit.Kilograms,
                SELVEREN.Common.Units.Unit.Pounds);
            CycleWeight = new DeviceProperty<double>("CycleWeight", "Weight", formatter: new DecimalValueFormatter(4, 3), units: kg);
            ChamberWeight = new DeviceProperty<double>("ChamberWeight", "Chamber Weight", formatter: new DecimalValueFormatter(4, 3), units: kg);
        }

        public DeviceProperty<double> CycleWeight { get; }

        public DeviceProperty<double> ChamberWeight { get; }

        public override ValueTask<bool> Process(CanData frame)
        {
            if (frame.PacketType != PacketType.TPDO2 || frame.Data.Length < 5)
            {
                return ValueTask.FromResult(false);
            }

            double value = H2Frames.ReadValue(frame.Data);
            switch (frame.Data[0])
            {
                case H2Frames.DataCycleWeight:
                    CycleWeight.SetValue(value);
                    return ValueTask.FromResult(true);
                case H2Frames.DataChamberWeight:
                    ChamberWeight.SetValue(value);
                    return ValueTask.FromResult(true);
                default:
                    return ValueTask.FromResult(false);
            }
        }
    }

    /// <summary>The debug PDO of a gauge node (TPDO4): diagnostic values and the streamed debug text.</summary>
    public class Tpdo4Command : VcgDeviceCommand
    {
        public Tpdo4Command(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        /// <summary>Raised with each piece of debug text the node streams.</summary>
        public event EventHandler<string>? DebugDataReceived;

        public override ValueTask<bool> Process(CanData frame)
        {
            if (frame.PacketType != PacketType.TPDO4)
            {
                return ValueTask.FromResult(false);
            }

            DebugDataReceived?.Invoke(this, System.Text.Encoding.ASCII.GetString(frame.Data));
            return ValueTask.FromResult(true);
        }
    }

    /// <summary>The H-Series diagnostics stream (load cell voltages, Q value) on TPDO4.</summary>
    public class H2Diagnostics : Tpdo4Command
    {
        public H2Diagnostics(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        public H2DiagnosticValues Diagnostics { get; } = new();
    }

    public class H2DiagnosticValues
    {
        public DeviceProperty<double> LoadCell3Voltage { get; } = new("LoadCell3Voltage", "Load Cell 3 Voltage");

        public DeviceProperty<double> QValuePW { get; } = new("QValuePW", "Q Value PW");
    }

    /// <summary>The node's heartbeat: its NMT state and how many actuators it has connected.</summary>
    public class Heartbeat : VcgDeviceCommand
    {
        private TaskCompletionSource<NodeState> _stateChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Heartbeat(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
        }

        public NodeState NodeState { get; private set; } = NodeState.BootUp;

        public int ConnectedActuators { get; private set; }

        /// <summary>While set, a silent node is not reported as lost.</summary>
        public bool SuppressHeartbeatTimeout { get; set; }

        public event EventHandler? NodeStateChanged;

        /// <summary>Asks the node to go operational and waits (at most the timeout) until it says it is.</summary>
        public async Task<bool> StartNode(TimeSpan timeout)
        {
            if (NodeState == NodeState.Operational)
            {
                return true;
            }

            var changed = _stateChanged.Task;
            await Send(CanData.CreateNmtData([H2Frames.NmtStart, ReceiverNodeId], 0)).ConfigureAwait(false);
            var deadline = DateTime.UtcNow + timeout;
            while (NodeState != NodeState.Operational)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || await Task.WhenAny(changed, Task.Delay(left)).ConfigureAwait(false) != changed)
                {
                    return NodeState == NodeState.Operational;
                }

                changed = _stateChanged.Task;
            }

            return true;
        }

        public override void Reset()
        {
            NodeState = NodeState.BootUp;
            ConnectedActuators = 0;
        }

        public override ValueTask<bool> Process(CanData frame)
        {
            if (frame.PacketType != PacketType.Nmt || frame.Sender != ReceiverNodeId || frame.Data.Length < 1)
            {
                return ValueTask.FromResult(false);
            }

            var old = NodeState;
            NodeState = (NodeState)frame.Data[0];
            ConnectedActuators = frame.Data.Length > 1 ? frame.Data[1] : 0;
            var done = Interlocked.Exchange(ref _stateChanged, new TaskCompletionSource<NodeState>(TaskCreationOptions.RunContinuationsAsynchronously));
            done.TrySetResult(NodeState);
            if (old != NodeState)
            {
                NodeStateChanged?.Invoke(this, EventArgs.Empty);
            }

            return ValueTask.FromResult(true);
        }
    }

    public class WeightSensor : SdoCommand
    {
        public WeightSensor(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
            LoadCellCount = Sdo<int>(H2Sdo.LoadCellCount, nameof(LoadCellCount), "Load Cell Count", validator: new NumericPropertyValueValidator(1, 4),
                defaultValue: 2);
            LoadCellCount.Advanced = true;
            EvacuationDelay = Sdo<int>(H2Sdo.EvacuationDelay, nameof(EvacuationDelay), "Evacuation Delay",
                validator: new NumericPropertyValueValidator(0, 5000), formatter: new NumericValueFormatter(),
                units: new DevicePropertyUnits(SELVEREN.Common.Units.Unit.Milliseconds));
            RealTimeStreamingRate = Sdo<int>(H2Sdo.RealTimeStreamingRate, nameof(RealTimeStreamingRate), "Real Time Streaming Rate",
                validator: new NumericPropertyValueValidator(0, 100));
            LoadCell1Coefficient = Sdo<float>(H2Sdo.LoadCell1Coefficient, nameof(LoadCell1Coefficient), "Load Cell 1 Coefficient");
            LoadCell2Coefficient = Sdo<float>(H2Sdo.LoadCell2Coefficient, nameof(LoadCell2Coefficient), "Load Cell 2 Coefficient");
            LoadCell4Coefficient = Sdo<float>(H2Sdo.LoadCell4Coefficient, nameof(LoadCell4Coefficient), "Load Cell 4 Coefficient");
        }

        public SdoProperty<int> LoadCellCount { get; }
        public SdoProperty<int> EvacuationDelay { get; }
        public SdoProperty<int> RealTimeStreamingRate { get; }
        public SdoProperty<float> LoadCell1Coefficient { get; }
        public SdoProperty<float> LoadCell2Coefficient { get; }
        public SdoProperty<float> LoadCell4Coefficient { get; }
    }

    /// <summary>The SDO entries of the gauge's system settings object.</summary>
    public enum SystemSettings : ushort
    {
        GrainGageType = H2Sdo.GrainGageType,
        IsolationGateMode = H2Sdo.IsolationGateMode,
        AutoTareWeightEnabled = H2Sdo.AutoTareWeightEnabled,
    }

    public class SystemSettingsCommand : SdoCommand
    {
        public SystemSettingsCommand(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
            GrainGageType = Sdo<GrainGageType>(H2Sdo.GrainGageType, nameof(GrainGageType), "Grain Gage Type");
            IsolationGateMode = Sdo<bool>(H2Sdo.IsolationGateMode, nameof(IsolationGateMode), "Isolation Gate Mode", formatter: new YesNoBooleanFormatter());
            AutoTareWeightEnabled = Sdo<bool>(H2Sdo.AutoTareWeightEnabled, nameof(AutoTareWeightEnabled), "Auto Tare Weight",
                formatter: new YesNoBooleanFormatter());
            AutoTareWeightEnabled.Advanced = true;
        }

        public SdoProperty<GrainGageType> GrainGageType { get; }
        public SdoProperty<bool> IsolationGateMode { get; }
        public SdoProperty<bool> AutoTareWeightEnabled { get; }
    }

    public class TestWeightSensor : SdoCommand
    {
        public TestWeightSensor(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
            CompensatedChamberVolume = Sdo<float>(H2Sdo.CompensatedChamberVolume, nameof(CompensatedChamberVolume), "Compensated Chamber Volume",
                defaultValue: 1000f);
            TestWeightTareWarningThreshold = Sdo<double>(H2Sdo.TestWeightTareWarningThreshold, nameof(TestWeightTareWarningThreshold),
                "Test Weight Tare Warning Threshold", units: new DevicePropertyUnits(SELVEREN.Common.Units.Unit.Kilograms));
        }

        public SdoProperty<float> CompensatedChamberVolume { get; }
        public SdoProperty<double> TestWeightTareWarningThreshold { get; }
    }

    public class DiagnosticKernelCommand : SdoCommand
    {
        public DiagnosticKernelCommand(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
            DebugStreamingEnable = Sdo<bool>(H2Sdo.DebugStreamingEnable, nameof(DebugStreamingEnable), "Debug Streaming", formatter: new YesNoBooleanFormatter());
        }

        public SdoProperty<bool> DebugStreamingEnable { get; }
    }

    /// <summary>One actuator output of the gauge node: turned on/off by RPDO2, its state reported by TPDO3.</summary>
    public class ActuatorCommands : VcgDeviceCommand, IActuator
    {
        private readonly string _defaultName;
        private TaskCompletionSource? _pending;

        public ActuatorCommands(IVcgCommandSink device, byte nodeId, int index, ILoggerFactory? loggerFactory)
            : base(device, nodeId, loggerFactory)
        {
            Index = index;
            _defaultName = $"Actuator {index + 1}";
            Name = _defaultName;
        }

        public override int CommandKey => base.CommandKey + Index;

        public int Index { get; }

        public string Name { get; private set; }

        public string DisplayName => Name;

        public ActuatorRole Role { get; private set; }

        /// <summary>Connected when the node's heartbeat counts this output.</summary>
        public bool IsConnected { get; internal set; }

        public IReadOnlyList<string> Categories => Role == ActuatorRole.None ? [] : [Role.ToString()];

        public ActuatorType ActuatorType => ActuatorType.NormallyClosed;

        public bool IsOpen => !IsClosed;
        public bool IsClosed { get; private set; } = true;
        public bool OpenPending { get; private set; }
        public bool ClosePending { get; private set; }
        public bool CyclePending => false;
        public bool IsPending => OpenPending || ClosePending;
        public bool HasPending => IsPending;
        public string OpenVerb => "Open";
        public string CloseVerb => "Close";
        public int OpenTransitionTime => 0;
        public int CloseTransitionTime => 0;

        public event EventHandler<ActuatorStateChangedEventArgs>? StateChanged;

        public void ChangeActuatorRole(ActuatorRole role) => Role = role;

        public void RestoreDefaultActuatorName() => Name = _defaultName;

        public Task Open() => Actuate(true);

        public Task Close() => Actuate(false);

        public void ResetPending()
        {
            OpenPending = ClosePending = false;
            _pending?.TrySetCanceled();
        }

        private async Task Actuate(bool open)
        {
            if (!IsConnected)
            {
                throw new DeviceCommandException($"{Name} is not connected.");
            }

            OpenPending = open;
            ClosePending = !open;
            var pending = _pending = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await Send(new CanData(0, 0, ReceiverNodeId, [(byte)Index, (byte)(open ? 1 : 0)], PacketType.RPDO2)).ConfigureAwait(false);
            if (await Task.WhenAny(pending.Task, Task.Delay(2000)).ConfigureAwait(false) != pending.Task)
            {
                ResetPending();
                throw new DeviceCommandException($"{Name} did not report its state.");
            }
        }

        public override void Reset()
        {
            IsConnected = false;
            ResetPending();
        }

        public override ValueTask<bool> Process(CanData frame)
        {
            if (frame.PacketType != PacketType.TPDO3 || frame.Data.Length < 2 || frame.Data[0] != Index)
            {
                return ValueTask.FromResult(false);
            }

            var old = IsClosed ? VCGActuatorState.FullyClosed : VCGActuatorState.FullyOpen;
            IsClosed = frame.Data[1] == 0;
            OpenPending = ClosePending = false;
            _pending?.TrySetResult();
            StateChanged?.Invoke(this, new ActuatorStateChangedEventArgs(old, IsClosed ? VCGActuatorState.FullyClosed : VCGActuatorState.FullyOpen));
            return ValueTask.FromResult(true);
        }

        public void Dispose() => ResetPending();
    }

    /// <summary>The actuator outputs of a gauge node.</summary>
    public class ActuatorCommandSet
    {
        public ActuatorCommandSet(IReadOnlyList<ActuatorCommands> commands) => Commands = commands;

        public IReadOnlyList<ActuatorCommands> Commands { get; }
    }

    /// <summary>All the commands of one gauge node, built once per device.</summary>
    public class VcgDeviceCommands
    {
        public const int ActuatorCount = 4;

        private readonly List<VcgDeviceCommand> _all = new();

        private VcgDeviceCommands(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory)
        {
            NodeId = nodeId;
            H2ControlCommands = Add(new H2ControlCommands(device, nodeId, loggerFactory));
            H2StateInfo = Add(new H2StateInfo(device, nodeId, loggerFactory));
            H2PlotData = Add(new H2PlotData(device, nodeId, loggerFactory));
            H2Diagnostics = Add(new H2Diagnostics(device, nodeId, loggerFactory));
            Heartbeat = Add(new Heartbeat(device, nodeId, loggerFactory));
            WeightSensor = Add(new WeightSensor(device, nodeId, loggerFactory));
            SystemSettings = Add(new SystemSettingsCommand(device, nodeId, loggerFactory));
            TestWeightSensor = Add(new TestWeightSensor(device, nodeId, loggerFactory));
            Add(new DiagnosticKernelCommand(device, nodeId, loggerFactory));
            ActuatorCommands = new ActuatorCommandSet(Enumerable.Range(0, ActuatorCount)
                .Select(i => Add(new ActuatorCommands(device, nodeId, i, loggerFactory))).ToList());
            Heartbeat.NodeStateChanged += (_, _) =>
            {
                for (var i = 0; i < ActuatorCommands.Commands.Count; i++)
                {
                    ActuatorCommands.Commands[i].IsConnected = i < Heartbeat.ConnectedActuators;
                }
            };
        }

        public byte NodeId { get; }

        public H2ControlCommands H2ControlCommands { get; }
        public H2StateInfo H2StateInfo { get; }
        public H2PlotData H2PlotData { get; }
        public H2Diagnostics H2Diagnostics { get; }
        public Heartbeat Heartbeat { get; }
        public WeightSensor WeightSensor { get; }
        public SystemSettingsCommand SystemSettings { get; }
        public TestWeightSensor TestWeightSensor { get; }
        public ActuatorCommandSet ActuatorCommands { get; }

        public IReadOnlyList<VcgDeviceCommand> All => _all;

        /// <summary>The SDO settings of the node, as device settings.</summary>
        public IEnumerable<DeviceProperty> SdoProperties => _all.OfType<SdoCommand>().SelectMany(c => c.Properties);

        public T Get<T>() where T : VcgDeviceCommand => _all.OfType<T>().First();

        public static VcgDeviceCommands CreateInstance(IVcgCommandSink device, byte nodeId, ILoggerFactory? loggerFactory = null) =>
            new(device, nodeId, loggerFactory);

        private T Add<T>(T command) where T : VcgDeviceCommand
        {
            _all.Add(command);
            return command;
        }
    }
}
