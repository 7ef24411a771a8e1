using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Ublox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SELVEREN.Common;

namespace GARRINIX
{
    /// <summary>
    /// Registers the library's services in an application's container: the receiver host, which
    /// every GNSS consumer shares, and the receiver kinds it detects and connects, created fresh for
    /// each detection. The application registers the <see cref="SELVEREN.Common.Core.IO.ISocketProvider" />
    /// the Hemisphere receiver's NTRIP client uses, and an <see cref="ILoggerFactory" />.
    /// </summary>
    public static class GarriNixCompositionRoot
    {
        public static IServiceCollection Compose(IServiceCollection services)
        {
            services.AddSingleton<IGnssReceiverHost>(sp => new GnssReceiverHost(
                new ServiceProviderAdapter(sp), CreateLogger<GnssReceiverHost>(sp)));

            services.AddTransient(sp => new NmeaGnssReceiver(CreateLogger<NmeaGnssReceiver>(sp)));
            services.AddTransient(sp => new SynchronizedNmeaReceiver(CreateLogger<SynchronizedNmeaReceiver>(sp)));
            services.AddTransient(sp => new HemisphereReceiver(CreateLogger<HemisphereReceiver>(sp),
                sp.GetRequiredService<SELVEREN.Common.Core.IO.ISocketProvider>()));
            services.AddTransient(sp => new UbloxReceiver(CreateLogger<UbloxReceiver>(sp)));

            return services;
        }

        private static ILogger CreateLogger<T>(IServiceProvider serviceProvider) =>
            serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<T>();

        /// <summary>
        /// The receiver host asks for receivers by type; the container answers.
        /// </summary>
        private sealed class ServiceProviderAdapter : IAppServiceProvider
        {
            private readonly IServiceProvider _serviceProvider;

            public ServiceProviderAdapter(IServiceProvider serviceProvider)
            {
                _serviceProvider = serviceProvider;
            }

            public object Get(Type type) => _serviceProvider.GetRequiredService(type);
        }
    }
}
