/*
 * Actuator diagnostics view provider for the sprayer that hands all construction to its base class
 * and only fixes its sort order at 0.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Views;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.HM800;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Properties;

namespace ELBELIA.Sprayer
{
  internal class SprayerActuatorDiagnosticsProvider : ActuatorDiagnosticsViewProvider
  {
    public SprayerActuatorDiagnosticsProvider(IViewFactory viewFactory, SprayerDevice sprayer,
      IEnumerable<IActuator> actuators, Alta.IApplicationServiceProvider applicationServices)
      : base(viewFactory, sprayer, actuators, applicationServices)
    {
    }

    public override int SortOrder
    {
      get
      {
        return 0;
      }
    }
  }
}
