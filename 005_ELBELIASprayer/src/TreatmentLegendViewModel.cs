/*
 * Builds the map legend for sprayer treatments at construction time. It holds one entry per
 * treatment in the spatial provider's treatment map, coloured by GetBoomColor of that entry's
 * value, followed by three fixed entries for the next GNSS position, inactive treatments and a
 * missing boom. For a map with two treatments, the legend therefore holds five entries in that
 * order.
 */
using System.Diagnostics.CodeAnalysis;

using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;

using DorneBex.Mvvm;

using Microsoft.Extensions.Logging;

using System.Collections.ObjectModel;
using System.Linq;

namespace ELBELIA.Sprayer;

using Resources = ELBELIA.Sprayer.Properties.Resources;

public sealed class TreatmentLegendViewModel : SpatialLegendViewModel<TreatmentLegendMessage>
{
    private readonly SprayerSpatialProvider _spatialProvider;
    private readonly IAsyncDispatcher _dispatcher;

    public TreatmentLegendViewModel(SprayerSpatialProvider spatialProvider, MapProjectContext context, IAsyncDispatcher dispatcher)
        : base(context)
    {
        _spatialProvider = spatialProvider ?? throw new System.ArgumentNullException(nameof(spatialProvider));
        _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));

        CreateLegend();
    }

    /// <summary>
    /// MemberNotNull tells the compiler that LegendElements is set when this returns, which lets
    /// the constructor's call count as initialising it.
    /// </summary>
    [MemberNotNull(nameof(LegendElements))]
    public override void CreateLegend()
    {
        // Treatment entries keep the treatment map's enumeration order and use each key as the
        // label.
        var elements = _spatialProvider.TreatmentMap.Select(item => (item, item.Key)).Select(a => (treatmentName: a.item.Key, color: _spatialProvider.GetBoomColor(a.item.Value))).Select(a => new LegendElement(a.color, a.treatmentName, _dispatcher)).ToList();
        
        elements.Add(new LegendElement(new SpatialStyle(System.Windows.Media.Brushes.White, System.Windows.Media.Colors.White) {BorderThickness = 4, BorderBrush = System.Windows.Media.Colors.Aqua }, Resources.GNSS_Next_Position, _dispatcher));
        
        elements.Add(new LegendElement(new SpatialStyle(System.Windows.Media.Brushes.White, System.Windows.Media.Colors.DarkGray), Resources.Inactive_Treatment, _dispatcher));

        elements.Add(new LegendElement(new SpatialStyle(System.Windows.Media.Brushes.Red, System.Windows.Media.Colors.Black) { BorderThickness = 2, BorderBrush = System.Windows.Media.Colors.Red }, Resources.Boom_Missing, _dispatcher));
        
        // Wrapping the list in a ReadOnlyCollection stops callers from adding or removing entries
        // through LegendElements.
        LegendElements = new ReadOnlyCollection<LegendElement>(elements);
    }

    public override IScreenChangeMessage CreateScreenMessage()
    {
        return new TreatmentLegendMessage(this);
    }
}
