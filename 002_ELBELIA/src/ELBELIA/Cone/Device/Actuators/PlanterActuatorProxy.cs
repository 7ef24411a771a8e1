using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Cone.Device.Actuators;

namespace ELBELIA.Cone.Device.Actuators
{
    public class PlanterActuatorProxy : ActuatorCommandsBase<IVCGModule>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlanterActuatorProxy"/> class.
        /// </summary>
        /// <param name="sdoIndex">The SDO index.</param>
        /// <param name="commandKey">The command key.</param>
        /// <param name="module">The module.</param>
        /// <param name="gatewayNodeId">The gateway node id.</param>
        /// <param name="loggerFactory">The logger factory</param>
        public PlanterActuatorProxy(short sdoIndex, int commandKey, IVCGModule module, byte gatewayNodeId, ILoggerFactory loggerFactory) : base(sdoIndex, commandKey, module, gatewayNodeId, loggerFactory)
        {
        }

        public new IComponentContainer PropertyContainer => base.PropertyContainer;

        /// <summary>
        /// Exposes the protected invalidation so callers can force it, together with the Register
        /// and Unregister events it raises.
        /// </summary>
        public Task ForceInvalidateSettings()
        {
            return InvalidateSettings();
        }

        /// <summary>
        /// Unregister is raised before the settings are invalidated and Register after, so
        /// listeners can drop the actuator and add it back around the reload. If the base call
        /// throws, Register is not raised.
        /// </summary>
        protected override async Task InvalidateSettings()
        {
            Unregister?.Invoke(this, EventArgs.Empty);
            await base.InvalidateSettings();
            Register?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Register;
        public event EventHandler Unregister;
        /// <summary>
        /// Only the actuator in relative position 3 on its module treats the open state as an
        /// advanced setting.
        /// </summary>
        protected override bool OpenStateIsAdvanced() => RelativeModuleActuatorNumber == PlanterActuator.AlleyActuatorNumber;

        protected override bool TransitionSettingsIsAdvanced() => true;
    }
}
