/*
 * Maps each view model type of the GNSS plugin to the view that displays it, by registering the
 * type pair and a construction lambda with the factory passed to RegisterViews. The class holds no
 * state; all its work is 29 Register calls made in fixed order inside one method, so the caller of
 * RegisterViews decides when the mappings exist. Pairing comes only from the type arguments, so a
 * view model and its view need not share a name stem or even a namespace.
 */
using DorneBex.Mvvm;

namespace DorneBex.CodeGen
{
    /// <summary>
    /// Auto-generated type, re-generated each time the application builds.
    /// </summary>
    public sealed class DorlaRiaPluginViewRegisterer : IViewRegisterer
    {
        /// <summary>
        /// Keeps no reference to the factory, so each call repeats every Register call on whichever
        /// factory is passed; what a repeated registration does is up to that factory. Each view
        /// model type appears in exactly one call here, so a single run never registers the same
        /// view model twice.
        /// </summary>
        public void RegisterViews(IViewFactory factory)
        {
            // Every entry has the same shape: the first type argument is the view model, the
            // second the view, and the lambda builds a new view each time it runs, so no view
            // object is created during registration itself. The global:: prefix makes each name
            // resolve from the root namespace, so types nested under DorneBex.CodeGen cannot
            // shadow them.
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ABLineImportStep1, global::ELBELIA.Gnss.Plugin.Views.ABLineImportStep1View>(()=>new global::ELBELIA.Gnss.Plugin.Views.ABLineImportStep1View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ABLineStep0, global::ELBELIA.Gnss.Plugin.Views.ABLineStep0View>(()=>new global::ELBELIA.Gnss.Plugin.Views.ABLineStep0View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ABLineStep1, global::ELBELIA.Gnss.Plugin.Views.ABLineStep1View>(()=>new global::ELBELIA.Gnss.Plugin.Views.ABLineStep1View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ABLineStep2, global::ELBELIA.Gnss.Plugin.Views.ABLineStep2View>(()=>new global::ELBELIA.Gnss.Plugin.Views.ABLineStep2View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ABLineStep3, global::ELBELIA.Gnss.Plugin.Views.ABLineStep3View>(()=>new global::ELBELIA.Gnss.Plugin.Views.ABLineStep3View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ABLineStep4, global::ELBELIA.Gnss.Plugin.Views.ABLineStep4View>(()=>new global::ELBELIA.Gnss.Plugin.Views.ABLineStep4View());
            // The wizard's view model is shown by a lightbox type rather than a class with a View
            // suffix; the mapping depends only on the type arguments.
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.FieldABLineWizardViewModel, global::ELBELIA.Gnss.Plugin.Views.FieldABLineWizardLightbox>(()=>new global::ELBELIA.Gnss.Plugin.Views.FieldABLineWizardLightbox());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.FieldLayoutSelectionViewModel, global::ELBELIA.Gnss.Plugin.Views.FieldLayoutSelectionView>(()=>new global::ELBELIA.Gnss.Plugin.Views.FieldLayoutSelectionView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.FieldLayoutStep1, global::ELBELIA.Gnss.Plugin.Views.FieldLayoutStep1View>(()=>new global::ELBELIA.Gnss.Plugin.Views.FieldLayoutStep1View());
            // Unlike every other entry, this view model type lives in the Views namespace, and its
            // view is a floating window rather than a View-suffixed class.
            factory.Register<global::ELBELIA.Gnss.Plugin.Views.GnssEmulatorControlViewModel, global::ELBELIA.Gnss.Plugin.Views.FloatingGnssEmulatorControlWindow>(()=>new global::ELBELIA.Gnss.Plugin.Views.FloatingGnssEmulatorControlWindow());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.GNSSPortDetectionViewModel, global::ELBELIA.Gnss.Plugin.Views.GNSSPortDetectionView>(()=>new global::ELBELIA.Gnss.Plugin.Views.GNSSPortDetectionView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.HarvestAbLineCaptureSetupFailureViewModel, global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupFailureView>(()=>new global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupFailureView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.HarvestAbLineCaptureSetupStep1ViewModel, global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupStep1View>(()=>new global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupStep1View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.HarvestAbLineCaptureSetupStep2ViewModel, global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupStep2View>(()=>new global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupStep2View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.HarvestAbLineCaptureSetupStep3ViewModel, global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupStep3View>(()=>new global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupStep3View());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.HarvestAbLineCaptureSetupViewModel, global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupView>(()=>new global::ELBELIA.Gnss.Plugin.Views.HarvestAbLineCaptureSetupView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.HarvestAPointCaptureViewModel, global::ELBELIA.Gnss.Plugin.Views.HarvestAPointCaptureView>(()=>new global::ELBELIA.Gnss.Plugin.Views.HarvestAPointCaptureView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ManualAPointStep, global::ELBELIA.Gnss.Plugin.Views.ManualAPointView>(()=>new global::ELBELIA.Gnss.Plugin.Views.ManualAPointView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ManualBearingStep, global::ELBELIA.Gnss.Plugin.Views.ManualBearingStepView>(()=>new global::ELBELIA.Gnss.Plugin.Views.ManualBearingStepView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.MoveABLineStep, global::ELBELIA.Gnss.Plugin.Views.MoveABLineStepView>(()=>new global::ELBELIA.Gnss.Plugin.Views.MoveABLineStepView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.NmeaConsoleViewModel, global::ELBELIA.Gnss.Plugin.Views.NmeaConsoleView>(()=>new global::ELBELIA.Gnss.Plugin.Views.NmeaConsoleView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.NtripInfoViewModel, global::ELBELIA.Gnss.Plugin.Views.NtripInfoView>(()=>new global::ELBELIA.Gnss.Plugin.Views.NtripInfoView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.NtripSetupViewModel, global::ELBELIA.Gnss.Plugin.Views.NtripSetupView>(()=>new global::ELBELIA.Gnss.Plugin.Views.NtripSetupView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.ProjectABLine, global::ELBELIA.Gnss.Plugin.Views.ProjectABLineStepView>(()=>new global::ELBELIA.Gnss.Plugin.Views.ProjectABLineStepView());
            // The view model and view names differ here, spatial versus projected, so matching by
            // name stem will not find this pair; only this line links them.
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.SpatialFieldViewModel, global::ELBELIA.Gnss.Plugin.Views.ProjectedFieldView>(()=>new global::ELBELIA.Gnss.Plugin.Views.ProjectedFieldView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.QuadFieldHostViewModel, global::ELBELIA.Gnss.Plugin.Views.QuadFieldHostView>(()=>new global::ELBELIA.Gnss.Plugin.Views.QuadFieldHostView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.QuadFieldViewModel, global::ELBELIA.Gnss.Plugin.Views.QuadFieldView>(()=>new global::ELBELIA.Gnss.Plugin.Views.QuadFieldView());
            // SatelliteData, which has no ViewModel suffix, is registered as a view model in its
            // own right and paired with the signal strength view.
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.SatelliteData, global::ELBELIA.Gnss.Plugin.Views.SateliteSignalStrengthView>(()=>new global::ELBELIA.Gnss.Plugin.Views.SateliteSignalStrengthView());
            factory.Register<global::ELBELIA.Gnss.Plugin.ViewModels.SkyPlotViewModel, global::ELBELIA.Gnss.Plugin.Views.SkyPlotView>(()=>new global::ELBELIA.Gnss.Plugin.Views.SkyPlotView());
        }
    }
}
