/*
 * Entry point that receives the service collection for the H2 generic plugin; as written, Compose
 * registers no services.
 */
using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
using ELBELIA.Devices.Plugin.H2.Generic.Views;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;
using DorneBex.Mvvm;

namespace ELBELIA.Devices.Plugin.H2
{
    public static class H2GenericPluginCompositionRoot
    {
        public static void Compose(IServiceCollection serviceCollection)
        {
        }
    }
}
