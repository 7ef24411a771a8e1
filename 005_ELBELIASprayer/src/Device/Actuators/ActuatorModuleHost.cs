/*
 * Tracks up to three actuator modules on the CAN bus at node addresses 64–66 and decides which of
 * them count as connected. The provider creates the module objects lazily, on first use.
 * ValidateModules runs a fixed sequence: a short pause if any module is in boot loader, then a
 * check that the expected modules communicate from consecutive addresses, then firmware
 * validation, then recording of the enabled modules as ConnectedModules. A count-mismatch flag,
 * set during the address check, shortens later waits and stops the missing-module exception.
 * StoreImmutableModuleSettings and SetDigitalInputCounterMode rely on ConnectedModules, so
 * ValidateModules must run first.
 */
namespace ELBELIA.Sprayer.Device.Actuators;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VCG;
using Commands.Error;
using VCG.Commands;
using VCG.Commands.Boot;
using Devices.DeviceProperties;
using Mvvm.Overlay.Notification;
using Properties;
using Devices;
using Devices.Firmware;

/// <inheritdoc cref="IActuatorModuleHost" />
public sealed class ActuatorModuleHost : IActuatorModuleHost, IDisposable
{
    /// <summary>
    /// Upper bound for ExpectedModuleCount, matching the three addresses 64–66.
    /// </summary>
    private const int MaxNumActuatorModules = 3;

    private readonly IActuatorModuleProvider _actuatorModuleProvider;

    private readonly ICanPortHost _canPortHost;

    private readonly IDeviceLogger _logger;

    private readonly IFirmwareInstaller _firmwareInstaller;

    private bool _disposed;

    private int _expectedNumberOfModules = 1;

    /// <summary>
    /// Stays null until Modules is first read, and becomes null again after Dispose.
    /// </summary>
    private IReadOnlyList<ISprayerActuatorModule>? _modules;

    /// <summary>
    /// Set when the user was warned that the communicating count differs from the expected count;
    /// it relaxes SetConnectedModules and changes which modules get firmware validation.
    /// </summary>
    private bool _notifiedMismatchedModuleCount;

    public ActuatorModuleHost(ICanPortHost canPortHost, IDeviceLogger logger, IFirmwareInstaller firmwareInstaller, IActuatorModuleProvider actuatorModuleProvider)
    {
        _canPortHost = canPortHost;
        _logger = logger;
        _firmwareInstaller = firmwareInstaller;
        _actuatorModuleProvider = actuatorModuleProvider;
    }

    /// <inheritdoc />
    public IReadOnlyList<byte> CommunicatingModuleAddresses
    {
        get
        {
            try
            {
                // Keeps only actuator addresses, so {10, 64, 65} yields [64, 65]; the list is
                // rebuilt on every read.
                return _canPortHost.CanPort.CommunicatingAddresses
                    .ToArray()
                    .Where(address => address is >= 64 and <= 66)
                    .ToList();
            }
            catch (InvalidOperationException)
            {
                // CAN port is disconnected.
                return Array.Empty<byte>();
            }
        }
    }

