/*
 * Wizard step where the user types point A as latitude and longitude. The fields start from the
 * parent's existing A point, else from the GNSS module's current position, else from zero. Next
 * stores the point on the parent, marks A as manual and loads ABLineStep3, passing on the services
 * this step received. Back clears the manual flag and returns to the step this one was created
 * from.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Alta;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
	public partial class ManualAPointStep : ABLineWizardStep
	{
		private readonly ILoggerFactory _loggerFactory;
		private readonly ABLineWizardStep _previous;
		private readonly IApplicationSettingsManager _applicationSettingsManager;
		private readonly IMapStorageAccess _mapStorageAccess;
		private readonly IViewFactory _viewFactory;
		private readonly IViewModelLocator _viewModelLocator;
		[ObservableProperty]
		private double _latitude;
		[ObservableProperty]
		private double _longitude;

		public ManualAPointStep(ABLineWizardStep previous, FieldABLineWizardViewModel parent, IApplicationSettingsManager applicationSettingsManager, IMapStorageAccess mapStorageAccess, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
			: base(parent, loggerFactory)
		{
			_previous = previous;
			_applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
			_mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
			_viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
			_viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

			Header = Resources.Manual_A_Point;
			if (parent.APoint != null)
			{
				// Point2D holds longitude in X and latitude in Y, which matches how Next builds
				// it.
				Latitude = parent.APoint.Y;
				Longitude = parent.APoint.X;
			}
			else if (GnssDevice.GnssModule.Position is { } gnssPosition)
			{
				Latitude = gnssPosition.Latitude;
				Longitude = gnssPosition.Longitude;
			}
		}

		protected override Task Back()
		{
			// Only the flag is cleared here; any APoint stored earlier by Next stays on the
			// parent.
			Parent.IsManualAPoint = false;

			return Parent.LoadStep(_previous);
		}

		protected override bool CanGoBack()
		{
			return true;
		}

		protected override bool CanGoNext()
		{
			// The bounds are inclusive: 90 and -90 pass, but 90.5 blocks Next. Longitude is
			// checked the same way against 180.
			if (Latitude is > 90 or < -90)
			{
				return false;
			}

			if (Longitude is > 180 or < -180)
			{
				return false;
			}

			return true;
		}

		protected override Task<IView> CreateView()
		{
			return Task.FromResult(_viewFactory.CreateView<ManualAPointView>());
		}

		protected override Task Next()
		{
			Parent.IsManualAPoint = true;
			// Longitude goes first because it is the X coordinate of the point.
			Parent.APoint = new Point2D(Longitude, Latitude);

			// Passing this step as the previous one lets the next step's Back return here.
			return Parent.LoadStep(new ABLineStep3(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory));
		}
	}
}
