using DorneBex.Mvvm;
using ELBELIA.Sprayer;
using ELBELIA.Sprayer.ViewModels;
using ELBELIA.Sprayer.Views;

namespace DorneBex.CodeGen
{
	/// <summary>
	/// Registers the sprayer's screens and diagnostics views with the host's view factory.
	/// </summary>
	public sealed class HMSprayerViewRegisterer : IViewRegisterer
	{
        public void RegisterViews(IViewFactory factory)
		{
            // Each call pairs a view model type with its view type, and the lambda builds a new
            // view instance every time it runs.
            factory.Register<SprayerSetupViewModel, SprayerSetupView>(() => new SprayerSetupView());
            factory.Register<SprayModeSetupViewModel, SprayModeSetupView>(() => new SprayModeSetupView());
            factory.Register<SpotSprayViewModel, SpotSprayView>(() => new SpotSprayView());
            factory.Register<SprayerSpatialSettings, SprayerSpatialSettingsView>(() => new SprayerSpatialSettingsView());
            factory.Register<TreatmentLegendViewModel, TreatmentLegendView>(() => new TreatmentLegendView());
            factory.Register<ActuatorControlsViewModel, ActuatorControlsView>(() => new ActuatorControlsView());
            factory.Register<SprayerSensorsViewModel, SprayerSensorsView>(() => new SprayerSensorsView());
        }
	}
}
