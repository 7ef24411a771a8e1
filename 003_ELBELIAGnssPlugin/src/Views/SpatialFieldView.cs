/*
 * Draws a field of plots and a set of screen geometries onto a template canvas whose layout is
 * flipped vertically, so y grows upward and text or icons are flipped back one by one. Dependency
 * properties feed a SpatialFieldCalculator that holds pan, zoom and viewport size and turns map
 * points into canvas points. Changes to pan, zoom, the field or the transaction flag go through
 * InvalidateAllGeometry, which on the dispatcher resizes region rectangles, tiles plot lines and
 * moves each tracked shape, then redraws the highlight, scale bar and plot labels. Mouse drags and
 * touch gestures pan the calculator directly, and pinch or double-click zooms about _zoomPoint.
 * _onScreenGeometry maps each geometry to its element and is locked by most code that reads or
 * changes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Wpf;

namespace ELBELIA.Gnss.Plugin.Views
{
	using System.Diagnostics.CodeAnalysis;
	using Path = System.Windows.Shapes.Path;

	public partial class SpatialFieldView : Control
	{
		private const double DirectionMarkerDistance = 75;
		public static readonly DependencyProperty GeometryTransactionInProgressProperty;
		public static readonly DependencyProperty XPanProperty;
		public static readonly DependencyProperty YPanProperty;
		public static readonly DependencyProperty TrackedGeometryProperty;
		public static readonly DependencyProperty ZoomProperty;
		public static readonly DependencyProperty FieldCreatorProperty;
		public static readonly DependencyProperty GeometriesProperty;
		public static readonly DependencyProperty FieldFillProperty;
		public static readonly DependencyProperty FieldStrokeProperty;
		public static readonly DependencyProperty FieldStrokeThicknessProperty;
		public static readonly DependencyProperty SpatialProviderProperty;
		public static readonly DependencyProperty NavigationPlotsProperty;
		/// <summary>
		/// Pool of plot labels: active ones are shown this pass, inactive ones are hidden and
		/// reused by ShowLabel, so the label canvas never gets more TextBlocks than the largest
		/// number shown at once.
		/// </summary>
		private readonly Stack<TextBlock> _activeLabels = new Stack<TextBlock>();
		private readonly Stack<TextBlock> _inactiveLabels = new Stack<TextBlock>();
		/// <summary>
		/// Each geometry maps to the one element drawn for it; the element is replaced in place
		/// when the geometry has to be rebuilt.
		/// </summary>
		private readonly Dictionary<IScreenGeometry, FrameworkElement> _onScreenGeometry = new Dictionary<IScreenGeometry, FrameworkElement>();
		/// <summary>
		/// Time since the last Y pan animation; AnimatePanY uses it to cap the duration and to
		/// choose whether a new animation starts from the current pan.
		/// </summary>
		private readonly Stopwatch _timer = Stopwatch.StartNew();
		private CompassRose _compassRose;
		private RotateTransform _compassRotation;
		/// <summary>
		/// Last pointer position of a mouse drag, or null when no drag is under way; each move pans
		/// by the distance from it.
		/// </summary>
		private Point? _downPoint;
		private List<Rectangle> _fieldRectangles;
		private ScreenGeometry<Polygon2D> _highlightGeometry;
		private TextBlock _highlightLabel;
		private Canvas _labelsGrid;
		/// <summary>
		/// Last triangle rotation in degrees, kept so a marker whose fix has speed but no heading
		/// keeps its direction; cleared when the spatial area is rebuilt.
		/// </summary>
		private double? _lastAngle;
		private int _lastPanDuration;
		/// <summary>
		/// Map position used by the last accepted pan, against which PanToPoint measures how far
		/// the tracked point has moved.
		/// </summary>
		private Point2D _lastTrackedGeometryPointPan;
		/// <summary>
		/// X holds the pan a Y animation started from and Y its target, so a repeat request for
		/// nearly the same target is dropped.
		/// </summary>
		private Point _lastYPan;
		private Grid _mainGrid;
		private List<Rectangle> _plotLinesRectangles;
		/// <summary>
		/// Set once a tracked geometry has triggered ResetZoom; WhenSizeChanges clears it so the
		/// next tracked value zooms again.
		/// </summary>
		private bool _resetZoom;
		private Rectangle _scaleBar;
		private StackPanel _scaleBarPanel;
		private TextBlock _scaleBarText;
		private Canvas _spatialCanvas;
		/// <summary>
		/// True while a finger or mouse button is down (and briefly during ResetZoom); it blocks
		/// tracked panning and hides plot labels.
		/// </summary>
		private bool _touchDown;
		private DoubleAnimation _zoomAnimation;
		/// <summary>
		/// Screen point that zoom is centred on, set by pinch or double-click and cleared when a
		/// zoom animation ends.
		/// </summary>
		private Point? _zoomPoint;

		/// <summary>
		/// TrackedGeometry uses its own callback; every other property goes through
		/// WhenDependencyPropertyChanges, which tells them apart by the property that changed.
		/// </summary>
		static SpatialFieldView()
		{
			GeometryTransactionInProgressProperty = DependencyProperty.Register("GeometryTransactionInProgress", typeof(bool), typeof(SpatialFieldView), new PropertyMetadata(false, WhenDependencyPropertyChanges));
			XPanProperty = DependencyProperty.Register("XPan", typeof(double), typeof(SpatialFieldView), new PropertyMetadata(0.0, WhenDependencyPropertyChanges));
			YPanProperty = DependencyProperty.Register("YPan", typeof(double), typeof(SpatialFieldView), new PropertyMetadata(0.0, WhenDependencyPropertyChanges));
			TrackedGeometryProperty = DependencyProperty.Register("TrackedGeometry", typeof(IEnumerable<IScreenGeometry>), typeof(SpatialFieldView), new PropertyMetadata(null, OnDependencyPropertyChanged));
			ZoomProperty = DependencyProperty.Register("Zoom", typeof(double), typeof(SpatialFieldView), new PropertyMetadata(1.0, WhenDependencyPropertyChanges));
			FieldCreatorProperty = DependencyProperty.Register("FieldCreator", typeof(FieldCreator), typeof(SpatialFieldView), new PropertyMetadata(null, WhenDependencyPropertyChanges));
			GeometriesProperty = DependencyProperty.Register("Geometries", typeof(IEnumerable<IScreenGeometry>), typeof(SpatialFieldView), new PropertyMetadata(null, WhenDependencyPropertyChanges));
			FieldFillProperty = DependencyProperty.Register("FieldFill", typeof(Brush), typeof(SpatialFieldView), new PropertyMetadata(MaterialBrush.LightGreenYellow, WhenDependencyPropertyChanges));
			FieldStrokeProperty = DependencyProperty.Register("FieldStroke", typeof(Brush), typeof(SpatialFieldView), new PropertyMetadata(Brushes.ForestGreen, WhenDependencyPropertyChanges));
			FieldStrokeThicknessProperty = DependencyProperty.Register("FieldStrokeThickness", typeof(double), typeof(SpatialFieldView), new PropertyMetadata(1.0, WhenDependencyPropertyChanges));
			SpatialProviderProperty = DependencyProperty.Register("SpatialProvider", typeof(ISpatialProvider), typeof(SpatialFieldView), new PropertyMetadata(null, WhenDependencyPropertyChanges));
			NavigationPlotsProperty = DependencyProperty.Register("NavigationPlots", typeof(PlotPosition[]), typeof(SpatialFieldView), new PropertyMetadata(null, WhenDependencyPropertyChanges));
			// Points the default style key at this type so its style, which must supply
			// PART_Canvas, is found by type.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SpatialFieldView), new FrameworkPropertyMetadata(typeof(SpatialFieldView)));
		}

		public SpatialFieldView()
		{
			SpatialFieldCalculator = new SpatialFieldCalculator();
			SizeChanged += WhenSizeChanges;
			// Flips the whole control so canvas y increases upward, as map coordinates do;
			// children holding text use ScaleTransform(1, -1) to read upright again.
			LayoutTransform = new ScaleTransform(1, -1);
			Background = Brushes.Transparent;
			IsManipulationEnabled = true;
			// The display is flipped back around its centre to cancel the control's flip;
			// OnApplyTemplate adds it to PART_Grid.
			SpeedDisplay = new Controls.AccuracySpeedDisplayControl
			{
				LayoutTransform = new ScaleTransform(1, -1, 0.5, 0.5), 
				VerticalAlignment = VerticalAlignment.Bottom,
				Margin = new Thickness(0, 0, 0, 0),
			};
		}

		public FieldCreator FieldCreator
		{
			get => (FieldCreator)GetValue(FieldCreatorProperty);
			set => SetValue(FieldCreatorProperty, value);
		}

		public Brush FieldFill
		{
			get => (Brush)GetValue(FieldFillProperty);
			set => SetValue(FieldFillProperty, value);
		}

		public Brush FieldStroke
		{
			get => (Brush)GetValue(FieldStrokeProperty);
			set => SetValue(FieldStrokeProperty, value);
		}

		public double FieldStrokeThickness
		{
			get => (double)GetValue(FieldStrokeThicknessProperty);
			set => SetValue(FieldStrokeThicknessProperty, value);
		}

		public IEnumerable<IScreenGeometry> Geometries
		{
			get => (IEnumerable<IScreenGeometry>)GetValue(GeometriesProperty);
			set => SetValue(GeometriesProperty, value);
		}

		public bool GeometryTransactionInProgress
		{
			get => (bool)GetValue(GeometryTransactionInProgressProperty);
			set => SetValue(GeometryTransactionInProgressProperty, value);
		}

		/// <summary>
		/// Setting through this property also triggers the change callback, which calls
		/// UpdatePlotHighlight again when the array differs; both calls only queue dispatcher work.
		/// </summary>
		public PlotPosition[] NavigationPlots
		{
			get => (PlotPosition[])GetValue(NavigationPlotsProperty);
			set
			{
				SetValue(NavigationPlotsProperty, value);
				UpdatePlotHighlight(value);
			}
		}

		public SpatialFieldCalculator SpatialFieldCalculator { get; }

		public ISpatialProvider SpatialProvider
		{
			get => (ISpatialProvider)GetValue(SpatialProviderProperty);
			set => SetValue(SpatialProviderProperty, value);
		}

		public Controls.AccuracySpeedDisplayControl SpeedDisplay { get; }

		public IEnumerable<IScreenGeometry> TrackedGeometry
		{
			get => (IEnumerable<IScreenGeometry>)GetValue(TrackedGeometryProperty);
			set => SetValue(TrackedGeometryProperty, value);
		}

		public double XPan 
		{
			get => (double)GetValue(XPanProperty);
			set => SetValue(XPanProperty, value);
		}

		public double YPan
		{
			get => (double)GetValue(YPanProperty);
			set => SetValue(YPanProperty, value);
		}

		public double Zoom
		{
			get => (double)GetValue(ZoomProperty);
			set => SetValue(ZoomProperty, value);
		}

		/// <summary>
		/// Uses the geometry stored in the element's Tag when one is there; untagged elements are
		/// classed by their WPF type, with anything unknown treated as a point.
		/// </summary>
		private static GeometryType GetGeometryType(FrameworkElement screenGeometry)
		{
			var value = screenGeometry.Tag as IScreenGeometry;
			if (value != null)
			{
				return value.GeometryType;
			}

			switch (screenGeometry)
			{
				case Polygon _:
					return GeometryType.Polygon2D;
				case Polyline _:
				case Line _:
					return GeometryType.Line2D;
				case Ellipse _:
				case UserControl _:
				case TextBlock _:
					return GeometryType.Point2D;
				default:
					return GeometryType.Point2D;
			}
		}

		/// <summary>
		/// Builds the closed outline of one plot (range, row are 1-based) by walking from the map's
		/// bottom-left corner along the AB line bearings: first up the ranges, then across the
		/// rows, then round the four corners back to the start.
		/// </summary>
		private static Polyline2D GetPlotPolyline(Point2D mapBottomLeft, FieldABLine abLine, PlotDimension plotDimension, int range, int row, int rowsPerPlot, double rowSpacing)
		{
			// The plot width times the number of rows to the left, e.g. width 1.5 and row 3 gives
			// 3.0.
			var width = plotDimension.Width * (row - 1);
			// Each earlier range adds a plot length plus an alley, and half an alley is added
			// before the first plot; e.g. length 10, alley 2, range 3 gives 24 + 1 = 25.
			var length = (plotDimension.Length + plotDimension.AlleyLength) * (range - 1);
			length += plotDimension.AlleyLength / 2;

			var x = mapBottomLeft.X;
			var y = mapBottomLeft.Y;
			if (length > 0)
			{
				var point2D = GeoMath.GetDestinationCoordinate(new Point2D(x, y), abLine.BottomToTopBearing, length);
				x = point2D.X;
				y = point2D.Y;
				// For the first row, a latitude that drifted by a tiny rounding error after the
				// walk is snapped back to the corner's Y so plots in that row share one base line.
				if (row == 1 && Math.Abs(y - mapBottomLeft.Y) < 0.0000000001)
				{
					y = mapBottomLeft.Y;
				}
			}

			if (width > 0)
			{
				var point2D1 = GeoMath.GetDestinationCoordinate(new Point2D(x, y), abLine.LeftToRightBearing, width);
				x = point2D1.X;
				y = point2D1.Y;
			}

			var points = new List<Point2D>();

			// With several rows per plot the plot is drawn narrower by one row spacing, leaving a
			// gap beside the plot.
			var rowOffset = rowsPerPlot > 1 ? -rowSpacing : 0;
			var bottomLeftPoint = new Point2D(x, y);
			points.Add(bottomLeftPoint);

			var bottomRightPoint = GeoMath.GetDestinationCoordinate(bottomLeftPoint, abLine.LeftToRightBearing, plotDimension.Width + rowOffset);
			points.Add(bottomRightPoint);

			var topRightPoint = GeoMath.GetDestinationCoordinate(bottomRightPoint, abLine.BottomToTopBearing, plotDimension.Length);
			points.Add(topRightPoint);

			// Taken from the bottom-left corner, not the top-right, so both sides run the full
			// plot length along the same bearing.
			var topLeftPoint = GeoMath.GetDestinationCoordinate(bottomLeftPoint, abLine.BottomToTopBearing, plotDimension.Length);
			points.Add(topLeftPoint);

			// Repeats the first corner so the outline closes on itself.
			points.Add(bottomLeftPoint);

			return new Polyline2D(points);
		}

		private void InvalidateLabels()
		{
			// Runs UpdateLabels on the dispatcher without waiting; failures are handled by
			// SafeFireAndForget rather than thrown here.
			Dispatcher.SafeInvokeAsync(UpdateLabels).SafeFireAndForget();
		}

		/// <summary>
		/// Only reacts to TrackedGeometry; a single geometry assigned directly is wrapped in a
		/// one-item array so the handler always receives a sequence.
		/// </summary>
		private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var view = (SpatialFieldView)d;
			if (!e.Property.Equals(TrackedGeometryProperty))
			{
				return;
			}

			var newValue = e.NewValue;
			if (e.NewValue is IScreenGeometry geometry)
			{
				newValue = new[] { geometry };
			}

			view.OnTrackedGeometryChanged(e.OldValue as IEnumerable<IScreenGeometry>, newValue as IEnumerable<IScreenGeometry>);
		}

		/// <summary>
		/// Measures the label with no limit and sets a negative margin so the anchor point sits at
		/// the side named by the geometry's LabelAlignment.
		/// </summary>
		private static void UpdateAlignment(IScreenGeometry geometry, FrameworkElement textBlock)
		{
			textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

			var size = textBlock.DesiredSize;

			// Uses the larger of the laid-out width and the measured width plus 2; height takes
			// the larger of measured and actual.
			if (size.Width < textBlock.ActualWidth)
			{
				size = new Size(textBlock.ActualWidth, size.Height);
			}
			else
			{
				size = new Size(size.Width + 2, size.Height);
			}

			if (size.Height < textBlock.ActualHeight)
			{
				size = new Size(size.Width, textBlock.ActualHeight);
			}

			// E.g. a 60 by 20 label aligned Left gets margin (-60, -10), putting its right edge on
			// the point and centring it vertically; an alignment not listed throws.
			textBlock.Margin = geometry.LabelAlignment switch
			{
				Alignment.Left => new Thickness(-size.Width, -size.Height / 2, 0, 0),
				Alignment.Right => new Thickness(0, -size.Height / 2, 0, 0),
				Alignment.Center => new Thickness(-size.Width / 2, 0, 0, 0),
				Alignment.Bottom => new Thickness(-size.Width / 2, -size.Height, 0, 0),
				Alignment.Top => new Thickness(-size.Width / 2, size.Height, 0, 0),
				Alignment.BottomLeft => new Thickness(-size.Width, -size.Height, 0, 0),
				Alignment.BottomRight => new Thickness(0, -size.Height, 0, 0),
				Alignment.TopLeft => new Thickness(-size.Width, 0, 0, 0),
				Alignment.TopRight => new Thickness(0, 0, 0, 0),
				_ => throw new ArgumentOutOfRangeException()
			};
		}

		/// <summary>
		/// Routes each property change to its own refresh; pan, zoom and transaction changes end in
		/// InvalidateAllGeometry.
		/// </summary>
		private static void WhenDependencyPropertyChanges(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var view = (SpatialFieldView)d;
			if (e.Property.Equals(FieldCreatorProperty))
			{
				// A new field rescales so the whole field fits the viewport.
				view.UpdateSpatialArea(true);
				return;
			}

			if (e.Property.Equals(GeometriesProperty))
			{
				// Holds the map lock across unsubscribing and rebuilding so collection events and
				// redraws cannot see a half-swapped set.
				lock (view._onScreenGeometry)
				{
					if (e.OldValue is INotifyCollectionChanged oldCollection)
					{
						oldCollection.CollectionChanged -= view.WhenGeometryCollectionChanges;
					}

					if (e.NewValue != null)
					{
						var newCollection = e.NewValue as INotifyCollectionChanged;
						// Removes the old set's shapes and adds the new set's before listening to
						// the new collection, so later changes apply to an already drawn set.
						view.UpdateGeometries((IEnumerable<IScreenGeometry>)e.NewValue, (IEnumerable<IScreenGeometry>)e.OldValue);
						if (newCollection != null)
						{
							newCollection.CollectionChanged += view.WhenGeometryCollectionChanges;
						}
					}
				}
			}
			else if (e.Property.Equals(FieldFillProperty) ||
			         e.Property.Equals(FieldStrokeProperty) ||
			         e.Property.Equals(FieldStrokeThicknessProperty))
			{
				view.UpdateFieldRectangles();
			}
			else if (e.Property.Equals(ZoomProperty))
			{
				if (e.NewValue != null)
				{
					view.UpdateZoom((double)e.NewValue);
				}
			}
			else if (e.Property.Equals(XPanProperty))
			{
				if (e.NewValue != null && e.NewValue != e.OldValue)
				{
					// Pan animations run through this property, so each animated frame pushes its
					// value into the calculator and redraws.
					view.SpatialFieldCalculator.XPan = (double)e.NewValue;
					view.InvalidateAllGeometry();
				}
			}
			else if (e.Property.Equals(YPanProperty))
			{
				if (e.NewValue != null && e.NewValue != e.OldValue)
				{
					view.SpatialFieldCalculator.YPan = (double)e.NewValue;
					view.InvalidateAllGeometry();
				}
			}
			else if (e.Property.Equals(NavigationPlotsProperty))
			{
				if (e.NewValue != e.OldValue)
				{
					view.UpdatePlotHighlight((PlotPosition[])e.NewValue);
				}
			}
			else if (e.Property.Equals(GeometryTransactionInProgressProperty))
			{
				// Only the end of a transaction (flag turning false) redraws; while it is true,
				// geometry changes and full redraws are skipped.
				if (e.NewValue != null && e.NewValue != e.OldValue && !(bool)e.NewValue)
				{
					view.InvalidateAllGeometry();
				}
			}
			else if (e.Property.Equals(SpatialProviderProperty))
			{
				// Moves the map-invalidated subscription from the old provider to the new one so
				// label refreshes follow only the current provider, then refreshes labels for the
				// new provider's text.
				if (e.OldValue != null)
				{
					var oldProvider = (ISpatialProvider)e.OldValue;
					oldProvider.MapInvalidated -= view.InvalidateLabels;
				}

				if (e.NewValue != null)
				{
					var newProvider = (ISpatialProvider)e.NewValue;
					newProvider.MapInvalidated += view.InvalidateLabels;
				}

				view.InvalidateLabels();
			}
		}

		/// <summary>
		/// Builds the overlay parts and the lists that the drawing code needs;
		/// InvalidateAllGeometry does nothing until _fieldRectangles exists here.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_spatialCanvas = (Canvas)GetTemplateChild("PART_Canvas");
			if (_spatialCanvas == null)
			{
				throw new InvalidOperationException("PART_Canvas must be in the SpatialFieldView template");
			}

			_mainGrid = (Grid)GetTemplateChild("PART_Grid");

			// Scale bar line; UpdateScaleBar sets its width and the text below it.
			_scaleBar = new Rectangle
			{
				Height = 4,
				Fill = Brushes.Black,
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0, 1, 0, 1),
			};

			_scaleBarText = new TextBlock
			{
				FontSize = 14,
				Margin = new Thickness(0, 1, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Right,
			};

			_compassRotation = new RotateTransform();

			// PART_Grid may be absent; then neither the scale bar panel nor the compass rose is
			// added.
			if (_mainGrid != null)
			{
				// Flipped back through RenderTransform so it reads upright inside the flipped
				// control.
				_scaleBarPanel = new StackPanel
				{
					HorizontalAlignment = HorizontalAlignment.Right,
					VerticalAlignment = VerticalAlignment.Top,
					Opacity = 0.65,
					RenderTransform = new ScaleTransform(1, -1),
					Margin = new Thickness(0, 18, 0, 0),
				};

				_scaleBarPanel.Children.Add(_scaleBar);
				_scaleBarPanel.Children.Add(_scaleBarText);
				_mainGrid.Children.Add(_scaleBarPanel);

				// Rotated through _compassRotation, which UpdateScaleBar sets to the first
				// region's AB bearing.
				_compassRose = new CompassRose
				{
					Height = 50,
					Width = 50,
					HorizontalAlignment = HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top,
					Opacity = 0.6,
					RenderTransform = _compassRotation,
					RenderTransformOrigin = new Point(.5, .5),
					LayoutTransform = new ScaleTransform(1, -1),
				};

				_mainGrid.Children.Add(_compassRose);
			}

			_fieldRectangles = new List<Rectangle>();
			_plotLinesRectangles = new List<Rectangle>();
			_labelsGrid = new Canvas();
			// High Z index keeps plot labels above field rectangles and geometry shapes.
			Panel.SetZIndex(_labelsGrid, 1000);
			_spatialCanvas.Children.Add(_labelsGrid);

			if (FieldCreator != null)
			{
				UpdateSpatialArea(true);
			}

			// Geometries added before the template existed were only stored in the map, because
			// AddGeometry skips the canvas while it is null; they are put on the canvas here.
			foreach (var pair in _onScreenGeometry)
			{
				_spatialCanvas.Children.Add(pair.Value);
			}

			CreateAccuracySpeedLabels();
		}

		/// <summary>
		/// Gestures hide labels through _touchDown; ending one clears it and draws them again.
		/// </summary>
		protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
		{
			base.OnManipulationCompleted(e);
			_touchDown = false;
			UpdateLabels().SafeFireAndForget();
		}

		/// <summary>
		/// Pans by the gesture's translation and, with two or more contacts, zooms about their
		/// midpoint.
		/// </summary>
		protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
		{
			base.OnManipulationDelta(e);
			if (e.Handled)
			{
				return;
			}

			double? zoom = null;
			// The midpoint is measured relative to the first field rectangle, the same reference
			// the double-click uses; e.g. ZoomValue 2 and a scale of 1.1 give 2.2.
			if (e.Manipulators.Count() > 1 && _fieldRectangles?.Count > 0)
			{
				var firstPosition = e.Manipulators.First().GetPosition(_fieldRectangles[0]);
				var lastPosition = e.Manipulators.Last().GetPosition(_fieldRectangles[0]);
				var line = new CartesianLine(new Point2D(firstPosition.X, firstPosition.Y), new Point2D(lastPosition.X, lastPosition.Y));
				_zoomPoint = line.MidPoint.ToPoint();
				zoom = SpatialFieldCalculator.ZoomValue * e.DeltaManipulation.Scale.X;
			}
			else
			{
				_zoomPoint = null;
			}

			// Pan is stored as the view offset, so moving content by +10 lowers the pan by 10.
			SpatialFieldCalculator.XPan -= e.DeltaManipulation.Translation.X;
			SpatialFieldCalculator.YPan -= e.DeltaManipulation.Translation.Y;

			// A zoom redraws inside UpdateZoom, so only a pure pan redraws here.
			if (zoom == null)
			{
				InvalidateAllGeometry();
			}
			else
			{
				UpdateZoom(zoom.Value);
			}

			e.Handled = true;
		}

		protected override void OnManipulationInertiaStarting(ManipulationInertiaStartingEventArgs e)
		{
			base.OnManipulationInertiaStarting(e);
			// WPF takes this in device-independent units per millisecond squared; it sets how fast
			// a flicked pan slows down.
			e.TranslationBehavior.DesiredDeceleration = 0.00192;
			e.Handled = true;
		}

		protected override void OnManipulationStarted(ManipulationStartedEventArgs e)
		{
			base.OnManipulationStarted(e);
			_touchDown = true;
		}

		/// <summary>
		/// Left double-click zooms in by 1.5 and any other button zooms out; with no field
		/// rectangle the last zoom point is kept.
		/// </summary>
		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			var zoomIn = e.LeftButton == MouseButtonState.Pressed;
			if (_fieldRectangles.Count > 0)
			{
				_zoomPoint = e.GetPosition(_fieldRectangles[0]);
			}

			AnimateZoom(zoomIn);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Starts a drag anchor and hides labels until the button is released or the pointer
			// leaves.
			_downPoint = e.GetPosition(this);
			_touchDown = true;
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			_downPoint = null;
			_touchDown = false;
			UpdateLabels().SafeFireAndForget();
		}

		/// <summary>
		/// Pans by the distance since the previous move and then makes the current position the
		/// anchor, so each event pans only by its own step.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (e.LeftButton == MouseButtonState.Pressed && _downPoint.HasValue)
			{
				lock (_onScreenGeometry)
				{
					var position = e.GetPosition(this);
					var line = new CartesianLine(new Point2D(_downPoint.Value.X, _downPoint.Value.Y), new Point2D(position.X, position.Y));
					SpatialFieldCalculator.XPan -= line.Dx;
					SpatialFieldCalculator.YPan -= line.Dy;
					InvalidateAllGeometry();
					_downPoint = position;
				}
			}
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			_downPoint = null;
			_touchDown = false;
			UpdateLabels().SafeFireAndForget();
		}

		/// <summary>
		/// Builds the element on the dispatcher; an InvalidOperationException while building is
		/// traced and the geometry is not drawn.
		/// </summary>
		private void AddGeometry(IScreenGeometry geometry)
		{
			Dispatcher.SafeBeginInvoke(() =>
			{
				FrameworkElement shape;
				try
				{
					shape = CreateOnScreenGeometry(geometry);
				}
				catch (InvalidOperationException ex)
				{
					Trace.WriteLine(ex.Message);
					return;
				}

				lock (_onScreenGeometry)
				{
					// A geometry already present has its old element taken off the canvas and out
					// of the map first, so each geometry keeps one element; the lock is re-entered
					// safely by RemoveGeometry.
					if (_onScreenGeometry.ContainsKey(geometry))
					{
						RemoveGeometry(geometry);

						_onScreenGeometry.Add(geometry, shape);
					}
					else
					{
						_onScreenGeometry.Add(geometry, shape);
					}
				}

				_spatialCanvas?.Children.Add(shape);
			});
		}

		/// <summary>
		/// Animates from the calculator's current pan at 10 frames per second; each frame reaches
		/// the calculator through the XPan callback.
		/// </summary>
		private void AnimatePanX(int duration, double to)
		{
			var from = SpatialFieldCalculator.XPan;

			var animation = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(duration)));
			Timeline.SetDesiredFrameRate(animation, 10);

			BeginAnimation(XPanProperty, animation);
		}

		/// <summary>
		/// Animates the Y pan, dropping requests whose target is within 0.01 of the last one so
		/// repeated tracking updates don't restart the animation.
		/// </summary>
		private void AnimatePanY(int duration, double to)
		{
			var from = SpatialFieldCalculator.YPan;

			var point = new Point(from, to);
			if (Math.Abs(_lastYPan.Y - point.Y) <= 0.01)
			{
				return;
			}

			_lastYPan = point;
			// The duration is capped by the time since the last Y pan, e.g. a pan 120 ms after the
			// previous one lasts 120 ms instead of 200, so a new request keeps pace with incoming
			// positions.
			duration = Math.Min((int)_timer.ElapsedMilliseconds, duration);
			_lastPanDuration = duration;

			DoubleAnimation animation;
			// After more than 500 ms of quiet the animation starts from the calculator's pan;
			// otherwise it has only a target and WPF continues from the running animation's
			// current value.
			if (_timer.ElapsedMilliseconds > 500)
			{
				animation = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(duration)));
			}
			else
			{
				animation = new DoubleAnimation(to, new Duration(TimeSpan.FromMilliseconds(duration)));
			}

			Timeline.SetDesiredFrameRate(animation, 10);

			BeginAnimation(YPanProperty, animation);
			_timer.Restart();
		}

		/// <summary>
		/// Steps zoom by a factor of 1.5, e.g. from 2 to 3 in or to about 1.33 out.
		/// </summary>
		private void AnimateZoom(bool zoomIn)
		{
			double zoomValue;
			if (zoomIn)
			{
				zoomValue = SpatialFieldCalculator.ZoomValue * 1.5;
			}
			else
			{
				zoomValue = SpatialFieldCalculator.ZoomValue / 1.5;
			}

			AnimateZoom(zoomValue);
		}

		/// <summary>
		/// Each animated value reaches UpdateZoom through the Zoom callback; on completion the
		/// handler detaches and clears the zoom point.
		/// </summary>
		private void AnimateZoom(double zoomValue, int animationTimeMs = 350)
		{
			_zoomAnimation = new DoubleAnimation(
				SpatialFieldCalculator.ZoomValue, 
				zoomValue, 
				new Duration(TimeSpan.FromMilliseconds(animationTimeMs)));
			_zoomAnimation.Completed += WhenZoomAnimationCompletes;
			BeginAnimation(ZoomProperty, _zoomAnimation);
		}

		/// <summary>
		/// Point, line and polygon types match their 2D or 3D counterpart; types outside those
		/// three pairs throw unless they are equal.
		/// </summary>
		private bool AreEquivalentGeometry(GeometryType type, GeometryType geometryType)
		{
			if (type.Equals(geometryType))
			{
				return true;
			}

			switch (type)
			{
				case GeometryType.Point2D:
				case GeometryType.Point3D:
					if (geometryType is GeometryType.Point2D or GeometryType.Point3D)
					{
						return true;
					}

					break;
				case GeometryType.Line2D:
				case GeometryType.Line3D:
					if (geometryType is GeometryType.Line2D or GeometryType.Line3D)
					{
						return true;
					}

					break;
				case GeometryType.Polygon2D:
				case GeometryType.Polygon3D:
					if (geometryType is GeometryType.Polygon2D or GeometryType.Polygon3D)
					{
						return true;
					}

					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(type));
			}

			return false;
		}

		/// <summary>
		/// Moves every shown label back to the pool, hidden and with its text and tag cleared.
		/// </summary>
		private void ClearExitingLabels()
		{
			while (_activeLabels.Count > 0)
			{
				var textBlock = _activeLabels.Pop();
				textBlock.Tag = null;
				textBlock.Text = null;
				textBlock.Visibility = Visibility.Hidden;
				_inactiveLabels.Push(textBlock);
			}
		}

		private void CreateAccuracySpeedLabels()
		{
			_mainGrid = (Grid)GetTemplateChild("PART_Grid");
			_mainGrid.Children.Add(SpeedDisplay);
		}

		/// <summary>
		/// Text, colour, opacity and Z index are bound to the geometry, so they follow its changes
		/// without a rebuild; position is set only here.
		/// </summary>
		private FrameworkElement CreateLabel(Point canvasPoint, IScreenGeometry geometry)
		{
			var textBlock = new TextBlock
			{
				Tag = geometry,
				DataContext = geometry,
				MinWidth = 50,
			};

			textBlock.SetBinding(OpacityProperty, "Opacity");
			textBlock.SetBinding(TextBlock.ForegroundProperty, "Fill");
			textBlock.SetBinding(Panel.ZIndexProperty, "ZIndex");
			textBlock.SetBinding(TextBlock.TextProperty, "Label");

			Canvas.SetTop(textBlock, canvasPoint.Y);
			Canvas.SetLeft(textBlock, canvasPoint.X);
			textBlock.LayoutTransform = new ScaleTransform(1, -1);

			UpdateAlignment(geometry, textBlock);

			return textBlock;
		}

		/// <summary>
		/// Builds a new WPF element for the geometry at the current pan and zoom while holding the
		/// geometry's lock, so the geometry cannot change mid-conversion.
		/// </summary>
		private FrameworkElement CreateOnScreenGeometry(IScreenGeometry geometry)
		{
			lock (geometry.Lock)
			{
				Shape shape;
				switch (geometry.GeometryType)
				{
					case GeometryType.Point2D:
					case GeometryType.Point3D:
					{
						var point = (Point2D)geometry.Geometry;
						var canvasPoint = SpatialFieldCalculator.GetOnScreenCoordinate(point);

						switch (geometry.GeometryDisplayType)
						{
							case GeometryDisplayType.Default:
							case GeometryDisplayType.Ellipse:
								// A 20 px circle whose negative margin centres it on the point.
								var ellipse = new Ellipse
								{
									Width = 20,
									Height = 20,
									Margin = new Thickness(-10, -10, 0, 0),
									Tag = geometry,
								};

								Canvas.SetTop(ellipse, canvasPoint.Y);
								Canvas.SetLeft(ellipse, canvasPoint.X);
								shape = ellipse;
								break;
							case GeometryDisplayType.Triangle:
								// A 30 px marker whose tip x moves with stroke thickness, e.g.
								// thickness 3 gives 1.5 + 0.5 + 15 = 17; it turns about its top
								// centre.
								var triangle = new Polygon
								{
									Points = new PointCollection
									{
										new Point((geometry.StrokeThickness / 2) + .5 + 15, 0),
										new Point(30, 30),
										new Point(15, 20),
										new Point(0, 30),
									},
									RenderTransformOrigin = new Point(.5, 0),
								};

								InvalidateAngle(geometry, triangle);
								
								triangle.Tag = geometry;
								triangle.Width = 30;
								triangle.Height = 30;
								// Negative left margin centres the marker horizontally on the
								// point.
								triangle.Margin = new Thickness(-15, 0, 0, 0);
								// White-stroked markers get a drop shadow so they stay visible on
								// pale fills.
								if (Equals(geometry.Stroke, Brushes.White))
								{
									triangle.Effect = new System.Windows.Media.Effects.DropShadowEffect
									{
										BlurRadius = 2,
										ShadowDepth = geometry.StrokeThickness + 1,
										Opacity = 0.9,
										Direction = -90
									};
								}
								Canvas.SetTop(triangle, canvasPoint.Y);
								Canvas.SetLeft(triangle, canvasPoint.X);
								shape = triangle;
								break;
							case GeometryDisplayType.Line:
								var line = new Rectangle
								{
									Tag = geometry,
									Width = 40,
									Height = 4,
									Margin = new Thickness(-20, -2, 0, 0),
								};

								Canvas.SetTop(line, canvasPoint.Y);
								Canvas.SetLeft(line, canvasPoint.X);
								shape = line;
								break;
							case GeometryDisplayType.Waypoint:
								// Pin-shaped marker scaled uniformly into 20 by 30, turned about
								// its bottom centre and flipped upright; the margin centres it
								// horizontally.
								var path = new Path
								{
									Stretch = Stretch.Uniform,
									Width = 20, 
									Height = 30,
									Data = Geometry.Parse("F1 M 8,4.26666C 10.0613,4.26666 11.7333,5.93867 11.7333,8C 11.7333,10.0627 10.0613,11.7333 8,11.7333C 5.93867,11.7333 4.26667,10.0627 4.26667,8C 4.26667,5.93867 5.93867,4.26666 8,4.26666 Z M 16,8C 16,3.58133 12.4173,0 8,0C 3.58133,0 0,3.58133 0,8C 0,10.956 1.608,13.5307 3.99067,14.916L 8,24L 12.008,14.916C 14.392,13.5307 16,10.956 16,8 Z "),
									RenderTransformOrigin = new Point(.5, 1),
									LayoutTransform = new ScaleTransform(1, -1),
									Tag = geometry,
								};

								path.Margin = new Thickness(-path.Width / 2, 0, 0, 0);
								Canvas.SetTop(path, canvasPoint.Y);
								Canvas.SetLeft(path, canvasPoint.X);
								shape = path;
								break;
							case GeometryDisplayType.LabelOnly:
								// Returns a label at once; its bindings come from CreateLabel, not
								// from SetShapeDataContext below.
								return CreateLabel(canvasPoint, geometry);
							default:
								throw new ArgumentOutOfRangeException();
						}

						break;
					}

					case GeometryType.Line2D:
					case GeometryType.Line3D:
					{
						var polyLineGeometry = (Polyline2D)geometry.Geometry;
						var polyline = new Polyline();

						List<Point> points;

						// Re-enters the same lock already held above, which Monitor allows on one
						// thread.
						lock (geometry.Lock)
						{
							points = polyLineGeometry
								.Points
								.Select(SpatialFieldCalculator.GetOnScreenCoordinate)
								.ToList();
						}

						if (geometry.GeometryDisplayType == GeometryDisplayType.DashedLine)
						{
							polyline.StrokeDashArray = new DoubleCollection {3, 3};
						}
						else if (geometry.GeometryDisplayType == GeometryDisplayType.InsetStroke)
						{
							// Moves the path inward by half the stroke so the stroke lies inside
							// the outline rather than centred on it.
							points = InsetPath(points, geometry.StrokeThickness / 2);
						}
						else if (geometry.GeometryDisplayType == GeometryDisplayType.Line)
						{
							polyline.StrokeStartLineCap = PenLineCap.Square;
							polyline.StrokeEndLineCap = PenLineCap.Square;
						}

						foreach (var point in points)
						{
							polyline.Points.Add(point);
						}

						// Only directional lines get a Tag, so other polylines are classed by
						// GetGeometryType from their WPF type.
						if (geometry.GeometryDisplayType == GeometryDisplayType.DirectionalLine)
						{
							polyline.StrokeEndLineCap = PenLineCap.Triangle;
							polyline.Tag = geometry;
						}

						shape = polyline;
						break;
					}

					case GeometryType.Polygon2D:
					case GeometryType.Polygon3D:
					{
						// The first ring is the outline and every further ring is a hole cut out
						// with an exclusive-or combine.
						var polygonGeometry = (Polygon2D)geometry.Geometry;
						if (polygonGeometry.Rings.Any())
						{
							var points =
								polygonGeometry
									.Rings.First()
									.Select(point => SpatialFieldCalculator.GetOnScreenCoordinate(point))
									.ToList();
							if (geometry.GeometryDisplayType == GeometryDisplayType.InsetStroke)
							{
								points = InsetPath(points, geometry.StrokeThickness / 2).ToList();
							}

							var polygon = new Polygon {Points = new PointCollection(points)};
							// Measure and Arrange are needed for RenderedGeometry to hold the
							// polygon's figure, since the polygon is never placed in the visual
							// tree.
							polygon.Measure(new Size(double.MaxValue, double.MaxValue));
							polygon.Arrange(new Rect(new Point(0, 0), new Size(double.MaxValue, double.MaxValue)));
							var geo = polygon.RenderedGeometry;

							lock (geometry.Lock)
							{
								foreach (var ring in polygonGeometry.Rings.Skip(1))
								{
									var innerPoints = new List<Point>(ring.Select(point => SpatialFieldCalculator.GetOnScreenCoordinate(point)));
									var innerPolygon = new Polygon { Points = new PointCollection(innerPoints) };
									innerPolygon.Measure(new Size(double.MaxValue, double.MaxValue));
									innerPolygon.Arrange(new Rect(new Point(0, 0), new Size(double.MaxValue, double.MaxValue)));
									var innerGeo = innerPolygon.RenderedGeometry;

									geo = new CombinedGeometry(GeometryCombineMode.Xor, geo, innerGeo);
								}
							}

							shape = new Path()
							{
								Data = geo
							};
						}
						else
						{
							// A polygon with no rings still gets an empty element so it keeps a
							// place in the map.
							shape = new Polygon();
						}

						break;
					}
					default:
						throw new ArgumentOutOfRangeException();
				}

				SetShapeDataContext(shape, geometry);
				return shape;
			}
		}


		/// <summary>
		/// Keeps one plot lines rectangle per field region at Z index 2, then fills it with tiled
		/// lines chosen by on-screen plot size.
		/// </summary>
		private void DrawFieldLines()
		{
			while (_plotLinesRectangles.Count < FieldCreator.Regions.Length)
			{
				var shape = new Rectangle();
				_plotLinesRectangles.Add(shape);
				Panel.SetZIndex(shape, 2);
				_spatialCanvas.Children.Add(shape);
			}

			while (_plotLinesRectangles.Count > FieldCreator.Regions.Length)
			{
				var shape = _plotLinesRectangles[^1];
				_plotLinesRectangles.RemoveAt(_plotLinesRectangles.Count - 1);
				_spatialCanvas.Children.Remove(shape);
			}

			foreach (var @group in FieldCreator.Regions.Zip(_plotLinesRectangles, Tuple.Create))
			{
				// E.g. plots 12 by 14 px get black plot lines with a red alley centre; plots 8 by
				// 12 px with a 5 px alley (17 > 15) get only the red alley line; smaller plots
				// hide their lines.
				if (SpatialFieldCalculator.GetPlotPixelWidth(group.Item1) > 10 &&
				    SpatialFieldCalculator.GetPlotPixelHeight(group.Item1) > 10)
				{
					DrawFieldLinesForRegion(group.Item1, group.Item2, Brushes.Black, Brushes.Red);
				}
				else if (SpatialFieldCalculator.GetPlotPixelHeight(group.Item1) + SpatialFieldCalculator.GetAlleyPixelHeight(group.Item1) > 15)
				{
					DrawFieldLinesForRegion(group.Item1, group.Item2, Brushes.Transparent, Brushes.Red);
				}
				else
				{
					group.Item2.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Draws one plot and its alley into a small canvas and tiles it across the region
		/// rectangle with a VisualBrush, so the lines are drawn once per region rather than once
		/// per plot.
		/// </summary>
		private void DrawFieldLinesForRegion(
			FieldRegion region, 
			Rectangle rect, 
			Brush plotLineBrush,
			Brush centerAlleyBrush)
		{
			var measureConstraint = new Size(double.PositiveInfinity, double.PositiveInfinity);

			// Define dimensions for the brush
			var widthUnscaled = SpatialFieldCalculator.GetPlotPixelWidth(region);
			var heightUnscaled = SpatialFieldCalculator.GetPlotPixelHeight(region);
			var width = widthUnscaled;
			// Named height but holds the alley height; the alley lines sit at half of it.
			var height = SpatialFieldCalculator.GetAlleyPixelHeight(region);

			// Define plot border line
			var leftLine = new Polyline
			{
				Stroke = plotLineBrush,
				StrokeThickness = 1,
				Points = new PointCollection(new[] 
				{
					new Point(0, heightUnscaled),
					new Point(widthUnscaled, heightUnscaled),
					new Point(widthUnscaled, 0),
				}),
			};
			
			leftLine.Measure(measureConstraint);

			// Define alley border line
			var middlePlotLine = new Polyline
			{
				Stroke = plotLineBrush,
				StrokeThickness = 1,
				Points = new PointCollection(new[] 
				{
					new Point(0, height / 2),
					new Point(width, height / 2),
					new Point(width, 0),
				}),
			};

			// add plot inner line
			var middlePlotLineHalf = new Polyline
			{
				Stroke = plotLineBrush,
				StrokeThickness = 1,
				Points = new PointCollection(new[] 
				{
					new Point(width, height / 2),
					new Point(width, 0),
				}),
			};

			// line in the center of the alley
			var middleAlleyLine = new Polyline
			{
				Stroke = centerAlleyBrush,
				StrokeThickness = 1,
				StrokeDashArray = new DoubleCollection
				{
					3,
					3
				},
				Points = new PointCollection(new[] 
				{
					new Point(0, height / 2),
					new Point(width, height / 2),
				}),
			};

			middlePlotLine.Measure(measureConstraint);
			middlePlotLineHalf.Measure(measureConstraint);
			middleAlleyLine.Measure(measureConstraint);

			var rowLinesCanvas = new Canvas();
			rowLinesCanvas.Children.Add(middlePlotLineHalf);
			rowLinesCanvas.Children.Add(leftLine);
			rowLinesCanvas.Children.Add(middlePlotLine);
			rowLinesCanvas.Children.Add(middleAlleyLine);
			// The tile stacks the alley half line, then the plot outline, then the inner half line
			// and dashed alley centre; offsets below follow that order.
			rowLinesCanvas.Height = leftLine.DesiredSize.Height + middlePlotLine.DesiredSize.Height + middlePlotLineHalf.DesiredSize.Height;
			rowLinesCanvas.Width = leftLine.DesiredSize.Width;
			Canvas.SetTop(leftLine, middlePlotLine.DesiredSize.Height);
			Canvas.SetTop(middlePlotLineHalf, middlePlotLine.DesiredSize.Height + leftLine.DesiredSize.Height);
			Canvas.SetTop(middleAlleyLine, middlePlotLine.DesiredSize.Height + leftLine.DesiredSize.Height);

			// The viewport is relative to the rectangle, one tile per plot; e.g. 4 rows wide and
			// 10 ranges deep gives tiles a quarter wide and a tenth high.
			var brush = new VisualBrush(rowLinesCanvas) {TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 1 / (double)region.Size.RowsWide, 1 / (double)region.Size.RangesDeep)};
			rect.Fill = brush;
			rect.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Bisects the shorter turn from angle1 to angle2 (radians), e.g. 0 and π/2 give π/4.
		/// </summary>
		private double GetInbetweenAngle(double angle1, double angle2)
		{
			return angle1 + (SignedAngleDifference(angle1, angle2) / 2);
		}

		/// <summary>
		/// Smallest distance between any two distinct points, by comparing every pair; fewer than
		/// two points gives 0.
		/// </summary>
		private double GetPlotMinDist(IEnumerable<Point> points)
		{
			var pointsArray = points.Distinct().ToArray();
			if (pointsArray.Length <= 1)
			{
				return 0;
			}

			return Enumerable.Range(0, pointsArray.Length)
				.SelectMany(i =>
					Enumerable.Range(i + 1, pointsArray.Length - (i + 1))
						.Select(j =>
							(pointsArray[i] - pointsArray[j]).Length))
							.Min();
		}

		/// <summary>
		/// Same pairwise search for map points using vector magnitude.
		/// </summary>
		private double GetPlotMinDist(IEnumerable<Point2D> points)
		{
			var pointsArray = points.Distinct().ToArray();
			return Enumerable.Range(0, pointsArray.Length)
				.SelectMany(i =>
					Enumerable.Range(i + 1, pointsArray.Length - (i + 1))
						.Select(j =>
							(pointsArray[i] - pointsArray[j]).Magnitude))
							.Min();
		}

		/// <summary>
		/// Expects a closed ring whose first point repeats at the end: drops that first point,
		/// moves each vertex along the bisector of its two edges by insetAmount, and closes the
		/// result again.
		/// </summary>
		private IEnumerable<Point2D> InsetPath(
			IEnumerable<Point2D> points,
			double insetAmount)
		{
			var pointsArray = points.Skip(1).ToArray();
			var insetPath = new List<Point2D>();
			for (var i = 0; i < pointsArray.Length; i++)
			{
				// Wraps around so the first vertex's previous point is the last one and the last
				// vertex's next point is the first.
				var prevIndex = ((i - 1) + pointsArray.Length) % pointsArray.Length;
				var nextIndex = (i + 1) % pointsArray.Length;
				var vectorPrev = pointsArray[prevIndex] - pointsArray[i];
				var vectorNext = pointsArray[nextIndex] - pointsArray[i];

				var angleFromPrev = Math.Atan2(vectorPrev.Y, vectorPrev.X);
				var angleFromNext = Math.Atan2(vectorNext.Y, vectorNext.X);

				var inbetweenAngle = GetInbetweenAngle(angleFromPrev, angleFromNext);
				var insetVector = new Point2D(insetAmount * Math.Cos(inbetweenAngle), insetAmount * Math.Sin(inbetweenAngle));
				var insetPoint = pointsArray[i] + insetVector;
				
				insetPath.Add(insetPoint);
			}

			insetPath.Add(insetPath[0]);
			return insetPath;
		}

		/// <summary>
		/// E.g. square (0,0),(10,0),(10,10),(0,10),(0,0) with inset 2: at (0,0) the edges point at
		/// π/2 and 0, the bisector is π/4, giving (1.41, 1.41); the returned ring starts at the
		/// second input point.
		/// </summary>
		private List<Point> InsetPath(
			IEnumerable<Point> points,
			double insetAmount)
		{
			var pointsArray = points.Skip(1).ToArray();
			var insetPath = new List<Point>();
			for (var i = 0; i < pointsArray.Length; i++)
			{
				var prevIndex = ((i - 1) + pointsArray.Length) % pointsArray.Length;
				var nextIndex = (i + 1) % pointsArray.Length;
				var vectorPrev = pointsArray[prevIndex] - pointsArray[i];
				var vectorNext = pointsArray[nextIndex] - pointsArray[i];

				var angleFromPrev = Math.Atan2(vectorPrev.Y, vectorPrev.X);
				var angleFromNext = Math.Atan2(vectorNext.Y, vectorNext.X);

				var inbetweenAngle = GetInbetweenAngle(angleFromPrev, angleFromNext);
				var insetVector = new Vector(insetAmount * Math.Cos(inbetweenAngle), insetAmount * Math.Sin(inbetweenAngle));
				var insetPoint = pointsArray[i] + insetVector;
				
				insetPath.Add(insetPoint);
			}

			insetPath.Add(insetPath[0]);
			return insetPath;
		}

		/// <summary>
		/// Returns quietly before the template is applied or while no field is set; the redraw
		/// itself is queued on the dispatcher and not awaited.
		/// </summary>
		private void InvalidateAllGeometry()
		{
			if (_fieldRectangles == null)
			{
				return;
			}

			if (FieldCreator == null)
			{
				return;
			}

			Dispatcher.SafeInvokeAsync(
					async () =>
					{
						// Checked when the queued work runs, so a transaction begun after queuing
						// still suppresses the redraw.
						if (GeometryTransactionInProgress)
						{
							return;
						}

						UpdateFieldRectangles();
						InvalidateFieldLines();
						lock (_onScreenGeometry)
						{
							// The keys are copied first because UpdateGeometry replaces values in
							// the map, which would break a live enumeration.
							foreach (var geometry in _onScreenGeometry.Keys.ToList())
							{
								UpdateGeometry(geometry);
							}
						}

						UpdatePlotHighlight(NavigationPlots);
						UpdateScaleBar();
						await UpdateLabels();
					})
				.SafeFireAndForget();
		}

		/// <summary>
		/// Turns the position marker to the fix heading, offset by 90 and by the first region's AB
		/// bearing so it matches the rotated field; geometries that are not GNSS positions point at
		/// a fixed 180.
		/// </summary>
		private void InvalidateAngle(IScreenGeometry geometry, Polygon triangle)
		{
			var gnssPosition = geometry.Geometry as GnssPosition;
			if (gnssPosition == null)
			{
				triangle.RenderTransform = new RotateTransform(180);
				return;
			}

			var hasChanged = false;
			// The first heading seen seeds the last angle, marking a change only when a field is
			// present so the marker is reapplied below.
			if (_lastAngle == null && gnssPosition.TrueHeading != null)
			{
				_lastAngle = GeoMath.BearingToCartesianAngle(gnssPosition.TrueHeading.Value) + 90;
				if (FieldCreator != null)
				{
					_lastAngle += FieldCreator.Regions[0].ABLine.BottomToTopBearing;
					hasChanged = true;
				}
			}

			// With no speed the marker keeps its current rotation.
			if (gnssPosition.Speed != null)
			{
				if (gnssPosition.TrueHeading != null)
				{
					var newAngle = GeoMath.BearingToCartesianAngle(gnssPosition.TrueHeading.Value) + 90;

					if (FieldCreator != null)
					{
						newAngle += FieldCreator.Regions[0].ABLine.BottomToTopBearing;
					}

					triangle.RenderTransform = new RotateTransform(newAngle);
					_lastAngle = newAngle;
				}
				else if ((triangle.RenderTransform == null || triangle.RenderTransform is not RotateTransform) || hasChanged)
				{
					triangle.RenderTransform = _lastAngle == null ? new RotateTransform(180) : new RotateTransform((double)_lastAngle);
				}
			}
		}

		private void InvalidateFieldLines()
		{
			DrawFieldLines();
		}

		/// <summary>
		/// Handler for the provider's map-invalidated event; refreshes labels on the dispatcher.
		/// </summary>
		private void InvalidateLabels(object sender, SpatialMapInvalidatedEventArgs e)
		{
			Dispatcher.SafeInvokeAsync(
					async () =>
					{
						await UpdateLabels();
					})
				.SafeFireAndForget();
		}

		/// <summary>
		/// Remainder that is never negative, e.g. -1 mod 4 gives -1 - (-1 × 4) = 3.
		/// </summary>
		private double ModNoNegative(double val, double divisor)
		{
			return val - Math.Floor(val / divisor) * divisor;
		}

		/// <summary>
		/// Only the first non-null tracked value after a size change resets zoom; later values
		/// leave the view to PanToPoint.
		/// </summary>
		private void OnTrackedGeometryChanged(IEnumerable<IScreenGeometry> oldValue, IEnumerable<IScreenGeometry> newValue)
		{
			if (newValue != null && !_resetZoom)
			{
				_resetZoom = true;
				ResetZoom();
			}
		}

		/// <summary>
		/// Decides whether a tracked point's move is worth following and, if so, pans it back
		/// inside a 20 px margin; returns true when the point was accepted, even if no pan was
		/// needed.
		/// </summary>
		private bool PanToPoint(int duration, double ratio, Point2D point)
		{
			if (point == null)
			{
				return false;
			}

			if (_lastTrackedGeometryPointPan != null)
			{
				var gnssPosition = point as GnssPosition;
				// Points reported below 0.2 mph, moves under 3 cm, and moves under 0.5 m far from
				// the field are ignored so jitter doesn't shake the view.
				if (gnssPosition != null && gnssPosition.Speed != null && gnssPosition.Speed.Value.MilesPerHour < .2)
				{
					return false;
				}

				var distanceMoved = GeoMath.GetDistance(point, _lastTrackedGeometryPointPan);
				if (distanceMoved.Meters < 0.03)
				{
					return false;
				}

				if (distanceMoved.Meters < 0.5)
				{
					if (FieldCreator == null)
					{
						return false;
					}

					// Near means within the field width or length of the first region's
					// bottom-left or top-left corner.
					var distanceFromField = GeoMath.GetDistance(point, FieldCreator.Regions[0].BottomLeft);
					if (distanceFromField.Meters > FieldCreator.FieldWidth.Meters &&
					    distanceFromField.Meters > FieldCreator.FieldLength.Meters)
					{
						distanceFromField = GeoMath.GetDistance(point, FieldCreator.Regions[0].TopLeft);
						if (distanceFromField.Meters > FieldCreator.FieldWidth.Meters &&
						    distanceFromField.Meters > FieldCreator.FieldLength.Meters)
						{
							return false;
						}
					}
				}
			}

			_lastTrackedGeometryPointPan = point;

			var screenPoint = SpatialFieldCalculator.GetScreenFieldCoordinate(point);

			var location = (screenPoint.X - SpatialFieldCalculator.XPan);
			if ((location) * ratio < 20)
			{
				// Near the left edge the point is put a quarter viewport in; e.g. viewport 800,
				// pan 1000 and point x 1010 give location 10 and a new pan of 1000 + 10 - 200 =
				// 810.
				var update = ((SpatialFieldCalculator.XPan + location) - (SpatialFieldCalculator.ViewPortWidth / 4)) * ratio;

				AnimatePanX(duration, update);
			}
			else if (location > ((SpatialFieldCalculator.ViewPortWidth - 20) * ratio))
			{
				var update = ((SpatialFieldCalculator.XPan + location) - SpatialFieldCalculator.ViewPortWidth + (SpatialFieldCalculator.ViewPortWidth / 4)) * ratio;

				AnimatePanX(duration, update);
			}

			location = (screenPoint.Y - SpatialFieldCalculator.YPan);
			if (location * ratio < 20)
			{
				// Vertically the point is kept 21 px inside the bottom or top edge rather than a
				// quarter in.
				var update = (SpatialFieldCalculator.YPan + location -21) * ratio;
				
				AnimatePanY(duration, update);
			}
			else if (location > ((SpatialFieldCalculator.ViewPortHeight - 20) * ratio))
			{
				var update = (SpatialFieldCalculator.YPan + location - SpatialFieldCalculator.ViewPortHeight + 21) * ratio;

				AnimatePanY(duration, update);
			}

			return true;
		}

		/// <summary>
		/// Pans to the first tracked geometry that PanToPoint accepts; lines use their first point
		/// and polygons their first ring's first point. Nothing happens while a pointer is down.
		/// </summary>
		private void PanToTrackedGeometry(int duration = 200, double ratio = 1)
		{
			var trackedGeometry = TrackedGeometry;
			if (trackedGeometry == null || _touchDown)
			{
				return;
			}

			foreach (var screenGeometry in trackedGeometry)
			{
				var result = false;
				switch (screenGeometry.GeometryType)
				{
					case GeometryType.Point2D:
					case GeometryType.Point3D:
						var point = screenGeometry.Geometry as Point2D;
						result = PanToPoint(duration, ratio, point);

						break;
					case GeometryType.Line3D:
					case GeometryType.Line2D:
						var polyLine = screenGeometry.Geometry as Polyline2D;
						if (polyLine?.Points != null)
						{
							result = PanToPoint(duration, ratio, polyLine.Points.FirstOrDefault());
						}

						break;
					case GeometryType.Polygon3D:
					case GeometryType.Polygon2D:
						var polygon = screenGeometry.Geometry as Polygon2D;
						if (polygon?.Rings != null)
						{
							result = PanToPoint(duration, ratio, polygon.Rings[0].FirstOrDefault());
						}

						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				if (result)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Drops the geometry's element from the map and canvas; unknown or null geometries are
		/// ignored.
		/// </summary>
		private void RemoveGeometry(IScreenGeometry geometry)
		{
			if (geometry == null)
			{
				return;
			}

			lock (_onScreenGeometry)
			{
				if (_onScreenGeometry.ContainsKey(geometry))
				{
					var shape = _onScreenGeometry[geometry];
					_onScreenGeometry.Remove(geometry);
					_spatialCanvas?.Children.Remove(shape);
				}
			}
		}

		/// <summary>
		/// Centres the first tracked point on screen at the default zoom, provided it lies inside
		/// the field bounds; with no tracked point it just pans to keep the tracked geometry
		/// visible.
		/// </summary>
		private void ResetZoom()
		{
			var trackedGeometry = TrackedGeometry;
			if (trackedGeometry != null)
			{
				IScreenGeometry firstPoint = null;
				foreach (var screenGeometry in trackedGeometry)
				{
					switch (screenGeometry.GeometryType)
					{
						case GeometryType.Point2D:
						case GeometryType.Point3D:
							firstPoint = screenGeometry;
							break;
					}

					if (firstPoint != null)
					{
						break;
					}
				}

				if (firstPoint != null)
				{
					var geometry = firstPoint.Geometry as Point2D;

					if (geometry == null ||
					    FieldCreator == null ||
					    FieldCreator.FieldBounds == null ||
					    !FieldCreator.FieldBounds.Contains(geometry))
					{
						return;
					}

					var point = SpatialFieldCalculator.GetScreenFieldCoordinate(geometry);

					// The point's screen coordinate is at the current zoom, so it is scaled to the
					// default zoom first; e.g. zoom 2, default 1 and x 1200 give 600, and an 800
					// px viewport gives a pan of 200.
					var preZoomRatio = SpatialFieldCalculator.DefaultZoom / SpatialFieldCalculator.ZoomValue;

					// Blocks tracked panning for 450 ms so it cannot fight the 500 ms zoom and pan
					// animations.
					_touchDown = true;

					AnimateZoom(SpatialFieldCalculator.DefaultZoom, 500);

					// double.Equals treats NaN as equal to NaN, so this check works where == would
					// not.
					if (!point.X.Equals(double.NaN))
					{
						AnimatePanX(500, (point.X * preZoomRatio) - (SpatialFieldCalculator.ViewPortWidth / 2));
					}

					if (!point.Y.Equals(double.NaN))
					{
						AnimatePanY(500, (point.Y * preZoomRatio) - (SpatialFieldCalculator.ViewPortHeight / 2));
					}

					Task.Run(async () =>
					{
						await Task.Delay(450);
						_touchDown = false;
					}).SafeFireAndForget();

					return;
				}
			}

			var ratio = SpatialFieldCalculator.ZoomValue / SpatialFieldCalculator.DefaultZoom;
			PanToTrackedGeometry(500, ratio);
		}

		/// <summary>
		/// Binds stroke, fill, opacity and Z index to the geometry so appearance changes need no
		/// rebuild.
		/// </summary>
		private void SetShapeDataContext(Shape shape, IScreenGeometry geometry)
		{
			shape.DataContext = geometry;
			shape.SetBinding(Shape.StrokeThicknessProperty, "StrokeThickness");
			shape.SetBinding(Shape.StrokeProperty, "Stroke");
			shape.SetBinding(OpacityProperty, "Opacity");
			shape.SetBinding(Shape.FillProperty, "Fill");
			shape.SetBinding(Panel.ZIndexProperty, "ZIndex");
		}

		/// <summary>
		/// Shows one plot label at the plot's bottom-left corner, as wide as the region's plots,
		/// reusing a pooled TextBlock when one is free.
		/// </summary>
		private async Task ShowLabel(int range, int row, FieldRegion region, bool highlight = false)
		{
			TextBlock label;
			if (_inactiveLabels.Count == 0)
			{
				label = new TextBlock
				{
					LayoutTransform = new ScaleTransform(1, -1),
					TextTrimming = TextTrimming.CharacterEllipsis,
					Margin = new Thickness(1),
				};

				_labelsGrid.Children.Add(label);
			}
			else
			{
				label = _inactiveLabels.Pop();
			}

			// Pushed as active before the text is awaited, so a clear during the wait still
			// returns it to the pool.
			_activeLabels.Push(label);

			// Without a provider the label shows the range and row, e.g. "3, 7".
			label.Text = SpatialProvider != null ? await SpatialProvider.GetPlotText(new PlotKey(range, row)) : $"{range}, {row}";
			var plot = FieldCreator[range, row];
			var canvasPoint = SpatialFieldCalculator.GetOnScreenCoordinate(plot.BottomLeft);

			Canvas.SetTop(label, canvasPoint.Y);
			Canvas.SetLeft(label, canvasPoint.X);
			label.Width = SpatialFieldCalculator.GetPlotPixelWidth(region);
			label.Visibility = Visibility.Visible;

			if (highlight)
			{
				if (_highlightLabel == null)
				{
					_highlightLabel = new TextBlock
					{
						LayoutTransform = new ScaleTransform(1, -1),
						TextTrimming = TextTrimming.CharacterEllipsis,
						Margin = new Thickness(1),
						Foreground = new SolidColorBrush(Colors.White),
					};

					_labelsGrid.Children.Add(_highlightLabel);
				}

				Canvas.SetTop(label, canvasPoint.Y + 1);
				Canvas.SetLeft(label, canvasPoint.X + 1);
				_highlightLabel.Width = SpatialFieldCalculator.GetPlotPixelWidth(region);
			}
		}

		/// <summary>
		/// Shortest signed turn from a to b in radians: positive when b is less than π ahead
		/// counterclockwise, negative otherwise; exactly π returns +π.
		/// </summary>
		double SignedAngleDifference(double a, double b)
		{
			var ccw = ModNoNegative(a - b, 2 * Math.PI);
			var cw = ModNoNegative(b - a, 2 * Math.PI);
			if (ccw < cw)
			{
				return -ccw;
			}

			return cw;
		}

		/// <summary>
		/// Keeps one field rectangle per region on the canvas, then on the dispatcher styles,
		/// sizes, places and rotates each one with its plot lines rectangle.
		/// </summary>
		private void UpdateFieldRectangles()
		{
			if (FieldCreator == null)
			{
				return;
			}

			while (_fieldRectangles.Count < FieldCreator.Regions.Length)
			{
				var rectangle = new Rectangle();
				_spatialCanvas.Children.Add(rectangle);
				_fieldRectangles.Add(rectangle);
			}

			while (_fieldRectangles.Count > FieldCreator.Regions.Length)
			{
				var rectangle = _fieldRectangles[^1];
				_fieldRectangles.RemoveAt(_fieldRectangles.Count - 1);
				_spatialCanvas.Children.Remove(rectangle);
			}
            
			// Deferred so it runs after DrawFieldLines in the same redraw has matched the plot
			// lines list to the regions; only indices with a plot lines rectangle are sized.
			Dispatcher.SafeBeginInvoke(() =>
			{
				for (var i = 0; i < FieldCreator.Regions.Length; i++)
				{
					var region = FieldCreator.Regions[i];
					var shape = _fieldRectangles[i];
					shape.Fill = FieldFill;
					shape.Stroke = FieldStroke;
					shape.StrokeThickness = FieldStrokeThickness;

					if (FieldCreator != null && i < _plotLinesRectangles.Count)
					{
						var rect = SpatialFieldCalculator.GetRegionRectangle(FieldCreator.Regions[i]);
						var plotLinesRect = _plotLinesRectangles[i];
						plotLinesRect.Width = shape.Width = SpatialFieldCalculator.GetRegionWidth(region);
						plotLinesRect.Height = shape.Height = SpatialFieldCalculator.GetRegionHeight(region);
						var abBearing = FieldCreator.FieldABLines.First().BottomToTopBearing;
						// Rotation is relative to the first field AB line, so regions sharing its
						// bearing are not rotated.
						shape.RenderTransform = new RotateTransform(abBearing - region.ABLine.BottomToTopBearing);
						plotLinesRect.RenderTransform = new RotateTransform(abBearing - region.ABLine.BottomToTopBearing);
						Canvas.SetLeft(shape, rect.Left);
						Canvas.SetTop(shape, rect.Top);
						Canvas.SetLeft(plotLinesRect, rect.Left);
						Canvas.SetTop(plotLinesRect, rect.Top);

					}
				}
			});
		}

		/// <summary>
		/// Redraws a geometry already on screen at the current pan and zoom. A point whose shape is
		/// still of its kind is moved (a triangle also turned to the heading); anything else is built
		/// again in the same place of the canvas.
		/// </summary>
		private void UpdateGeometry(IScreenGeometry geometry)
		{
			if (geometry == null)
			{
				return;
			}

			lock (_onScreenGeometry)
			{
				if (!_onScreenGeometry.TryGetValue(geometry, out var oldShape))
				{
					return;
				}

				if (oldShape is Shape pointShape &&
				    geometry.Geometry is Point2D point &&
				    (geometry.GeometryType is GeometryType.Point2D or GeometryType.Point3D) &&
				    AreEquivalentGeometry(GetGeometryType(oldShape), geometry.GeometryType))
				{
					var canvasPoint = SpatialFieldCalculator.GetOnScreenCoordinate(point);
					Canvas.SetTop(pointShape, canvasPoint.Y);
					Canvas.SetLeft(pointShape, canvasPoint.X);
					if (pointShape is Polygon triangle)
					{
						InvalidateAngle(geometry, triangle);
					}

					return;
				}

				FrameworkElement shape;
				try
				{
					shape = CreateOnScreenGeometry(geometry);
				}
				catch (InvalidOperationException ex)
				{
					Trace.WriteLine(ex.Message);
					return;
				}

				_onScreenGeometry[geometry] = shape;
				if (_spatialCanvas != null)
				{
					var index = _spatialCanvas.Children.IndexOf(oldShape);
					if (index < 0)
					{
						_spatialCanvas.Children.Add(shape);
					}
					else
					{
						_spatialCanvas.Children.RemoveAt(index);
						_spatialCanvas.Children.Insert(index, shape);
					}
				}
			}
		}

		/// <summary>
		/// Detaches and removes the old geometries, then attaches and adds the new ones; detaching
		/// before attaching keeps a geometry from getting its handler twice.
		/// </summary>
		private void UpdateGeometries(IEnumerable<IScreenGeometry> newGeometries, IEnumerable<IScreenGeometry> oldGeometries)
		{
			lock (_onScreenGeometry)
			{
				if (oldGeometries != null)
				{
					foreach (var geometry in oldGeometries)
					{
						if (geometry != null)
						{
							geometry.GeometryChanged -= WhenGeometryChanges;
							RemoveGeometry(geometry);
						}
					}
				}

				if (newGeometries != null)
				{
					// Copied to a list so the source can change while it is walked.
					var geometries = new List<IScreenGeometry>(newGeometries);
					foreach (var geometry in geometries)
					{
						if (geometry != null)
						{
							geometry.GeometryChanged -= WhenGeometryChanges;
							geometry.GeometryChanged += WhenGeometryChanges;
							AddGeometry(geometry);
						}
					}
				}
			}
		}

		/// <summary>
		/// Shows labels only when plots average more than 40 px wide and no pointer is down;
		/// otherwise all labels are cleared.
		/// </summary>
		private async Task UpdateLabels()
		{
			if (!IsVisible)
			{
				return;
			}

			if (SpatialFieldCalculator.GetAveragePlotPixelWidth() > 40)
			{
				ClearExitingLabels();

				if (!_touchDown)
				{
					// One label per visible plot, across the calculator's visible ranges and rows,
					// each awaited in turn.
					for (int range = SpatialFieldCalculator.BottomRangeVisible; range <= SpatialFieldCalculator.TopRangeVisible; range++)
					{
						for (int row = SpatialFieldCalculator.LeftRowVisible; row <= SpatialFieldCalculator.RightRowVisible; row++)
						{
							var region = FieldCreator.GetRegionFromPlot(range, row);
							await ShowLabel(range, row, region, 
								NavigationPlots != null && !NavigationPlots.Contains(new PlotPosition(range, row)));
						}
					}
				}
			}
			else
			{
				ClearExitingLabels();
			}
		}

		/// <summary>
		/// Outlines the navigation plots with one dark green inset polygon from the first plot's
		/// left side to the last plot's right side, after sorting them by range then row; null
		/// removes the outline.
		/// </summary>
		private void UpdatePlotHighlight(PlotPosition[] plots)
		{
			Dispatcher.SafeBeginInvoke(() =>
			{
				if (plots != null)
				{
					var navigationPlots = plots
						.Select(n => FieldCreator[n])
						.OrderBy(o => ((PlotPosition)o).Range)
						.ThenBy(o => ((PlotPosition)o).Row)
						.ToArray();

					if (_highlightGeometry != null)
					{
						_highlightGeometry.Geometry = new Polygon2D(new[]
						{
							navigationPlots[0].BottomLeft,
							navigationPlots[0].TopLeft,
							navigationPlots[navigationPlots.Length - 1].TopRight,
							navigationPlots[navigationPlots.Length - 1].BottomRight,
							navigationPlots[0].BottomLeft
						});
					}
					else
					{
						var geometry = new ScreenGeometry<Polygon2D>(new Polygon2D(new[]
						{
							navigationPlots[0].BottomLeft,
							navigationPlots[0].TopLeft,
							navigationPlots[navigationPlots.Length - 1].TopRight,
							navigationPlots[navigationPlots.Length - 1].BottomRight,
							navigationPlots[0].BottomLeft
						}))
						{
							GeometryDisplayType = GeometryDisplayType.InsetStroke,
							StrokeThickness = 4,
							Stroke = Brushes.DarkGreen
						};

						_highlightGeometry = geometry;
						AddGeometry(_highlightGeometry);
					}
				}
				else if (_highlightGeometry != null)
				{
					RemoveGeometry(_highlightGeometry);
					_highlightGeometry = null;
				}
			});
		}

		/// <summary>
		/// Sizes the scale bar to a whole step of plot widths so it stays between 40 and 220 px,
		/// labels it in metres or feet, and turns the compass to the AB bearing. Any exception is
		/// swallowed.
		/// </summary>
		private void UpdateScaleBar()
		{
			try
			{
				if (FieldCreator?.Regions == null)
				{
					return;
				}

				var plotWidth = SpatialFieldCalculator.GetAveragePlotPixelWidth();
				if (plotWidth <= 0)
				{
					return;
				}

				double scale = .5;
				var count = 0;

				// Doubles from half a plot width; e.g. plots 30 px wide go 15, 30, 60, stopping at
				// 2 plot widths. More than five steps clamp to the limit instead.
				while (scale * plotWidth < 40)
				{
					scale *= 2;
					count++;
					if (count > 4)
					{
						scale = 40 / plotWidth;
						break;
					}
				}

				while (scale * plotWidth > 220)
				{
					scale *= .5;
					count++;
					if (count > 4)
					{
						scale = 220 / plotWidth;
						break;
					}
				}

				string units;
				double width;
				
				if (DevicePropertyFormatter.DisplayUnits == Units.Imperial)
				{
					units = Unit.Feet.ToShortString();
					// E.g. 10 m plots at scale 2 read "20.00 m" in metric.
					width = (new UnitValue(FieldCreator.PlotDimensions.Width, Unit.Meter)).ConvertTo(Unit.Feet).ToDouble() * scale;
				}
				else
				{
					units = Unit.Meter.ToShortString();
					width = FieldCreator.PlotDimensions.Width * scale;
				}

				_scaleBarText.Text = $"{width:N2} {units}";
				_scaleBar.Width = scale * plotWidth;

				_compassRotation.Angle = FieldCreator.Regions[0].ABLine.BottomToTopBearing;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Pushes the field and current size into the calculator and redraws; a zero-sized control
		/// is skipped because the scale cannot be worked out.
		/// </summary>
		private void UpdateSpatialArea(bool scaleToFit)
		{
			if (ActualWidth.Equals(0) || ActualHeight.Equals(0))
			{
				return;
			}

			lock (_onScreenGeometry)
			{
				// Cleared so the marker's angle is re-seeded against the new field's AB bearing.
				_lastAngle = null;
				SpatialFieldCalculator.FieldCreator = FieldCreator;
				SpatialFieldCalculator.ViewPortWidth = ActualWidth;
				SpatialFieldCalculator.ViewPortHeight = ActualHeight;
				SpatialFieldCalculator.InvalidateScale(scaleToFit);
				InvalidateAllGeometry();
			}
		}

		private void UpdateZoom(double zoom)
		{
			// With a zoom point the calculator zooms about it and returns the point to use for the
			// next animation frame.
			if (_zoomPoint != null)
			{
				_zoomPoint = SpatialFieldCalculator.Zoom((Point)_zoomPoint, zoom);
			}
			else
			{
				SpatialFieldCalculator.ZoomValue = zoom;
			}

			InvalidateAllGeometry();
		}

		/// <summary>
		/// Follows a tracked geometry's move with a pan before redrawing it; both are skipped
		/// during a transaction.
		/// </summary>
		private void WhenGeometryChanges(object sender, EventArgs e)
		{
			var geometry = sender as IScreenGeometry;

			Dispatcher.SafeBeginInvoke(() =>
			{
				if (GeometryTransactionInProgress)
				{
					return;
				}

				if (geometry != null &&
				    TrackedGeometry != null && TrackedGeometry.Contains(geometry))
				{
					PanToTrackedGeometry(200, 1);
				}

				UpdateGeometry(geometry);
			});
		}

		/// <summary>
		/// Turns collection changes into one UpdateGeometries call on the dispatcher.
		/// </summary>
		private void WhenGeometryCollectionChanges(object sender, NotifyCollectionChangedEventArgs e)
		{
			Dispatcher.SafeBeginInvoke(() =>
			{
				IEnumerable<IScreenGeometry> newItems = null;

				if (e.NewItems != null)
				{
					newItems = e.NewItems.OfType<IScreenGeometry>();
				}
				
				IEnumerable<IScreenGeometry> oldItems = null;

				if (e.OldItems != null)
				{
					oldItems = e.OldItems.OfType<IScreenGeometry>();
				}

				// A Reset reports no old items, so every geometry on screen is treated as removed.
				if (e.Action == NotifyCollectionChangedAction.Reset)
				{
					lock (_onScreenGeometry)
					{
						oldItems = _onScreenGeometry.Keys.ToList();
					}
				}

				UpdateGeometries(newItems, oldItems);
			});
		}

		/// <summary>
		/// A resize keeps the current scale, allows the next tracked value to reset zoom again, and
		/// recentres now.
		/// </summary>
		private void WhenSizeChanges(object sender, SizeChangedEventArgs e)
		{
			_resetZoom = false;
			UpdateSpatialArea(false);

			ResetZoom();
		}

		/// <summary>
		/// Detaches so the finished animation doesn't keep this handler, and clears the zoom point
		/// so later zooms centre on the calculator's default.
		/// </summary>
		private void WhenZoomAnimationCompletes(object sender, EventArgs e)
		{
			if (_zoomAnimation != null)
			{
				_zoomAnimation.Completed -= WhenZoomAnimationCompletes;
			}

			_zoomPoint = null;
		}

	}
}
