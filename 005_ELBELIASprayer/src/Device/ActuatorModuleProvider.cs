/*
 * Builds the fixed set of three actuator modules for addresses 64, 65 and 66. They are named with
 * indexes 1 to 3 through the resource name format, each starts disabled, and each has the
 * HaltOnLimitSwitchTimeout setting unregistered. The returned list is sorted by ascending address.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Devices;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG;
using Microsoft.Scripting.Utils;

namespace ELBELIA.Sprayer.Device
{
  public class ActuatorModuleProvider : IActuatorModuleProvider
  {
    private readonly IVCGFirmwareDevice _firmwareDevice;

    public ActuatorModuleProvider(IVCGFirmwareDevice firmwareDevice)
    {
      _firmwareDevice = firmwareDevice;
    }

    public IReadOnlyList<IActuatorModule> CreateActuatorModules()
    {
      var modules = new List<IActuatorModule>();
      byte address = 64;
      byte index = 1;

      while (address <= 66) 
      {
        var module = new ActuatorModule(_firmwareDevice, string.Format(Resource.ActuatorModuleNameFormat,index), address)
        {
          Disabled = true
        };

        module.UnregisterSetting(module.SystemSettings.HaltOnLimitSwitchTimeout);

        modules.Add(module);
        address++;
        index++;
      }

      modules = modules.ToSortedList((moduleA, moduleB) => moduleA.Address.CompareTo(moduleB.Address));

      return modules;
    }
  }
}
