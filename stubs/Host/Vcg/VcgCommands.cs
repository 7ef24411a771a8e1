// Stands in for the host's VCG command framework (ELBELIA.Devices.VCG.Commands): the command base the devices
// derive from (VCGCommand: a key, a peer node, a frame to send once or cyclically, a result completed on reply or
// failed on timeout), the command registry and the processor that runs the active commands on a CAN port (it hands
// each received frame to the handlers until one takes it, and ticks them for cyclic sends and timeouts), the SDO
// client a module's settings are read and written with, the host heartbeat, and the commands every actuator module
// has: its heartbeat watch, identification, state info (TPDO1), digital-input control (RPDO1) and digital-input
// readings (TPDO2, hertz per port). Frames are the stand-in CanData, passed in memory (see CanData.cs).
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using DorneBex.Core;
using ELBELIA.Devices.DeviceProperties;
using GARRINIX.Devices.Commands;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SELVEREN.Common.Units;
using GarrinixResult = GARRINIX.Devices.Commands.DeviceCommandResult;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>A command with a key and a peer node, sent through the processor it is active in.</summary>
    public abstract class VCGCommand : IVCGCommandHandler
    {
        private readonly object _gate = new();
        private GarrinixResult? _pending;
        private DateTime _pendingDeadline = DateTime.MaxValue;
        private DateTime _nextCyclicSend = DateTime.MinValue;

        protected VCGCommand(int commandKey, IVCGCommunication device)
        {
            CommandKey = commandKey;
            Device = device;
        }

        public int CommandKey { get; }

        /// <summary>The device (or module) the command belongs to.</summary>
        public IVCGCommunication Device { get; }

        public byte ReceiverNodeId { get; protected set; }

        protected virtual CanCommandType Type => CanCommandType.PeerToPeer;

        public virtual bool IsHandler => true;

        /// <summary>The frame sent on each cyclic send (null: nothing to send).</summary>
        public abstract CanData? SendData { get; }

        /// <summary>Milliseconds between cyclic sends of <see cref="SendData" />; null sends nothing cyclically.</summary>
        public int? CyclicalSendInterval { get; set; }

        /// <summary>Milliseconds a sent command waits for its completion before <see cref="OnCommandTimeout" />.</summary>
        protected int Timeout { get; set; }

        protected IVCGCommandProcessor? Processor { get; private set; }

        /// <summary>The processor the command is active in, if any.</summary>
        public IVCGCommandProcessor? ActiveProcessor => Processor;

        public abstract void ProcessReply(CanDataReceivedEventArgs args);

        /// <summary>
        /// Sends <paramref name="data" /> (if any) and returns a result completed by <see cref="CompleteCommand" /> or
        /// failed after <paramref name="timeout" /> ms. With <paramref name="waitForCompletion" /> it returns only once the
        /// result is complete or the timeout has passed.
        /// </summary>
        public IDeviceCommandResult Send(bool waitForCompletion, CanCommandType type, CanData? data, int timeout)
        {
            var result = new GarrinixResult(CommandKey.ToString("X8", CultureInfo.InvariantCulture));
            GarrinixResult? superseded;
            lock (_gate)
            {
                superseded = _pending;
                _pending = result;
                _pendingDeadline = timeout > 0 ? DateTime.UtcNow.AddMilliseconds(timeout) : DateTime.MaxValue;
            }

            superseded?.Complete(new OperationCanceledException("A newer send replaced this one."), false);
            var processor = Processor;
            if (processor is not { IsEnabled: true })
            {
                FailCommand(new InvalidOperationException($"Command {CommandKey:X8} is not active in a running command processor."));
                return result;
            }

            if (data != null)
            {
                _ = processor.Send(data).AsTask();
            }

            if (CyclicalSendInterval is { } interval)
            {
                _nextCyclicSend = DateTime.UtcNow.AddMilliseconds(interval);
            }

            if (waitForCompletion)
            {
                result.CommandWaitHandle.WaitOne(timeout > 0 ? timeout : System.Threading.Timeout.Infinite);
            }

            return result;
        }

        /// <summary>Completes the result of the last send successfully.</summary>
        protected void CompleteCommand(bool completedSynchronously) => TakePending()?.Complete(completedSynchronously);

        protected void FailCommand(Exception exception) => TakePending()?.Complete(exception, false);

        /// <summary>The last send was not completed in time: its result fails.</summary>
        protected virtual void OnCommandTimeout() =>
            FailCommand(new TimeoutException($"Command {CommandKey:X8} to node {ReceiverNodeId} was not answered in time."));

        public virtual void Reset() => TakePending()?.Complete(new OperationCanceledException("The command was reset."), false);

        public virtual void AttachProcessor(IVCGCommandProcessor? processor) => Processor = processor;

        public virtual void OnTick(DateTime now)
        {
            bool timedOut;
            lock (_gate)
            {
                timedOut = _pending != null && now >= _pendingDeadline;
            }

            if (timedOut)
            {
                OnCommandTimeout();
            }

            if (CyclicalSendInterval is { } interval && Processor is { IsEnabled: true } processor && now >= _nextCyclicSend)
            {
                _nextCyclicSend = now.AddMilliseconds(interval);
                if (SendData is { } data)
                {
                    _ = processor.Send(data).AsTask();
                }
            }
        }

        private GarrinixResult? TakePending()
        {
            lock (_gate)
            {
                var pending = _pending;
                _pending = null;
                _pendingDeadline = DateTime.MaxValue;
                return pending;
            }
        }
    }

    /// <summary>The commands a device has: those the processor activates when the device is enabled.</summary>
    public class VCGCommandRegistry : IVCGCommandRegistry
    {
        private readonly List<IVCGCommand> _commands = new();

        public void RegisterCommand(IVCGCommand command)
        {
            lock (_commands)
            {
                if (!_commands.Contains(command))
                {
                    _commands.Add(command);
                }
            }
        }

        public void UnregisterCommand(IVCGCommand command)
        {
            lock (_commands)
            {
                _commands.Remove(command);
            }
        }

        public bool IsRegistered(IVCGCommand command)
        {
            lock (_commands)
            {
                return _commands.Contains(command);
            }
        }

        public IEnumerator<IVCGCommand> GetEnumerator()
        {
            lock (_commands)
            {
                return _commands.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Runs the active commands of a device on its CAN port.</summary>
    public sealed class VCGCommandProcessor : IVCGCommandProcessor, IAsyncDisposable
    {
        private const int TickMilliseconds = 20;
        private readonly List<IVCGCommandHandler> _active = new();
        private readonly ILogger _logger;
        private Timer? _tick;

        public VCGCommandProcessor(IVCGFirmwareDevice device, ICanPort canPort, ILogger logger)
        {
            Device = device;
            CanPort = canPort;
            _logger = logger;
        }

        public IVCGFirmwareDevice Device { get; }

        public ICanPort CanPort { get; }

        public bool IsEnabled { get; private set; }

        public void ActivateCommand(IVCGCommand command)
        {
            if (command is not IVCGCommandHandler handler)
            {
                return;
            }

            lock (_active)
            {
                if (!_active.Contains(handler))
                {
                    _active.Add(handler);
                }
            }

            handler.AttachProcessor(this);
        }

        public void ActivateCommands(IEnumerable<IVCGCommand> commands)
        {
            foreach (var command in commands)
            {
                ActivateCommand(command);
            }
        }

        public void DeactivateCommand(IVCGCommand command)
        {
            if (command is not IVCGCommandHandler handler)
            {
                return;
            }

            bool removed;
            lock (_active)
            {
                removed = _active.Remove(handler);
            }

            if (removed)
            {
                handler.AttachProcessor(null);
            }
        }

        public bool IsActive(IVCGCommand command)
        {
            lock (_active)
            {
                return command is IVCGCommandHandler handler && _active.Contains(handler);
            }
        }

        public async ValueTask Send(CanData data)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                await CanPort.Send(data).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Sending {Frame} failed: {Error}", data, e.Message);
            }
        }

        public Task Enable()
        {
            CanPort.CanDataReceived += WhenCanDataReceived;
            IsEnabled = true;
            _tick = new Timer(_ => Tick(), null, TickMilliseconds, TickMilliseconds);
            return Task.CompletedTask;
        }

        public async Task Disable()
        {
            IsEnabled = false;
            _tick?.Dispose();
            _tick = null;
            CanPort.CanDataReceived -= WhenCanDataReceived;
            List<IVCGCommandHandler> active;
            lock (_active)
            {
                active = _active.ToList();
                _active.Clear();
            }

            foreach (var command in active)
            {
                command.AttachProcessor(null);
            }

            if (CanPort is IAsyncDisposable port)
            {
                await port.DisposeAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Disables the processor (the H2 devices let go of theirs this way).</summary>
        public async ValueTask DisposeAsync() => await Disable().ConfigureAwait(false);

        private IVCGCommandHandler[] Snapshot()
        {
            lock (_active)
            {
                return _active.ToArray();
            }
        }

        private void Tick()
        {
            var now = DateTime.UtcNow;
            foreach (var command in Snapshot())
            {
                try
                {
                    command.OnTick(now);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Command {Key:X8} failed on its tick", command.CommandKey);
                }
            }
        }

        private void WhenCanDataReceived(object? sender, CanDataReceivedEventArgs args)
        {
            foreach (var command in Snapshot())
            {
                if (!command.IsHandler)
                {
                    continue;
                }

                try
                {
                    command.ProcessReply(args);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Command {Key:X8} failed on {Frame}", command.CommandKey, args.Data);
                }

                if (args.Handled)
                {
                    return;
                }
            }
        }
    }

    /// <summary>Reads and writes a node's object dictionary entries (one transfer at a time).</summary>
    public sealed class SdoClientCommand : VCGCommand
    {
        public const byte ReadRequest = 0x40;
        public const byte WriteRequest = 0x23;
        public const byte ReadResponse = 0x43;
        public const byte WriteResponse = 0x60;
        public const byte Abort = 0x80;

        private readonly SemaphoreSlim _oneTransfer = new(1, 1);
        private (int Index, int SubIndex, TaskCompletionSource<int> Completion)? _transfer;

        public SdoClientCommand(IVCGCommunication device, byte nodeId)
            : base(0x02000000 + (nodeId << 16), device) =>
            ReceiverNodeId = nodeId;

        public override CanData? SendData => null;

        public Task<int> Read(int index, int subIndex, TimeSpan timeout) => Transfer(ReadRequest, index, subIndex, 0, timeout);

        public Task Write(int index, int subIndex, int value, TimeSpan timeout) => Transfer(WriteRequest, index, subIndex, value, timeout);

        /// <summary>An SDO frame: command, index (little endian), sub-index, value (int32 little endian).</summary>
        public static byte[] Frame(byte command, int index, int subIndex, int value)
        {
            var data = new byte[8];
            data[0] = command;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(1), (ushort)index);
            data[3] = (byte)subIndex;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), value);
            return data;
        }

        public static int ToRaw(object? value) => value switch
        {
            null => 0,
            bool b => b ? 1 : 0,
            Enum e => Convert.ToInt32(e, CultureInfo.InvariantCulture),
            _ => Convert.ToInt32(value, CultureInfo.InvariantCulture),
        };

        public static T FromRaw<T>(int raw)
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type == typeof(bool) ? raw != 0
                : type.IsEnum ? Enum.ToObject(type, raw)
                : Convert.ChangeType(raw, type, CultureInfo.InvariantCulture));
        }

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
            var frame = args.Data;
            if (frame.PacketType != PacketType.Sdo || frame.Sender != ReceiverNodeId || frame.Data.Length < 8 ||
                _transfer is not { } transfer)
            {
                return;
            }

            var index = BinaryPrimitives.ReadUInt16LittleEndian(frame.Data.AsSpan(1));
            if (index != transfer.Index || frame.Data[3] != transfer.SubIndex)
            {
                return;
            }

            var value = BinaryPrimitives.ReadInt32LittleEndian(frame.Data.AsSpan(4));
            if (frame.Data[0] == Abort)
            {
                transfer.Completion.TrySetException(
                    new InvalidOperationException($"Node {ReceiverNodeId} refused SDO 0x{index:X4}.{transfer.SubIndex}."));
            }
            else
            {
                transfer.Completion.TrySetResult(value);
            }

            args.Handled = true;
        }

        public override void Reset()
        {
            base.Reset();
            _transfer?.Completion.TrySetCanceled();
        }

        private async Task<int> Transfer(byte command, int index, int subIndex, int value, TimeSpan timeout)
        {
            await _oneTransfer.WaitAsync().ConfigureAwait(false);
            try
            {
                var processor = Processor is { IsEnabled: true } running
                    ? running
                    : throw new InvalidOperationException($"No command processor runs the SDO client of node {ReceiverNodeId}.");
                var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                _transfer = (index, subIndex, completion);
                await processor.Send(new CanData(0, WellKnownAddress.Host, ReceiverNodeId, Frame(command, index, subIndex, value),
                    PacketType.Sdo)).ConfigureAwait(false);
                return await completion.Task.WaitAsync(timeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"SDO 0x{index:X4}.{subIndex} of node {ReceiverNodeId} was not answered in {timeout}.");
            }
            finally
            {
                _transfer = null;
                _oneTransfer.Release();
            }
        }
    }

    /// <summary>This program's heartbeat on the bus (an NMT frame every second).</summary>
    public class HostHeartbeatCommand : VCGCommand
    {
        public const int HeartbeatInterval = 1000;

        public HostHeartbeatCommand(IVCGFirmwareDevice device, ILoggerFactory loggerFactory)
            : base(0x01000000 + (WellKnownAddress.Host << 16), device)
        {
            CyclicalSendInterval = HeartbeatInterval;
        }

        protected override CanCommandType Type => CanCommandType.Broadcast;

        public override bool IsHandler => false;

        public override CanData? SendData => CanData.CreateNmtData(new[] { (byte)NodeState.Operational }, WellKnownAddress.Host);

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
        }
    }

    /// <summary>Watches a node's heartbeat: its state, and its loss when none comes within the timeout.</summary>
    public class HeartbeatCommand : VCGCommand
    {
        private DateTime _lastSeen = DateTime.MinValue;

        public HeartbeatCommand(IVCGCommunication device, byte nodeId, TimeSpan timeout)
            : base(0x01000000 + (nodeId << 16), device)
        {
            ReceiverNodeId = nodeId;
            HeartbeatTimeout = timeout;
        }

        public TimeSpan HeartbeatTimeout { get; }

        public bool IsAlive { get; private set; }

        public NodeState NodeState { get; private set; } = NodeState.Stopped;

        public override CanData? SendData => null;

        /// <summary>Raised on each heartbeat with the state the node reports.</summary>
        public event EventHandler<NodeState>? HeartbeatReceived;

        /// <summary>Raised once when the heartbeat stops.</summary>
        public event EventHandler? HeartbeatLost;

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
            var frame = args.Data;
            if (frame.PacketType != PacketType.Nmt || frame.Sender != ReceiverNodeId || frame.Data.Length != 1)
            {
                return;
            }

            _lastSeen = DateTime.UtcNow;
            IsAlive = true;
            NodeState = (NodeState)frame.Data[0];
            HeartbeatReceived?.Invoke(this, NodeState);
        }

        public override void OnTick(DateTime now)
        {
            base.OnTick(now);
            if (IsAlive && now - _lastSeen > HeartbeatTimeout)
            {
                IsAlive = false;
                HeartbeatLost?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void Reset()
        {
            base.Reset();
            IsAlive = false;
            NodeState = NodeState.Stopped;
        }
    }

    /// <summary>Asks a module who it is (peer-to-peer command 9); the reply carries its firmware version.</summary>
    public class IdentifyCommand : VCGCommand
    {
        public const byte IdentifyActuatorModule = 9;
        private TaskCompletionSource<FirmwareVersionReply>? _reply;
        private byte _sequence;

        public IdentifyCommand(IVCGCommunication device, byte nodeId)
            : base(0x05000000 + (nodeId << 16), device) =>
            ReceiverNodeId = nodeId;

        public override CanData? SendData => null;

        public async Task<FirmwareVersionReply> Query(TimeSpan timeout)
        {
            var processor = Processor ?? throw new InvalidOperationException($"No command processor runs node {ReceiverNodeId}.");
            var reply = new TaskCompletionSource<FirmwareVersionReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            _reply = reply;
            await processor.Send(new CanData(IdentifyActuatorModule, ++_sequence, WellKnownAddress.Host, ReceiverNodeId,
                Array.Empty<byte>())).ConfigureAwait(false);
            return await reply.Task.WaitAsync(timeout).ConfigureAwait(false);
        }

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
            var frame = args.Data;
            if (frame.PacketType != PacketType.Legacy || frame.Sender != ReceiverNodeId ||
                frame.CommandId != (IdentifyActuatorModule | 0x80) || frame.Data.Length < 3)
            {
                return;
            }

            _reply?.TrySetResult(new FirmwareVersionReply(frame.Data[1], frame.Data[2]));
            args.Handled = true;
        }
    }

    public readonly record struct FirmwareVersionReply(byte Major, byte Minor);

    /// <summary>A module's state info (TPDO1): bit 1 of its first byte set means its inputs read frequencies.</summary>
    public class ActuatorModuleStateInfoTpdoCommand : VCGCommand
    {
        private VCG.DigitalInputMode _digitalInputMode;

        public ActuatorModuleStateInfoTpdoCommand(IVCGCommunication device, byte senderNodeId)
            : base(0x03000000 + ((0x180 + senderNodeId) << 8), device) =>
            ReceiverNodeId = senderNodeId;

        public override CanData? SendData => null;

        public VCG.DigitalInputMode DigitalInputMode
        {
            get => _digitalInputMode;
            private set
            {
                if (value == _digitalInputMode)
                {
                    return;
                }

                _digitalInputMode = value;
                DigitalInputModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? DigitalInputModeChanged;

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
            var frame = args.Data;
            if (frame.PacketType != PacketType.TPDO1 || frame.Sender != ReceiverNodeId || frame.Data.Length < 1)
            {
                return;
            }

            DigitalInputMode = frame.Data[0].IsBitSet(1)
                ? VCG.DigitalInputMode.DigitalInputDevice2SafetyFunction
                : VCG.DigitalInputMode.DigitalInput;
            args.Handled = true;
        }

        public override void Reset()
        {
            base.Reset();
            _digitalInputMode = default;
        }
    }

    /// <summary>
    /// Sets a module's digital-input mode (RPDO1, bit 2), resending every 500 ms until the module's state info reports
    /// the mode asked for.
    /// </summary>
    public class DigitalInputControlRpdoCommand : VCGCommand
    {
        private const int DigitalInputModeBit = 2;
        private const int SendInterval = 500;
        private readonly ActuatorModuleStateInfoTpdoCommand _stateInfo;
        private VCG.DigitalInputMode _targetMode;

        public DigitalInputControlRpdoCommand(IVCGCommunication device, byte receiverNodeId, ActuatorModuleStateInfoTpdoCommand stateInfo)
            : base(0x04000000 + ((0x200 + receiverNodeId) << 8), device)
        {
            ReceiverNodeId = receiverNodeId;
            Timeout = 10000;
            _stateInfo = stateInfo;
            _stateInfo.DigitalInputModeChanged += WhenDigitalInputModeChanged;
        }

        public override bool IsHandler => false;

        public override CanData? SendData =>
            CanData.CreateRpdo1Data(new[] { ((byte)0).SetBit(DigitalInputModeBit, _targetMode != VCG.DigitalInputMode.DigitalInput) },
                ReceiverNodeId);

        public IDeviceCommandResult ConfigureDigitalInputMode(VCG.DigitalInputMode mode)
        {
            if (_stateInfo.DigitalInputMode == mode)
            {
                return DeviceCommandResult.Completed(CommandKey);
            }

            _targetMode = mode;
            var result = Send(false, Type, SendData, Timeout);
            CyclicalSendInterval = SendInterval;
            return result;
        }

        protected override void OnCommandTimeout()
        {
            CyclicalSendInterval = null;
            base.OnCommandTimeout();
        }

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
        }

        private void WhenDigitalInputModeChanged(object? sender, EventArgs e)
        {
            if (_stateInfo.DigitalInputMode != _targetMode)
            {
                return;
            }

            CyclicalSendInterval = null;
            CompleteCommand(false);
        }
    }

    /// <summary>A digital-input frame offered to listeners before it is read; a listener may take it.</summary>
    public class DigitalInputCanDataReceivedEventArgs
    {
        public DigitalInputCanDataReceivedEventArgs(CanData canData) => CanData = canData;

        public CanData CanData { get; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// A module's digital-input readings (TPDO2): frame index = port (0-7), data = the index then the reading as a
    /// little-endian float (hertz). One property per port.
    /// </summary>
    public sealed class DigitalInputDataTpdoCommand : VCGCommand, IDisposable
    {
        public const int PortCount = 8;
        private readonly DataChannel<CanData> _channel;
        private bool _disposed;

        public DigitalInputDataTpdoCommand(IVCGModule device, byte senderNodeId)
            : base(0x03000000 + ((0x280 + senderNodeId) << 8), device)
        {
            ReceiverNodeId = senderNodeId;
            var moduleNumber = senderNodeId - WellKnownAddress.FirstActuatorModule + 1;
            DigitalInputReadingProperties = Enumerable.Range(0, PortCount)
                .Select(i => new DeviceProperty<double>($"DigitalInput{moduleNumber}.{i + 1}Reading",
                    $"Module {moduleNumber} Digital Input {i + 1}", formatter: new DecimalValueFormatter(4, 3),
                    units: new DevicePropertyUnits(Unit.Hertz, Unit.Hertz, Unit.Hertz), value: 0d))
                .ToList();
            _channel = DataChannel.CreateUnbounded<CanData>(ProcessReading);
        }

        public IReadOnlyList<DeviceProperty<double>> DigitalInputReadingProperties { get; }

        public override CanData? SendData => null;

        public event EventHandler<DigitalInputCanDataReceivedEventArgs>? PreviewDigitalInputCanData;

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
            var frame = args.Data;
            if (_disposed || frame.PacketType != PacketType.TransmitPDO2 || frame.Sender != ReceiverNodeId || frame.Index >= PortCount)
            {
                return;
            }

            _channel.Write(frame);
            args.Handled = true;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _channel.Dispose();
        }

        private Task ProcessReading(CanData frame, CancellationToken token)
        {
            if (PreviewDigitalInputCanData is { } preview)
            {
                var args = new DigitalInputCanDataReceivedEventArgs(frame);
                preview(this, args);
                if (args.Handled)
                {
                    return Task.CompletedTask;
                }
            }

            if (frame.Data.Length >= 5)
            {
                var reading = BinaryPrimitives.ReadSingleLittleEndian(frame.Data.AsSpan(1, 4));
                DigitalInputReadingProperties[frame.Index].TrySetValue(reading);
            }

            return Task.CompletedTask;
        }
    }
}
