using System.Diagnostics;
using DorneBex.Core.Timers;
using ELBELIA.Alta.Gnss;
using ELBELIA.Gnss.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Gnss;

/// <summary>The offset plot and field events over the loaded attachment's field observer: each moved earlier by its offset.</summary>
[Collection(GnssCollection.Name)]
public sealed class FieldEventOffsetTests
{
    // The observer schedules events in timer-provider (Stopwatch) ticks: an entry event comes 1 s early, an exit
    // event 2 s early, whatever the platform's Stopwatch frequency.
    [Theory]
    [InlineData(PlotEventType.PlotEntry, 1.0)]
    [InlineData(PlotEventType.FieldEntry, 1.0)]
    [InlineData(PlotEventType.FieldExit, 2.0)]
    public async Task ProjectOffset_MovesTheEventEarlierByItsOffset(PlotEventType type, double seconds)
    {
        await using var host = await GnssPluginHost.Load();
        await host.Host.CreateAndActivateMap("offsets", 2, 1);
        using var observer = new FieldObserver(host.Host.Maps.MapAccess.Storage, host.Host.Services.GetRequiredService<IPreciseTimerProvider>(),
            host.Attachment, host.Host.LoggerFactory.CreateLogger<FieldObserver>());
        var offsets = new OffsetFieldEvents(observer, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
            host.Host.LoggerFactory.CreateLogger<OffsetFieldEvents>());
        var due = Stopwatch.GetTimestamp() + 10 * Stopwatch.Frequency;

        var moved = offsets.ProjectOffset(new ProjectedPlotEvent(due, Edge.Bottom, type, null!, new ELBELIA.Alta.Map.PlotPosition(1, 1), 0, null!));

        Assert.Equal(due - (long)(seconds * Stopwatch.Frequency), moved!.DueTime);
    }
}
