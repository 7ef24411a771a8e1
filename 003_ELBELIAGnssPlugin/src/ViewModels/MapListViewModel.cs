/*
 * Builds a searchable, sortable list of maps and their submaps from system storage, tracks which
 * items are selected, and opens the chosen map. SetupMapCollection fills the master lists and
 * hooks each item's PropertyChanged, so an IsSelected change rebuilds the selection through
 * InvalidateSelectedItems. Setting SearchText or SelectedSorter runs NarrowResults, which filters
 * the master list into the visible Maps list and then sorts it. The constructor loads maps before
 * sorters exist, so the first pass is unsorted and the later SelectedSorter assignment sorts it.
 * OkCommand opens the selected map or submap and sends a navigation message only when it can be
 * opened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using SELVEREN.Common.Logging;
using Mvvm.Overlay.Notification;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public class MapListViewModel : ViewModelBase
    {
        /// <summary>
        /// Guards FirstMapFound, which several Parallel.ForEach threads read and write during a
        /// search.
        /// </summary>
        private readonly object _locker = new object();
        private readonly IViewModelLocator _locator;
        /// <summary>
        /// Flat list of every submap item, also reachable as children of its parent, kept so
        /// handlers can be detached and selections scanned.
        /// </summary>
        private readonly List<MapInfoViewModel> _masterSubMapInfos = new List<MapInfoViewModel>();
        private readonly List<MapInfoViewModel> _selectedMaps = new List<MapInfoViewModel>();
        private MapInfoViewModel _firstFound;
        private bool _hasSubmaps;
        private IMapStorage _mapStorage;
        private ICommand _okCommand;
        private ICommand _onLoad;
        private string _searchText;
        private MapInfoViewModel _selectedItem;
        private MapInfoViewModel _selectedMap;
        private IMapSorter _selectedSorter;
        /// <summary>
        /// The visible, filtered and sorted list exposed as Maps; _masterMapInfos holds the
        /// unfiltered top-level maps that each search starts from.
        /// </summary>
        private List<MapInfoViewModel> _systemMapInfos = new List<MapInfoViewModel>();
        private readonly List<MapInfoViewModel> _masterMapInfos = new List<MapInfoViewModel>();

        public IList<IMapSorter> MapSorters { get; } = new List<IMapSorter>();

        public MapListViewModel(ISystemStorage systemStorage, IMapFactory mapFactory, IViewModelLocator locator,
            IEnumerable<string> exclude = null)
        {
            Exclude = exclude?.ToArray() ?? new string[] { };
            _locator = locator;
            SystemStorage = systemStorage;
            MapFactory = mapFactory;
            SetupMapCollection();
            SetupSorters();
        }

        public string[] Exclude { get; set; }
        public bool FromMainMenu { get; set; }

        [Localizable(false)]
        public bool HasSubmaps
        {
            get => _hasSubmaps;
            set
            {
                _hasSubmaps = value;
                RaisePropertyChanged(nameof(HasSubmaps));
            }
        }

        public string HelperText => Resource.MapListViewModel_HelperText_search_maps;

        public IMapFactory MapFactory { get; }

        [Localizable(false)]
        public IEnumerable<MapInfoViewModel> Maps
        {
            get { return _systemMapInfos; }
            // Each given item is also appended to the master list, which later searches and resets
            // draw from.
            set
            {
                _systemMapInfos = new List<MapInfoViewModel>(value);

                foreach (MapInfoViewModel vm in _systemMapInfos)
                {
                    _masterMapInfos.Add(vm);
                }

                RaisePropertyChanged(nameof(Maps));
            }
        }

        public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(SelectOk, CanSelectOk));

        public ICommand OnLoad => _onLoad ?? (_onLoad = new RelayCommand(SetupMapCollection));

        [Localizable(false)]
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                NarrowResults();
                RaisePropertyChanged(nameof(SearchText));
            }
        }

        public MapInfoViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                // Raised on every assignment, even an unchanged one, and always with a null old
                // item.
                SelectedItemChanged?.Invoke(this, new SelectedMapChangedEventArgs(null, value));
            }
        }

        [Localizable(false)]
        public MapInfoViewModel SelectedMap
        {
            get { return _selectedMap; }
            set
            {
                // Captured before the field changes so the event still knows the previous map.
                var args = new SelectedMapChangedEventArgs(_selectedMap, value);
                _selectedMap?.OnDeselected();
                _selectedMap = value;

                if (_selectedMap != null)
                {
                    // True when the item is itself a submap or owns submaps.
                    HasSubmaps = _selectedMap.IsSubMap || _selectedMap.HasChildren;

                    if (!FromMainMenu) { _selectedMap.OnSelected(); }
                }
                else
                {
                    HasSubmaps = false;
                }

                // The event fires here only when the new map differs from the old one.
                if (args.Changed && SelectedItemChanged != null)
                {
                    SelectedItemChanged(this, args);
                }

                RaisePropertyChanged(nameof(SelectedMap));
            }
        }

        public IReadOnlyList<MapInfoViewModel> SelectedMaps => _selectedMaps;

        [Localizable(false)]
        public IMapSorter SelectedSorter
        {
            get { return _selectedSorter; }
            set
            {
                _selectedSorter = value;
                NarrowResults();

                RaisePropertyChanged(nameof(SelectedSorter));
            }
        }

        public ISystemStorage SystemStorage { get; }

        private MapInfoViewModel FirstMapFound
        {
            get
            {
                lock (_locker)
                {
                    return _firstFound;
                }
            }
            set
            {
                lock (_locker)
                {
                    _firstFound = value;
                }
            }
        }

        /// <summary>
        /// Submaps are collected before top-level maps, so the first selected submap heads the
        /// list. Example: submap A1 and map B are selected while SelectedMap is the unselected C; C
        /// is not in the list, so SelectedMap becomes A1.
        /// </summary>
        public void InvalidateSelectedItems()
        {
            _selectedMaps.Clear();

            foreach (MapInfoViewModel vm in _masterSubMapInfos)
            {
                if (vm.IsSelected)
                {
                    _selectedMaps.Add(vm);
                }
            }

            foreach (MapInfoViewModel vm in _masterMapInfos)
            {
                if (vm.IsSelected)
                {
                    _selectedMaps.Add(vm);

                    // With no current map, the first selected top-level map found becomes
                    // SelectedMap.
                    if (SelectedMap == null)
                    {
                        SelectedMap = vm;
                    }
                }
            }

            if (SelectedMap != null && !_selectedMaps.Contains(SelectedMap) &&
                _selectedMaps.Count > 0)
            {
                SelectedMap = _selectedMaps.First();
            }
        }

        public event EventHandler<SelectedMapChangedEventArgs> SelectedItemChanged;

        [Localizable(false)]
        public void SetupMapCollection()
        {
            // Handlers are detached before the lists are cleared, so items from an earlier load
            // stop triggering selection rebuilds.
            foreach (MapInfoViewModel vm in _masterSubMapInfos)
            {
                vm.PropertyChanged -= WhenMapPropertyChanges;
            }

            _masterSubMapInfos.Clear();
            _systemMapInfos.Clear();
            _masterMapInfos.Clear();

            foreach (SystemMapInfo map in SystemStorage.GetAllMaps())
            {
                // Excluded names are matched exactly against the map name.
                if ((Exclude != null) && Exclude.Contains(map.Name))
                {
                    continue;
                }

                var appMapInfo = _locator.GetFromKernel<MapInfoViewModel>(MirusViewContext.Maps);
                appMapInfo.Initialize(map);
                // FromMainMenu is read as items are created, so it must be set before this method
                // runs, for example before OnLoad, to take effect.
                appMapInfo.IsMultiSelectable = !FromMainMenu;
                appMapInfo.PropertyChanged += WhenMapPropertyChanges;
                _masterMapInfos.Add(appMapInfo);
                var subMaps = SystemStorage.GetSubMaps(map.Name);

                if ((subMaps != null) && (subMaps.Count > 0))
                {
                    foreach (SystemSubMapInfo subMap in subMaps)
                    {
                        var appSubMapInfo =
                            _locator.GetFromKernel<MapInfoViewModel>(MirusViewContext.Maps);
                        appSubMapInfo.Initialize(map, subMap);
                        appSubMapInfo.IsMultiSelectable = !FromMainMenu;
                        _masterSubMapInfos.Add(appSubMapInfo);
                        // Each submap is linked to its parent and also kept in the flat submap
                        // list.
                        appMapInfo.AddChild(appSubMapInfo);
                        appSubMapInfo.PropertyChanged += WhenMapPropertyChanges;
                    }
                }
            }

            _masterMapInfos.Sort(MapInfoViewModel.SortByName);
            _systemMapInfos = new List<MapInfoViewModel>(_masterMapInfos);

            RaisePropertyChanged(nameof(Maps));

            // Each SearchText assignment runs NarrowResults; the helper text assigned last resets
            // the filter so every map is shown.
            if (SelectedMap != null)
            {
                SearchText = SelectedMap.DisplayName;
            }

            SearchText = HelperText;
        }

        private bool CanSelectOk() => SelectedMap != null;

        /// <summary>
        /// Case-insensitive substring match on display name, long and short creation date text
        /// (current culture formatting) and a non-null description. Example: "lake" matches the
        /// display name "North Lake".
        /// </summary>
        private bool CheckSearchMatch(MapInfoViewModel child)
        {
            if (child.DisplayName.ToLower().Contains(SearchText.ToLowerInvariant()) ||
                child.CreationDate.ToLongDateString().ToLowerInvariant().Contains(
                    SearchText.ToLowerInvariant()) ||
                child.CreationDate.ToShortDateString().ToLowerInvariant().Contains(
                    SearchText.ToLowerInvariant()))
            {
                return true;
            }

            return child.Description != null &&
                   child.Description.ToLowerInvariant().Contains(SearchText.ToLowerInvariant());
        }

        private void NarrowResults()
        {
            bool resort = false;

            // Every map is refreshed because |= does not short-circuit; resort becomes true if any
            // Refresh returns true.
            foreach (MapInfoViewModel vm in _masterMapInfos)
            {
                resort |= vm.Refresh();
            }

            // The helper text counts as an empty search, so the full master list is restored.
            if (string.IsNullOrEmpty(SearchText) || SearchText == HelperText)
            {
                if (((_systemMapInfos.Count != _masterMapInfos.Count)) || resort)
                {
                    _systemMapInfos = new List<MapInfoViewModel>(_masterMapInfos);

                    if (SelectedMap == null)
                    {
                        SelectedMap = _systemMapInfos.FirstOrDefault();
                    }
                }

                SortMaps();

                RaisePropertyChanged(() => Maps);
                return;
            }

            FirstMapFound = null;
            var toRemove = new ConcurrentBag<MapInfoViewModel>();
            // Maps are checked concurrently, so removals go into a ConcurrentBag. Because the null
            // check and assignment of FirstMapFound are separate steps, the stored match is not
            // necessarily the earliest item in list order.
            Parallel.ForEach(_masterMapInfos, (vm, state, i) =>
            {
                bool passed = CheckSearchMatch(vm);

                if (passed && (FirstMapFound == null))
                {
                    FirstMapFound = vm;
                }

                // A map that fails but has a matching submap stays visible, and its non-matching
                // submaps are hidden. Example: searching "dam" keeps map "River" for its submap
                // "Dam East" and hides submap "Field". A map that matches itself keeps all its
                // submaps.
                if (vm.HasChildren && !passed)
                {
                    var removal = new List<MapInfoViewModel>();

                    foreach (MapInfoViewModel child in vm.Children)
                    {
                        bool checkPass = CheckSearchMatch(child);

                        if (checkPass)
                        {
                            passed = true;

                            if (FirstMapFound == null)
                            {
                                FirstMapFound = child;
                            }
                        }
                        else
                        {
                            removal.Add(child);
                        }
                    }

                    foreach (MapInfoViewModel child in removal)
                    {
                        vm.HideChild(child);
                    }

                    if (passed)
                    {
                        // Ends the work for this map only; the map stays visible.
                        return;
                    }
                }

                if (!passed)
                {
                    toRemove.Add(vm);
                }
            });

            _systemMapInfos = new List<MapInfoViewModel>(_masterMapInfos);

            foreach (MapInfoViewModel vm in toRemove)
            {
                _systemMapInfos.Remove(vm);
            }

            RaisePropertyChanged(() => Maps);

            // May be a submap, or null when nothing matched.
            SelectedMap = FirstMapFound;
            SortMaps();
        }

        private void SelectOk()
        {
            try
            {
                // A submap is opened by its parent map's path plus the submap name.
                _mapStorage = SelectedMap.IsSubMap ? MapFactory.OpenMap(SelectedMap.MapInfo.Path, SelectedMap.SubMapInfo.Name) :
                                                     MapFactory.OpenMap(SelectedMap.MapInfo.Path);
            }
            catch (ArgumentException ex)
            {
                ErrorLogger.Error(ex.Message, ex);
                UserNotification.SendError(ex.Message, Resource.MapListViewModel_SelectOk_Error_opening_map);
                return;
            }

            //check if submap is still exists in mapfile
            if (SelectedMap.IsSubMap)
            {
                // The submap must exist in the opened storage; otherwise an error is shown and no
                // navigation happens.
                SubMapInfo subMapInfo = _mapStorage.GetSubMapInfo(SelectedMap.SubMapInfo.Name);

                if (subMapInfo == null)
                {
                    UserNotification.SendError(Resource.MapListViewModel_SelectOk_Could_not_find_sub_map_in_map_,
                        Resource.DiagnosticPropertyViewModel_WhenPropertyQueryErrorOccurs_Error);
                    return;
                }
            }

            Messenger.Default.Send(new GenericMessage<string>("HarvetSetup"),
                (object)MainNavigation.Token);
        }

        [Localizable(false)]
        private void SetupSorters()
        {
            MapSorters.Add(MapInfoViewModel.SortByName);
            MapSorters.Add(MapInfoViewModel.SortByDate);
            MapSorters.Add(MapInfoViewModel.SortByUpdate);
            // Selecting a sorter runs NarrowResults, which performs the first sorted pass.
            SelectedSorter = MapSorters.First();
        }

        [Localizable(false)]
        private void SortMaps()
        {
            // Does nothing while no sorter is set, which is the case during the constructor's
            // first load.
            if (_selectedSorter != null)
            {
                _systemMapInfos.Sort(_selectedSorter);

                // The sorted items are copied into a new list instance, so Maps returns a
                // different object after sorting.
                var newSortList = new List<MapInfoViewModel>();
                string sortByUpdate = MapInfoViewModel.SortByUpdate.Name;

                foreach (MapInfoViewModel vm in _systemMapInfos)
                {
                    newSortList.Add(vm);
                    // The update subtext is shown only when the active sorter is the update
                    // sorter, compared by name.
                    vm.ShowUpdateSubText = _selectedSorter.Name == sortByUpdate;
                }

                _systemMapInfos = newSortList;

                RaisePropertyChanged(() => Maps);
            }
        }

        private void WhenMapPropertyChanges(object sender, PropertyChangedEventArgs e)
        {
            var vm = sender as MapInfoViewModel;

            if (vm == null)
            {
                return;
            }

            // Only IsSelected changes rebuild the selection; all other property changes are
            // ignored.
            if (e.PropertyName.Equals(ExpressionExtensions.GetPropertyName<bool>(() => vm.IsSelected)))
            {
                InvalidateSelectedItems();
            }
        }
    }
}
