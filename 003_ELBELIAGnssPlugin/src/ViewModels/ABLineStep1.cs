/*
 * Wizard step where the user edits plot dimensions and stacked-plot settings and sees the derived
 * field length, field width and map size. OnAppeared calls Initialize, which loads map info, picks
 * saved or default values, records them as a baseline and then calls Invalidate. Each edited input
 * runs Invalidate, which compares against the baseline to set HasChanges, rebuilds the display
 * strings and refreshes command states. Next and ChangeFieldDimensions both commit through
 * UpdateMapInfoFieldDimensions before loading the following step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Units;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;


namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public partial class ABLineStep1 : ABLineWizardStep
    {
        readonly IApplicationSettingsManager _applicationSettingsManager;
        readonly IMapStorageAccess _mapStorageAccess;
        readonly IViewFactory _viewFactory;
        readonly IViewModelLocator _viewModelLocator;
        readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Null until Initialize finishes; CanGoNext and the display part of Invalidate depend on
        /// it.
        /// </summary>
        MapInfo _mapInfo;
        /// <summary>
        /// The _original fields hold the values present at the end of Initialize; Invalidate
        /// compares against them to set HasChanges.
        /// </summary>
        double _originalAlleyLength;
        double _originalPlotLength;
        int _originalPlotsPerStack;
        int _originalRowsPerPlot;
        double _originalRowWidth;
        double _originalStackAlleyLength;
        bool _originalStackedPlots;

        [ObservableProperty]
        double _alleyLength;

        [ObservableProperty]
        string _alleyUnits;

        [ObservableProperty]
        string _fieldLength;

        [ObservableProperty]
        string _fieldWidth;

        [ObservableProperty]
        bool _hasChanges;

        [ObservableProperty]
        string _mapSize;

        double _plotLength;
        /// <summary>
        /// Starts at 1 because CalculateFieldLength divides by PlotsPerStack.
        /// </summary>
        int _plotsPerStack = 1;

        [ObservableProperty]
        string _plotLengthUnits;

        [ObservableProperty]
        int? _rowsPerPlot;

        double _rowWidth;

        [ObservableProperty]
        string _rowWidthUnits;

        [ObservableProperty]
        double _stackAlleyLength = 1;

        [ObservableProperty]
        bool _stackedPlots;


        public ABLineStep1(
            FieldABLineWizardViewModel parent,
            IApplicationSettingsManager applicationSettingsManager,
            IMapStorageAccess mapStorageAccess,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory) :
            base(parent, loggerFactory)
        {
            _applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
            _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            Header = Resources.Plot_Dimensions;
        }

        public override async Task OnAppeared(FieldABLineWizardMessage message)
        {
            await base.OnAppeared(message);

            await Initialize();
        }

        public double PlotLength
        {
            get => _plotLength;
            set
            {
                // Negative values are dropped without notice, and Invalidate runs only when
                // SetProperty reports an actual change.
                if (value >= 0 && SetProperty(ref _plotLength, value))
                    Invalidate();
            }
        }

        public int PlotsPerStack
        {
            get => _plotsPerStack;
            set
            {
                // Zero is stored as 1, so the division in CalculateFieldLength never divides by
                // zero.
                if (SetProperty(ref _plotsPerStack, value == 0 ? 1 : value))
                    Invalidate();
            }
        }

        public double RowWidth
        {
            get => _rowWidth;
            set
            {
                if (value >= 0 && SetProperty(ref _rowWidth, value))
                    Invalidate();
            }
        }

        public double CalculateFieldLength()
        {
            // Counts the alleys between stacks, e.g. 10 ranges deep with 4 plots per stack gives
            // ceil(2.5) - 1 = 2; without stacking there are none.
            double stacks = StackedPlots ? Math.Ceiling((double)_mapInfo.MapSize.RangesDeep / PlotsPerStack) - 1 : 0;
            // With alley 1, plot 5, 10 ranges and 2 stack alleys of length 2, this gives (1 + 5) *
            // 10 + 2 * 2 = 64.
            double fieldLength = ((AlleyLength + PlotLength) * _mapInfo.MapSize.RangesDeep) +
                (stacks * StackAlleyLength);

            return fieldLength;
        }

        public PlotDimension GetPlotDimensions()
        {
            // Display values are converted back to device units before they are stored in a
            // PlotDimension.
            var alleyLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(AlleyLength, PlotDimension.AlleyLengthUnits);
            var plotLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(PlotLength, PlotDimension.PlotLengthUnits);
            var rowWidth = DevicePropertyFormatter.ConvertBackToDeviceUnits(RowWidth, PlotDimension.PlotWidthUnits);

            // Plot width is row width times rows per plot, e.g. 0.75 * 4 = 3; a null RowsPerPlot
            // uses the reserved default for both arguments.
            var plotDimensions = new PlotDimension(RowsPerPlot ?? ReservedGnssSettings.DefaultRowsPerPlot, rowWidth * (RowsPerPlot ?? ReservedGnssSettings.DefaultRowsPerPlot), plotLength, alleyLength);

            return plotDimensions;
        }

        public StackedPlotsConfiguration GetStackedPlotsConfiguration()
        {
            var stackAlleyLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(StackAlleyLength, PlotDimension.AlleyLengthUnits);

            return new StackedPlotsConfiguration(StackedPlots, PlotsPerStack, stackAlleyLength);
        }

        public async Task Initialize()
        {
            // Map info is loaded first so that the Invalidate call at the end can compute field
            // sizes.
            _mapInfo = await _mapStorageAccess.CachedStorage.GetMapInfo();

            var plotDimensions = await GetSavedOrDefaultPlotDimensions();

            // Each of these assignments triggers Invalidate against the previous baseline; the
            // final Invalidate call corrects HasChanges once the new baseline is set.
            RowsPerPlot = plotDimensions.RowsPerPlot;
            AlleyLength = plotDimensions.DisplayAlleyLength;
            AlleyUnits = plotDimensions.DisplayAlleyUnits;
            PlotLength = plotDimensions.DisplayPlotLength;
            PlotLengthUnits = plotDimensions.DisplayPlotLengthUnits;
            RowWidth = plotDimensions.DisplayRowWidth;
            RowWidthUnits = plotDimensions.DisplayRowWidthUnits;


            // The parent is seeded only while it still holds the default value, so values from an
            // earlier pass through the wizard are kept.
            if (Parent.PlotDimensions.Equals(default(PlotDimension)))
                Parent.PlotDimensions = plotDimensions;

            if (Parent.StackedPlotsConfiguration.Equals(default(StackedPlotsConfiguration)))
                Parent.StackedPlotsConfiguration = new StackedPlotsConfiguration(false, 1, 1);

            StackedPlots = Parent.StackedPlotsConfiguration.HasStackedPlots;
            StackAlleyLength = Parent.StackedPlotsConfiguration.DisplayStackAlleyLength;
            PlotsPerStack = Parent.StackedPlotsConfiguration.PlotsPerStack;

            // Pushes Parent.PlotDimensions to an attached dynamic observer, if there is one.
            UpdateDynamicObserverDimensions();

            // The baseline is taken after every assignment so HasChanges starts false; a null
            // RowsPerPlot is recorded as 1.
            _originalAlleyLength = AlleyLength;
            _originalPlotLength = PlotLength;
            _originalRowWidth = RowWidth;
            _originalRowsPerPlot = RowsPerPlot ?? 1;
            _originalStackedPlots = StackedPlots;
            _originalPlotsPerStack = PlotsPerStack;
            _originalStackAlleyLength = StackAlleyLength;

            Invalidate();
        }

        public void UpdateDynamicObserverDimensions()
        {
            // Does nothing unless the GNSS device is an attachment whose parent is a dynamic
            // observer.
            if (Parent.GnssDevice is IGnssAttachment attachment
                && attachment.AttachedParent is IDynamicObserverDevice dynamicObserverDevice)
            {
                dynamicObserverDevice.UpdatePlotDimension(Parent.PlotDimensions);
            }
        }

        /// <summary>
        /// Writes the current values to the parent wizard, the saved default settings and the GNSS
        /// plugin manager, then updates the observer last so it reads the new
        /// Parent.PlotDimensions.
        /// </summary>
        public void UpdateMapInfoFieldDimensions()
        {
            var plotDimensions = GetPlotDimensions();

            Parent.PlotDimensions = plotDimensions;
            ReservedGnssSettings.SetDefaultPlotDimensions(_applicationSettingsManager, plotDimensions);

            var stackedPlotsConfig = GetStackedPlotsConfiguration();

            Parent.StackedPlotsConfiguration = stackedPlotsConfig;

            GnssPluginManager gnssPluginManager = Parent.GnssDevice.Manager;
            gnssPluginManager.SetCurrentPlotDimensions(plotDimensions);
            gnssPluginManager.HasStackedPlots = StackedPlots;
            gnssPluginManager.PlotsPerStack = PlotsPerStack;
            gnssPluginManager.StackAlleyLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(StackAlleyLength, MapUnits.AlleyLength);

            UpdateDynamicObserverDimensions();
        }

        protected override bool CanGoNext()
        {
            // The setters accept zero, but Next stays disabled until map info is loaded and all
            // three lengths are strictly positive.
            return _mapInfo != null
                && AlleyLength > 0
                && PlotLength > 0
                && RowWidth > 0;
        }

        protected override Task<IView> CreateView()
        {
            return Task.FromResult(_viewFactory.CreateView<ABLineStep1View>());
        }

        protected override Task Next()
        {
            // Commits before loading step 2 so the new step sees the updated parent values.
            UpdateMapInfoFieldDimensions();

            return Parent.LoadStep(
                new ABLineStep2(
                    this,
                    Parent,
                    _applicationSettingsManager,
                    _mapStorageAccess,
                    _viewFactory,
                    _viewModelLocator,
                    _loggerFactory));
        }

        private bool CanChangeFieldDimensions()
        {
            // Zero lengths are allowed here; the command is enabled only when something differs
            // from the baseline.
            return PlotLength >= 0
                && RowWidth >= 0
                && HasChanges;
        }

        [RelayCommand(CanExecute = nameof(CanChangeFieldDimensions))]
        private Task ChangeFieldDimensions()
        {
            UpdateMapInfoFieldDimensions();

            // Opens step 4 with the field dimensions section expanded and the A-point section
            // collapsed.
            return Parent.LoadStep(new ABLineStep4(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, false)
            {
                ExpandFieldDimensions = true,
                ExpandAPointInfo = false
            });
        }

        async Task<PlotDimension> GetSavedOrDefaultPlotDimensions()
        {
            // New data uses the stored defaults from the app settings; otherwise the parent's
            // current dimensions are reused.
            var isNew = await IsNew();

            return isNew ? ReservedGnssSettings.GetDefaultPlotDimensions(Parent.AppSettings) : Parent.PlotDimensions;
        }

        void Invalidate()
        {
            // A 0.001 tolerance keeps floating-point noise from counting as an edit, e.g. 2.0004
            // against 2.0 is not a change.
            var hasChanges = Math.Abs(AlleyLength - _originalAlleyLength) > .001
                || Math.Abs(PlotLength - _originalPlotLength) > .001
                || Math.Abs(RowWidth - _originalRowWidth) > .001
                || RowsPerPlot != _originalRowsPerPlot
                || StackedPlots != _originalStackedPlots
                || PlotsPerStack != _originalPlotsPerStack
                || Math.Abs(StackAlleyLength - _originalStackAlleyLength) > .001;

            HasChanges = hasChanges;

            // Before map info loads, only HasChanges is updated; the display strings and command
            // states stay as they are.
            if (_mapInfo == null)
                return;

            var fieldLength = CalculateFieldLength();
            // E.g. row width 0.75, 4 rows per plot and 8 rows wide give 24 in plot-width display
            // units before conversion to feet or meters.
            var fieldWidth = RowWidth * (RowsPerPlot ?? 1) * _mapInfo.MapSize.RowsWide;
            var fromUnit = DevicePropertyFormatter.GetDisplayUnit(MapUnits.PlotWidth);
            var toUnit = DevicePropertyFormatter.DisplayUnits == Devices.DeviceProperties.Units.Imperial ? Unit.Feet : Unit.Meter;

            // Formatted with at most two decimals and labelled with the plot length units, e.g.
            // "64 ft".
            FieldLength = $"{fieldLength:0.##} {PlotLengthUnits}";

            fieldWidth = UnitConverter.ConvertValue(fieldWidth, fromUnit, toUnit);

            // The width string also uses the plot length units label.
            FieldWidth = $"{fieldWidth:0.##} {PlotLengthUnits}";

            // Shown as ranges by rows, e.g. "10x8".
            MapSize = $"{_mapInfo.MapSize.RangesDeep}x{_mapInfo.MapSize.RowsWide}";

            InvalidateCommands();
        }

        protected override void InvalidateCommands()
        {
            // Refreshes this step's command before the base class refreshes its own.
            ChangeFieldDimensionsCommand.InvalidateCanExecute();

            base.InvalidateCommands();
        }

        async Task<bool> IsNew()
        {
            // Treated as new when either parent value is still the default.
            var isNew = Parent.PlotDimensions.Equals(default(PlotDimension)) || Parent.StackedPlotsConfiguration.Equals(default(StackedPlotsConfiguration));

            if (isNew)
                return isNew;

            // Otherwise the data counts as new only when storage has no rows-per-plot value.
            var rowsPerPlot = await _mapStorageAccess.CachedStorage.GetRowsPerPlot();

            return rowsPerPlot == null;
        }

        /// <summary>
        /// These generated property hooks send each edit of the observable inputs through
        /// Invalidate.
        /// </summary>
        partial void OnAlleyLengthChanged(double value)
        {
            Invalidate();
        }

        partial void OnAlleyUnitsChanged(string value)
        {
            Invalidate();
        }

        partial void OnRowsPerPlotChanged(int? value)
        {
            Invalidate();
        }

        partial void OnStackAlleyLengthChanged(double value)
        {
            Invalidate();
        }

        partial void OnStackedPlotsChanged(bool value)
        {
            Invalidate();
        }
    }
}
