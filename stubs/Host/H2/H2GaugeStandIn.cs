// Stands in for an H-Series grain gauge node (the hardware the H2 devices talk to) behind the host's CAN port of its
// bus name: an emulator (the framework's Emulator base, whose CAN port the device opens by that name) that
// answers NMT start with its heartbeat, keeps its SDO object dictionary (reads and writes, firmware version, factory
// reset), follows the control word (harvest mode, tare, data capture, evac lock, sensor disables), reports the
// state of each actuator output it is told to set, and on a data capture in harvest mode runs a plot: plot start,
// cycle start, the chamber sub-sample weights, an evacuation confirmation request, the cycle weight, cycle complete,
// plot complete. The weights are those the test or the start sets (SetCycleWeights / SetChamberWeights), else
// DefaultWeight.
using System.Collections.Concurrent;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.VCG
{
    /// <summary>A cycle the stand-in gauge reported.</summary>
    public sealed record H2GaugeCycle(int Plot, int Observer, double Weight, IReadOnlyList<double> ChamberWeights);

    public sealed class H2GaugeStandIn : Emulator.Emulator, IAsyncDisposable
    {
        private static readonly ConcurrentDictionary<string, H2GaugeStandIn> Gauges = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<ushort, int> _sdo = new();
        private readonly ConcurrentQueue<double> _cycleWeights = new();
        private readonly ConcurrentQueue<double[]> _chamberWeights = new();
        private readonly List<CycleLock> _lockHistory = new();
        private readonly List<Rpdo1Command.Commands> _commands = new();
        private readonly List<H2GaugeCycle> _cycles = new();
        private readonly SemaphoreSlim _cycleGate = new(1, 1);
        private int _plot;

        public H2GaugeStandIn(string busName, byte nodeId = H2GrainGage.GaugeNodeId)
            : base(string.Empty, NullLoggerFactory.Instance)
        {
            BusName = busName;
            NodeId = nodeId;
            FactoryDefaults();
            Gauges[busName] = this;
        }

        public string BusName { get; }

        public byte NodeId { get; }

        public NodeState NodeState { get; private set; } = NodeState.PreOperational;

        public bool InHarvest { get; private set; }

        public CycleLock Lock { get; private set; }

        public int TareCount { get; private set; }

        public int ConnectedActuators { get; set; } = 2;

        public double DefaultWeight { get; set; } = 1.0;

        /// <summary>How long each cycle of a plot takes.</summary>
        public TimeSpan CycleDuration { get; set; } = TimeSpan.FromMilliseconds(30);

        public int CyclesPerPlot { get; set; } = 1;

        public FirmwareVersion FirmwareVersion { get; set; } = new(new Version(7, 10, 0));

        public GrainGageType GrainGageType
        {
            get => (GrainGageType)_sdo.GetValueOrDefault(H2Sdo.GrainGageType);
            set => _sdo[H2Sdo.GrainGageType] = (int)value;
        }

        public IReadOnlyList<CycleLock> LockHistory
        {
            get
            {
                lock (_lockHistory)
                {
                    return _lockHistory.ToList();
                }
            }
        }

        public IReadOnlyList<Rpdo1Command.Commands> ReceivedCommands
        {
            get
            {
                lock (_commands)
                {
                    return _commands.ToList();
                }
            }
        }

        public IReadOnlyList<H2GaugeCycle> Cycles
        {
            get
            {
                lock (_cycles)
                {
                    return _cycles.ToList();
                }
            }
        }

        public int GetSdo(ushort index) => _sdo.GetValueOrDefault(index);

        /// <summary>The weights of the next cycles, one per cycle; DefaultWeight once they are used up.</summary>
        public void SetCycleWeights(params double[] weights)
        {
            foreach (var weight in weights)
            {
                _cycleWeights.Enqueue(weight);
            }
        }

        /// <summary>The chamber sub-sample weights the next cycle reports before its weight.</summary>
        public void SetChamberWeights(params double[] samples) => _chamberWeights.Enqueue(samples);

        private void FactoryDefaults()
        {
            var type = _sdo.TryGetValue(H2Sdo.GrainGageType, out var t) ? t : (int)GrainGageType.GenII;
            _sdo.Clear();
            _sdo[H2Sdo.GrainGageType] = type;
            _sdo[H2Sdo.LoadCellCount] = 2;
            _sdo[H2Sdo.EvacuationDelay] = 40;
            _sdo[H2Sdo.RealTimeStreamingRate] = 10;
            _sdo[H2Sdo.LoadCell1Coefficient] = BitConverter.SingleToInt32Bits(1f);
            _sdo[H2Sdo.LoadCell2Coefficient] = BitConverter.SingleToInt32Bits(1f);
            _sdo[H2Sdo.LoadCell4Coefficient] = BitConverter.SingleToInt32Bits(1f);
            _sdo[H2Sdo.CompensatedChamberVolume] = BitConverter.SingleToInt32Bits(1000f);
            _sdo[H2Sdo.TestWeightTareWarningThreshold] = BitConverter.SingleToInt32Bits(2f);
        }

        /// <summary>The CAN port of the gauge on the bus named <paramref name="busName" /> (the host's port of that name).</summary>
        public static ICanPort Open(string busName) =>
            Gauges.TryGetValue(busName, out var gauge) ? gauge.Connect() : throw new DeviceEnableException($"No CAN adapter named {busName} was found.");

        protected override void HandleFrame(CanData frame)
        {
            try
            {
                switch (frame.PacketType)
                {
                    case PacketType.Nmt when frame.Data.Length >= 2 && (frame.Data[1] == NodeId || frame.Data[1] == 0):
                        if (frame.Data[0] == H2Frames.NmtStart)
                        {
                            NodeState = NodeState.Operational;
                            SendHeartbeat();
                        }

                        break;
                    case PacketType.Sdo when frame.Receiver == NodeId:
                        OnSdo(frame.Data);
                        break;
                    case PacketType.RPDO1 when frame.Receiver == NodeId:
                        OnControl(frame.Data);
                        break;
                    case PacketType.RPDO2 when frame.Receiver == NodeId && frame.Data.Length >= 2:
                        Send(new CanData(0, NodeId, 0, [frame.Data[0], frame.Data[1]], PacketType.TPDO3));
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Gauge {Bus} could not handle {Frame}", BusName, frame);
            }
        }

        private void OnSdo(byte[] data)
        {
            var index = H2Frames.SdoIndex(data);
            switch (data[0])
            {
                case H2Frames.SdoRead:
                    var value = index == H2Sdo.FirmwareVersion
                        ? (FirmwareVersion.Version.Major << 16) | (FirmwareVersion.Version.Minor << 8) | Math.Max(0, FirmwareVersion.Version.Build)
                        : _sdo.GetValueOrDefault(index);
                    Send(new CanData(0, NodeId, 0, H2Frames.Sdo(H2Frames.SdoReadReply, index, value), PacketType.Sdo));
                    break;
                case H2Frames.SdoWrite:
                    _sdo[index] = H2Frames.SdoValue(data);
                    Send(new CanData(0, NodeId, 0, H2Frames.Sdo(H2Frames.SdoWriteReply, index, H2Frames.SdoValue(data)), PacketType.Sdo));
                    break;
            }
        }

        private void OnControl(byte[] data)
        {
            var command = (Rpdo1Command.Commands)data[0];
            var cycleLock = (CycleLock)data[2];
            if (cycleLock != Lock)
            {
                Lock = cycleLock;
                lock (_lockHistory)
                {
                    _lockHistory.Add(cycleLock);
                }
            }

            if (command == Rpdo1Command.Commands.None)
            {
                return;
            }

            lock (_commands)
            {
                _commands.Add(command);
            }

            Logger.LogInformation("Gauge {Bus}: {Command}", BusName, command);
            switch (command)
            {
                case Rpdo1Command.Commands.EnterHarvestMode:
                    InHarvest = true;
                    break;
                case Rpdo1Command.Commands.ExitHarvest:
                    InHarvest = false;
                    break;
                case Rpdo1Command.Commands.TareAll:
                    TareCount++;
                    SendState(H2Frames.StateTareCheckComplete, 1, false);
                    break;
                case Rpdo1Command.Commands.FactoryReset:
                    FactoryDefaults();
                    InHarvest = false;
                    NodeState = NodeState.PreOperational;
                    SendHeartbeat();
                    break;
                case Rpdo1Command.Commands.TriggerDataCapture:
                    if (InHarvest)
                    {
                        _ = Task.Run(RunPlot);
                    }
                    else
                    {
                        Logger.LogWarning("Gauge {Bus}: data capture outside harvest mode ignored", BusName);
                    }

                    break;
            }
        }

        private async Task RunPlot()
        {
            await _cycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var plot = Interlocked.Increment(ref _plot);
                const int observer = 1;
                SendState(H2Frames.StatePlotStart, observer, false);
                for (var cycle = 0; cycle < CyclesPerPlot; cycle++)
                {
                    SendState(H2Frames.StateCycleStart, observer, false);
                    var samples = _chamberWeights.TryDequeue(out var s) ? s : [];
                    foreach (var sample in samples)
                    {
                        Send(new CanData(0, NodeId, 0, H2Frames.Value(H2Frames.DataChamberWeight, (float)sample), PacketType.TPDO2));
                    }

                    await Task.Delay(CycleDuration).ConfigureAwait(false);
                    SendState(H2Frames.StateEvacConfirmation, observer, false);
                    var weight = _cycleWeights.TryDequeue(out var w) ? w : DefaultWeight;
                    Send(new CanData(0, NodeId, 0, H2Frames.Value(H2Frames.DataCycleWeight, (float)weight), PacketType.TPDO2));
                    if (_sdo.GetValueOrDefault(H2Sdo.DebugStreamingEnable) != 0)
                    {
                        Send(new CanData(0, NodeId, 0, System.Text.Encoding.ASCII.GetBytes($"plot {plot} cycle {cycle + 1} weight {weight:0.000}\n"),
                            PacketType.TPDO4));
                    }

                    SendState(H2Frames.StateCycleComplete, observer, false);
                    var reported = new H2GaugeCycle(plot, observer, weight, samples);
                    lock (_cycles)
                    {
                        _cycles.Add(reported);
                    }
                }

                SendState(H2Frames.StatePlotComplete, observer, false);
            }
            finally
            {
                _cycleGate.Release();
            }
        }

        private void SendHeartbeat() => Send(new CanData(0, NodeId, 0, [(byte)NodeState, (byte)ConnectedActuators], PacketType.Nmt));

        private void SendState(byte state, int observer, bool flush) =>
            Send(new CanData(0, NodeId, 0, [state, (byte)observer, (byte)(flush ? 1 : 0), 0], PacketType.TPDO1));

        /// <summary>Takes the gauge off its bus name: a device enabled later finds no CAN adapter there.</summary>
        public ValueTask DisposeAsync()
        {
            Gauges.TryRemove(KeyValuePair.Create(BusName, this));
            return ValueTask.CompletedTask;
        }
    }
}
