// Stands in for the host's VCG hardware emulator base (ELBELIA.Devices.VCG.Emulator: Emulator, EmulatedActuatorModule,
// ActuatorController, the actuator configuration record): a set of emulated CAN nodes that a firmware device reaches
// through the CAN port the emulator hands out (frames pass in memory, in order, both ways). An emulated actuator
// module answers as a real one: heartbeat every 500 ms (pre-operational until the device starts it with an NMT
// start), identification with its firmware version, its object dictionary by SDO (the properties marked [Sdo] and
// [MultiIndexSdo], kept in the emulator's XML file), actuator commands (RPDO2) run by its eight actuator controllers
// with their transition times, and each actuator state change reported (TPDO4). A derived emulator may answer
// frames itself as a node of its own (the H2 gauge stand-in, H2GaugeStandIn).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Channels;
using System.Xml.Linq;
using DorneBex.Core.Timers;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator.ActuatorDevice;
using ELBELIA.Devices.VCG.Emulator.H2;
using Microsoft.Extensions.Logging;
using SELVEREN.Common;

namespace ELBELIA.Devices.VCG.Emulator
{
    /// <summary>Emulated CAN nodes for a firmware device; their state is kept at <see cref="StoragePath" />.</summary>
    public class Emulator
    {
        private readonly List<EmulatedActuatorModule> _modules = new();
        private Channel<CanData>? _inbox;
        private Task? _dispatcher;

        protected Emulator(string storagePath, ILoggerFactory loggerFactory)
        {
            StoragePath = storagePath;
            LoggerFactory = loggerFactory;
            Logger = loggerFactory.CreateLogger(GetType());
        }

        public string StoragePath { get; }

        protected ILoggerFactory LoggerFactory { get; }

        protected ILogger Logger { get; }

        public IReadOnlyList<EmulatedActuatorModule> Modules => _modules;

        /// <summary>The device's side of the bus while the emulator runs.</summary>
        public EmulatorCanPort? CanPort { get; private set; }

        protected void RegisterModule(EmulatedActuatorModule module) => _modules.Add(module);

        /// <summary>Starts the emulated nodes and gives the device's port to them.</summary>
        public ICanPort Connect()
        {
            _inbox = Channel.CreateUnbounded<CanData>(new UnboundedChannelOptions { SingleReader = true });
            _dispatcher = Task.Run(Dispatch);
            CanPort = new EmulatorCanPort(this);
            LoadState();
            foreach (var module in _modules)
            {
                module.StartModule().GetAwaiter().GetResult();
            }

            return CanPort;
        }

        /// <summary>Puts a frame from an emulated node on the bus (the device receives it).</summary>
        public ValueTask Send(CanData data)
        {
            CanPort?.Deliver(data);
            return ValueTask.CompletedTask;
        }

        /// <summary>A frame from the device, handed to the nodes it is addressed to, in order.</summary>
        internal ValueTask Receive(CanData data)
        {
            _inbox?.Writer.TryWrite(data);
            return ValueTask.CompletedTask;
        }

        internal async Task Stop()
        {
            foreach (var module in _modules)
            {
                module.StopModule();
            }

            _inbox?.Writer.TryComplete();
            if (_dispatcher != null)
            {
                await _dispatcher.ConfigureAwait(false);
            }

            CanPort = null;
        }

