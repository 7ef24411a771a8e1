// Stand-in for the host program's spatial (map drawing) screen types: plot styles and the heat-map colour scale
// (ELBELIA.Alta.Spatial, ELBELIA.Alta.Map.HeatMapColorProvider), the legend and settings view models a spatial
// provider hands the screen, and the services a plugin registers to add its own providers to the screen.
// Called members only. Styles and colours are WPF media types, as in the host; nothing here is touched unless a
// map is drawn.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial
{
    /// <summary>How one plot is drawn: its fill colours (one band each), the text brush and the border.</summary>
    public class SpatialStyle
    {
        public SpatialStyle(Brush textBrush, params Color[] fillColors)
        {
            TextBrush = textBrush;
            FillColors = fillColors;
        }

        /// <summary>A plot with no data: light gray, black text. A new style each time, so callers may change it.</summary>
        public static SpatialStyle Default => new(Brushes.Black, Colors.LightGray);

        public Brush TextBrush { get; }

        public Color[] FillColors { get; }

        public double BorderThickness { get; set; }

        public Color BorderBrush { get; set; } = Colors.Transparent;
    }

    /// <summary>A provider whose map shows a caption (for example the repetition shown).</summary>
    public interface ICaptionedSpatialProvider
    {
        string GetCaption();
    }

    /// <summary>The plots whose drawing changed.</summary>
    public class SpatialPlotsInvalidatedEventArgs : EventArgs
    {
        public SpatialPlotsInvalidatedEventArgs(IReadOnlyList<PlotKey> plotKeys) => PlotKeys = plotKeys;

        public IReadOnlyList<PlotKey> PlotKeys { get; }
    }

    /// <summary>One entry of a map legend: a colour (or a whole style) and its name.</summary>
    public class LegendElement
    {
        public LegendElement(Color color, string name, IAsyncDispatcher dispatcher)
            : this(new SpatialStyle(Brushes.Black, color), name, dispatcher)
        {
        }

        public LegendElement(SpatialStyle style, string name, IAsyncDispatcher dispatcher)
        {
            Style = style;
            Name = name;
            Dispatcher = dispatcher;
        }

        public SpatialStyle Style { get; }

        public string Name { get; }

        protected IAsyncDispatcher Dispatcher { get; }
    }

    /// <summary>The legend screen of a spatial provider.</summary>
    public abstract class SpatialLegendViewModel<TMessage> : ScreenViewModel<TMessage>, ISpatialLegendViewModel,
        IScreenChangeMessageDefaultProvider
        where TMessage : class, IScreenChangeMessage
    {
        private ReadOnlyCollection<LegendElement> _legendElements = new(new List<LegendElement>());

        protected SpatialLegendViewModel(MapProjectContext context) => Context = context;

        public MapProjectContext Context { get; }

        public ReadOnlyCollection<LegendElement> LegendElements
        {
            get => _legendElements;
            protected set => SetProperty(ref _legendElements, value);
        }

        /// <summary>Builds <see cref="LegendElements" />.</summary>
        public abstract void CreateLegend();

        public abstract IScreenChangeMessage CreateScreenMessage();
    }

    /// <summary>A setting of a spatial settings screen, kept in the map.</summary>
    public interface IMapSetting
    {
        string DisplayName { get; }

        string Id { get; }

        /// <summary>Shows the stored value again.</summary>
        Task Reset();

        /// <summary>Stores the value shown.</summary>
        Task Save();
    }

    /// <summary>A setting picked from a list of values: the value shown and the value stored.</summary>
    public class SelectableMapSetting<T> : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IMapSetting
    {
        private readonly Func<Task<T>> _getStoredValue;
        private readonly Func<SelectableMapSetting<T>, Task> _save;
        private T _displayValue = default!;

        public SelectableMapSetting(string displayName, string id, IEnumerable<T> values, Func<Task<T>> getStoredValue,
            Func<SelectableMapSetting<T>, Task> save)
        {
            DisplayName = displayName;
            Id = id;
            Values = values.ToList();
            _getStoredValue = getStoredValue;
            _save = save;
        }

        public string DisplayName { get; }

        public string Id { get; }

        public IReadOnlyList<T> Values { get; }

        /// <summary>The value last stored (or read from the store).</summary>
        public T SavedValue { get; private set; } = default!;

        /// <summary>The value the screen shows and the user picks.</summary>
        public T DisplayValue
        {
            get => _displayValue;
            set => SetProperty(ref _displayValue, value);
        }

        public async Task Reset()
        {
            SavedValue = await _getStoredValue().ConfigureAwait(false);
            DisplayValue = SavedValue;
        }

        public async Task Save()
        {
            await _save(this).ConfigureAwait(false);
            SavedValue = DisplayValue;
        }
    }

    /// <summary>The settings screen of a spatial provider: a list of map settings, stored when OK is selected.</summary>
    public abstract class SpatialSettingsViewModel<TMessage> : ScreenViewModel<TMessage>, ISpatialSettingsViewModel,
        IScreenChangeMessageDefaultProvider
        where TMessage : class, IScreenChangeMessage
    {
        private readonly List<IMapSetting> _settings = new();

        protected SpatialSettingsViewModel(IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            Dispatcher = dispatcher;
        }

        protected IAsyncDispatcher Dispatcher { get; }

        public IReadOnlyList<IMapSetting> Settings => _settings;

        public abstract string Header { get; }

        /// <summary>Raised once the settings have been stored.</summary>
        public event EventHandler? SettingsChanged;

        public virtual bool CanSelectOk() => true;

        protected void ClearSettings() => _settings.Clear();

        protected void AddSetting(IMapSetting setting) => _settings.Add(setting);

        /// <summary>Shows each setting's stored value.</summary>
        protected async Task ResetSettings()
        {
            foreach (var setting in _settings)
            {
                await setting.Reset().ConfigureAwait(false);
            }
        }

        /// <summary>OK: stores every setting, then tells the provider.</summary>
        public async Task SelectOk()
        {
            if (!CanSelectOk())
            {
                return;
            }

            foreach (var setting in _settings)
            {
                await setting.Save().ConfigureAwait(false);
            }

            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public abstract IScreenChangeMessage CreateScreenMessage();
    }

    /// <summary>An attribute as the spatial screen lists it.</summary>
    public class SpatialAttributeViewModel
    {
        public SpatialAttributeViewModel(SpatialAttribute spatialAttribute, string displayName)
        {
            SpatialAttribute = spatialAttribute;
            DisplayName = displayName;
        }

        public SpatialAttribute SpatialAttribute { get; }

        public SpatialAttributeType SpatialAttributeType => SpatialAttribute.SpatialAttributeType;

        public string DisplayName { get; }
    }

    /// <summary>The spatial screen as the plugins' spatial services see it.</summary>
    public interface ISpatialScreenViewModel : INotifyPropertyChanged
    {
        /// <summary>The attributes the screen offers; setting it raises PropertyChanged.</summary>
        IList<SpatialAttributeViewModel>? Attributes { get; set; }
    }

    /// <summary>A provider for an attribute, ranked: the screen uses the provider with the lowest rank.</summary>
    public sealed record SpatialProviderResult(ISpatialProvider? Provider, int Rank);

}

namespace ELBELIA.Alta.Plugins
{
    using ELBELIA.Alta.Spatial;

    /// <summary>A plugin's additions to the spatial screen (a service the plugin registers).</summary>
    public interface ISpatialScreenServiceProvider
    {
        Task<IEnumerable<SpatialAttribute>> GetSpatialAttributes();

        void Initialize(ISpatialScreenViewModel viewModel);

        Task<SpatialProviderResult> GetRankedSpatialProvider(SpatialAttribute spatialAttribute);

        event EventHandler<AsyncEventArgs> InvalidateSpatialAttributes;
    }
}

namespace ELBELIA.Alta.Map
{
    /// <summary>The heat-map colour scale: colour stops over a value range.</summary>
    public static class HeatMapColorProvider
    {
        /// <summary>Colours looked up by value: a value takes the colour of the highest stop at or below it.</summary>
        public sealed class ColorDictionary
        {
            private readonly KeyValuePair<double, Color>[] _stops;

            internal ColorDictionary(IEnumerable<KeyValuePair<double, Color>> stops, bool stepped)
            {
                _stops = stops.OrderBy(s => s.Key).ToArray();
                Stepped = stepped;
            }

            /// <summary>True: each band is one colour; false: colours blend between stops.</summary>
            public bool Stepped { get; }

            public Color this[double value]
            {
                get
                {
                    if (_stops.Length == 0)
                    {
                        return Colors.Transparent;
                    }

                    var index = Array.FindLastIndex(_stops, s => s.Key <= value);
                    if (index < 0)
                    {
                        return _stops[0].Value;
                    }

                    if (Stepped || index == _stops.Length - 1)
                    {
                        return _stops[index].Value;
                    }

                    var (low, high) = (_stops[index], _stops[index + 1]);
                    var t = (value - low.Key) / (high.Key - low.Key);
                    static byte Mix(byte a, byte b, double t) => (byte)Math.Round(a + ((b - a) * t));
                    return Color.FromArgb(Mix(low.Value.A, high.Value.A, t), Mix(low.Value.R, high.Value.R, t),
                        Mix(low.Value.G, high.Value.G, t), Mix(low.Value.B, high.Value.B, t));
                }
            }
        }

        public static ColorDictionary ToColorDictionary(SortedDictionary<double, Color> stops, bool stepped) => new(stops, stepped);

        /// <summary>Black text on light colours, white on dark ones.</summary>
        public static Color GetTextColor(Color background)
        {
            var luminance = ((0.299 * background.R) + (0.587 * background.G) + (0.114 * background.B)) / 255;
            return luminance > 0.5 ? Colors.Black : Colors.White;
        }
    }
}
