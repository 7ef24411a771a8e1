/*
 * Groups the actuator settings of one planter module. Defaults yields three modules, each with
 * eight default actuators. GetSettingsFromModule snapshots a module's gate actuators into the list
 * that LoadSettingsToActuator reads by index.
 */
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.HM800.Modules.Actuators;

namespace ELBELIA.Cone.Device
{
  public class PlanterModuleSettings
  {
    public List<ActuatorSettings> Actuators { get; set; }

    public static List<PlanterModuleSettings> Defaults
    {
      get
      {
        return new List<PlanterModuleSettings>
        {
          GetDefaults(1),
          GetDefaults(2),
          GetDefaults(3)
        };
      }
    }

    public static PlanterModuleSettings GetSettingsFromModule(IActuatorProvider module)
    {
      var settings = new PlanterModuleSettings
      {
        Actuators = new List<ActuatorSettings>()
      };

      // Actuators that are not GateActuator are skipped, so list positions count gate actuators
      // only.
      foreach (var actuator in module.Actuators.OfType<GateActuator>())
      {
        var actuatorSettings = ActuatorSettings.GetSettingsFromActuator(actuator);
        settings.Actuators.Add(actuatorSettings);
      }

      return settings;
    }

    private static PlanterModuleSettings GetDefaults(int number)
    {
      return new PlanterModuleSettings
      {
        Actuators = ActuatorSettings.GetDefaults(number)
      };
    }
  }
}