        /// <summary>Writes every node's object dictionary to the storage file.</summary>
        internal void SaveState()
        {
            try
            {
                var root = new XElement("Emulator",
                    _modules.Select(m => new XElement("Module", new XAttribute("Address", m.Address),
                        m.SdoEntries().Select(e => new XElement("Sdo", new XAttribute("Index", e.Index), new XAttribute("SubIndex", e.SubIndex),
                            e.Read().ToString(CultureInfo.InvariantCulture))))));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StoragePath))!);
                root.Save(StoragePath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Logger.LogWarning("The emulator state could not be saved to {Path}: {Error}", StoragePath, e.Message);
            }
        }

        private void LoadState()
        {
            if (!File.Exists(StoragePath))
            {
                return;
            }

            try
            {
                var root = XElement.Load(StoragePath);
                foreach (var moduleElement in root.Elements("Module"))
                {
                    var module = _modules.FirstOrDefault(m => m.Address == (byte)(int)moduleElement.Attribute("Address")!);
                    if (module == null)
                    {
                        continue;
                    }

                    var entries = module.SdoEntries().ToList();
                    foreach (var sdo in moduleElement.Elements("Sdo"))
                    {
                        entries.FirstOrDefault(e => e.Index == (int)sdo.Attribute("Index")! && e.SubIndex == (int)sdo.Attribute("SubIndex")!)
                            ?.Write(int.Parse(sdo.Value, CultureInfo.InvariantCulture));
                    }

                    module.ConfigurationChanged();
                }
            }
            catch (Exception e) when (e is IOException or System.Xml.XmlException or FormatException)
            {
                Logger.LogWarning("The emulator state in {Path} could not be read: {Error}", StoragePath, e.Message);
            }
        }

        private async Task Dispatch()
        {
            await foreach (var frame in _inbox!.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                foreach (var module in _modules.Where(m => frame.Receiver == 0 || frame.Receiver == m.Address))
                {
                    try
                    {
                        await module.HandleFrame(frame).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Emulated node {Address} failed on {Frame}: {Error}", module.Address, frame, e.Message);
                    }
                }

                HandleFrame(frame);
            }
        }

        /// <summary>A frame from the device, for a node the derived emulator answers itself (none here).</summary>
        protected virtual void HandleFrame(CanData frame)
        {
        }
    }

    /// <summary>The device's port on an emulator's bus; disposing it stops the emulator.</summary>
    public sealed class EmulatorCanPort : ICanPort, IAsyncDisposable
    {
        /// <summary>A node not heard from for this long no longer counts as communicating.</summary>
        private static readonly TimeSpan CommunicatingWindow = TimeSpan.FromSeconds(2);

        private readonly Emulator _emulator;
        private readonly Channel<CanData> _inbox = Channel.CreateUnbounded<CanData>(new UnboundedChannelOptions { SingleReader = true });
        private readonly ConcurrentDictionary<byte, DateTime> _heard = new();
        private readonly Task _reader;
        private bool _closed;

        internal EmulatorCanPort(Emulator emulator)
        {
            _emulator = emulator;
            _reader = Task.Run(Read);
        }

        public IReadOnlyCollection<byte> CommunicatingAddresses =>
            _heard.Where(h => DateTime.UtcNow - h.Value < CommunicatingWindow).Select(h => h.Key).ToList();

        public event EventHandler<CanDataReceivedEventArgs>? CanDataReceived;

        public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;

        public ValueTask Send(CanData data) =>
            _closed ? throw new InvalidOperationException("The CAN port is closed.") : _emulator.Receive(data);

        internal void Deliver(CanData frame) => _inbox.Writer.TryWrite(frame);

        public async ValueTask DisposeAsync()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            await _emulator.Stop().ConfigureAwait(false);
            _inbox.Writer.TryComplete();
            await _reader.ConfigureAwait(false);
        }

        private async Task Read()
        {
            await foreach (var frame in _inbox.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                _heard[frame.Sender] = DateTime.UtcNow;
                try
                {
                    CanDataReceived?.Invoke(this, new CanDataReceivedEventArgs(frame));
                }
                catch (Exception e)
                {
                    CanErrorReceived?.Invoke(this, new CanErrorReceivedEventArgs(CanError.InvalidPacket, e.Message));
                }
            }
        }
    }
}

namespace ELBELIA.Devices.VCG.Emulator.ActuatorDevice
{
    /// <summary>An actuator's entry in an emulated module's object dictionary (index 0x5110 + actuator - 1).</summary>
    public class ActuatorConfiguration
    {
        [Sdo(0)]
        public ActuatorType ActuatorType { get; set; }

        [Sdo(2)]
        public int OpenTransitionTime { get; set; }

        [Sdo(3)]
        public int CloseTransitionTime { get; set; }

        [Sdo(4)]
        public bool LimitSwitchOnClose { get; set; }

        [Sdo(5)]
        public bool LimitSwitchOnOpen { get; set; }
    }
}

