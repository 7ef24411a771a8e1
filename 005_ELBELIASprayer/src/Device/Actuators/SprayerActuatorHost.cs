/*
 * Builds and owns a fixed set of 24 sprayer actuators: eight SDO indices (0x5110–0x5117) on each
 * of the module node ids 64, 65 and 66. It exposes the connected subset as a live observable list
 * and numbers actuators within each function. Enable runs the fixed order dispose, create,
 * invalidate, apply, and the _initializing flag keeps ApplyActuatorFunctions from running until
 * that order reaches its final step. The settings methods walk only the connected actuators,
 * giving each property call two seconds and reporting false if any call failed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using DynamicData;

using Polly;
using Polly.Retry;

using DorneBex.Core;

using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.Firmware;
using ELBELIA.Sprayer.Settings;

namespace ELBELIA.Sprayer.Device.Actuators;

[Injectable<ISprayerActuatorHost>(InjectAs.Singleton)]
public sealed class SprayerActuatorHost : ISprayerActuatorHost, IAsyncDisposable
{
  /// <summary>
  /// Holds every created actuator, connected or not; ConnectedActuators is a filtered view over it,
  /// so it is cleared and refilled together with _actuators.
  /// </summary>
  private readonly SourceList<ISprayerActuator> _connectedActuatorsSource;

  private readonly IVCGFirmwareDevice _firmwareDevice;
  private readonly ILogger _logger;
  private readonly ILoggerFactory _loggerFactory;
  /// <summary>
  /// Null until the first CreateActuators; Actuators, ApplyActuatorFunctions and DisposeActuators
  /// each treat null as empty.
  /// </summary>
  private List<SprayerActuator> _actuators;
  /// <summary>
  /// While true, ApplyActuatorFunctions returns at once, so actuators are not renumbered while the
  /// list is half built.
  /// </summary>
  private bool _initializing = false;

  public SprayerActuatorHost(ISprayerFirmwareDevice firmwareDevice, ILoggerFactory loggerFactory)
  {
    this._firmwareDevice = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));
    this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    this._logger = loggerFactory.CreateLogger<SprayerActuatorHost>();

    this._connectedActuatorsSource = new SourceList<ISprayerActuator>();

    // AutoRefreshOnObservable re-runs the IsConnected filter each time an actuator raises
    // IsConnectedChanged, so actuators join or leave this list as their connection changes.
    ConnectedActuators = _connectedActuatorsSource.Connect()
      .AutoRefreshOnObservable(a => Observable.FromEventPattern<AsyncEventArgs>(h => a.IsConnectedChanged += h, h => a.IsConnectedChanged -= h))
      .Filter(a => a.IsConnected)
      .AsObservableList();
  }

  public async ValueTask DisposeAsync()
  {
    await this.DisposeActuators();
  }

  public IReadOnlyList<ISprayerActuator> Actuators => _actuators?.AsReadOnly() ?? Array.Empty<SprayerActuator>().AsReadOnly();
  /// <summary>
  /// InvalidateConnectedActuators invalidates every actuator whose ModuleNumber is greater than
  /// this; with 0, every actuator with a positive module number is invalidated.
  /// </summary>
  public int ExpectedModuleCount { get; set; }

  public async Task Enable()
  {
    _initializing = true;
    try
    {
      await DisposeActuators();
      await CreateActuators();
      await InvalidateConnectedActuators();
      // Cleared before the last step so the ApplyActuatorFunctions call below is not skipped; the
      // finally also clears it if an earlier step throws.
      _initializing = false;
      await ApplyActuatorFunctions();
    }
    finally
    {
      _initializing = false;
    }
  }

  public async Task Disable()
  {
    await this.DisposeActuators();
  }

  public async Task<bool> QueryMutableActuatorSettings()
  {
    this._logger.LogInformation("Querying all connected actuators' mutable settings.");

    var queriedSuccessfully = true;
    Func<IActuatorProperties, IDevicePropertySetting>[] mutablePropertiesToQuery =
    {
      actuator => actuator.ActuatorTypeProperty,
      actuator => actuator.OpenTransitionTimeProperty,
      actuator => actuator.CloseTransitionTimeProperty
    };
    // Each property has its own try, so one failed or timed-out query does not stop the rest; the
    // result only records that some call failed.
    foreach (var actuator in ConnectedActuators.Items)
    {
      foreach (var propertyToQuery in mutablePropertiesToQuery)
      {
        try
        {
          await propertyToQuery(actuator).QueryPropertyValue().WithTimeout(TimeSpan.FromSeconds(2));
        }
        catch
        {
          queriedSuccessfully = false;
        }
      }
    }

    if (!queriedSuccessfully)
    {
      this._logger.LogError("Failed to query mutable settings from all connected actuators.");
    }

    return queriedSuccessfully;
  }

  public async Task<bool> StoreImmutableActuatorSettings()
  {
    this._logger.LogInformation("Storing all connected actuators' immutable settings.");

    var storedSuccessfully = true;
    foreach (var actuator in ConnectedActuators.Items)
    {
      // Both limit switch values are forced to false before storing; these awaits sit outside the
      // try, so a failure here throws instead of returning false.
      await actuator.LimitSwitchOnOpenProperty.SetValueAsync(false).ConfigureAwait(false);
      await actuator.LimitSwitchOnCloseProperty.SetValueAsync(false).ConfigureAwait(false);
      Func<IActuatorProperties, IDevicePropertySetting>[] immutablePropertiesToStore =
      {
        actuator => actuator.LimitSwitchOnOpenProperty,
        actuator => actuator.LimitSwitchOnCloseProperty
      };
      foreach (var propertyToStore in immutablePropertiesToStore)
      {
        try
        {
          await propertyToStore(actuator).StorePropertyValue().WithTimeout(TimeSpan.FromSeconds(2));
        }
        catch
        {
          storedSuccessfully = false;
        }
      }
    }

    if (!storedSuccessfully)
    {
      this._logger.LogError("Failed to store immutable settings to all connected actuators.");
    }

    return storedSuccessfully;
  }

  public async Task<bool> StoreMutableActuatorSettings()
  {
    this._logger.LogInformation("Storing all connected actuators' mutable settings.");

    var storedSuccessfully = true;
    Func<IActuatorProperties, IDevicePropertySetting>[] mutablePropertiesToStore =
    {
      actuator => actuator.ActuatorTypeProperty,
      actuator => actuator.OpenTransitionTimeProperty,
      actuator => actuator.CloseTransitionTimeProperty
    };
    foreach (var actuator in ConnectedActuators.Items)
    {
      foreach (var propertyToStore in mutablePropertiesToStore)
      {
        try
        {
          await propertyToStore(actuator).StorePropertyValue().WithTimeout(TimeSpan.FromSeconds(2));
        }
        catch
        {
          storedSuccessfully = false;
        }
      }
    }

    if (!storedSuccessfully)
    {
      this._logger.LogError("Failed to store mutable settings to all connected actuators.");
    }

    return storedSuccessfully;
  }

  /// <summary>
  /// Renumbers actuators per function and, when asked, restores each boom's spacing by its boom
  /// number. It then tells the firmware device once if any actuator reported that settings need a
  /// refresh.
  /// </summary>
  public async Task ApplyActuatorFunctions(bool preserveBoomSpacingBoomNumberPairing = true)
  {
    if (_initializing)
    {
      return;
    }
    // Snapshot of the saved (boom number, spacing) pairs, taken before the boom actuators are
    // renumbered below.
    var boomInfoList = _actuators?.Where(a => a.PreviousBoomInfo != null).Select<SprayerActuator, (int boomNumber, double boomSpacing)>(a => a.PreviousBoomInfo.Value).OrderBy(boomInfo => boomInfo.boomNumber).ToList() ?? Enumerable.Empty<(int boomNumber, double boomSpacing)>().ToList();
    var airActuators = _actuators?
      .Where(a => a.ActuatorFunction == SprayerActuatorFunction.Air)
      .ToList() ?? Enumerable.Empty<SprayerActuator>().ToList();
    bool shouldRefreshSettings = false;

    // Handle air actuators (PWM) accordingly.
    if (airActuators.Count > 1)
    {
      // With two or more air actuators, they are numbered 1, 2, 3 and so on, by module number and
      // then by position within the module.
      await airActuators
        .OrderBy(a => a.ModuleNumber)
        .ThenBy(a => a.RelativeModuleActuatorNumber)
        .ToAsyncEnumerable()
        .AggregateAwaitAsync(1, async (sequenceNumber, nextActuator) =>
        {
          switch (await nextActuator.ApplyFunction(sequenceNumber))
          {
            case SettingsChangeResult.RequiresSettingsRefresh:
              shouldRefreshSettings = true;
              break;
          }
          return sequenceNumber + 1;
        });
    }
    else
    {
      // A lone air actuator is applied without a number; with none, the switch is given the enum's
      // default value.
      switch (airActuators.FirstOrDefault() is SprayerActuator first ? await first.ApplyFunction() : default)
      {
        case SettingsChangeResult.RequiresSettingsRefresh:
          shouldRefreshSettings = true;
          break;
      }
    }

    // Handle wash actuators (PWM) accordingly.
    var washActuators = _actuators?
      .Where(a => a.ActuatorFunction == SprayerActuatorFunction.Wash)
      .ToList() ?? Enumerable.Empty<SprayerActuator>().ToList();
    if (washActuators.Count > 1)
    {
      await washActuators
        .OrderBy(a => a.ModuleNumber)
        .ThenBy(a => a.RelativeModuleActuatorNumber)
        .ToAsyncEnumerable()
        .AggregateAwaitAsync(1, async (sequenceNumber, nextActuator) =>
        {
          switch (await nextActuator.ApplyFunction(sequenceNumber))
          {
            case SettingsChangeResult.RequiresSettingsRefresh:
              shouldRefreshSettings = true;
              break;
          }
          return sequenceNumber + 1;
        });
    }
    else
    {
      switch (washActuators.FirstOrDefault() is SprayerActuator first ? await first.ApplyFunction() : default)
      {
        case SettingsChangeResult.RequiresSettingsRefresh:
          shouldRefreshSettings = true;
          break;
      }
    }

    // Handle boom actuators (PWM) accordingly.
    var boomActuators = _actuators?
      .Where(a => a.ActuatorFunction == SprayerActuatorFunction.Boom)
      .ToList() ?? Enumerable.Empty<SprayerActuator>().ToList();
    // Boom actuators are always numbered from 1, even when there is only one, so boom numbers
    // follow module order and then position.
    await boomActuators
      .OrderBy(a => a.ModuleNumber)
      .ThenBy(a => a.RelativeModuleActuatorNumber)
      .ToAsyncEnumerable()
      .AggregateAwaitAsync(1, async (boomNumber, nextActuator) =>
      {
        switch (await nextActuator.ApplyFunction(boomNumber))
        {
          case SettingsChangeResult.RequiresSettingsRefresh:
            shouldRefreshSettings = true;
            break;
        }
        return boomNumber + 1;
      });
    if (preserveBoomSpacingBoomNumberPairing)
    {
      foreach (var boomActuator in boomActuators)
      {
        var boomInfo = boomInfoList.FirstOrDefault(boomInfo => boomInfo.boomNumber == boomActuator.BoomNumber);
        // With no matching pair, FirstOrDefault gives the default tuple, whose boom number is 0,
        // so the check fails. Example: saved pairs (1, 0) and (2, 0.5) and three booms now, so
        // boom 3 gets the default spacing.
        if (boomInfo.boomNumber != boomActuator.BoomNumber)
        {
          // Boom 1 gets spacing 0; any other unmatched boom gets the settings default.
          boomActuator.BoomSpacingProperty?.SetValue(boomActuator.BoomNumber == 1 ? 0 : SprayerActuatorSettings.Defaults.BoomSpacing);
        }
        else
        {
          boomActuator.BoomSpacingProperty?.SetValue(boomInfo.boomSpacing);
        }
      }
    }
    // Saved boom info is dropped after one use, so a later call does not restore stale pairs.
    _actuators?.ForEach(a => a.ResetPreviousBoomInfo());

    // Handle non-pwm actuators accordingly.
    var nonPwmActuators = _actuators?.Where(a => a.ActuatorFunction == SprayerActuatorFunction.None).ToList() ?? Enumerable.Empty<SprayerActuator>().ToList();
    // Actuators with function None are applied without a sequence number.
    await nonPwmActuators.ForEachAsync(async a =>
    {
      switch (await a.ApplyFunction())
      {
        case SettingsChangeResult.RequiresSettingsRefresh:
          shouldRefreshSettings = true;
          break;
      }
    });

    if (shouldRefreshSettings)
    {
      // Sent once, after every function group has been applied.
      await _firmwareDevice.NotifySettingsChanged();
    }
  }

  public async Task InvalidateConnectedActuators()
  {
    // Invalidates with false the actuators on modules above ExpectedModuleCount; actuators within
    // the count are not touched.
    foreach (var actuator in this.Actuators.Where(actuator => actuator.ModuleNumber > ExpectedModuleCount))
    {
      await actuator.InvalidateConnected(false);
    }
  }

  public IObservableList<ISprayerActuator> ConnectedActuators { get; }

  private async Task CreateActuators()
  {
    var actuators = new List<SprayerActuator>();

    // The node ids 64 to 66 and indices 0x5110 to 0x5117 give 3 × 8 = 24 actuators.
    for (var moduleNodeId = (byte)64; moduleNodeId <= 66; ++moduleNodeId)
    {
      // One ModuleProtector is shared by the eight actuators of the same module.
      var moduleProtector = new ModuleProtector();
      for (var sdoIndex = (short)0x5110; sdoIndex <= 0x5117; ++sdoIndex)
      {
        // Node id in the high bits, SDO index in the low 16 bits: module 64 with index 0x5110
        // gives 0x405110.
        var serialNodeId = (moduleNodeId << 16) + sdoIndex;
        var attachedBoomActuator = new SprayerActuatorProxy(sdoIndex, serialNodeId, this._firmwareDevice, moduleNodeId, this._loggerFactory);
        var protectedBoomActuator = new SprayerActuator(attachedBoomActuator, moduleProtector);
        await protectedBoomActuator.Initialize();
        actuators.Add(protectedBoomActuator);
        // Subscribed only after Initialize has completed.
        protectedBoomActuator.IsConnectedChanged += OnIsConnectedChanged;
      }
    }

    // _actuators is replaced before the source list is refilled, so both hold the same actuators.
    this._actuators = actuators;
    this._connectedActuatorsSource.Clear();
    this._connectedActuatorsSource.AddRange(actuators);
  }

  private async Task DisposeActuators()
  {
    // Nothing to do when no actuators exist yet or they were already disposed.
    if ((this._actuators?.Count ?? 0) == 0) { return; }
    foreach (var actuator in this._actuators)
    {
      // Unsubscribed first, so the invalidation below does not run OnIsConnectedChanged for
      // actuators being torn down.
      actuator.IsConnectedChanged -= OnIsConnectedChanged;
      await actuator.InvalidateConnected(false);
      actuator.Dispose();
    }
    this._actuators.Clear();
    this._connectedActuatorsSource.Clear();
  }

  /// <summary>
  /// Any actuator's connection change reruns the module-count check over all actuators.
  /// </summary>
  private async void OnIsConnectedChanged(object sender, AsyncEventArgs args)
  {
    await args.HandleAsync(async () => await InvalidateConnectedActuators());
  }
}
