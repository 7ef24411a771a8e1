/*
 * Registers the plugin's services with a Microsoft dependency-injection container so the host can
 * resolve them later. Singleton registrations share one instance for the container's lifetime,
 * while transient ones, mostly view models, give a new object on each resolution. The same
 * collection is then passed to GnssAttachmentComposition for its own registrations.
 */
using ELBELIA.Gnss.Plugin.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ELBELIA.Gnss.Plugin.Views;

namespace ELBELIA.Gnss.Plugin;

public static class DorlaRiaPluginCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection.AddTransient<DrivenTrack>();

        serviceCollection.AddSingleton<IFieldObserver, FieldObserverManager>();
        
        serviceCollection.AddSingleton<GnssAttachment>();
        // Forwards the interface to the concrete singleton above, so resolving either type yields
        // one shared attachment instance rather than two separate ones.
        serviceCollection.AddSingleton<IGnssAttachment>(s => s.GetRequiredService<GnssAttachment>());
        serviceCollection.AddSingleton<GnssAttachmentQuadScreenProvider>();
        
        serviceCollection.AddSingleton<IDistanceTripper, GrainGageDistanceTripper>();

        serviceCollection.AddTransient<FieldABLineWizardViewModel>();
        
        serviceCollection.AddSingleton<IFieldViewGeometryManager, FieldViewGeometryManager>();
        
        // View models are transient, so each screen or wizard step that resolves one starts with
        // its own fresh state.
        serviceCollection.AddTransient<GNSSPortDetectionViewModel>();
        serviceCollection.AddTransient<HarvestAbLineCaptureSetupFailureViewModel>();
        serviceCollection.AddTransient<HarvestAbLineCaptureSetupStep1ViewModel>();
        serviceCollection.AddTransient<HarvestAbLineCaptureSetupStep2ViewModel>();
        serviceCollection.AddTransient<HarvestAbLineCaptureSetupStep3ViewModel>();
        serviceCollection.AddTransient<HarvestAbLineCaptureSetupViewModel>();
        serviceCollection.AddTransient<HarvestAPointCaptureViewModel>();
        serviceCollection.AddTransient<NmeaConsoleViewModel>();
        serviceCollection.AddTransient<NtripInfoViewModel>();
        serviceCollection.AddTransient<NtripSetupViewModel>();
        serviceCollection.AddTransient<QuadFieldHostViewModel>();
        serviceCollection.AddTransient<QuadFieldViewModel>();
        serviceCollection.AddTransient<SkyPlotViewModel>();
        serviceCollection.AddTransient<SpatialFieldViewModel>();
        serviceCollection.AddTransient<GnssEmulatorControlViewModel>();
        GnssAttachmentComposition.Compose(serviceCollection);
    }
}
