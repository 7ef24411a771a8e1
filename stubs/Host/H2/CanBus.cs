// Stands in for the CAN adapter a VCG grain gauge device opens (a named port of the host) and the command processor
// that routes the node's frames to the device's commands: an in-memory CAN bus per port name whose ports hand each
// frame to every other port on the bus, in order, and a processor that sends the commands' frames and gives each
// received frame to the active commands one at a time. The stand-in gauge (H2GaugeStandIn) sits on the same bus.
using System.Collections.Concurrent;
using System.Threading.Channels;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Core.IO.Ports
{
    /// <summary>The host's serial ports by name (the CAN adapters of the VCG devices are opened by name).</summary>
    public interface INamedSerialPortProvider
    {
        IReadOnlyList<string> PortNames { get; }
    }

    /// <summary>The named ports are the CAN buses the stand-in gauges are on.</summary>
    public class NamedSerialPortProvider : INamedSerialPortProvider
    {
        public IReadOnlyList<string> PortNames => ELBELIA.Devices.VCG.GaugeCanBus.Names;
    }
}

namespace ELBELIA.Devices.VCG
{
    /// <summary>An in-memory CAN bus: what one port sends, every other port on the bus receives, in order.</summary>
    public sealed class GaugeCanBus
    {
        private static readonly ConcurrentDictionary<string, GaugeCanBus> Buses = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Port> _ports = new();

        private GaugeCanBus(string name) => Name = name;

        public string Name { get; }

        public static IReadOnlyList<string> Names => Buses.Keys.ToList();

        public static GaugeCanBus Get(string name) => Buses.GetOrAdd(name, n => new GaugeCanBus(n));

        /// <summary>Opens a port on the bus named <paramref name="name" />.</summary>
        public static ICanPort Open(string name) => Get(name).Connect();

        public ICanPort Connect()
        {
            var port = new Port(this);
            lock (_ports)
            {
                _ports.Add(port);
            }

            return port;
        }

        private void Deliver(Port sender, CanData frame)
        {
            Port[] ports;
            lock (_ports)
            {
                ports = _ports.Where(p => p != sender).ToArray();
            }

            foreach (var port in ports)
            {
                port.Receive(frame);
            }
        }

        private void Remove(Port port)
        {
            lock (_ports)
            {
                _ports.Remove(port);
            }
        }

        private sealed class Port : ICanPort, IAsyncDisposable
        {
            private readonly GaugeCanBus _bus;
            private readonly Channel<CanData> _inbox = Channel.CreateUnbounded<CanData>(new UnboundedChannelOptions { SingleReader = true });
            private readonly HashSet<byte> _addresses = new();
            private readonly Task _reader;

            public Port(GaugeCanBus bus)
            {
                _bus = bus;
                _reader = Task.Run(ReadLoop);
            }

            public IReadOnlyCollection<byte> CommunicatingAddresses
            {
                get
                {
                    lock (_addresses)
                    {
                        return _addresses.ToList();
                    }
                }
            }

            public event EventHandler<CanDataReceivedEventArgs>? CanDataReceived;
            public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;

            public ValueTask Send(CanData data)
            {
                _bus.Deliver(this, data);
                return ValueTask.CompletedTask;
            }

            public Task<bool> CheckConnection() => Task.FromResult(true);

            public void Receive(CanData frame) => _inbox.Writer.TryWrite(frame);

            private async Task ReadLoop()
            {
                await foreach (var frame in _inbox.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    lock (_addresses)
                    {
                        _addresses.Add(frame.Sender);
                    }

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

            public async ValueTask DisposeAsync()
            {
                _bus.Remove(this);
                _inbox.Writer.TryComplete();
                await _reader.ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Sends a device's command frames on its CAN port and hands the frames received to the active commands, one
    /// frame at a time (a command's handlers finish before the next frame is handled).
    /// </summary>
    public sealed class VcgDeviceCommandProcessor : IAsyncDisposable
    {
        private readonly List<VcgDeviceCommand> _commands = new();
        private readonly Channel<CanData> _received = Channel.CreateUnbounded<CanData>(new UnboundedChannelOptions { SingleReader = true });
        private readonly ILogger _logger;
        private Task? _loop;

        public VcgDeviceCommandProcessor(ICanPort canPort, ILogger? logger = null)
        {
            CanPort = canPort;
            _logger = logger ?? NullLogger.Instance;
        }

        public ICanPort CanPort { get; }

        public bool IsEnabled { get; private set; }

        public void ActivateCommands(IEnumerable<VcgDeviceCommand> commands)
        {
            lock (_commands)
            {
                foreach (var command in commands)
                {
                    if (!_commands.Contains(command))
                    {
                        _commands.Add(command);
                    }
                }
            }
        }

        public void DeactivateCommands(IEnumerable<VcgDeviceCommand> commands)
        {
            lock (_commands)
            {
                foreach (var command in commands)
                {
                    _commands.Remove(command);
                }
            }
        }

        public Task Enable()
        {
            if (!IsEnabled)
            {
                IsEnabled = true;
                CanPort.CanDataReceived += OnCanDataReceived;
                _loop = Task.Run(ProcessLoop);
            }

            return Task.CompletedTask;
        }

        public ValueTask Send(CanData frame)
        {
            if (!IsEnabled)
            {
                throw new DeviceCommandException("The command processor is not enabled.");
            }

            return CanPort.Send(frame);
        }

        private void OnCanDataReceived(object? sender, CanDataReceivedEventArgs e) => _received.Writer.TryWrite(e.Data);

        private async Task ProcessLoop()
        {
            await foreach (var frame in _received.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                VcgDeviceCommand[] commands;
                lock (_commands)
                {
                    commands = _commands.Where(c => c.ReceiverNodeId == frame.Sender).ToArray();
                }

                foreach (var command in commands)
                {
                    try
                    {
                        if (await command.Process(frame).ConfigureAwait(false))
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "{Command} failed on {Frame}", command.GetType().Name, frame);
                    }
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (IsEnabled)
            {
                IsEnabled = false;
                CanPort.CanDataReceived -= OnCanDataReceived;
                _received.Writer.TryComplete();
                if (_loop != null && !_loop.IsCompleted && Task.CurrentId != _loop.Id)
                {
                    await Task.WhenAny(_loop, Task.Delay(2000)).ConfigureAwait(false);
                }
            }

            if (CanPort is IAsyncDisposable port)
            {
                await port.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
