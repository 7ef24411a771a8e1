/*
 * Runs the first part of a lightbox wizard that sets up an A/B line or a field layout, then hands
 * control to the right step. On appearing, it reads plot dimensions and the stacked-plots
 * configuration from map storage. It then picks the starting step: field layout selection or field
 * layout step 1, an existing A/B line shown in step 4, or step 0 when no line exists. Each step is
 * built with this view model, which holds the shared points, corners, plot settings and GNSS
 * device. On closing, the current step may veto, and it is disposed only if it does not.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using GARRINIX;
using GARRINIX.Geometry;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    /// <summary>
    /// Start of wizard that fixes the A and B Points stored in the Storage file.
    /// It also invokes the next required steps.
    /// </summary>
    [Injectable(InjectAs.Transient)]
    public partial class FieldABLineWizardViewModel : WizardLightboxViewModel<FieldABLineWizardMessage, ABLineWizardStep>
    {
        private readonly IMapStorageAccess _mapStorageAccess;
        private readonly IViewFactory _viewFactory;
        private readonly IMapProjectManager _mapProjectManager;
        private readonly ISettings _settings;
        private readonly IViewModelLocator _viewModelLocator;
        private readonly IAsyncDispatcher _dispatcher;
        private readonly IApplicationSettingsManager _applicationSettingsManager;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// The toolkit generates an APoint property from this field that raises change
        /// notifications; LoadAbLine assigns through it.
        /// </summary>
        [ObservableProperty]
        private Point2D _aPoint;

        [ObservableProperty]
        private Point2D _bPoint;

        public FieldABLineWizardViewModel(IMapStorageAccess mapStorageAccess,
            IPluginAccessor pluginAccessor,
            IMapProjectManager mapProjectManager,
            ISettings settings,
            IApplicationSettingsManager settingsManager,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            IAsyncDispatcher dispatcher,
            ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _applicationSettingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            ArgumentNullException.ThrowIfNull(pluginAccessor, nameof(pluginAccessor));

            // Keeps the first enabled device interface that is an IGnssPlugin. If none qualifies,
            // the last cast leaves GnssDevice null.
            foreach (var d in pluginAccessor.AllEnabledDeviceInterfaces)
            {
                GnssDevice = d as IGnssPlugin;
                if (GnssDevice != null)
                    break;
            }
        }

        public FieldCorner ACorner { get; set; }

        /// <summary>
        /// Application settings
        /// </summary>
        public IApplicationSettingsProvider AppSettings => _applicationSettingsManager.Provider;

        public FieldCorner BCorner { get; set; }

        /// <summary>
        /// Null when no enabled device interface implements IGnssPlugin.
        /// </summary>
        public IGnssPlugin? GnssDevice { get; }

        public bool IsManualAPoint { get; set; }

        public PlotDimension PlotDimensions { get; set; }

        public StackedPlotsConfiguration StackedPlotsConfiguration { get; set; }

        public Task Hide()
        {
            return Message.TryHide();
        }

        /// <summary>
        /// Load an AB Line and returns true if GNSS Offsets can be applied, otherwise false.
        /// </summary>
        public async Task<bool> LoadAbLine(FieldABLine abLine)
        {
            // Stays true only while both originally captured points are present in storage.
            var applyGnssOffsets = true;

            APoint = await _mapStorageAccess.Storage.GetOriginalCapturedAPoint();
            BPoint = await _mapStorageAccess.Storage.GetOriginalCapturedBPoint();

            // If either captured point is missing, both are replaced from the A/B line. This keeps
            // A and B from the same source, and the result reports that GNSS offsets should not be
            // applied.
            if (APoint == null || BPoint == null)
            {
                APoint = abLine.PointA;
                BPoint = abLine.PointB;
                applyGnssOffsets = false;
            }

            // Corners come from the line's orientation whichever source the points came from.
            LoadCornerOrientation(abLine);
            return applyGnssOffsets;
        }

        public override async Task OnAppeared(FieldABLineWizardMessage message)
        {
            // Needed for opening the wizard screen.
            await base.OnAppeared(message);

            // Read before any step loads, so every starting branch sees current plot settings.
            PlotDimensions = await _mapStorageAccess.Storage.GetPlotDimensions();
            StackedPlotsConfiguration = await _mapStorageAccess.Storage.GetStackedPlotsConfiguration();

            // The field layout branch always returns here, so stored A/B lines are not consulted
            // in that mode.
            if (message.IsFieldLayout)
            {
                // A newly created folder holds no files, so this path falls through to field
                // layout step 1.
                if (!Directory.Exists(ReservedGnssSettings.FieldLayoutFolder))
                {
                    Directory.CreateDirectory(ReservedGnssSettings.FieldLayoutFolder);
                }
                else
                {
                    // Without a search option, GetFiles looks only in the folder itself, not in
                    // subfolders.
                    var files = Directory.GetFiles(ReservedGnssSettings.FieldLayoutFolder, "*.kml");
                    if (files.Length > 0)
                    {
                        await LoadStep(new FieldLayoutSelectionViewModel(this, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory));
                        return;
                    }
                    
                }   
                    // Reached when the folder was just created or has no .kml files.
                    await LoadStep(new FieldLayoutStep1(this, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory));
                    return;
                
            }

            var abLines = await _mapStorageAccess.Storage.TryGetABLines();
            // Only the first stored A/B line is used. An empty result leads to step 0.
            var abLine = abLines.FirstOrDefault();
            if (abLine != null)
            {
                var applyGnssOffsets = await LoadAbLine(abLine);
                // Step 4 receives the flag from LoadAbLine, telling it whether the points came
                // from the captured originals.
                await LoadStep(new ABLineStep4(null, this, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, applyGnssOffsets));
            }
            else
            {
                await LoadStep(new ABLineStep0(this, _mapProjectManager, _settings, _applicationSettingsManager, _viewFactory, _viewModelLocator, _dispatcher, _loggerFactory));
            }
        }

        public override async Task OnDisappearing(FieldABLineWizardMessage message, CancelEventArgs cancelEventArgs)
        {
            // If an earlier handler already cancelled the close, nothing here runs, including the
            // base handler.
            if (!cancelEventArgs.Cancel)
            {
                if (CurrentStep != null)
                {
                    // The step may set Cancel to keep the wizard open. It is then not disposed,
                    // but the base handler below still runs with the same arguments.
                    await CurrentStep.OnDisappearing(message, cancelEventArgs);
                    if (!cancelEventArgs.Cancel)
                    {
                        CurrentStep.Dispose();
                    }
                }

                await base.OnDisappearing(message, cancelEventArgs);
            }
        }

        protected internal void LoadCornerOrientation(FieldABLine abLine)
        {
            // Maps each of the eight orientations to its start and end corner. For example,
            // TopRightToBottomRight gives A = TopRight and B = BottomRight. Any other value throws
            // and leaves both corners unchanged.
            var (aCorner, bCorner) = abLine.Orientation switch
            {
                ABLineOrientation.BottomLeftToTopLeft => (FieldCorner.BottomLeft, FieldCorner.TopLeft),
                ABLineOrientation.TopLeftToTopRight => (FieldCorner.TopLeft, FieldCorner.TopRight),
                ABLineOrientation.TopRightToBottomRight => (FieldCorner.TopRight, FieldCorner.BottomRight),
                ABLineOrientation.BottomRightToBottomLeft => (FieldCorner.BottomRight, FieldCorner.BottomLeft),
                ABLineOrientation.BottomLeftToBottomRight => (FieldCorner.BottomLeft, FieldCorner.BottomRight),
                ABLineOrientation.BottomRightToTopRight => (FieldCorner.BottomRight, FieldCorner.TopRight),
                ABLineOrientation.TopRightToTopLeft => (FieldCorner.TopRight, FieldCorner.TopLeft),
                ABLineOrientation.TopLeftToBottomLeft => (FieldCorner.TopLeft, FieldCorner.BottomLeft),
                _ => throw new ArgumentOutOfRangeException(nameof(abLine.Orientation)),
            };

            ACorner = aCorner;
            BCorner = bCorner;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The current step is also released when the wizard itself is disposed.
            CurrentStep?.Dispose();
        }

        internal async Task LoadStep(ABLineWizardStep step)
        {
            // The base class loads the step first. The step's OnAppeared then runs with the
            // wizard's own message, so every step sees the message that opened the wizard.
            await base.LoadStep(step);
            await step.OnAppeared(Message);
        }
    }
}
