/*
 * Represents one field layout file in a selection list. On selection it loads the file's field
 * geometry and marks this item as the parent's selection. It also follows GNSS positions so the
 * user can mark a waypoint at the current offset position and see the distance and bearing to it.
 * The constructor subscribes to position events and Dispose unsubscribes. IsSelected drives
 * IsActive, and position updates refresh the waypoint readouts only while selected.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Units;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using static DorneBex.Mvvm.Notification.UserNotificationPost;
using ProgressMessage = DorneBex.Mvvm.ViewModel.ProgressMessage;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public partial class FieldLayoutViewModel : SpatialFieldViewModelBase<FieldLayoutMessage>,
    IScreenChangeMessageDefaultProvider
{
    private readonly string _filepath;
    private readonly FieldLayoutSelectionViewModel _parent;
    [ObservableProperty] private string? _fieldSize;
    /// <summary>
    /// Backing flag only; the HasWaypoint getter also requires a non-null Waypoint, so setting this
    /// alone never makes HasWaypoint true.
    /// </summary>
    private bool _hasWaypoint;
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private bool _isSelected;

    [ObservableProperty]
    private string _name;

    /// <summary>
    /// A Waypoint change raises notifications for both readouts, and OnWaypointChanged updates
    /// HasWaypoint.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DistanceToWaypoint))] [NotifyPropertyChangedFor(nameof(WaypointBearing))]
    private Point2D? _waypoint;

    /// <summary>
    /// Created on the first mark and reused afterwards. It is kept so OnResetGeometry can add it
    /// back.
    /// </summary>
    private ScreenGeometry<Point2D>? _waypointGeometry;

    public FieldLayoutViewModel(FieldLayoutSelectionViewModel parent, string filePath, IGnssPlugin plugin, DrivenTrack drivenTrack, IMapProjectManager mapProjectManager, IIdentifierContext identifierContext,
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory): base(plugin, drivenTrack, mapProjectManager, identifierContext, dispatcher, loggerFactory)
    {
        _parent = parent;
        _filepath = filePath;
        Name = Path.GetFileNameWithoutExtension(filePath);
        // This handler is removed in Dispose; until then the GNSS module keeps a reference to this
        // view model.
        GnssDevice.GnssModule.GnssPositionReceived += WhenPositionChanges;
        // Starts inactive; OnIsSelectedChanged switches it on only when this item is selected.
        IsActive = false;
       ShowCornerLabels = true;
    }

    public string? DistanceToWaypoint =>
        Waypoint == null || LastOffsetPosition == null ? null : GetDisplayDistance(Waypoint, LastOffsetPosition);

    public bool HasWaypoint
    {
        get => Waypoint != null && _hasWaypoint;
        set => SetProperty(ref _hasWaypoint, value);
    }

    /// <summary>
    /// Bearing from the current offset position to the waypoint, formatted with no decimals, so
    /// 123.6 shows as "124".
    /// </summary>
    public string? WaypointBearing => Waypoint == null || LastOffsetPosition == null
        ? null
        : GeoMath.GetBearing(LastOffsetPosition, Waypoint).ToString("N0");

    IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage()
    {
        return new FieldLayoutMessage();
    }

    public void Delete()
    {
        File.Delete(_filepath);
    }

    public void Open()
    {
        // opens the file using the default program
        try
        {
            ProcessUtilities.Execute(_filepath);
        }
        catch (Exception ex)
        {
            SendWarning(ex.Message, Resources.FieldLayoutViewModel_Open_File_Could_Not_Be_Opened);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        GnssDevice.GnssModule.GnssPositionReceived -= WhenPositionChanges;
    }

    protected override void OnResetGeometry()
    {
        base.OnResetGeometry();
        // After the base reset, the existing waypoint marker is added back so it stays on screen.
        // The same lock as in MarkWaypoint guards the shared list.
        if (_waypointGeometry != null)
        {
            lock (OnScreenGeometries)
            {
                OnScreenGeometries.Add(_waypointGeometry);
            }
        }
    }

    protected override void WhenPositionChanges(object? sender, GnssPositionReceivedEventArgs args)
    {
        base.WhenPositionChanges(sender, args);

        // The base handling runs for every layout, but readouts and command state update only for
        // the selected one with a position.
        if (!IsSelected || args.Position == null)
        {
            return;
        }

        // update derived properties
        OnPropertyChanged(nameof(DistanceToWaypoint));
        OnPropertyChanged(nameof(WaypointBearing));

        // refresh commands in case canExecute changed
        MarkWaypointCommand?.InvalidateCanExecute();
    }

    private bool CanMarkWaypoint()
    {
        return GnssDevice != null && LastOffsetPosition != null;
    }

    private async Task Load()
    {
        var progress = await ProgressMessage.ShowAsync(null, isCanceable: true);

        try
        {
            // Parsing the file runs on a background task; FieldCreator is assigned inside it.
            await Task.Run(() => { FieldCreator = FieldLayoutKmlFile.GetFieldCreator(_filepath); });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);

            // On failure IsLoaded stays false and the method returns. The finally block still
            // closes the progress message.
            await ToastNotification.ShowError(
                string.Format(Resources.Failed_to_load__0_, Name),
                Resources.Field_Layout_Load_Failure);
            return;
        }
        finally
        {
            if (progress != null)
            {
                await progress.DisposeAsync();
            }
        }


        if (FieldCreator != null)
        {
            IsLoaded = true;
            // Uses one decimal at most. For example, 30.48 m by 60.96 m with non-metric units
            // shows "100 x 200" followed by the feet symbol.
            FieldSize = DevicePropertyFormatter.DisplayUnits != Units.Metric
                ? $"{FieldCreator.FieldWidth.Feet:0.#} x {FieldCreator.FieldLength.Feet:0.#} {Unit.Feet.ToShortString()}"
                : $"{FieldCreator.FieldWidth.Meters:0.#} x {FieldCreator.FieldLength.Meters:0.#} {Unit.Meter.ToShortString()}";
        }
    }

    [RelayCommand(CanExecute =nameof(CanMarkWaypoint))]
    public void MarkWaypoint()
    {
        // Takes the current offset position; the command is enabled only while one exists.
        Waypoint = LastOffsetPosition;

        if (_waypointGeometry == null)
        {
            _waypointGeometry = Waypoint.ToScreenGeometry();
            _waypointGeometry.GeometryDisplayType = GeometryDisplayType.Ellipse;
            _waypointGeometry.Fill = Brushes.DeepSkyBlue;
            _waypointGeometry.Stroke = Brushes.DarkBlue;
            _waypointGeometry.Opacity = 0.8;
            _waypointGeometry.GeometryDisplayType = GeometryDisplayType.Waypoint;

            lock (OnScreenGeometries)
            {
                OnScreenGeometries.Add(_waypointGeometry);
            }
        }
        else
        {
            // Later marks move the existing marker instead of adding another one.
            _waypointGeometry.Geometry = Waypoint;
        }
    }

    [RelayCommand]
    public async Task Select()
    {
        // The parent's selection is set after Load finishes, even when loading failed.
        await Load();
        _parent.SelectedItem = this;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        IsActive = value;
    }

    partial void OnWaypointChanged(Point2D? value)
    {
        HasWaypoint = value != null;
    }
}
