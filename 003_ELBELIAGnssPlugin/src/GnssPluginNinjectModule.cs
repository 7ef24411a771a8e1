/*
 * Registers the GNSS plugin's services with Ninject. The geometry manager, field observer,
 * receiver host and distance tripper are singletons, while the app service provider and socket
 * provider are created anew on each resolve.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin.ViewModels;
using SELVEREN.Common;
using SELVEREN.Common.Core.IO;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Ntrip;
using Ninject;
using Ninject.Modules;

namespace ELBELIA.Gnss.Plugin
{
    public class GnssPluginNinjectModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IFieldViewGeometryManager>().To<FieldViewGeometryManager>().InSingletonScope();

            // Built by hand from four kernel lookups. Because the binding is a singleton, the
            // IGnssPlugin chosen at first resolution stays fixed inside this observer, even though
            // that binding itself is evaluated per request.
            Bind<IFieldObserver>().ToMethod((c) =>
            {
                return new FieldObserverManager(c.Kernel.Get<GnssAttachment>(), c.Kernel.Get<IStorageManager>(), c.Kernel.Get<IDeviceLogger>(), c.Kernel.Get<IGnssPlugin>());
            }).InSingletonScope();

            Bind<IAppServiceProvider>().ToMethod(c => new AppServiceProvider(c.Kernel.Get<IApplicationServiceProvider>()));

            Bind<IGnssReceiverHost>().To<GnssReceiverHost>().InSingletonScope();

            Bind<ISocketProvider>().To<SocketProvider>();
            
            Bind<IDistanceTripper>().To<GrainGageDistanceTripper>().InSingletonScope();
        }
    }
}