namespace ELBELIA.Devices.VCG.Emulator.H2
{
    /// <summary>An emulated actuator output: moves between open and closed in its transition times.</summary>
    public class ActuatorController
    {
        private VCGActuatorState _state = VCGActuatorState.FullyOpen;
        private int _motion;

        public ActuatorController(int vcgActuatorId) => VCGActuatorId = vcgActuatorId;

        /// <summary>Module number in the high nibble, actuator number (1-8) in the low one.</summary>
        public int VCGActuatorId { get; }

        public int OpenTransitionTime { get; set; }

        public int CloseTransitionTime { get; set; }

        public VCGActuatorState State
        {
            get => _state;
            private set
            {
                var old = _state;
                if (old == value)
                {
                    return;
                }

                _state = value;
                StateChanged?.Invoke(this, new ValueChangedEventArgs<VCGActuatorState>(value, old));
            }
        }

        public event EventHandler<ValueChangedEventArgs<VCGActuatorState>>? StateChanged;

        /// <summary>Starts opening; the state is FullyOpen once the open transition time has passed.</summary>
        public Task Open() => Move(VCGActuatorState.Opening, VCGActuatorState.FullyOpen, OpenTransitionTime);

        /// <summary>Starts closing; the state is FullyClosed once the close transition time has passed.</summary>
        public Task Close() => Move(VCGActuatorState.Closing, VCGActuatorState.FullyClosed, CloseTransitionTime);

        /// <summary>Opens, stays open for <paramref name="openTime" /> ms, then closes.</summary>
        public Task Cycle(short openTime)
        {
            _ = Task.Run(async () =>
            {
                await Open().ConfigureAwait(false);
                await Task.Delay(Math.Max(0, (int)openTime) + OpenTransitionTime).ConfigureAwait(false);
                await Close().ConfigureAwait(false);
            });
            return Task.CompletedTask;
        }

        private Task Move(VCGActuatorState moving, VCGActuatorState reached, int transitionTime)
        {
            if (State == reached)
            {
                return Task.CompletedTask;
            }

            var motion = Interlocked.Increment(ref _motion);
            State = moving;
            _ = Task.Run(async () =>
            {
                await Task.Delay(Math.Max(0, transitionTime)).ConfigureAwait(false);
                if (motion == Volatile.Read(ref _motion))
                {
                    State = reached;
                }
            });
            return Task.CompletedTask;
        }
    }

    /// <summary>An emulated actuator module (CAN node 63 + module number) with eight actuators.</summary>
    public class EmulatedActuatorModule
    {
        public const int ActuatorCount = 8;
        public const int ActuatorConfigurationIndex = 0x5110;
        private const int HeartbeatPeriod = 500;
        private readonly Dictionary<object, (Func<Task> Action, int Period)> _cyclicEvents = new();
        private readonly List<Timer> _timers = new();

