/*
 * Colours and labels map plots for one active-treatment attribute, by the sprayer boom assigned to
 * each treatment. Create builds the instance and awaits Load, which reads the active treatment id,
 * the treatment-to-boom mapping and a colour scale. Load then subscribes to trait-data and
 * next-plot events, which Dispose removes. GetPlotStyle and GetPlotText read the recorded value
 * for the selected repetition and fall back to the prescribed identifier value. The style also
 * marks the GPS plot and any treatments on inactive booms, and settings, once created, choose the
 * repetition and redraw the whole map when they change.
 */
using DotNext.Collections.Generic;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.Maps;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ELBELIA.Sprayer;

public sealed class SprayerSpatialProvider : SpatialProvider, ICaptionedSpatialProvider
{
    private readonly ISprayerDevice _sprayer;
    private readonly ISprayerMapProvider _sprayerMapProvider;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Filled by Load before the mapping is requested, because ConvertSpatialAttributeToID falls
    /// back to it.
    /// </summary>
    private string? _activeTreatmentId = null;
    /// <summary>
    /// Maps treatment name to boom number. It stays null until Load finishes, so TreatmentMap is
    /// only valid on instances returned by Create.
    /// </summary>
    private IReadOnlyDictionary<string, int>? _treatmentMap = null;
    private ISpatialLegendViewModel? _legend;
    /// <summary>
    /// Stays null until Settings is first read, and for non-repetitive attributes. In both cases
    /// GetPlotStyle and GetPlotText use today's repetition.
    /// </summary>
    private SprayerSpatialSettings? _settings;

    /// <summary>
    /// Private so that every instance goes through Create, whose awaited Load fills the fields the
    /// getters rely on.
    /// </summary>
    private SprayerSpatialProvider(ISprayerDevice sprayer, SpatialAttribute spatialAttribute, IMapStorageAccess mapStorage, ISprayerMapProvider sprayerMapProvider, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) 
	    : base(mapStorage, loggerFactory)
	{
        _sprayer = sprayer ?? throw new ArgumentNullException(nameof(sprayer));
        _sprayerMapProvider = sprayerMapProvider ?? throw new ArgumentNullException(nameof(sprayerMapProvider));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        SpatialAttribute = spatialAttribute ?? throw new ArgumentNullException(nameof(spatialAttribute));
	}

    private async Task Load(ISprayerDevice sprayer, SpatialAttribute spatialAttribute)
    {
        // Must come first, because the next line's conversion returns this id when the attribute
        // name has no dash-separated treatment id.
        _activeTreatmentId = await _sprayerMapProvider.GetActiveTreatmentId();
        string treatmentId = ConvertSpatialAttributeToID(spatialAttribute.Name);
        _treatmentMap = await _sprayerMapProvider.GetTreatmentMapping(treatmentId);

        // One colour band per boom position in the full boom list, as GetBoomColor indexes by it.
        // Example: 6 booms give bands for 1 to 6.
        ColorMap = HeatMapColorProvider.ToColorDictionary(CreateColors(1, sprayer.Booms.Count()), true);

        // Both subscriptions taken here are released in Dispose.
        StorageAccess.TraitDataChanged += WhenTraitDataChanges;
        _sprayer.SprayController.NextPlotChanged += WhenNextPlotChanges;
    }

