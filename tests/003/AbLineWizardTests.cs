// The AB-line wizard and the field layouts, the wizard view model made by the host's view-model locator
// (its screen message shown), on the attachment's positions. The A-point and B-point capture steps and step 4 set
// WPF brushes in their constructors, so each run ends where the next step would be built: the test checks what the
// step did before that, and that it stops there for want of WPF (PresentationCore) and nothing else.
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Map;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Gnss.Plugin.ViewModels;
using GARRINIX;
using GARRINIX.Geometry;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public sealed class AbLineWizardTests
{
    private static readonly Point2D A = new(-111.811878, 41.751367);

    /// <summary>The wizard's screen shown as the AB-line button and the field-layout menu show it.</summary>
    private static async Task<FieldABLineWizardViewModel> ShowWizard(bool fieldLayout = false)
    {
        var message = new FieldABLineWizardMessage { IsFieldLayout = fieldLayout };
        await message.Show();
        return message.ViewModel!;
    }

    /// <summary>The step runs until it builds a step whose constructor sets WPF brushes.</summary>
    internal static async Task StopsAtWpf(Func<Task> step)
    {
        var e = await Assert.ThrowsAsync<FileNotFoundException>(step);
        Assert.StartsWith("Could not load file or assembly 'PresentationCore", e.Message);
    }

    private static void Near(Point2D expected, Point2D actual) => Assert.True(GeoMath.GetDistance(expected, actual).Meters < 0.01);

    /// <summary>The services the wizard's steps pass on to the steps they build.</summary>
    private static (IMapStorageAccess Map, IViewFactory Views, IViewModelLocator Locator) Services(GnssPluginHost host) =>
        (host.Host.Maps.MapAccess, host.Host.ViewFactory,
            host.Host.FindPlugin<GnssAttachmentPluginCreator>()!.Services!.GetRequiredService<IViewModelLocator>());

    [Fact]
    public async Task NewLine_DimensionsGoToTheWizardSettingsAndPlugin_ManualAPoint_BFromManualBearing()
    {
        await using var host = await GnssPluginHost.Load();
        await host.Host.CreateAndActivateMap("wizard", 4, 6);
        var feed = await FieldFeed.Attach(host);
        var wizard = await ShowWizard();

        await Assert.IsType<ABLineStep0>(wizard.CurrentStep).NewABLineCommand.ExecuteAsync(null);
        var step1 = Assert.IsType<ABLineStep1>(wizard.CurrentStep);
        // A new setup starts from the application's default dimensions, in display units (m, cm, cm).
        Assert.Equal((2, 6.096, 76.2, 45.72), (step1.RowsPerPlot, step1.PlotLength, step1.RowWidth, step1.AlleyLength));
        (step1.RowsPerPlot, step1.PlotLength, step1.RowWidth, step1.AlleyLength) = (4, 5, 75, 100);
        Assert.True(step1.HasChanges);
        await StopsAtWpf(() => step1.NextCommand.ExecuteAsync(null)); // ABLineStep2, the A-point capture

        // 4 rows of 0.75 m, 5 m plots, 1 m alleys: in the wizard, the application's defaults and the plugin's manager.
        var entered = (4, 3.0, 5.0, 1.0);
        var saved = ReservedGnssSettings.GetDefaultPlotDimensions(host.Host.ApplicationSettings.Provider);
        foreach (var d in new[] { wizard.PlotDimensions, saved })
            Assert.Equal(entered, (d.RowsPerPlot, Math.Round(d.Width, 6), Math.Round(d.Length, 6), Math.Round(d.AlleyLength, 6)));
        var manager = host.Attachment.Manager;
        Assert.Equal((300.0, 5.0), (Math.Round(manager.PlotWidth, 6), Math.Round(manager.PlotLength, 6)));

        // ABLineStep2's "manual A point" (built as it builds it): prefilled from the live fix, typed over.
        var fix = feed.Send(A, 0);
        await Wait.Until(() => host.Attachment.GnssModule.Position?.TimeStamp == fix.TimeStamp, what: "the fix");
        var s = Services(host);
        var manual = new ManualAPointStep(step1, wizard, host.Host.ApplicationSettings, s.Map, s.Views, s.Locator, host.Host.LoggerFactory);
        Assert.Equal((A.Y, A.X), (manual.Latitude, manual.Longitude));
        manual.Latitude = A.Y + 0.0001;
        await StopsAtWpf(() => manual.NextCommand.ExecuteAsync(null)); // ABLineStep3, the B-point capture
        Assert.True(wizard.IsManualAPoint);
        var a = new Point2D(A.X, A.Y + 0.0001);
        Near(a, wizard.APoint);

        // ABLineStep3's "manual bearing" (A bottom left, B top left as steps 2 and 3 set them): prefilled with the
        // bearing from A to the fix, B put at the field depth along the typed bearing.
        wizard.ACorner = FieldCorner.BottomLeft;
        wizard.BCorner = FieldCorner.TopLeft;
        fix = feed.Send(FieldFeed.At(a, 10, 10), 0);
        await Wait.Until(() => host.Attachment.GnssModule.Position?.TimeStamp == fix.TimeStamp, what: "the second fix");
        var bearing = new ManualBearingStep(manual, wizard, host.Host.ApplicationSettings, s.Map, s.Views, s.Locator, host.Host.LoggerFactory);
        Assert.Equal(45, bearing.Bearing, 0);
        bearing.Bearing = 10;
        await StopsAtWpf(() => bearing.NextCommand.ExecuteAsync(null)); // ABLineStep4, review and save
        Near(a, wizard.APoint);
        Assert.Equal(4 * (5 + 1), GeoMath.GetDistance(a, wizard.BPoint).Meters, 2);
        Assert.Equal(10, GeoMath.GetBearing(a, wizard.BPoint), 1);
    }

    [Fact]
    public async Task ExistingLine_FromAnotherMap_TakesItsDimensionsOriginalPointsAndCorners()
    {
        await using var host = await GnssPluginHost.Load();
        await host.Host.CreateAndActivateMap("source", 3, 2, plotLengthMeters: 8, plotWidthCentimeters: 300, alleyLengthMillimeters: 1000);
        var source = host.Host.Maps.MapAccess.Storage;
        var (originalA, originalB) = (FieldFeed.At(A, 0, -1), FieldFeed.At(A, 0, 20));
        await source.SaveABLines(new[] { new FieldABLine(A, FieldFeed.At(A, 0, 19), ABLineOrientation.BottomLeftToBottomRight, 3, 2) });
        await source.SaveOriginalCapturedAPoint(originalA);
        await source.SaveOriginalCapturedBPoint(originalB);
        var dimensions = await source.GetPlotDimensions();
        await FieldFeed.Attach(host);

        // Reopened on the map that has a line, the wizard loads its original points and corners, then shows step 4.
        var reopened = new FieldABLineWizardMessage();
        await StopsAtWpf(reopened.Show);
        Near(originalA, reopened.ViewModel!.APoint);
        Near(originalB, reopened.ViewModel.BPoint);
        Assert.Equal((FieldCorner.BottomLeft, FieldCorner.BottomRight), (reopened.ViewModel.ACorner, reopened.ViewModel.BCorner));

        await host.Host.CreateAndActivateMap("target", 3, 2);
        var wizard = await ShowWizard();

        await Assert.IsType<ABLineStep0>(wizard.CurrentStep).ExistingABLineCommand.ExecuteAsync(null);
        var import = Assert.IsType<ABLineImportStep1>(wizard.CurrentStep);
        Assert.False(import.NextCommand.CanExecute(null));
        import.MapList.SelectedMap = import.MapList.Maps.Single(m => m.SystemMapInfo.Name == "source");
        Assert.True(import.NextCommand.CanExecute(null));
        await StopsAtWpf(() => import.NextCommand.ExecuteAsync(null)); // ABLineStep4

        Assert.Equal(dimensions, wizard.PlotDimensions);
        Assert.Equal(8.0, host.Attachment.Manager.PlotLength, 6);
        Near(originalA, wizard.APoint);
        Near(originalB, wizard.BPoint);
        Assert.Equal((FieldCorner.BottomLeft, FieldCorner.BottomRight), (wizard.ACorner, wizard.BCorner));
    }

    // The lines step 4 saves for stacked plots: one per stack, each moved a stack (4 × (5 m + 1 m) + 2 m) further into
    // the field, the last stack taking the ranges left; stacks count down from the far end when A is on the top edge.
    [Theory]
    [InlineData(ABLineOrientation.BottomLeftToTopLeft, 0, new[] { 1, 5, 9 })]
    [InlineData(ABLineOrientation.TopLeftToBottomLeft, 180, new[] { 7, 3, 1 })]
    public void Step4_StackedPlots_OneLinePerStack(ABLineOrientation orientation, double into, int[] firstRanges)
    {
        var root = new FieldABLine(A, GeoMath.GetDestinationCoordinate(A, into, 10), orientation, 10, 2);
        var lines = ABLineStep4.CreateStackedPlotAbLines(root, new MapSize(10, 2), new PlotDimension(2, 1.5, 5, 1),
            new StackedPlotsConfiguration(true, 4, 2));

        Assert.Equal(firstRanges, lines.Select(l => l.Range));
        Assert.Equal(new[] { 4, 4, 2 }, lines.Select(l => l.RangesDeep));
        for (var i = 0; i < lines.Length; i++)
        {
            Near(GeoMath.GetDestinationCoordinate(A, into, 26 * i), lines[i].PointA);
            Assert.Equal((orientation, 1, 2), (lines[i].Orientation, lines[i].Row, lines[i].RowsWide));
        }
    }

    [Fact]
    public async Task FieldLayout_NewLayoutNamedAndSized_SavedAsKmlAndReadBack_ThenOfferedByTheSelectionList()
    {
        await using var host = await GnssPluginHost.Load();
        await host.Host.CreateAndActivateMap("layout", 1, 1);
        await FieldFeed.Attach(host);
        // The layout folder is fixed once per run (a static over the first host's paths), so hosts share it, and a host
        // that went before may have deleted it with its own folder.
        var folder = ReservedGnssSettings.FieldLayoutFolder;
        Directory.CreateDirectory(folder);
        foreach (var kml in Directory.GetFiles(folder, "*.kml"))
            File.Delete(kml);

        // No layout yet: the wizard starts with a new one.
        var wizard = await ShowWizard(fieldLayout: true);
        var step1 = Assert.IsType<FieldLayoutStep1>(wizard.CurrentStep);
        (step1.FieldName, step1.FieldWidth, step1.FieldLength) = ("North", 30, 50);
        await StopsAtWpf(() => step1.NextCommand.ExecuteAsync(null)); // ABLineStep2
        Assert.Equal((30.0, 50.0), (Math.Round(wizard.PlotDimensions.Width, 6), Math.Round(wizard.PlotDimensions.Length, 6)));
        Assert.Equal("North", (await host.Host.Maps.MapAccess.Storage.GetMapInfo()).Description);

        // What step 4 saves for it (SaveFieldLayout with its field), read back into a field creator.
        var b = FieldFeed.At(A, 50, 0);
        var line = new FieldABLine(A, b, ABLineOrientation.BottomLeftToTopLeft, 1, 1);
        FieldLayoutKmlFile.SaveFieldLayout("North", new FieldCreator(new MapSize(1, 1), wizard.PlotDimensions, new[] { line }), A, b);
        Assert.True(FieldLayoutKmlFile.FieldLayoutExists("North"));
        var read = FieldLayoutKmlFile.GetFieldCreator(Path.Combine(folder, "North.kml"));
        Assert.Equal(wizard.PlotDimensions, read.PlotDimensions);
        var readLine = Assert.Single(read.FieldABLines);
        Assert.Equal(ABLineOrientation.BottomLeftToTopLeft, readLine.Orientation);
        Near(A, readLine.PointA);
        Near(b, readLine.PointB);

        // With a layout in the folder the wizard opens the selection list. Its items are map views whose driven track
        // holds WPF brushes, so listing stops there; a new layout from the list refuses the name taken until overwrite.
        var second = new FieldABLineWizardMessage { IsFieldLayout = true };
        await StopsAtWpf(second.Show);
        var selection = Assert.IsType<FieldLayoutSelectionViewModel>(second.ViewModel!.CurrentStep);
        await selection.CreateNewFieldLayoutCommand.ExecuteAsync(null);
        var again = Assert.IsType<FieldLayoutStep1>(second.ViewModel.CurrentStep);
        Assert.True(again.BackCommand.CanExecute(null));
        (again.FieldName, again.FieldWidth, again.FieldLength) = ("North", 20, 40);
        Assert.True(again.NextCommand.CanExecute(null));
        Assert.Equal("already exists", again.FieldNameErrorMsg);
        try
        {
            NotificationCenter.Answer = _ => null; // "No"
            await again.NextCommand.ExecuteAsync(null);
            Assert.Contains(host.Notifications, n => n.Title == "Field Layout Exists");
            Assert.Equal(30.0, Math.Round(second.ViewModel.PlotDimensions.Width, 6));
            NotificationCenter.Answer = n => n.Actions[0]; // "Yes"
            await StopsAtWpf(() => again.NextCommand.ExecuteAsync(null));
            Assert.Equal(20.0, Math.Round(second.ViewModel.PlotDimensions.Width, 6));
        }
        finally
        {
            NotificationCenter.Answer = null;
        }
    }
}