        public EmulatedActuatorModule(int actuatorModuleNumber, Emulator parent, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        {
            ModuleNumber = actuatorModuleNumber;
            Address = (byte)(WellKnownAddress.FirstActuatorModule + actuatorModuleNumber - 1);
            Parent = parent;
            TimerProvider = timerProvider;
            Logger = loggerFactory.CreateLogger(GetType());
            Actuators = Enumerable.Range(1, ActuatorCount).Select(n => new ActuatorController((actuatorModuleNumber << 4) + n)).ToList();
            ActuatorConfiguration = Enumerable.Range(0, ActuatorCount).Select(_ => new ActuatorDevice.ActuatorConfiguration()).ToArray();
            // It runs the current v7 actuator-module firmware (the release the plugins' firmware installers require);
            // a module emulating another release sets its own.
            MajorVersion = 7;
            MinorVersion = 56;
            foreach (var actuator in Actuators)
            {
                actuator.StateChanged += WhenActuatorStateChanged;
            }
        }

        public int ModuleNumber { get; }

        public byte Address { get; }

        protected Emulator Parent { get; }

        protected ITimerProvider TimerProvider { get; }

        protected ILogger Logger { get; }

        public IReadOnlyList<ActuatorController> Actuators { get; }

        public NodeState NodeState { get; private set; } = NodeState.PreOperational;

        public byte MajorVersion { get; protected set; }

        public byte MinorVersion { get; protected set; }

        [Sdo(0x1018, 1)]
        public byte PcbRevision { get; set; }

        [Sdo(0x1018, 2)]
        public byte BomRevision { get; set; }

        /// <summary>The module's system setting: halt an actuator whose limit switch times out.</summary>
        [Sdo(0x5100, 0)]
        public bool HaltOnLimitSwitchTimeout { get; set; }

        [MultiIndexSdo(ActuatorConfigurationIndex, ActuatorCount)]
        public ActuatorDevice.ActuatorConfiguration[] ActuatorConfiguration { get; set; }

        /// <summary>Runs <paramref name="action" /> every <paramref name="period" /> ms while the module runs.</summary>
        protected void RegisterCyclicEvent(object key, Func<Task> action, int period) => _cyclicEvents[key] = (action, period);

        protected Task SetNodeState(NodeState state)
        {
            NodeState = state;
            return Parent.Send(CanData.CreateNmtData(new[] { (byte)state }, Address)).AsTask();
        }

        /// <summary>Starts the cyclic reports (heartbeat and those registered).</summary>
        protected virtual Task Start()
        {
            StartTimer(BroadcastHeartbeat, HeartbeatPeriod);
            foreach (var (action, period) in _cyclicEvents.Values)
            {
                StartTimer(action, period);
            }

            return Task.CompletedTask;
        }

        protected virtual ValueTask HandleLegacyPacket(CanData data)
        {
            const byte identifyActuatorModule = 9;
            return data.CommandId == identifyActuatorModule
                ? Parent.Send(new CanData((byte)(data.CommandId | 0x80), data.SequenceNumber, Address, data.Sender,
                    new byte[] { 0, MajorVersion, MinorVersion, 0, 0, (byte)VCG.LEDState.On }))
                : ValueTask.CompletedTask;
        }

        protected virtual ValueTask HandleRpdo1(byte[] data) => ValueTask.CompletedTask;

        /// <summary>Actuator command: [command, actuator number (1-8), argument (int16, little endian)].</summary>
        protected virtual async ValueTask HandleRpdo2(byte[] data)
        {
            var actuator = Actuators.FirstOrDefault(a => a.VCGActuatorId == (ModuleNumber << 4) + data[1]);
            if (actuator == null)
            {
                return;
            }

            switch ((ActuatorCommandType)data[0])
            {
                case ActuatorCommandType.Open:
                    await actuator.Open().ConfigureAwait(false);
                    break;
                case ActuatorCommandType.Close:
                    await actuator.Close().ConfigureAwait(false);
                    break;
                case ActuatorCommandType.Cycle:
                    await actuator.Cycle(BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(2))).ConfigureAwait(false);
                    break;
                default:
                    throw new NotSupportedException($"Actuator command {data[0]}.");
            }
        }

        /// <summary>Gives the actuator controllers the transition times of their configuration entries.</summary>
        protected virtual void LoadActuatorConfiguration()
        {
            foreach (var actuator in Actuators)
            {
                var configuration = ActuatorConfiguration[(actuator.VCGActuatorId & 0x0F) - 1];
                actuator.OpenTransitionTime = configuration.OpenTransitionTime;
                actuator.CloseTransitionTime = configuration.CloseTransitionTime;
            }
        }

        internal Task StartModule()
        {
            LoadActuatorConfiguration();
            return Start();
        }

        internal void StopModule()
        {
            foreach (var timer in _timers)
            {
                timer.Dispose();
            }

            _timers.Clear();
            NodeState = NodeState.PreOperational;
        }

        internal void ConfigurationChanged() => LoadActuatorConfiguration();

