/*
 * Holds the current VCG command processor and its CAN port, recreating it on each enable and
 * releasing it on disable or on a fatal CAN error. CAN errors become user-facing messages. If the
 * processor is no longer usable, the firmware device is disabled; otherwise a warning is raised,
 * and a reconnect event re-enables the device instead. Failed commands go out through the device's
 * error event, whose handlers may ask for a single retry.
 */
using System;
using ELBELIA.Devices;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Sprayer.Device
{
  public class CommandProcessorHost : ICommandProcessorHost, ICanPortHost, IDisposable
  {
    private readonly ICommandProcessorProvider _commandProcessorProvider;
    private readonly IVCGFirmwareDevice _firmwareDevice;
    private readonly IDeviceLogger _logger;

    public CommandProcessorHost(ICommandProcessorProvider commandProcessorProvider, IVCGFirmwareDevice firmwareDevice, IDeviceLogger logger)
    {
      _commandProcessorProvider = commandProcessorProvider;
      _firmwareDevice = firmwareDevice;
      _logger = logger;
    }

    public IVCGCommandProcessor CommandProcessor { get; private set; }

    /// <summary>
    /// Null whenever no processor exists, for example before the first enable or after Dispose.
    /// </summary>
    public ICanPort CanPort => CommandProcessor?.CanPort;

    public void ActivateAndEnable(IVCGCommandRegistry commandRegistry,int expectedActuatorModuleCount)
    {
      // The previous processor is disposed first so two processors never coexist. Commands are
      // activated before Enable is called.
      CommandProcessor?.Dispose();
      CommandProcessor = _commandProcessorProvider.CreateCommandProcessor(expectedActuatorModuleCount);
      
      CommandProcessor.ActivateCommands(commandRegistry);
      CommandProcessor.Enable();
    }

    public void Disable()
    {
      Dispose();
    }

    public void Dispose()
    {
      CommandProcessor?.Dispose();
      CommandProcessor = null;
    }

    public void ProcessCanError(CanErrorReceivedEventArgs errorArgs)
    {
      // Errors that arrive while the device is still enabling are only logged and otherwise
      // ignored.
      if (_firmwareDevice.IsEnabling)
      {
        _logger.Warn($"{nameof(CommandProcessorHost)} declining to process CAN error ({errorArgs.Error}) because {_firmwareDevice.GetType().Name} is still enabling");
        return;
      }

      _logger.Info($"{nameof(CommandProcessorHost)} Processing CAN Error");
      string errorMessage;

      switch (errorArgs.Error)
      {
        case CanError.ReadFail:
          errorMessage = Resource.CANReadFailure;
          break;
        case CanError.WriteFail:
          errorMessage = Resource.MP_DeviceWriteError;
          break;
        case CanError.InvalidPacket:
          errorMessage = Resource.InvalidCANPacket;
          break;
        case CanError.Unknown:
          errorMessage = Resource.UknownCANError + Environment.NewLine + errorArgs.Exception.Message;
          break;
        case CanError.PortError:
          errorMessage = Resource.CANPortError;
          break;
        case CanError.CanPortReconnected:
          // A reconnect re-enables the device if it is not enabled, and returns without logging a
          // CAN error.
          if (!_firmwareDevice.IsEnabled)
          {
            _firmwareDevice.Enable();
          }
          else
          {
            _logger.Warn("Device was not awaiting a reconnection when the reconnect event occurred");
          }
          return;
        case CanError.PortConnectionLost:
          errorMessage = Resource.MP_USBUnplugged;
          break;
        default:
          // Any CanError value not listed above throws.
          throw new ArgumentOutOfRangeException(nameof(errorArgs));
      }

      _logger.Error($"Received CAN Error '{errorMessage}' {errorArgs.Frame}: {errorArgs.Error}", errorArgs.Exception);

      // A processor that is missing, not enabled, or whose port fails CheckConnection counts as
      // fatal. The device is disabled even if disposing the processor throws.
      if (CommandProcessor?.IsEnabled != true || !CommandProcessor.CanPort.CheckConnection())
      {
        _logger.Debug("Command processor disabled after CAN error received");
        try
        {
          Dispose();
        }
        catch (Exception e)
        {
          _logger.Error(e.Message, e);

          _firmwareDevice.Disable();
          return;
        }

        _firmwareDevice.Disable();
      }
      else
      {
        _firmwareDevice.NotifyWarningOccurred(new WarningEventArgs(errorMessage));
      }
    }

    public ErrorEventArgs NotifyCommandFailed(IVCGCommand command)
    {
      var errorText = string.Format(Resource.VCGDevice_NotifyCommandFailed_Format, command.Name, command.Exception?.Message);

      var errorEventArgs = new ErrorEventArgs(errorText, new DeviceCommandException(errorText, command.Exception))
                           {
                             CanRetry = command.OverrideCanRetry ?? CommandProcessor?.IsEnabled == true
                           };

      command.OverrideCanRetry = null;

      if (command.FailSilently)
      {
        _logger.Warn($"Silently failing command {command.PendingCommandName}");
        errorEventArgs.Ignore = true;
      }
      else if (_firmwareDevice.IsEnabled)
      {
        _firmwareDevice.NotifyErrorOccurred(errorEventArgs);
      }
      else
      {
        _logger.Error($"{_firmwareDevice.Name} is not enabled so error event will not be triggered for failed command {command.PendingCommandName}");
      }

      // Handlers of the error event are expected to set Ignore, Retry or Abort. If none is set
      // while the device is enabled, that is logged.
      if (!errorEventArgs.Ignore && !errorEventArgs.Retry && !errorEventArgs.Abort && _firmwareDevice.IsEnabled)
      {
        _logger.Error("Decision was not made on command failure. Error occurred event may not be being handled");
      }

      if (!errorEventArgs.Retry)
      {
        return errorEventArgs;
      }

      _logger.Warn($"Retrying command {command.Name}");
      // A requested retry resends the command once and waits on it. The outcome is only logged,
      // and the same event args are returned either way.
      var result = command.Send(true).Wait(true, 5000);
      _logger.Info($"Retry '{command.Name}' complete {result.Exception}");
      return errorEventArgs;
    }
  }
}
