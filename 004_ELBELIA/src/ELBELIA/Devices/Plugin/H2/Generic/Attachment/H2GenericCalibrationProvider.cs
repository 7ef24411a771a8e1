using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HSeriesGG.Calibration;
using ELBELIA.Devices.VCG;
using ELBELIA.Alta.Plugins;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
///     Provides the list of calibrators applicable given the GrainGage model in use.
/// </summary>
public class H2GenericCalibrationProvider : ICalibratorProvider
{
    private readonly PluginConfiguration _configuration;
    private readonly IVCGDevice _grainGage;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Built lazily on first read and reset to null when the gauge type changes, so the list always
    /// matches the current type.
    /// </summary>
    private IList<ICalibrator>? _calibrators;

    /// <summary>
    ///     CTOR
    /// </summary>
    /// <param name="grainGage">The <see cref="IVCGDevice" />.</param>
    /// <param name="configuration">The <see cref="PluginConfiguration"/>.</param>
    /// <param name="loggerFactory">The <see cref="ILoggerFactory"/>.</param>
    public H2GenericCalibrationProvider(IVCGDevice grainGage, PluginConfiguration configuration, ILoggerFactory loggerFactory)
    {
        _grainGage = grainGage;
        _configuration = configuration;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Subscribe to changes
        if( _grainGage is VCGDevice vcg )
        {
            // Only a concrete VCGDevice raises type changes; with any other IVCGDevice the cached
            // list is never invalidated.
            vcg.GrainGageTypeChanged += OnGrainGageTypeChanged;
        }
    }


    /// <summary>
    ///     The list of calibrators implemented by this device.
    /// </summary>
    public IList<ICalibrator>? Calibrators
    {
        // Each gauge type maps to its own calibrator set; GenII gets one advanced calibrator, and
        // every other type gets an empty list, never null.
        get
        {
            if( _calibrators is not null )
            {
                return _calibrators;
            }

            _calibrators = new List< ICalibrator >();
            switch( _grainGage.GrainGageType )
            {
                case GrainGageType.GenII:
                    _calibrators.Add( new GatewaySlopeAndMotionCalibrator( _grainGage, _loggerFactory ) { Advanced = true } );
                    break;
            }

            return _calibrators;
        }
    }

    /// <summary>
    ///     Is diagnostics mode enabled?
    /// </summary>
    public bool IsDiagnosticsEnabled { get; set; }

    private void OnGrainGageTypeChanged( object? sender, DevicePropertyChangedEventArgs< GrainGageType > e )
    {
        // Clearing the cache makes the next read rebuild the list for the new type instead of
        // returning calibrators for the old one.
        _calibrators = null;
    }
}
