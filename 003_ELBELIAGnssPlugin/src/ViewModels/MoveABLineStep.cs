/*
 * Moves an existing AB line so that it starts at a newly averaged position while keeping its
 * bearing and length. The step is built from an ABLineStep4, which supplies the bearing and
 * distance and is the screen that Back returns to. The constructor sets the corner flag that
 * matches the parent's A corner. Next writes the new A and B points onto the parent and loads a
 * fresh ABLineStep4 that points back to this step.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm;
using ELBELIA.Alta;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public partial class MoveABLineStep : ABLineStep2
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ABLineStep4 _step4;
    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
        /// <summary>
        /// Toolkit-generated observable properties that raise change notifications for view
        /// binding.
        /// </summary>
        [ObservableProperty] private double _bearingFromA;
        [ObservableProperty] private double _distanceFromA;
        [ObservableProperty] private string _distanceUnits;

        public MoveABLineStep(ABLineStep4 abLineStep4,
            IApplicationSettingsManager applicationSettingsManager,
            IMapStorageAccess mapStorageAccess,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory)
            : base(abLineStep4, abLineStep4.Parent, applicationSettingsManager, mapStorageAccess, viewFactory, viewModelLocator, loggerFactory)
        {
            _step4 = abLineStep4 ?? throw new ArgumentNullException(nameof(abLineStep4));
            _applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
            _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            // Exactly one corner flag is raised, matching the parent's A corner.
            switch (Parent.ACorner)
            {
                case FieldCorner.BottomLeft:
                    IsBottomLeft = true;
                    break;
                case FieldCorner.TopLeft:
                    IsTopLeft = true;
                    break;
                case FieldCorner.TopRight:
                    IsTopRight = true;
                    break;
                case FieldCorner.BottomRight:
                    IsBottomRight = true;
                    break;
                default:
                    // Any corner value outside the four listed ones stops construction.
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override Task<IView> CreateView()
        {
            return Task.FromResult<IView>(_viewFactory.CreateView<Views.MoveABLineStepView>());
        }

        /// <summary>
        /// Runs the base back handling, then returns to the step this one was made from. Dispose
        /// comes last, so this step is released only after the earlier step is loaded.
        /// </summary>
        protected override async Task Back()
        {
            await base.Back();
            await Parent.LoadStep(_step4);
            Dispose();
        }

        protected override bool CanGoBack()
        {
            // Going back is never blocked, even while averaging.
            return true;
        }

        protected override bool CanGoNext()
        {
            // Next is only enabled once a position has been averaged and averaging has
            // stopped, so the new line never starts from an empty point.
            return AveragedPosition != null && !Averaging;
        }

        protected override Task Next()
        {
            // A must be assigned before B, because B is computed from the parent's A point.
            Parent.APoint = AveragedPosition;

            // B is projected from the new A using the earlier step's bearing and distance. For
            // example, a bearing of 90 and a distance of 100 put B at 100 along bearing 90 from
            // the averaged point, so the line is shifted without being rotated or resized.
            Parent.BPoint = GeoMath.GetDestinationCoordinate(Parent.APoint, _step4.Bearing, _step4.Distance);

            // The new ABLineStep4 receives this step as its previous step, along with a true flag.
            return Parent.LoadStep(new ABLineStep4(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, true));
        }
}
