/*
 * Runs the wizard step that lists saved field layout files and offers create, edit, delete, open
 * and mark-waypoint buttons. Each time the step appears it rescans the KML folder, disposes the
 * old items, rebuilds the list and selects the first entry. The generated change hooks mirror
 * SelectedItem into the items' IsSelected flags, and every selection change re-evaluates the
 * commands' CanExecute. Editing copies the selected layout's first AB line, its corners and its
 * plot dimensions into the parent wizard and map storage, then loads ABLineStep4. Creating loads
 * FieldLayoutStep1.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Units;
using GARRINIX;
using GARRINIX.Geometry;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public partial class FieldLayoutSelectionViewModel : ABLineWizardStep
{
    /// <summary>
    /// Kept only to be handed on to the next wizard steps and to each layout item.
    /// </summary>
    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    public FieldLayoutSelectionViewModel(
        FieldABLineWizardViewModel parent,
        IApplicationSettingsManager applicationSettingsManager,
        IMapStorageAccess mapStorageAccess,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory)
        : base(parent, loggerFactory)
    {
        _applicationSettingsManager = applicationSettingsManager ??
                                      throw new ArgumentNullException(nameof(applicationSettingsManager));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        // The step fills the screen with the standard button panel hidden; actions come through
        // ActionButtons instead.
        ShowFullScreen = true;
        ShowButtonPanel = false;

        Header = Resources.FieldLayout;
        // Each button wraps a generated command, so its enabled state follows the CanExecute
        // methods re-evaluated in InvalidateCommands.
        ActionButtons = new List<IconButtonViewModel>
        {
            new(CreateNewFieldLayoutCommand, _loggerFactory) { CustomContent = "Plus" },
            new(EditSelectedCommand, _loggerFactory) { CustomContent = "Pencil" },
            new(DeleteSelectedCommand, _loggerFactory) { CustomContent = "Trash" },
            new(OpenCommand, _loggerFactory) { CustomContent = "Launch" },
            new(MarkWaypointCommand, _loggerFactory) { CustomContent = "Placemark" }
        };
    }

    public override IReadOnlyList<IconButtonViewModel> ActionButtons { get; }

    /// <summary>
    /// Replaced as a whole by InvalidateFieldLayouts rather than edited in place, with the old
    /// items disposed first.
    /// </summary>
    [ObservableProperty] private ObservableCollection<FieldLayoutViewModel> _fieldLayouts;

    [ObservableProperty] private FieldLayoutViewModel _selectedItem;

    /// <summary>
    /// Method triggered when <see cref="SelectedItem"/> changes.
    /// </summary>
    /// <param name="oldValue">Previous SelectedItem</param>
    /// <param name="newValue">New SelectedItem</param>
    partial void OnSelectedItemChanging(FieldLayoutViewModel oldValue, FieldLayoutViewModel newValue)
    {
        // The flag is cleared only when the selection moves to a different item, so reselecting
        // the same item keeps it set.
        if (oldValue != null)
            if (oldValue != newValue)
                oldValue.IsSelected = false;
    }

    /// <summary>
    /// Method triggered when <see cref="SelectedItem"/> changes.
    /// </summary>
    /// <param name="value">New SelectedItem</param>
    partial void OnSelectedItemChanged(FieldLayoutViewModel value)
    {
        // Update newly selected item.
        if (value != null)
            value.IsSelected = true;
        // Edit, delete and open all depend on SelectedItem, so their CanExecute must be rechecked
        // after every change.
        InvalidateCommands();
    }

    /// <summary>
    /// The viewModel argument is unused. The action applies to SelectedItem and does nothing when
    /// nothing is selected.
    /// </summary>
    [RelayCommand]
    private void MarkWaypoint(FieldLayoutViewModel viewModel)
    {
        SelectedItem?.MarkWaypoint();
    }

    /// <summary>
    /// Delegates to the item's own Select; SelectedItem is not assigned here.
    /// </summary>
    [RelayCommand]
    private async Task SelectItem(FieldLayoutViewModel viewModel)
    {
        await viewModel.Select();
    }

    protected override Task<IView> CreateView()
    {
        return Task.FromResult(_viewFactory.CreateView<FieldLayoutSelectionView>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Disposes every layout item after the base disposal; a list that was never loaded is
        // skipped.
        FieldLayouts?.ForEach(layout => layout.Dispose());
    }

    private bool CanDeleteSelected()
    {
        // Delete is allowed with a selected item or with any checked item. A list that is not yet
        // loaded counts as having no checked items.
        return SelectedItem != null || (FieldLayouts?.Any(item => item.IsChecked) ?? false);
    }

    private bool CanEditSelected()
    {
        // A layout without a FieldCreator cannot be edited, since EditSelected reads its AB lines
        // and plot dimensions.
        return SelectedItem != null && SelectedItem.FieldCreator != null;
    }

    private bool CanOpen()
    {
        return SelectedItem != null;
    }

    [RelayCommand]
    private async Task CreateNewFieldLayout()
    {
        // The new step receives the shared services and this step itself.
        await Parent.LoadStep(new FieldLayoutStep1(Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory,
            _viewModelLocator, _loggerFactory, this));
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private async Task DeleteSelected()
    {
        // Deletion runs only if the user confirms. Checked items are deleted, then the selected
        // item, and the list is rebuilt from disk.
        await UserNotification.ShowWarning(Resources.ConfirmDeleteFieldLayouts, Resources.AreYouSure,
            NotificationAction.ForAction(async () =>
            {
                foreach (FieldLayoutViewModel layout in FieldLayouts)
                {
                    if (layout.IsChecked)
                        layout.Delete();
                }

                SelectedItem?.Delete();
                await InvalidateFieldLayouts();
            }, Resources.Delete, true),
            NotificationAction.NoOp(Resources.Cancel)
        );
    }

    public override async Task OnAppeared(FieldABLineWizardMessage message)
    {
        // The base runs first; the list is then reloaded so files added or removed by other steps
        // show up.
        await base.OnAppeared(message).ConfigureAwait(false);
        await InvalidateFieldLayouts().ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanEditSelected))]
    private async Task EditSelected()
    {
        // Only the first AB line is used. The null-forgiving operators rely on CanEditSelected
        // having allowed the command.
        Parent.APoint = SelectedItem!.FieldCreator!.FieldABLines.First().PointA;
        Parent.BPoint = SelectedItem.FieldCreator!.FieldABLines.First().PointB;
        (FieldCorner ACorner, FieldCorner BCorner) = (SelectedItem.FieldCreator!.FieldABLines.First().Orientation) switch
        {
            ABLineOrientation.BottomLeftToTopLeft => (FieldCorner.BottomLeft, FieldCorner.TopLeft),
            ABLineOrientation.TopLeftToTopRight => (FieldCorner.TopLeft, FieldCorner.TopRight),
            ABLineOrientation.TopRightToBottomRight => (FieldCorner.TopRight, FieldCorner.BottomRight),
            ABLineOrientation.BottomRightToBottomLeft => (FieldCorner.BottomRight, FieldCorner.BottomLeft),
            ABLineOrientation.BottomLeftToBottomRight => (FieldCorner.BottomLeft, FieldCorner.BottomRight),
            ABLineOrientation.BottomRightToTopRight => (FieldCorner.BottomRight, FieldCorner.TopRight),
            ABLineOrientation.TopRightToTopLeft => (FieldCorner.TopRight, FieldCorner.TopLeft),
            ABLineOrientation.TopLeftToBottomLeft => (FieldCorner.TopLeft, FieldCorner.BottomLeft),
            _ => throw new ArgumentOutOfRangeException()
        };
        // The corners come from the switch on the orientation: TopRightToBottomRight gives A =
        // TopRight and B = BottomRight. Any other orientation value throws
        // ArgumentOutOfRangeException.
        Parent.ACorner = ACorner;
        Parent.BCorner = BCorner;

        MapInfo mapInfo = await _mapStorageAccess.CachedStorage.GetMapInfo().ConfigureAwait(false);
        // The cached map info takes the layout's name as its description, with the alley length
        // reset to zero.
        mapInfo.Description = SelectedItem.Name;
        PlotDimension plotDimensions = SelectedItem.FieldCreator.PlotDimensions;
        mapInfo.AlleyLength = 0;
        // The width is converted from meters to centimeters, so 1.5 becomes 150, while the length
        // is copied without conversion.
        mapInfo.PlotWidth = UnitConverter.ConvertValue(plotDimensions.Width, Unit.Meter, Unit.Centimeters);
        mapInfo.PlotLength = plotDimensions.Length;
        // These are read from storage before the changed map info is written at UpdateMapInfo
        // below.
        Parent.PlotDimensions = await _mapStorageAccess.CachedStorage.GetPlotDimensions().ConfigureAwait(false);
        Parent.StackedPlotsConfiguration =
            await _mapStorageAccess.CachedStorage.GetStackedPlotsConfiguration().ConfigureAwait(false);
        await _mapStorageAccess.CachedStorage.UpdateMapInfo(mapInfo).ConfigureAwait(false);

        // All AB lines of the creator are saved, not only the first one copied into Parent.
        await _mapStorageAccess.CachedStorage.SaveABLines(SelectedItem.FieldCreator.FieldABLines,
            SelectedItem.FieldCreator.PlotDimensions).ConfigureAwait(false);
        await Parent.LoadStep(new ABLineStep4(
            this,
            Parent,
            _applicationSettingsManager,
            _mapStorageAccess,
            _viewFactory,
            _viewModelLocator,
            _loggerFactory, false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Every .kml file in the folder becomes one item, wired with services resolved from
    /// GnssDevice. Directory.GetFiles throws if the folder does not exist.
    /// </summary>
    private async Task InvalidateFieldLayouts()
    {
        var newData = Directory.GetFiles(ReservedGnssSettings.FieldLayoutFolder, "*.kml").Select(item =>
            new FieldLayoutViewModel(
                this,
                item,
                GnssDevice,
                GnssDevice.Services.GetRequiredService<DrivenTrack>(),
                GnssDevice.Services.GetRequiredService<IMapProjectManager>(),
                GnssDevice.Services.GetRequiredService<IIdentifierContext>(),
                GnssDevice.Services.GetRequiredService<IAsyncDispatcher>(),
                _loggerFactory));
        // Select is lazy, so the new items are built only when the collection below enumerates it,
        // after the old items are disposed here.
        FieldLayouts?.ForEach(layout => layout.Dispose());
        FieldLayouts = new ObservableCollection<FieldLayoutViewModel>(newData);
        // Selects the first item if there is one. For an empty folder the task completes with
        // nothing selected.
        await (FieldLayouts.FirstOrDefault()?.Select() ?? Task.CompletedTask).ConfigureAwait(false);
    }

    protected override void InvalidateCommands()
    {
        base.InvalidateCommands();
        // Every action button's command is rechecked after the base commands.
        CreateNewFieldLayoutCommand.InvalidateCanExecute();
        EditSelectedCommand.InvalidateCanExecute();
        DeleteSelectedCommand.InvalidateCanExecute();
        OpenCommand.InvalidateCanExecute();
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void Open()
    {
        // The null-forgiving operator relies on CanOpen, which requires a selected item.
        SelectedItem!.Open();
    }
}
