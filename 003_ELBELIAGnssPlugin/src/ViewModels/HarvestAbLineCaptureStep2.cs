/*
 * Second step of the AB line capture wizard: shows a map view of the parent's projected AB line.
 * OnShow builds the map view model from the parent's projected line, plot dimensions and map size,
 * and subscribes to the parent's ProjectedAbLineChanged event. That event keeps the map's field
 * creator in step with the map view model of the parent's ABLineStep4. Cleanup removes the
 * subscription and cleans up the map view model, so it expects OnShow to have run first.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta.Config;
using ELBELIA.Alta.FieldManagement;
using ELBELIA.Alta.FieldManagement.Core;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.MapWithDrawingTools.ViewModels;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Services;
using ELBELIA.Alta.Settings;
using ELBELIA.Alta.Spatial.Exchange;
using ELBELIA.Alta.Views.Pages;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Support;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Navigation;
using GARRINIX.Units;
using GARRINIX.Validators;
using SELVEREN.Common.Logging;
using Mvvm.Overlay;
using Mvvm.Overlay.Notification;
using Ninject;
using Point = GARRINIX.Geometry.Point2D;

namespace ELBELIA.Gnss.Plugin.ViewModels {
    public class HarvestAbLineCaptureStep2 : ViewModelBase, IHarvestAbLineCaptureStep
    {
        private readonly JS.Common.Logging.ILogger _logger;
        private readonly HarvestAbLineCaptureViewModel _parent;
        private SpatialFieldViewModel _fieldViewDataContext;
        private readonly IGnssPlugin _plugin;
        readonly ELBELIA.Alta.IApplicationServiceProvider _serviceProvider;
        
        public HarvestAbLineCaptureStep2(HarvestAbLineCaptureViewModel parent, IGnssPlugin plugin, JS.Common.Logging.ILogger logger, ELBELIA.Alta.IApplicationServiceProvider serviceProvider)
        {
            _parent = parent;
            _plugin = plugin;
            _logger = logger;
            _serviceProvider = serviceProvider;
            View = new HarvestAbLineCaptureStep2View { DataContext = this };
        }


        /// <summary>
        /// Raises change notification so the view rebinds when the whole map view model is
        /// replaced.
        /// </summary>
        public SpatialFieldViewModel FieldViewDataContext {
            get { return _fieldViewDataContext; }
            set { Set(ref _fieldViewDataContext, value); }
        }

        /// <summary>
        /// Each call builds a fresh map view model and adds one subscription, while Cleanup removes
        /// one.
        /// </summary>
        public void OnShow() {
            FieldViewDataContext = new SpatialFieldViewModel(_plugin, new[] { _parent.ProjectedAbLine }, _parent.PlotDimensions, _parent.MapSize);
            _parent.ProjectedAbLineChanged += ParentOnProjectedAbLineChanged;
        }

        public object View { get; }
        
        public override void Cleanup() {
            _parent.ProjectedAbLineChanged -= ParentOnProjectedAbLineChanged;
            FieldViewDataContext.Cleanup();
        }

        /// <summary>
        /// With no map view model yet, ABLineStep4's whole map view model is adopted; otherwise
        /// only its field creator is copied, so the map instance already bound to the view is kept.
        /// </summary>
        private void ParentOnProjectedAbLineChanged(object sender, FieldABLine fieldABLine) {
            if (FieldViewDataContext == null) {
                FieldViewDataContext = _parent.ABLineStep4.FieldViewModel;
                return;
            }
            FieldViewDataContext.FieldCreator = _parent.ABLineStep4.FieldViewModel.FieldCreator;
        }
    }
}
