/*
 * Defines the plugin-level GNSS contract: a device that also provides stacked plot info. It links
 * its field observer, GNSS module, manager, configuration, quad field view buttons and service
 * provider, and exposes an asynchronous emulator accessor with the same signature as
 * IGnssModule's.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.ViewModels.SpatialField;
using GARRINIX.Devices;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Abstraction for the mobiled75_gps plugin.
    /// </summary>
    public interface IGnssPlugin : IDevice, IStackedPlotInfoProvider
    {
        int CommunicationDelay { get; set; }

        PluginConfiguration Configuration { get; }

        Task<NmeaEmulator> GetEmulator();

        IFieldObserver FieldObserver { get; }

        IGnssModule GnssModule { get; }

        string ImagePath { get; }

        GnssPluginManager Manager { get; }

        IList<QuadFieldViewButtonViewModel> QuadFieldViewButtons { get; }

        IServiceProvider Services { get; }

        int TotalObservers { get; }
    }
}
