/*
 * Groups the actuator settings of one module. GetSettingsFromModule snapshots the actuators whose
 * ModuleNumber matches, and Defaults wraps one module of default actuator settings in a new list
 * on each read.
 */
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Devices.Actuators;

namespace ELBELIA.Cone.Settings;

public class ConeModuleSettings
{
	public List<PlanterActuatorSettings> Actuators { get; set; }

	public static List<ConeModuleSettings> Defaults => [GetDefaults()];

	public static ConeModuleSettings GetSettingsFromModule(IEnumerable<IPlanterActuator> actuators, int moduleNumber)
	{
		var settings = new ConeModuleSettings
		{
			Actuators = []
		};

		foreach (var actuator in actuators.Where(actuator => actuator.ModuleNumber == moduleNumber))
		{
			var actuatorSettings = PlanterActuatorSettings.GetSettingsFromActuator(actuator);
			settings.Actuators.Add(actuatorSettings);
		}
		return settings;
	}
	static ConeModuleSettings GetDefaults()
	{
		return new ConeModuleSettings
		{
			Actuators = PlanterActuatorSettings.GetDefaults(),
		};
	}
}