    /// <inheritdoc />
    public int ExpectedModuleCount
    {
        get => _expectedNumberOfModules;
        set
        {
            // Only 1 to 3 are accepted; 0, negative values and 4 or more throw.
            if (value is > MaxNumActuatorModules or <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _expectedNumberOfModules = value;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ISprayerActuatorModule> Modules => _modules ??= CreateActuatorModules();

    /// <inheritdoc />
    public IReadOnlyList<ISprayerActuatorModule>? ConnectedModules { get; private set; }

    /// <inheritdoc />
    public void ValidateModules()
    {
        // Cleared so that a mismatch warning from an earlier validation does not relax this run.
        _notifiedMismatchedModuleCount = false;

        // Order matters: the address comparison sets the mismatch flag that the firmware step and
        // SetConnectedModules both read.
        CheckForBootloaderModules();
        CompareCommunicatingModulesToExpected();
        ValidateModuleFirmware();
        SetConnectedModules();
    }

    /// <inheritdoc />
    public void DisableModules()
    {
        if (_modules is null)
        {
            // Avoid creating modules only to shut them down (at shutdown)
            return;
        }
            
        foreach (var module in _modules)
        {
            ((Devices.VCG.Commands.VCGCommand)module.Heartbeat).Reset();
            module.Disabled = true;
        }
    }

    /// <inheritdoc />
    public bool StoreImmutableModuleSettings()
    {
        _logger.Info("Storing all connected actuator modules' immutable settings.");
        var commandsSuccessful = true;

        // ConnectedModules is only set by ValidateModules, so calling this before it fails on
        // null.
        foreach (ISprayerActuatorModule connectedModule in ConnectedModules!)
        {
            ((DeviceProperty<bool>)connectedModule.SystemSettings.HaltOnLimitSwitchTimeout).SetValue(false);
            // The value is forced to false in memory and then sent to the module to be stored.
            var storeHaltOnLimitSwitchResult = connectedModule.SystemSettings.HaltOnLimitSwitchTimeout.StorePropertyValue();
            try
            {
                // The wait is capped at 2 seconds per module; a timeout does not throw, so success
                // is read from CompletedSuccessfully.
                storeHaltOnLimitSwitchResult.CommandWaitHandle.WaitOne(2000);
            }
            catch (ObjectDisposedException)
            {
                // Can occur if actuators stop being Connected thru the CAN Port dying.
            }

            // With &=, one failure makes the result false, but every remaining module is still
            // attempted.
            commandsSuccessful &= storeHaltOnLimitSwitchResult.CompletedSuccessfully;
        }

        if (!commandsSuccessful)
        {
            _logger.Error("Failed to store immutable settings to all connected actuator modules.");
        }

        return commandsSuccessful;
    }

    /// <inheritdoc />
    public DigitalInputMode DigitalInputMode => ConnectedModules?.FirstOrDefault()?.StateInfo.DigitalInputMode ?? default;

    /// <inheritdoc />
    public bool SetDigitalInputCounterMode(DigitalInputMode digitalInputMode)
    {
        _logger.Info("Setting all connected actuator modules' Digital IO Mode to Counter");

        var commandsSuccessful = true;

        foreach (ISprayerActuatorModule connectedModule in ConnectedModules!)
        {
            // A module already in the requested mode returns a completed result without sending
            // anything.
            var result = connectedModule.DigitalInputControl.ConfigureDigitalInputMode(digitalInputMode);
            try
            {
                result.CommandWaitHandle.WaitOne(2000);
            }
            catch (ObjectDisposedException)
            {
            }

            // Same accumulation as above: all modules are tried, and any failure yields false.
            commandsSuccessful &= result.CompletedSuccessfully;
        }

        if (!commandsSuccessful)
        {
            _logger.Error("Failed to store immutable system settings to all connected actuator modules.");
        }

        return commandsSuccessful;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            // Avoid re-creating modules after having been disposed.
            return;
        }

        if (_modules != null)
        {
            foreach (var module in _modules)
            {
                module.UnregisterCommands();
                module.Disabled = true;
            }

            // With _modules cleared, a later read of Modules recreates the modules through the
            // provider, which also resets _disposed.
            _modules = null;
            ConnectedModules = null;
        }

        _disposed = true;
    }

    private void CheckForBootloaderModules()
    {
        // Reading Modules here creates the modules if they don't exist yet.
        if (Modules.Any(module => module.IsInBootLoader))
        {
            _logger.Warn("Detected an actuator module in boot loader mode, delaying to ensure we detect all boot loader modules");
            Thread.Sleep(500);
        }
    }

    private void CompareCommunicatingModulesToExpected()
    {
        if (!ExpectedModulesAreCommunicating())
        {
            _logger.Info("Waiting for actuator modules to connect");

            // The result of the 2-second wait is ignored: only a complete absence of communicating
            // modules throws, and a partial set goes on to the count check.
            SpinWait.SpinUntil(ExpectedModulesAreCommunicating, TimeSpan.FromSeconds(2));

            if (CommunicatingModuleAddresses.Count == 0)
            {
                throw new DeviceEnableException(Resources.Failed_to_detect_any_actuator_modules);
            }
        }

        _logger.Info("Validating actuator module addresses");

        // A local copy is taken because the property re-queries the port on each read.
        List<byte> communicatingModuleAddresses = CommunicatingModuleAddresses.ToList();

        // A count mismatch only warns the user and sets the flag; it does not stop validation.
        if (communicatingModuleAddresses.Count != ExpectedModuleCount)
        {
            var message =
                string.Format(
                    Resources.The_number_of_detected_actuator_modules_is__0__but__1__were_expected_Go_to_Setup__Applicator__System_and_make_sure_the_Connected_Modules_setting_is_correct, communicatingModuleAddresses.Count, ExpectedModuleCount);
            _logger.Error($"Detected {communicatingModuleAddresses.Count} actuator module(s) when expecting {ExpectedModuleCount}");
            UserNotification.SendWarning(message, Resources.Unexpected_Number_of_Modules);
            _notifiedMismatchedModuleCount = true;
        }

        communicatingModuleAddresses.Sort();

        // Starts one below the first address, so the first module must sit at 64.
        var previousModuleAddress = 64 - 1;

        foreach (var moduleAddress in communicatingModuleAddresses)
        {
            // Any gap throws. Example: [64, 66] passes 64, then 66−64=2 reports module 64−64+1+1=2
            // missing. [65] reports module 1 missing at once.
            if (moduleAddress - previousModuleAddress != 1)
            {
                var missingModuleNumber = previousModuleAddress - 64 /* module number */ + 1 + 1;
                throw new DeviceEnableException(
                    string.Format(Resources.Actuator_module_IDs_must_be_in_incrementing_order_Module_may_be_missing_or_node_IDs_are_not_configured_correctly_Actuator_Module__0__is_missing, missingModuleNumber));
            }

            previousModuleAddress = moduleAddress;
        }
    }
        
    private IReadOnlyList<ISprayerActuatorModule> CreateActuatorModules()
    {
        // Clears the disposed flag so that Dispose releases this new set of modules.
        _disposed = false;
            
        return _actuatorModuleProvider.CreateActuatorModules();
    }

    private bool ExpectedModulesAreCommunicating()
    {
        // With ExpectedModuleCount 2, modules numbered 1 and 2 must both have their addresses in
        // the communicating list.
        var expectedModules = Modules.Where(module => module.ModuleNumber <= ExpectedModuleCount);
        return expectedModules.All(module => CommunicatingModuleAddresses.Contains(module.Address));
    }

    private void SetConnectedModules()
    {
        // After a mismatch warning the wait drops from 5 seconds to 800 ms.
        var timeoutSpan = _notifiedMismatchedModuleCount ? TimeSpan.FromMilliseconds(800) : TimeSpan.FromSeconds(5);
        var expectedModules = Modules.Where(module => module.ModuleNumber <= ExpectedModuleCount).ToList();
        // SpinUntil returns false if the expected modules are not all enabled before the timeout.
        var allConnectedModules = SpinWait.SpinUntil(() => expectedModules.All(module => module.IsEnabled), timeoutSpan);

        if (!allConnectedModules)
        {
            _logger.Error("Failed to connect to all expected actuator modules.");
            expectedModules.Where(m => m.Disabled).ForEach(m => _logger.Error("Missing " + m.ModuleName));
                
            // Throws only when no mismatch was reported; otherwise validation continues with
            // whichever modules did enable.
            if (_notifiedMismatchedModuleCount == false)
            {
                throw new DeviceEnableException(
                    string.Format(Resources.Failed_to_connect_to__0__, expectedModules.FirstOrDefault(m => m.Disabled)?.DisplayName));
            }
        }
            
        // Only modules that are enabled and numbered within the expected count become connected.
        ConnectedModules = Modules.Where(m => m.IsEnabled && !(m.ModuleNumber > ExpectedModuleCount)).ToList();
    }

    private void ValidateModuleFirmware()
    {
        IList<IDeviceModule> modules;
        // On a mismatch, the check covers modules other than module 1 whose addresses are not
        // communicating.
        if (_notifiedMismatchedModuleCount)
        {
            // When the # of communicating modules is wrong, we want to check firmware for anything that actually is controlled through communication,
            // also checking for "Module 1" might find the only actuator module we detect and might try to update its firmware that way if all 3 modules
            // are wrong.
            modules = Modules
                .Where(m => m.ModuleNumber != 1 && !CommunicatingModuleAddresses.Contains(m.Address))
                .Cast<IDeviceModule>()
                .ToList();
        }
        else
        {
            // Otherwise the check covers the modules numbered beyond the expected count.
            modules = Modules
                .Where(module => module.ModuleNumber > ExpectedModuleCount)
                .Cast<IDeviceModule>()
                .ToList();
        }

        _firmwareInstaller.ValidateFirmwareVersionRequirement(modules, 2000);
    }
}
