/*
 * Specializes the actuator diagnostics view provider for a cone device. It passes the view
 * factory, cone device, actuators and application services straight to the base class and fixes
 * the sort order at 0.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Views;
using ELBELIA.Alta;
using ELBELIA.Cone.Device;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.HM800;

namespace ELBELIA.Cone
{
  internal class ConeActuatorDiagnosticsProvider : ActuatorDiagnosticsViewProvider
  {
    public ConeActuatorDiagnosticsProvider(IViewFactory viewFactory, ConeDevice cone, IEnumerable<IActuator> actuators, IApplicationServiceProvider applicationServices) : base(viewFactory, cone, actuators, applicationServices)
    {
    }

    public override int SortOrder => 0;
  }
}
