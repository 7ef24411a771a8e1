/*
 * Uses each actuator module's PCB and BOM revision numbers to decide how many actuations it may
 * run at once, and whether all modules can accept the sensor plugin.
 */
using Microsoft.Extensions.Logging;
using ELBELIA.Sprayer.Device.Actuators;
using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Sprayer.Device;

public static class SprayerFirmwareDeviceValidationExtensions
{
    /// <summary>
    /// Modules below this PCB revision are limited to 2 simultaneous actuations and fail the sensor
    /// check.
    /// </summary>
    public const int AlvoUpdatePcbRevision = 4;
    public const int SensorRequiredBomRevision = 3;
    public const int NewerModuleMaxSimultaneousActuations = 3;
    public const int OlderModuleMaxSimultaneousActuations = 2;
    public const int MaxActuationsOf3MinRequiredBomVersion = 2;

    public static int DetermineMaxSimultaneousActuations(this ISprayerActuatorModule module)
    {
        // Example: PCB 3 gives 2 whatever the BOM is, PCB 4 with BOM 1 gives 2, and PCB 4 with BOM
        // 2 gives 3.
        if (module.ModuleInfo.PCBRevision.Value < AlvoUpdatePcbRevision)
        {
            return OlderModuleMaxSimultaneousActuations;
        }
        if (module.ModuleInfo.BOMRevision.Value < MaxActuationsOf3MinRequiredBomVersion)
        {
            return OlderModuleMaxSimultaneousActuations;
        }
        return NewerModuleMaxSimultaneousActuations;
    }

    public static ValidationResult VerifyActuatorModuleHardwareForSensorAttachment(
        this ISprayerFirmwareDevice sprayerFirmwareDevice,
        ILogger logger)
    {
        // The check stops at the first incompatible module and reports only that one. With no
        // modules, it succeeds.
        foreach (var module in sprayerFirmwareDevice.ActuatorModules)
        {
            // The sensor needs BOM revision 3 or later on PCB revision 4 or later.
            if (module.ModuleInfo.PCBRevision.Value < AlvoUpdatePcbRevision
                || module.ModuleInfo.BOMRevision.Value < SensorRequiredBomRevision)
            {
                logger.LogError(
                    "Module revision {PCBRevision}.{BOMRevision} was detected, which is not compatible with the sensor plugin",
                    module.ModuleInfo.PCBRevision.Value,
                    module.ModuleInfo.BOMRevision.Value);
                return new ValidationResult(Properties.Resources.The_attached_modules_are_not_compatible_with_the_Alvo_Sensor_Plugin);
            }
        }

        // In DataAnnotations ValidationResult.Success is null, and the null-forgiving operator
        // only silences the nullable warning, so callers receive null on success.
        return ValidationResult.Success!;
    }
}