        internal async ValueTask HandleFrame(CanData frame)
        {
            switch (frame.PacketType)
            {
                case PacketType.Legacy:
                    await HandleLegacyPacket(frame).ConfigureAwait(false);
                    break;
                case PacketType.Nmt when frame.Data.Length == 2 && (frame.Data[1] == Address || frame.Data[1] == 0):
                    await SetNodeState(frame.Data[0] switch
                    {
                        0x01 => NodeState.Operational,
                        0x02 => NodeState.Stopped,
                        _ => NodeState.PreOperational,
                    }).ConfigureAwait(false);
                    break;
                case PacketType.RPDO1:
                    await HandleRpdo1(frame.Data).ConfigureAwait(false);
                    break;
                case PacketType.RPDO2:
                    await HandleRpdo2(frame.Data).ConfigureAwait(false);
                    break;
                case PacketType.Sdo when frame.Data.Length >= 8:
                    await HandleSdo(frame).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>The object dictionary: every [Sdo] property, and the [Sdo] members of each [MultiIndexSdo] array record.</summary>
        internal IEnumerable<SdoEntry> SdoEntries()
        {
            // A property redeclared in a derived module hides the base one of the same name.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => Depth(p.DeclaringType!)).First());
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<SdoAttribute>() is { Index: >= 0 } sdo)
                {
                    yield return new SdoEntry(sdo.Index, sdo.SubIndex, this, property);
                }
                else if (property.GetCustomAttribute<MultiIndexSdoAttribute>() is { } multi && property.GetValue(this) is Array records)
                {
                    for (var i = 0; i < Math.Min(multi.Count, records.Length); i++)
                    {
                        var record = records.GetValue(i)!;
                        foreach (var member in record.GetType().GetProperties())
                        {
                            if (member.GetCustomAttribute<SdoAttribute>() is { } memberSdo)
                            {
                                yield return new SdoEntry(multi.Index + i, memberSdo.SubIndex, record, member);
                            }
                        }
                    }
                }
            }
        }

        private static int Depth(Type type)
        {
            var depth = 0;
            for (var t = type; t != null; t = t.BaseType)
            {
                depth++;
            }

            return depth;
        }

        private async ValueTask HandleSdo(CanData frame)
        {
            var command = frame.Data[0];
            var index = BinaryPrimitives.ReadUInt16LittleEndian(frame.Data.AsSpan(1));
            int subIndex = frame.Data[3];
            var entry = SdoEntries().FirstOrDefault(e => e.Index == index && e.SubIndex == subIndex);
            byte reply;
            var value = 0;
            if (entry == null)
            {
                reply = SdoClientCommand.Abort;
            }
            else if (command == SdoClientCommand.WriteRequest)
            {
                entry.Write(BinaryPrimitives.ReadInt32LittleEndian(frame.Data.AsSpan(4)));
                LoadActuatorConfiguration();
                Parent.SaveState();
                reply = SdoClientCommand.WriteResponse;
            }
            else
            {
                value = entry.Read();
                reply = SdoClientCommand.ReadResponse;
            }

            await Parent.Send(new CanData(0, Address, frame.Sender, SdoClientCommand.Frame(reply, index, subIndex, value), PacketType.Sdo))
                .ConfigureAwait(false);
        }

        private async Task BroadcastHeartbeat() =>
            await Parent.Send(CanData.CreateNmtData(new[] { (byte)NodeState }, Address)).ConfigureAwait(false);

        private void WhenActuatorStateChanged(object? sender, ValueChangedEventArgs<VCGActuatorState> e)
        {
            var actuator = (ActuatorController)sender!;
            _ = Parent.Send(CanDataBuilder.CreateTpdo4(1, Address)
                .AddByte((byte)(actuator.VCGActuatorId & 0x0F))
                .AddByte((byte)e.NewValue)
                .AddByte(e.NewValue switch
                {
                    VCGActuatorState.Opening => 1,
                    VCGActuatorState.Closing => 2,
                    _ => 0,
                })
                .Build());
        }

        private void StartTimer(Func<Task> action, int period)
        {
            _timers.Add(new Timer(_ => _ = Run(action), null, period, period));
        }

        private async Task Run(Func<Task> action)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Emulated module {Module}: {Error}", ModuleNumber, e.Message);
            }
        }
    }

    /// <summary>One entry of an emulated node's object dictionary, read and written as int32.</summary>
    internal sealed record SdoEntry(int Index, int SubIndex, object Target, PropertyInfo Property)
    {
        public int Read() => SdoClientCommand.ToRaw(Property.GetValue(Target));

        public void Write(int raw)
        {
            var type = Property.PropertyType;
            Property.SetValue(Target, type == typeof(bool) ? raw != 0
                : type.IsEnum ? Enum.ToObject(type, raw)
                : Convert.ChangeType(raw, type, CultureInfo.InvariantCulture));
        }
    }
}
