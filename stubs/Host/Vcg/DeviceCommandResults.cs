// Stands in for the host device framework's ready-made command results (ELBELIA.Devices...DeviceCommandResult.NoOp):
// a result that is already complete, for settings and commands that have nothing to send.
using GARRINIX.Devices.Commands;

namespace ELBELIA.Devices.VCG.Commands
{
    public static class DeviceCommandResult
    {
        /// <summary>A result completed at once: nothing was sent.</summary>
        public static IDeviceCommandResult NoOp
        {
            get
            {
                var result = new GARRINIX.Devices.Commands.DeviceCommandResult(nameof(NoOp));
                result.Complete(true);
                return result;
            }
        }
    }
}
