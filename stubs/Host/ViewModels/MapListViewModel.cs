// Stand-in for the host's map list view model (ELBELIA.Alta.ViewModels.Maps.MapListViewModel) and its selection
// event arguments: the maps of the system, refreshed from the map project manager, one of which can be selected.
// Only the members the plugins use (the AB-line import step and its view).
using System.Collections.ObjectModel;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Storage;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps
{
    /// <summary>The list's selection moved from one map to another.</summary>
    public class SelectedMapChangedEventArgs : EventArgs
    {
        public SelectedMapChangedEventArgs(MapInfoViewModel? oldSelectedItem, MapInfoViewModel? selectedItem)
        {
            OldSelectedItem = oldSelectedItem;
            NewSelectedItem = selectedItem;
        }

        public MapInfoViewModel? NewSelectedItem { get; }

        public MapInfoViewModel? OldSelectedItem { get; }
    }

    /// <summary>The system's maps as a list with one selected map.</summary>
    public class MapListViewModel : ViewModelBase
    {
        private readonly IMapProjectManager _mapProjectManager;
        private readonly IAsyncDispatcher _dispatcher;
        private MapInfoViewModel? _selectedMap;

        public MapListViewModel(IMapProjectManager mapProjectManager, ISettings settings, IViewModelLocator viewModelLocator,
            IAsyncDispatcher dispatcher, ILogger<MapListViewModel> logger) : base(logger)
        {
            _mapProjectManager = mapProjectManager;
            _dispatcher = dispatcher;
        }

        public event EventHandler<SelectedMapChangedEventArgs>? SelectedItemChanged;

        public ObservableCollection<MapInfoViewModel> Maps { get; } = new();

        public MapInfoViewModel? SelectedMap
        {
            get => _selectedMap;
            set
            {
                var old = _selectedMap;
                if (SetProperty(ref _selectedMap, value))
                    SelectedItemChanged?.Invoke(this, new SelectedMapChangedEventArgs(old, value));
            }
        }

        /// <summary>Reloads the maps from the map project manager; the selection is cleared when its map is gone.</summary>
        public async Task RefreshMaps()
        {
            var maps = await _mapProjectManager.GetMaps().ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                Maps.Clear();
                foreach (var map in maps.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
                    Maps.Add(new MapInfoViewModel(map));

                if (SelectedMap is not null)
                    SelectedMap = Maps.FirstOrDefault(m => m.SystemMapInfo.ProjectIdentifier == SelectedMap.SystemMapInfo.ProjectIdentifier);
            }).ConfigureAwait(false);
            Logger.LogDebug("Map list refreshed: {Count} maps", maps.Count);
        }
    }
}
