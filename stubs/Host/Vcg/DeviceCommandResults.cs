// Stands in for the host device framework's ready-made command results (ELBELIA.Devices...DeviceCommandResult.NoOp,
// .Completed): a result that is already complete, for settings and commands that have nothing to send.
using System.Globalization;
using GARRINIX.Devices.Commands;

namespace ELBELIA.Devices.VCG.Commands
{
    public static class DeviceCommandResult
    {
        /// <summary>A result completed at once: nothing was sent.</summary>
        public static IDeviceCommandResult NoOp => Completed(0);

        /// <summary>A result completed at once for the command with this key (nothing needed sending).</summary>
        public static IDeviceCommandResult Completed(int commandKey)
        {
            var result = new GARRINIX.Devices.Commands.DeviceCommandResult(commandKey.ToString("X8", CultureInfo.InvariantCulture));
            result.Complete(true);
            return result;
        }
    }
}