    public static async Task<SprayerSpatialProvider> Create(ISprayerDevice sprayer, SpatialAttribute spatialAttribute, IMapStorageAccess mapStorage, ISprayerMapProvider sprayerMapProvider, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
    {
        var provider = new SprayerSpatialProvider(sprayer, spatialAttribute, mapStorage, sprayerMapProvider, dispatcher, loggerFactory);
        await provider.Load(sprayer, spatialAttribute);

        return provider;
    }

    public SpatialAttribute SpatialAttribute { get; }

    public IReadOnlyDictionary<string, int> TreatmentMap => _treatmentMap!;

    internal HeatMapColorProvider.ColorDictionary ColorMap { get; set; } = null!;

    /// <summary>
    /// Shows the selected repetition. The caption is empty when there are no settings or when
    /// today's repetition is selected.
    /// </summary>
    public string GetCaption()
    {
        if (_settings is null)
            return string.Empty;

        return (_settings.SelectedRepId == RepetitiveId.Today) 
            ? string.Empty 
            : _settings.SelectedRepId.ToString();
    }

    public override ISpatialLegendViewModel? Legend => _legend ??= CreateLegend();

    /// <summary>
    /// For attributes that yield no settings, CreateSpatialSettings returns null, so ??= stores
    /// nothing and the check runs again on each read.
    /// </summary>
    public override ISpatialSettingsViewModel? Settings => _settings ??= CreateSpatialSettings();

    public override async ValueTask<SpatialStyle> GetPlotStyle(PlotKey plotKey)
    {
        RepetitiveId repId;
        // The selected repetition applies only to trait attributes whose settings exist; anything
        // else reads today's data.
        if (SpatialAttribute.Attribute is Trait trait && _settings is not null)
        {
            repId = _settings.SelectedRepId;
        }
        else
        {
            repId = RepetitiveId.Today;
        }

        var data = await StorageAccess.CachedStorage.GetPlotData(new TraitDataKey(SpatialAttribute.Name, repId, plotKey));
        object rxData;
        bool isSprayed = false;
        // With no recorded value, the prescribed treatment from identifier data is used instead,
        // and isSprayed stays false so its colours are drawn translucent below.
        if (data?.StringValue == null)
        {
            var identifierData = await StorageAccess.CachedStorage.GetIdentifierData(new IdentifierDataKey(ConvertSpatialAttributeToID(SpatialAttribute.Name), plotKey));
            if (identifierData == null || identifierData.Value == null)
            {
                // With neither recorded nor prescribed data, the plot gets grey text and default
                // fills, and still keeps the GPS highlight.
                var defaultStyle = new SpatialStyle(Brushes.Gray, SpatialStyle.Default.FillColors);

                if (_sprayer.SprayController.GpsPlot != null && _sprayer.SprayController.GpsPlot.PlotKey == plotKey)
                {
                    defaultStyle.BorderThickness = 6;
                    defaultStyle.BorderBrush = Colors.Aqua;
                }

                return defaultStyle;
            }

            rxData = identifierData.Value;
        }
        else
        {
            isSprayed = true;
            rxData = data.StringValue!;
        }

        var treatments = SprayerMapProvider.ParseTreatments(Convert.ToString(rxData)!);
        // An empty parse result falls back to the default style, with only the GPS highlight
        // added.
        if (treatments is null || treatments.Count == 0)
        {
            var style = SpatialStyle.Default;

            if (_sprayer.SprayController.GpsPlot != null && _sprayer.SprayController.GpsPlot.PlotKey == plotKey)
            {
                style.BorderThickness = 6;
                style.BorderBrush = Colors.Aqua;
            }

            return style;
        }

        bool colorWasSet = false;
        var colors = new List<Color>();
        foreach (var treatment in treatments)
        {
            //look for the boom number for transmission to the plotkey.
            int boom = TreatmentMap.ContainsKey(treatment) ? TreatmentMap[treatment] : 0;
            Color color = GetBoomColor(boom);

            if (!isSprayed)
            {
                // Unsprayed treatments keep their boom colour at alpha 0x3f, which is 63 of 255,
                // or roughly a quarter of full opacity.
                color.A = 0x3f;
            }

            // A treatment on a boom the sprayer reports as inactive is painted black and flags the
            // plot. Boom 0 means no mapping and is never flagged.
            if ((boom > 0) && (!_sprayer.HasActiveBoom(boom)))
            {
                color = Colors.Black;
                colorWasSet = true;
            }
            
            colors.Add(color);
        }

        // The text contrasts with the first treatment colour only for sprayed plots, while
        // prescribed plots use black. Any inactive-boom treatment turns the text red.
        var textColor = isSprayed ? Alta.Map.HeatMapColorProvider.GetTextColor(colors.First()) : Colors.Black;

        if (colorWasSet)
        {
            textColor = Colors.Red;
        }

        var brush = new SolidColorBrush(textColor);
        // Freezing makes the brush read-only, which lets WPF use it from threads other than the
        // one that created it.
        brush.Freeze();

        var attributeStyle = new SpatialStyle(brush, [.. colors]);

        if (_sprayer.SprayController.GpsPlot != null && _sprayer.SprayController.GpsPlot.PlotKey == plotKey)
        {
            attributeStyle.BorderThickness = 6;
            attributeStyle.BorderBrush = Colors.Aqua;
        }

        // Applied after the GPS highlight, so the thinner red border wins when both cases hold.
        if (colorWasSet)
        {
            attributeStyle.BorderThickness = 3;
            attributeStyle.BorderBrush = Colors.Red;
        }

        return attributeStyle;
    }

    public override async ValueTask<string> GetPlotText(PlotKey plotKey)
    {
        RepetitiveId repId;
        if (SpatialAttribute.Attribute is Trait trait && _settings is not null)
        {
            repId = _settings.SelectedRepId;
        }
        else
        {
            repId = RepetitiveId.Today;
        }

        var data = await StorageAccess.CachedStorage.GetPlotData(new TraitDataKey(SpatialAttribute.Name, repId, plotKey));
        // Unlike GetPlotStyle, an empty recorded string here also falls back to the identifier
        // value.
        if (data is not null && !string.IsNullOrEmpty(data.StringValue))
            return data.StringValue;

        var identifierData = await StorageAccess.CachedStorage.GetIdentifierData(new IdentifierDataKey(ConvertSpatialAttributeToID(SpatialAttribute.Name), plotKey));
        if (identifierData == null || identifierData.Value == null)
            return string.Empty;

        return Convert.ToString(identifierData.Value)!;
    }

    /// <summary>
    /// Example: "ActiveTreatment_ABC-2" loses its prefix to become "ABC-2" and is then cut at the
    /// dash to "ABC". A name without a dash, or a null or empty name, yields the active treatment
    /// id.
    /// </summary>
    private string? ConvertSpatialAttributeToID(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return _activeTreatmentId;
        }

        string treatmentId = name.Replace("ActiveTreatment_", string.Empty);
        int dashIndex = treatmentId.IndexOf('-');
        if (dashIndex >= 0)
        {
            return treatmentId.Substring(0, dashIndex);
        }

        return _activeTreatmentId;
    }

