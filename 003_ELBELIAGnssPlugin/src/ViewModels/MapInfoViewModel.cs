/*
 * Represents one map or submap as an item in a settings panel, and loads its details from map
 * storage when the item is selected. Initialize must be called once to fix which map or submap the
 * item stands for. OnSelected then opens the map file on a worker thread. It reads the completion
 * estimate, the map context and the last position, and gathers extra buttons from the host's
 * enabled button providers. OnDeselected cancels a pending open, submap children can be hidden and
 * later restored with Refresh, and the nested and trailing comparer classes sort lists of these
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Views;
using ELBELIA.Plugins.Hosting;
using SELVEREN.Common.Logging;
using Mvvm.Overlay.Notification;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public class MapInfoViewModel : ViewModelBase, ISettingPanelItem
    {
        /// <summary>
        /// Submap items currently shown under this map, in the order they were added or restored;
        /// the collection is never replaced, only changed.
        /// </summary>
        private readonly IList<MapInfoViewModel> _children = new List<MapInfoViewModel>();
        private readonly IMapFactoryFactory _mapFactoryFactory;
        private readonly IApplicationServiceProvider _serviceProvider;
        private readonly ISystemStorage _systemStorage;
        /// <summary>
        /// Children removed by HideChild, kept as a stack so Refresh can put every one of them back
        /// at once.
        /// </summary>
        private readonly Stack<MapInfoViewModel> _hiddenChildren = new Stack<MapInfoViewModel>();
        private readonly IViewModelLocator _viewModelLocator;
        private IEnumerable<IconButtonViewModel> _buttons;
        private DateTime _creationDate;
        private string _description;
        private bool _isLastSelected;
        private bool _isLoaded;
        private bool _isLoading;
        private bool _isSelected;

        private bool _isMultiSelectable = true;

        private MapContext _mapContext;
        private NavigationData _navigationData;
        private int _percentCompleteEstimate;
        /// <summary>
        /// Submap details read from storage during OnSelected; stays null for a full map, and
        /// LastDisplayPosition passes it to the display converter as is.
        /// </summary>
        private SubMapInfo _storageSubMapInfo;
        /// <summary>
        /// Set by OnSelected and cleared by OnDeselected; its token only reaches Task.Run, so
        /// cancelling stops the open only if the worker task has not started yet.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        public MapInfoViewModel(
            ISystemStorage systemStorage,
            IPluginHost pluginManager,
            IMapFactoryFactory mapFactoryFactory,
            IViewModelLocator locator,
            IApplicationServiceProvider serviceProvider)
        {
            PluginManager = pluginManager;
            _mapFactoryFactory = mapFactoryFactory;
            _systemStorage = systemStorage;
            _viewModelLocator = locator;
            _serviceProvider = serviceProvider;
        }

        public DateTime CreationDate
        {
            get => _creationDate;
            set
            {
                _creationDate = value;
                RaisePropertyChanged(() => CreationDate);
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                RaisePropertyChanged(() => Description);
            }
        }

        public bool Initialized { get; private set; }

        public bool IsLoaded
        {
            get => _isLoaded;
            set
            {
                _isLoaded = value;
                RaisePropertyChanged(() => IsLoaded);
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                RaisePropertyChanged(() => IsLoading);
            }
        }

        public bool IsMultiSelectable
        {
            get { return _isMultiSelectable; }
            set { Set(ref _isMultiSelectable ,value); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { Set(ref _isSelected, value); }
        }

        public bool IsSubMap { get; private set; }

        public string LastDisplayPosition
        {
            get
            {
                // A position is only produced after a successful load and while navigation data is
                // present; OnSelected clears NavigationData for a submap when the current plot
                // lies outside it, which makes this return null.
                if (IsLoaded && NavigationData != null)
                {
                    // The converter takes the storage submap info, so a submap item converts
                    // positions relative to its submap, while a full map passes null.
                    var converter = new PhysicalToDisplayConverter(StorageMapInfo, _storageSubMapInfo);
                    var position = GridSpatial.GetDisplayPlot(
                        new PlotKey(NavigationData.CurrentPlotPosition),
                        new MapContext(
                            StorageMapInfo.Name,
                            StorageMapInfo.MapSize,
                            StorageMapInfo.MapType),
                        converter
                    );
                    // The two tuple parts are joined as text, so a display plot of (12, 7) shows
                    // as "12, 7".
                    return $"{position.Item1}, {position.Item2}";
                }

                return null;
            }
        }

        /// <summary>
        ///     Information regarding the desired map.
        /// </summary>
        public SystemMapInfo MapInfo { get; private set; }

        public NavigationData NavigationData
        {
            get => _navigationData;
            set
            {
                _navigationData = value;
                RaisePropertyChanged(() => NavigationData);
            }
        }

        public NavigationOrder NavigationOrder => PluginManager.NavigationOrder;

        public int PercentCompleteEstimate
        {
            get => _percentCompleteEstimate;
            set
            {
                _percentCompleteEstimate = value;
                RaisePropertyChanged(() => PercentCompleteEstimate);
            }
        }

        public int RangesDeep
        {
            get
            {
                if (MapContext == null)
                {
                    return 0;
                }

                // A submap's own range count takes precedence over the whole map's; before a
                // context exists the value is 0.
                return MapContext.SubmapContext?.Ranges ?? MapContext.Ranges;
            }
        }

        public int RowsWide
        {
            get
            {
                if (MapContext == null)
                {
                    return 0;
                }

                // Same precedence as RangesDeep: the submap row count when one is attached,
                // otherwise the map's.
                return MapContext.SubmapContext?.Rows ?? MapContext.Rows;
            }
        }

        public bool ShowUpdateSubText { get; set; }

        /// <summary>
        /// Each access builds a new sorter instance; the sorters hold no state, so this only costs
        /// an allocation.
        /// </summary>
        public static IMapSorter SortByDate => new DateComparer();

        public static IMapSorter SortByName => new NameComparer();

        public static IMapSorter SortByUpdate => new UpdatedComparer();

        /// <summary>
        ///     Information from the map storage regarding the desired map.
        /// </summary>
        public ELBELIA.Alta.Map.MapInfo StorageMapInfo { get; private set; }

        /// <summary>
        ///     Information regarding the desired submap.
        /// </summary>
        public SystemSubMapInfo SubMapInfo { get; private set; }

        public string SubText
        {
            get
            {
                // Update mode describes the age of the map file on disk rather than the stored
                // creation date, reading the file's last write time on every get.
                if (ShowUpdateSubText)
                {
                    var mapFileInfo = new FileInfo(MapInfo.Path);
                    var span = DateTime.Now - mapFileInfo.LastWriteTime;

                    if (span < TimeSpan.FromMinutes(2))
                    {
                        // Anything under two minutes uses the seconds resource, filled with an
                        // empty string in place of a count.
                        return string.Format(Properties.Resources.__0__seconds_ago, "");
                    }

                    if (span < TimeSpan.FromHours(1))
                    {
                        // For example a file written 37.6 minutes ago rounds to 38 and fills the
                        // minutes resource.
                        return string.Format(Properties.Resources.__0__minutes_ago, (int)Math.Round(span.TotalMinutes));
                    }

                    if (span < TimeSpan.FromHours(2))
                    {
                        // Spans from one hour up to just under two share the fixed one-hour
                        // resource, so 1 h 50 min still shows that text.
                        return Properties.Resources._1_hour_ago;
                    }

                    if (span < TimeSpan.FromHours(25))
                    {
                        // The 25-hour bound lets a span such as 24.6 hours round to 25 and still
                        // show in hours rather than days.
                        return string.Format(Properties.Resources._0__hours_ago, (int)Math.Round(span.TotalHours));
                    }

                    if (span < TimeSpan.FromDays(14))
                    {
                        // Days are rounded too, so 3.6 days shows as 4; at 14 days and beyond the
                        // text switches to a calendar date.
                        return string.Format(Properties.Resources._0__days_ago, (int)Math.Round(span.TotalDays));
                    }

                    if (span < TimeSpan.FromDays(30))
                    {
                        // Between 14 and 30 days the long date format is used; older files fall
                        // through to the short date.
                        return mapFileInfo.LastWriteTime.ToLongDateString();
                    }

                    return mapFileInfo.LastWriteTime.ToShortDateString();
                }

                // Without update mode the text is based on CreationDate, which Initialize copied
                // from the map or submap info.
                var creationSpan = DateTime.Now - CreationDate;

                if (creationSpan < TimeSpan.FromDays(1))
                {
                    return CreationDate.ToLongTimeString();
                }

                if (creationSpan < TimeSpan.FromDays(7))
                {
                    // Standard .NET format: full weekday name, 12-hour time and the AM/PM
                    // designator, used for creations within the past week.
                    return CreationDate.ToString("dddd hh:mm tt");
                }

                return CreationDate.ToShortDateString();
            }
        }

        public string SubTextHeader => ShowUpdateSubText
            ? string.Empty
            : Properties.Resources.Created__;

        protected MapContext MapContext
        {
            get => _mapContext;
            // RangesDeep and RowsWide are derived from this context, so their change notifications
            // are raised here as well.
            set
            {
                _mapContext = value;
                RaisePropertyChanged(() => MapContext);
                RaisePropertyChanged(() => RangesDeep);
                RaisePropertyChanged(() => RowsWide);
            }
        }

        private IPluginHost PluginManager { get; }

        public IEnumerable<ISettingPanelItem> Children => _children;

        /// <summary>
        /// Count() on the list is a cheap check; the list is created at construction and never set
        /// to null.
        /// </summary>
        public bool HasChildren => _children != null && _children.Count() != 0;

        public bool IsLastSelected
        {
            get => _isLastSelected;
            set
            {
                _isLastSelected = value;
                RaisePropertyChanged(() => IsLastSelected);
            }
        }

        public string DisplayName
        {
            get
            {
                // A submap item is labelled with the submap's name, a full map item with the map's
                // name, and an uninitialized item has no name.
                if (SubMapInfo != null)
                {
                    return SubMapInfo.Name;
                }

                if (MapInfo != null)
                {
                    return MapInfo.Name;
                }

                return null;
            }
        }

        public object View => null;

        public bool IsVisible => true;

        public IEnumerable<IconButtonViewModel> Buttons
        {
            get => _buttons;

            set
            {
                _buttons = value;
                RaisePropertyChanged(() => Buttons);
            }
        }

        public void AddChild(MapInfoViewModel child)
        {
            // Only a submap item whose MapInfo compares equal to this item's MapInfo is accepted;
            // a full map item, or a submap of another map, throws.
            if (!child.IsSubMap || child.MapInfo != MapInfo)
            {
                throw new InvalidOperationException(child.DisplayName + " is not a child of " + DisplayName);
            }

            _children.Add(child);
            RaisePropertyChanged(() => Children);
        }

        public void HideChild(MapInfoViewModel child)
        {
            // Hiding does not discard the child; it waits on the stack until Refresh.
            _children.Remove(child);
            _hiddenChildren.Push(child);
            RaisePropertyChanged(() => Children);
            RaisePropertyChanged(() => HasChildren);
        }

        public void Initialize(SystemMapInfo mapInfo, SystemSubMapInfo subMapInfo = null)
        {
            // MapInfo doubles as the initialized flag, so a second call throws instead of
            // replacing the identity of the item.
            if (MapInfo != null)
            {
                throw new InvalidOperationException(
                    "MapInfoViewModel is not designed to re-initialize once it has already been initialized.");
            }

            MapInfo = mapInfo;
            SubMapInfo = subMapInfo;
            // DisplayName depends on both infos, so its notification is raised once both are set.
            RaisePropertyChanged(() => DisplayName);

            // When a submap is given, its description and creation date take precedence over the
            // parent map's values.
            Description = subMapInfo != null ? subMapInfo.Description : mapInfo.Description;
            CreationDate = subMapInfo != null ? subMapInfo.CreationDate : mapInfo.CreationDate;
            IsSubMap = subMapInfo != null;
            Initialized = true;
        }

        /// <summary>
        /// Cancels the token so an open that has not started yet becomes a cancelled task;
        /// OnSelected then takes the no-storage path and clears IsLoading.
        /// </summary>
        public void OnDeselected()
        {
            // Cancel any pending map loading.
            if (_tokenSource != null)
            {
                _tokenSource.Cancel();
                _tokenSource = null;
            }
        }

        /// <summary>
        ///     Called when [selected].
        /// </summary>
        public async void OnSelected()
        {
            // Selecting again while a load is running, or after it has finished, does nothing;
            // IsLoading is set before the first await, so a second selection made during the open
            // also returns here.
            if (IsLoading || IsLoaded)
            {
                return;
            }

            var mapFactory = _mapFactoryFactory.CreateMapFactory();
            _tokenSource = new CancellationTokenSource();

            IsLoading = true;
            ELBELIA.Alta.Storage.Map.IMapStorage mapStorage;

            try
            {
                // The file open runs off the calling thread; OpenMap turns open failures into
                // null, so only cancellation surfaces here as an exception.
                mapStorage = await Task.Run(() => OpenMap(mapFactory), _tokenSource.Token);
            }
            catch (TaskCanceledException exception)
            {
                // Cancellation is logged at debug level and then handled like a failed open,
                // leaving IsLoaded false so a later selection can try again.
                ErrorLogger.DebugFormatted("Open selected map {0} cancelled. {1}", DisplayName, exception);
                mapStorage = null;
            }

            if (mapStorage != null)
            {
                try
                {
                    StorageMapInfo = mapStorage.GetMapInfo();
                    if(StorageMapInfo == null)
                    {
                        ErrorLogger.WarnFormatted("Failed to find map storage for map: {0}", MapInfo.Name);
                        // The storage is released and the loading state cleared before returning,
                        // so a later selection can retry.
                        mapStorage.Dispose();
                        IsLoading = false;
                        return;
                    }

                    if (IsSubMap)
                    {
                        // Fetched before the completion estimate and position checks because the
                        // submap bounds test below reads it.
                        _storageSubMapInfo = mapStorage.GetSubMapInfo(SubMapInfo.Name);
                    }

                    var lastPlotSequenceNumber = mapStorage.GetLastSequenceNumber(PluginManager.NavigationOrder);

                    // Sequence number over total plots as a percentage, e.g. 250 of 1000 plots
                    // gives 25; the integer cast drops the fraction.
                    PercentCompleteEstimate =
                        (int)((double)lastPlotSequenceNumber / StorageMapInfo.TotalPlots * 100.0);
                    // A sequence number past the plot total, such as 1200 of 1000, would give 120,
                    // so the estimate is capped at 100.
                    if (PercentCompleteEstimate > 100)
                    {
                        PercentCompleteEstimate = 100;
                    }

                    // Grab the last display position.
                    if (IsSubMap && NavigationData != null)
                    {
                        // If the current position is outside the submap ,
                        // don't show the last position during the currently selected submap.
                        if (SubMapInfo == null || GridSpatial.IsOutSideSubMap(
                                new PlotKey(NavigationData.CurrentPlotPosition),
                                new MapContext(
                                    _storageSubMapInfo.Name,
                                    _storageSubMapInfo.MapSize,
                                    StorageMapInfo.MapType)))
                        {
                            NavigationData = null;
                        }
                    }

                    try
                    {
                        // Button loading has its own try block, so a failing provider only logs
                        // and notifies the user while the map still finishes loading.
                        var buttonProvider = PluginManager.MapButtonProviderServices;

                        var context = new MapContext(StorageMapInfo);

                        if (IsSubMap)
                        {
                            // The context for a submap is the parent map's context with the
                            // submap's storage info attached, so RangesDeep and RowsWide report
                            // the submap's size.
                            context.AttachSubmap(mapStorage.GetSubMapInfo(SubMapInfo.Name));
                        }

                        MapContext = context;

                        if (buttonProvider is not null && buttonProvider.EnabledServiceInterfaces is not null)
                        {
                            if (Buttons == null)
                            {
                                Buttons = new List<IconButtonViewModel>();
                            }

                            // New buttons are collected into a copy of the current list, so
                            // Buttons only changes once, after every enabled provider has been
                            // asked.
                            var temp = new List<IconButtonViewModel>(Buttons);
                            foreach (var provider in buttonProvider.EnabledServiceInterfaces)
                            {
                                var newButtons = provider.GetButtons(
                                    PluginManager,
                                    _systemStorage,
                                    _serviceProvider,
                                    _viewModelLocator,
                                    context);

                                if (newButtons.Count > 0)
                                {
                                    temp.AddRange(newButtons);
                                }
                            }

                            // Buttons is replaced, raising its change notification, only when at
                            // least one provider added something.
                            if (temp.Count > Buttons.Count())
                            {
                                Buttons = temp;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        ErrorLogger.Error(exception.Message, exception);
                        UserNotification.SendError(
                            Properties.Resources.Failed_to_load_map_buttons,
                            ELBELIA.Alta.Properties.Resource.Error);
                    }

                    // StorageMapInfo has a private setter with no notification, so the change is
                    // announced here once loading has used it.
                    RaisePropertyChanged(() => StorageMapInfo);
                    // Storage is disposed here on the success path; if an exception reaches the
                    // outer catch, the storage is disposed and IsLoading is reset there.
                    mapStorage.Dispose();

                    IsLoaded = true;
                }
                catch (Exception exception)
                {
                    ErrorLogger.ErrorFormatted(
                        "An error occurred while retrieving info from the {0} map.",
                        MapInfo.Name);
                    ErrorLogger.Error(exception.Message, exception);
                    mapStorage.Dispose();
                    IsLoading = false;
                    return;
                }
            }

            // Reached after a successful load and after a failed or cancelled open; the refresh
            // lets the view pick up the position, which stays null unless IsLoaded is true.
            IsLoading = false;
            RaisePropertyChanged(() => LastDisplayPosition);
        }

        public bool Refresh()
        {
            // Returns false when nothing is hidden, so callers can tell whether Children actually
            // changed.
            if (_hiddenChildren == null || _hiddenChildren.Count == 0)
            {
                return false;
            }

            while (_hiddenChildren.Count > 0)
            {
                // Popping restores children in reverse hide order and appends them after the ones
                // still shown, so the list order can differ from before hiding.
                _children.Add(_hiddenChildren.Pop());
            }

            RaisePropertyChanged(() => Children);
            RaisePropertyChanged(() => HasChildren);
            return true;
        }

        private IMapStorage OpenMap(IMapFactory factory)
        {
            try
            {
                // Any exception from the factory is logged as a warning and turned into null,
                // which OnSelected treats as a map that could not be opened.
                return factory.OpenMap(MapInfo.Path);
            }
            catch (Exception exception)
            {
                ErrorLogger.Warn(exception.Message, exception);
                return null;
            }
        }

        public class DateComparer : IMapSorter
        {
            public int Compare(MapInfoViewModel x, MapInfoViewModel y)
            {
                // Arguments are swapped so the newest creation date sorts first.
                return DateTime.Compare(y.CreationDate, x.CreationDate);
            }

            public string DisplayName => Properties.Resources.Creation;

            public string Name => "creation";
        }

        public class UpdatedComparer : IMapSorter
        {
            public int Compare(MapInfoViewModel x, MapInfoViewModel y)
            {
                // Each comparison reads both files' last write times from disk, so the sort
                // reflects the files at the moment it runs.
                var xInfo = new FileInfo(x.MapInfo.Path);
                var yInfo = new FileInfo(y.MapInfo.Path);

                // Swapped like DateComparer, so the most recently written map file comes first.
                return yInfo.LastWriteTime.CompareTo(xInfo.LastWriteTime);
            }

            public string DisplayName => Properties.Resources.Updated;

            public string Name => "update";
        }
    }

    public class NameComparer : IMapSorter
    {
        public int Compare(MapInfoViewModel x, MapInfoViewModel y)
        {
            // Display names are compared in ascending order, ignoring case, with invariant culture
            // rules, so the order does not depend on the user's locale.
            return new CaseInsensitiveComparer(CultureInfo.InvariantCulture).Compare(x.DisplayName, y.DisplayName);
        }

        public string DisplayName => Properties.Resources.Name;

        public string Name => "name";
    }
}
