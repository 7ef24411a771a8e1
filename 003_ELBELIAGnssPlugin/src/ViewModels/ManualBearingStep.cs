/*
 * Wizard step where the user enters a bearing from point A, from which point B is computed. The
 * bearing is prefilled with the direction from A to the receiver when the receiver is more than
 * half a metre from A, and otherwise stays at zero. Next takes the line's length from the plot
 * dimensions and the stored map size, places B at that distance along the bearing and loads
 * ABLineStep4. The other stored services are passed on unchanged.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Alta;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
	public partial class ManualBearingStep : ABLineWizardStep
	{
		private readonly ILoggerFactory _loggerFactory;
		private readonly ABLineWizardStep _previous;
		private readonly IApplicationSettingsManager _applicationSettingsManager;
		private readonly IMapStorageAccess _mapStorageAccess;
		private readonly IViewFactory _viewFactory;
		private readonly IViewModelLocator _viewModelLocator;
		[ObservableProperty]
		private double _bearing;

		public ManualBearingStep(ABLineWizardStep previous, FieldABLineWizardViewModel parent, IApplicationSettingsManager applicationSettingsManager, IMapStorageAccess mapStorageAccess, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
			: base(parent, loggerFactory)
		{
			_previous = previous;
			_applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
			_mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
			_viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
			_viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			// Without a current position nothing is prefilled and the bearing starts at 0.
			if (GnssDevice.GnssModule.Position != null)
			{
				// Within half a metre of A the direction to the receiver is not used, and the
				// bearing stays at 0.
				if (GeoMath.GetDistance(GnssDevice.GnssModule.Position, Parent.APoint).Meters > 0.5)
				{
					// The result is reduced modulo 360 and rounded to one decimal through decimal.
					// For example, 123.46 becomes 123.5, and 360.04 becomes 0.04 and then 0.0.
					_bearing = Convert.ToDouble(Math.Round(Convert.ToDecimal(GeoMath.GetBearing(Parent.APoint, GnssDevice.GnssModule.Position) % 360.0), 1));
				}
			}

			Header = Resources.Manual_Bearing_From_A;
		}

		protected override Task Back()
		{
			return Parent.LoadStep(_previous);
		}

		protected override bool CanGoBack()
		{
			return true;
		}

		protected override Task<IView> CreateView()
		{
			return Task.FromResult(_viewFactory.CreateView<ManualBearingStepView>());
		}

		protected override bool CanGoNext()
		{
			return true;
		}

		protected override async Task Next()
		{
			// A and B on the same edge, such as BottomLeft with BottomRight, means the line runs
			// across the rows. Any other pairing, or an unlisted A corner, counts as vertical.
			bool isVertical = Parent.ACorner switch
			{
				FieldCorner.BottomLeft => Parent.BCorner != FieldCorner.BottomRight,
				FieldCorner.BottomRight => Parent.BCorner != FieldCorner.BottomLeft,
				FieldCorner.TopLeft => Parent.BCorner != FieldCorner.TopRight,
				FieldCorner.TopRight => Parent.BCorner != FieldCorner.TopLeft,
				_ => true,
			};
			var mapInfo = await _mapStorageAccess.Storage.GetMapInfo();
			// Vertical: (Length + AlleyLength) × RangesDeep, so length 10, alley 2 and 5 ranges
			// give 60. Horizontal: RowWidth × RowsWide × RowsPerPlot, so 0.75 × 8 × 4 gives 24.
			double distance = isVertical ? (Parent.PlotDimensions.Length + Parent.PlotDimensions.AlleyLength) * mapInfo.MapSize.RangesDeep : Parent.PlotDimensions.RowWidth * mapInfo.MapSize.RowsWide * Parent.PlotDimensions.RowsPerPlot;
			Parent.BPoint = GeoMath.GetDestinationCoordinate(Parent.APoint, Bearing, distance);

			// B comes from A by bearing and distance; the receiver offsets apply as after a captured B (step 4 turns them off for a manual A).
			await Parent.LoadStep(new ABLineStep4(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, applyGnssOffsets: true));
		}
	}
}