    /// <summary>
    /// Example for CreateColors(1, 6): step = 5/6 ≈ 0.833 and start = 0.99, giving seven stops at
    /// 0.99, 1.82, 2.66, 3.49, 4.32, 5.16 and 5.99. Key 0 holds dark grey and key 6.01 holds dim
    /// grey.
    /// </summary>
    public static SortedDictionary<double, Color> CreateColors(int min, int max)
    {
        var colors = new SortedDictionary<double, Color>
        {
            { 0, Colors.DarkGray }
        };

        double step = (max - min) / 6d;
        double start = min - 0.01d;
        // With a single value, a range too narrow, or max below min (a negative step), two green
        // stops bracket min. For example, CreateColors(1, 1) gives stops at 0.99 and 1.001, then
        // dim grey at 1.01.
        if (min == max || step <= 0.001d)
        {
            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#63BA45"));
            colors.Add(min + 0.001d, (Color)ColorConverter.ConvertFromString(@"#63BA45"));
        }
        else
        {
            for (int i = 0; i < 7; i++, start += step)
            {
                switch (i)
                {
                    case 0:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#63BA45"));
                            break;
                        }
                    case 1:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#FCB827"));
                            break;
                        }
                    case 2:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#F6821F"));
                            break;
                        }
                    case 3:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#E03A3E"));
                            break;
                        }
                    case 4:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#973D93"));
                            break;
                        }
                    case 5:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#8D41D9"));
                            break;
                        }
                    case 6:
                        {
                            colors.Add(start, (Color)ColorConverter.ConvertFromString($"#009DDC"));
                            break;
                        }
                }
            }
        }

        // SortedDictionary.Add throws on a duplicate key, so this closing stop must stay distinct
        // from key 0 and from the stops above.
        colors.Add(max + 0.01d, Colors.DimGray);

        return colors;
    }

    private ISpatialLegendViewModel CreateLegend()
    {
        return new TreatmentLegendViewModel(this, StorageAccess.MapContext, _dispatcher);
    }

    private SprayerSpatialSettings? CreateSpatialSettings()
    {
        // Only repetitive traits get settings. The handler attached here redraws the whole map
        // when the selection changes.
        if (SpatialAttribute.Attribute is Trait trait && trait.Repetitive)
        {
            var settings = new SprayerSpatialSettings(StorageAccess, SpatialAttribute.Name, _dispatcher, _loggerFactory);
            settings.SettingsChanged += WhenSettingsChange;

            return settings;
        }

        return null;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // Removes the same handlers Load attached, so storage and the spray controller stop
        // calling into a disposed provider.
        StorageAccess.TraitDataChanged -= WhenTraitDataChanges;
        _sprayer.SprayController.NextPlotChanged -= WhenNextPlotChanges;
    }

    /// <summary>
    /// The colour depends on the boom's position in the device list, not on its number. With booms
    /// numbered 3, 5 and 7, boom 5 is second and reads index 2, while number 0 returns dark grey
    /// directly.
    /// </summary>
    public Color GetBoomColor(int boomNumber)
    {
        if (boomNumber == 0)
        {
            return Colors.DarkGray;
        }

        var booms = _sprayer.Booms.ToList();
        var boom = booms.FirstOrDefault(x => x.BoomNumber == boomNumber);
        var adjustedIndex = booms.IndexOf(boom) + 1;
        return ColorMap[adjustedIndex];
    }

    /// <summary>
    /// Redraws both the new and the former next plot, so each one picks up its current style.
    /// </summary>
    private void WhenNextPlotChanges(object? sender, SpatialPlotChangedEventArgs e)
    {
        if (e.Next != null)
        {
            NotifyPlotsInvalidated(e.Next.PlotKey);
        }

        if (e.Previous != null)
        {
            NotifyPlotsInvalidated(e.Previous.PlotKey);
        }
    }

    /// <summary>
    /// A new repetition changes the data of every plot, so the whole map is invalidated.
    /// </summary>
    private void WhenSettingsChange(object? sender, EventArgs e)
    {
        NotifyMapInvalidated();
    }

    /// <summary>
    /// Only changes to this provider's own trait cause a redraw, and then only of the affected
    /// plot.
    /// </summary>
    private void WhenTraitDataChanges(object? sender, PlotDataChangedEventArgs<TraitDataKey> e)
    {
        if (e.DataKey.TraitName == SpatialAttribute.Name)
        {
            NotifyPlotsInvalidated(e.DataKey.PlotKey);
        }
    }
}
