// Stands in for the host's VCG command processor hosting (ELBELIA.Devices.VCG: CanPortProvider, CommandProcessorProvider,
// CommandProcessorHost): a firmware device gets its CAN port (the port of its emulator when the device's emulator
// setting is on; this stand-in has no CAN adapter driver), a command processor on that port, and a host that
// activates the device's registered commands on it, enables and disables it, and reports CAN errors and failed
// commands to the device; and the host's serial ports by name (DorneBex.Core.IO.Ports.NamedSerialPortProvider), which
// the plugins hand to their devices (the H2 devices open their CAN port by name: H2GaugeStandIn.Open).
using DorneBex.Core.IO.Ports;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Emulator;
using Microsoft.Extensions.Logging;
using DorneBex.Core.Timers;

namespace DorneBex.Core.IO.Ports
{
    public interface INamedSerialPortProvider
    {
    }

    public class NamedSerialPortProvider : INamedSerialPortProvider
    {
    }
}

namespace ELBELIA.Devices.VCG
{
    public interface ICanPortProvider
    {
        /// <summary>Opens the device's CAN port.</summary>
        ICanPort GetCanPort();
    }

    public class CanPortProvider : ICanPortProvider
    {
        private readonly IVCGFirmwareDevice _firmwareDevice;
        private readonly IEmulatorProvider<Emulator.Emulator> _emulatorProvider;
        private readonly ILogger _logger;

        public CanPortProvider(IVCGFirmwareDevice firmwareDevice, IEmulatorProvider<Emulator.Emulator> emulatorProvider,
            INamedSerialPortProvider serialPortProvider, ILoggerFactory loggerFactory)
        {
            _firmwareDevice = firmwareDevice;
            _emulatorProvider = emulatorProvider;
            SerialPortProvider = serialPortProvider;
            _logger = loggerFactory.CreateLogger<CanPortProvider>();
        }

        public INamedSerialPortProvider SerialPortProvider { get; }

        public ICanPort GetCanPort()
        {
            if (!_firmwareDevice.EnableEmulator)
            {
                throw new DeviceEnableException($"No CAN adapter was found for {_firmwareDevice.Name}.");
            }

            var emulator = _emulatorProvider.Create();
            _logger.LogInformation("{Device} runs on its emulator ({Modules} module(s))", _firmwareDevice.Name, emulator.Modules.Count);
            return emulator.Connect();
        }
    }

    public interface ICommandProcessorProvider
    {
        IVCGCommandProcessor Create(ICanPort canPort);
    }

    public class CommandProcessorProvider : ICommandProcessorProvider
    {
        private readonly IVCGFirmwareDevice _firmwareDevice;
        private readonly ILoggerFactory _loggerFactory;

        public CommandProcessorProvider(IVCGFirmwareDevice firmwareDevice, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        {
            _firmwareDevice = firmwareDevice;
            TimerProvider = timerProvider;
            _loggerFactory = loggerFactory;
        }

        public ITimerProvider TimerProvider { get; }

        public IVCGCommandProcessor Create(ICanPort canPort) =>
            new VCGCommandProcessor(_firmwareDevice, canPort, _loggerFactory.CreateLogger<VCGCommandProcessor>());
    }

    public class CommandProcessorHost : ICommandProcessorHost
    {
        private readonly ICommandProcessorProvider _commandProcessorProvider;
        private readonly ICanPortProvider _canPortProvider;
        private readonly IVCGFirmwareDevice _firmwareDevice;
        private readonly ILogger _logger;

        public CommandProcessorHost(ICommandProcessorProvider commandProcessorProvider, ICanPortProvider canPortProvider,
            IVCGFirmwareDevice firmwareDevice, ILogger<CommandProcessorHost> logger)
        {
            _commandProcessorProvider = commandProcessorProvider;
            _canPortProvider = canPortProvider;
            _firmwareDevice = firmwareDevice;
            _logger = logger;
        }

        public IVCGCommandProcessor? CommandProcessor { get; private set; }

        public ICanPort? CanPort => CommandProcessor?.CanPort;

        /// <summary>Opens the port, makes a processor on it, activates every registered command and starts it.</summary>
        public async Task ActivateAndEnable(IVCGCommandRegistry registry)
        {
            await Disable().ConfigureAwait(false);
            var canPort = _canPortProvider.GetCanPort();
            canPort.CanErrorReceived += WhenCanErrorReceived;
            var processor = _commandProcessorProvider.Create(canPort);
            processor.ActivateCommands(registry);
            await processor.Enable().ConfigureAwait(false);
            CommandProcessor = processor;
        }

        public async Task Disable()
        {
            var processor = CommandProcessor;
            if (processor == null)
            {
                return;
            }

            processor.CanPort.CanErrorReceived -= WhenCanErrorReceived;
            await processor.Disable().ConfigureAwait(false);
        }

        public Task ProcessCanError(CanErrorReceivedEventArgs args)
        {
            _logger.LogError("CAN error on {Device}: {Error} {Message}", _firmwareDevice.Name, args.Error, args.Message);
            if (args.Error is CanError.PortConnectionLost or CanError.PortError)
            {
                _firmwareDevice.NotifyErrorOccurred(new ErrorEventArgs(new System.IO.IOException(args.Message ?? args.Error.ToString())));
            }

            return Task.CompletedTask;
        }

        public Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand command)
        {
            var args = new ErrorEventArgs(new TimeoutException(
                $"Command {command.CommandKey:X8} to node {command.ReceiverNodeId} of {_firmwareDevice.Name} failed."));
            _firmwareDevice.NotifyErrorOccurred(args);
            return Task.FromResult(args);
        }

        public async ValueTask DisposeAsync()
        {
            await Disable().ConfigureAwait(false);
            CommandProcessor = null;
        }

        private void WhenCanErrorReceived(object? sender, CanErrorReceivedEventArgs args) => _ = ProcessCanError(args);
    }
}
