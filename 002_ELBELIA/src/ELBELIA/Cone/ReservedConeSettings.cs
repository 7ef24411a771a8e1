/*
 * Defines reserved setting-key names and an extension that gives each gate actuator a device-wide
 * number.
 */
using ELBELIA.Devices.HM800.Modules.Actuators;

namespace ELBELIA.Cone
{
  public static class ReservedConeSettings
  {
    public const string SelectableTreatmentIds = nameof(SelectableTreatmentIds);

    public const string SprayMode = nameof(SprayMode);

    public const string SprayTreatmentId = nameof(SprayTreatmentId);

    public const string TreatmentMapPrefix = "TreatmentMap__";

    /// <summary>
    /// Counts eight actuators per module; for example, module 2 with relative actuator 3 gives
    /// (2-1)*8+3 = 11.
    /// </summary>
    public static int GetActuatorNumber(this GateActuator actuator)
    {
      return ((actuator.ModuleNumber - 1) * 8) + actuator.RelativeModuleActuatorNumber;
    }
  }
}
