/*
 * Owns the actuator modules on the CAN bus and, during device enable, checks that the modules
 * actually communicating match the configured count. ValidateModules runs four steps in order. It
 * pauses if any module is in its boot loader, then compares communicating addresses 64 to 66 with
 * ExpectedModuleCount. Next it passes modules outside the validated set to the firmware installer,
 * and finally it waits for the expected modules to enable and records them. A count mismatch warns
 * the user and relaxes later steps, while missing or gapped addresses throw DeviceEnableException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG;

namespace ELBELIA.Sprayer.Device
{
  public sealed class ActuatorModuleHost : IActuatorModuleHost, IDisposable
  {
    private const int MaxNumActuatorModules = 3;

    private readonly IActuatorModuleProvider _actuatorModuleProvider;
    private readonly ICanPortHost _canPortHost;
    private readonly IFirmwareInstaller _firmwareInstaller;
    private readonly IDeviceLogger _logger;
    private bool _disposed;
    private int _expectedNumberOfModules = 1;
    private IReadOnlyList<IActuatorModule> _modules;
    /// <summary>
    /// Set once the user has been warned about a module count mismatch. It shortens the final
    /// enable wait and changes which modules go to firmware validation, and it is reset at the
    /// start of every ValidateModules.
    /// </summary>
    private bool _notifiedMismatchedModuleCount;

    public ActuatorModuleHost(ICanPortHost canPortHost, IDeviceLogger logger, IFirmwareInstaller firmwareInstaller,
                              IActuatorModuleProvider actuatorModuleProvider)
    {
      _canPortHost = canPortHost;
      _logger = logger;
      _firmwareInstaller = firmwareInstaller;
      _actuatorModuleProvider = actuatorModuleProvider;
    }

    public IReadOnlyList<byte> CommunicatingModuleAddresses
    {
      get
      {
        try
        {
          // Snapshots the port's addresses and keeps only those from 64 to 66. If reading them
          // throws InvalidOperationException, an empty list is returned.
          return
            _canPortHost.CanPort.CommunicatingAddresses.ToArray()
                        .Where(address => (address >= 64) && (address <= 66))
                        .ToList();
        }
        catch (InvalidOperationException)
        {
          return Array.Empty<byte>();
        }
      }
    }

    public int ExpectedModuleCount
    {
      get => _expectedNumberOfModules;
      set
      {
        // Only 1 to 3 is accepted; the value is 1 until something assigns it.
        if ((value > MaxNumActuatorModules) || (value <= 0))
        {
          throw new ArgumentOutOfRangeException(nameof(value));
        }

        _expectedNumberOfModules = value;
      }
    }

    /// <summary>
    /// The modules are created on first access. Dispose clears the list, so the next access builds
    /// new modules.
    /// </summary>
    public IReadOnlyList<IActuatorModule> Modules => _modules ?? (_modules = CreateActuatorModules());

    public IReadOnlyList<IActuatorModule> ConnectedModules { get; private set; }

    public void ValidateModules()
    {
      _notifiedMismatchedModuleCount = false;
      CheckForBootloaderModules();
      CompareCommunicatingModulesToExpected();
      ValidateModuleFirmware();
      SetConnectedModules();
    }

    public void Dispose()
    {
      if (_disposed)
      {
        return;
      }

      if (_modules != null)
      {
        foreach (var module in _modules)
        {
          module.UnregisterCommands();
          module.Disabled = true;
        }

        _modules = null;
        ConnectedModules = null;
      }

      _disposed = true;
    }

    public void DisableModules()
    {
      if (_modules == null)
      {
        return;
      }

      foreach (var module in _modules)
      {
        module.Heartbeat.Reset();
        module.Disabled = true;
      }
    }

    public bool StoreImmutableSystemSettings()
    {
      _logger.Info("Storing all connected actuator modules' immutable system settings.");
      var success = true;

      foreach (var module in ConnectedModules)
      {
        // Each connected module gets HaltOnLimitSwitchTimeout set to false and stored, with a wait
        // of up to 2000 ms per module. One failure makes the result false, but the remaining
        // modules are still processed.
        module.SystemSettings.HaltOnLimitSwitchTimeout.SetValue(false);
        var result = module.SystemSettings.HaltOnLimitSwitchTimeout.StorePropertyValue();

        try
        {
          // If the handle is already disposed, the wait is skipped and CompletedSuccessfully is
          // read as it stands.
          result.CommandWaitHandle.WaitOne(2000);
        }
        catch (ObjectDisposedException)
        {
            
        }

        success &= result.CompletedSuccessfully;
      }

      if (!success)
      {
        _logger.Error("Failed to store immutable system settings to all connected actuator modules.");
      }

      return success;
    }

    private void CheckForBootloaderModules()
    {
      if (Modules.Any(module => module.IsInBootLoader))
      {
        _logger.Warn("Detected an actuator module in boot loader mode, delaying to ensure we detect all boot loader modules");
        // A fixed half-second pause before addresses are compared, so further boot-loader modules
        // can be detected.
        Thread.Sleep(500);
      }
    }

    private void CompareCommunicatingModulesToExpected()
    {
      if (!ExpectedModulesAreCommunicating())
      {
        _logger.Info("Waiting for actuator modules to connect");
        // Waits up to two seconds. Only a complete absence of actuator addresses is fatal here; a
        // partial set falls through to the count check below.
        SpinWait.SpinUntil(ExpectedModulesAreCommunicating, TimeSpan.FromSeconds(2));

        if (CommunicatingModuleAddresses.Count == 0)
        {
          throw new DeviceEnableException(Properties.Resources.Failed_to_detect_any_actuator_modules);
        }
      }

      _logger.Info("Validating actuator module addresses");
      var addresses = CommunicatingModuleAddresses.ToList();

      if (addresses.Count != ExpectedModuleCount)
      {
        var warningMessage = string.Format(Properties.Resources.The_number_of_detected_actuator_modules_is__0__but__1__were_expected_Go_to_Setup__Applicator__System_and_make_sure_the_Connected_Modules_setting_is_correct,
                                           addresses.Count,
                                           ExpectedModuleCount);
        _logger.Error($"Detected {addresses.Count} actuator module(s) when expecting {ExpectedModuleCount}");
        Mvvm.Overlay.Notification.UserNotification.SendWarning(warningMessage, Properties.Resources.Unexpected_Number_of_Modules);
        _notifiedMismatchedModuleCount = true;
      }

      addresses.Sort();
      // Addresses must run upward from 64 with no gaps. For example, {64, 66} passes 64 (64 - 63 =
      // 1), then fails at 66 (66 - 64 = 2) with missingModuleId 64 - 64 + 2 = 2. The set {65}
      // fails at once with 63 - 64 + 2 = 1.
      byte previousAddress = 63;

      foreach (var address in addresses)
      {
        if ((address - previousAddress) != 1)
        {
          int missingModuleId = previousAddress - 64 + 2;
          throw new DeviceEnableException(string.Format(Properties.Resources.Actuator_module_IDs_must_be_in_incrementing_order_Module_may_be_missing_or_node_IDs_are_not_configured_correctly_Actuator_Module__0__is_missing, missingModuleId));
        }

        previousAddress = address;
      }
    }

    private IReadOnlyList<IActuatorModule> CreateActuatorModules()
    {
      // Clearing _disposed lets Dispose release the rebuilt module list again.
      _disposed = false;
      return _actuatorModuleProvider.CreateActuatorModules();
    }

    private bool ExpectedModulesAreCommunicating()
    {
      // Every module whose ModuleNumber is within ExpectedModuleCount must appear among the
      // communicating addresses. The addresses are re-read for each module, so each check sees the
      // bus as it is at that moment.
      var expectedModules = Modules.Where(module => module.ModuleNumber <= ExpectedModuleCount);

      return expectedModules.All(module => CommunicatingModuleAddresses.Contains(module.Address));
    }

    private void SetConnectedModules()
    {
      // After a count warning, the wait is 800 ms and a timeout is only logged. Otherwise the wait
      // is 5 s, and a timeout throws, naming the first disabled expected module.
      var timeToWaitForConnect = _notifiedMismatchedModuleCount ? TimeSpan.FromMilliseconds(800) : TimeSpan.FromSeconds(5);
      var expectedModules = Modules.Where(module => module.ModuleNumber <= ExpectedModuleCount).ToList();

      if (!SpinWait.SpinUntil(() => expectedModules.All(module => module.IsEnabled), timeToWaitForConnect))
      {
        _logger.Error("Failed to connect to all expected actuator modules.");

        expectedModules.Where(m => m.Disabled).ForEach(m => _logger.Error("Missing " + m.ModuleName));

        if (!_notifiedMismatchedModuleCount)
        {
          throw new DeviceEnableException(string.Format(Properties.Resources.Failed_to_connect_to__0__, expectedModules.FirstOrDefault(m => m.Disabled)?.DisplayName));
        }
      }

      // Only enabled modules within the expected count are recorded, so after a tolerated mismatch
      // this list can be shorter than ExpectedModuleCount.
      ConnectedModules = Modules.Where(m => m.IsEnabled && (m.ModuleNumber <= ExpectedModuleCount)).ToList();
    }

    private void ValidateModuleFirmware()
    {
      IList<IDeviceModule> connectedModulesOnUnexpectedDrawers;

      if (_notifiedMismatchedModuleCount)
      {
        // In this scenario we composite out modules that are off in order to
        // perform the heatbeat firmware validation in our firmware installer.
        connectedModulesOnUnexpectedDrawers =
          Modules.Where(m => (m.ModuleNumber != 1) && !CommunicatingModuleAddresses.Contains(m.Address))
                 .Cast<IDeviceModule>()
                 .ToList();
      }
      else
      {
        // Here any module > the expected in the configuration is in addition to the expected
        connectedModulesOnUnexpectedDrawers =
          Modules.Where((module) => module.ModuleNumber > ExpectedModuleCount)
                 .Cast<IDeviceModule>()
                 .ToList();
      }

      _firmwareInstaller.ValidateFirmwareVersionRequirement(connectedModulesOnUnexpectedDrawers,
                                                            2000);
    }

  }

}
