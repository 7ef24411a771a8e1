// Stand-in for the host program's device framework (ELBELIA.Devices): component containers that register
// properties (settings, diagnostics, data sources), device modules, devices with their enable/disable
// lifecycle and events, and the plot-collector side contracts. Called members only.
using System.IO;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using DorneBex.Core;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices
{
    /// <summary>Something the host turns on and off.</summary>
    public interface IEnableable
    {
        bool IsEnabled { get; }

        event EventHandler<EnabledEventArgs>? Enabled;

        event EventHandler<DisabledEventArgs>? Disabled;

        Task<bool> Enable();

        Task Disable();
    }

    public interface IDescriptionProvider
    {
        string GetDescription(string propertyName);
    }

    public interface IComponentContainer : ISettingsProvider
    {
        string Name { get; }

        IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics { get; }

        IReadOnlyList<IDataSourceProperty> DataSources { get; }

        DeviceProperty GetProperty(string propertyName);

        DeviceProperty GetProperty<T>(Expression<Func<T>> property) =>
            GetProperty(((property.Body as UnaryExpression)?.Operand as MemberExpression ?? (MemberExpression)property.Body).Member.Name);

        bool HasProperty(string propertyName);

        DeviceProperty RegisterDetachedProperty<T>(string propertyName, DevicePropertyMetadata metadata,
            DevicePropertyValueMetadata valueMetadata);

        void UnregisterProperty(IDeviceProperty property);

        TProperty RegisterSetting<TProperty>(TProperty setting, DevicePropertyGrouping? group = null) where TProperty : DeviceProperty;

        void UnregisterSetting(IDeviceProperty setting, DevicePropertyGrouping? group = null);

        /// <summary>Unregisters the setting (and its property); true when it was registered.</summary>
        bool UnregisterSetting(IDeviceProperty setting, bool unregisterProperty)
        {
            var registered = HasSetting(setting);
            UnregisterSetting(setting);
            return registered;
        }

        /// <summary>Whether this very property is registered here as a setting.</summary>
        bool HasSetting(IDeviceProperty? setting);

        DeviceProperty OverrideMetadata(string propertyName, DevicePropertyMetadata metadata);

        DeviceProperty OverrideMetadata(string propertyName, DevicePropertyValueMetadata valueMetadata);

        void UnregisterDiagnostic(IDeviceProperty property, DevicePropertyGrouping? group = null);

        void UnregisterDataSource(IDeviceProperty property);

        void SetPropertyValue(string propertyName, object? value);

        bool TrySetPropertyValue(string propertyName, object? value, bool coerce = false, bool raiseEvents = true);
    }

    /// <summary>
    /// Holds the registered properties of a device or module. Values are validated when set; a change raises
    /// <see cref="DevicePropertyChanged" /> through <see cref="RaiseDevicePropertyChanged" />.
    /// </summary>
    public abstract partial class ComponentContainer : IComponentContainer, IInfoProvider, IDisposable, IAsyncDisposable
    {
        private readonly Dictionary<string, DeviceProperty> _properties = new();
        private readonly List<DeviceProperty> _order = new();
        private readonly object _propertyGate = new();
        private bool _disposed;

        protected ComponentContainer(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            Logger = LoggerFactory.CreateLogger(GetType());
        }

        public ILoggerFactory LoggerFactory { get; }

        protected ILogger Logger { get; }

        public virtual string Name => GetType().Name;

        public virtual string DisplayName => Name;

        public virtual string ImagePath => null;

        public virtual IDescriptionProvider? DescriptionProvider => null;

        public event EventHandler<DevicePropertyChangedEventArgs>? DevicePropertyChanged;

        public IReadOnlyList<CategorizedPropertyContainer<IDeviceSetting>> Settings =>
            Categorize<IDeviceSetting>(p => p.SettingGroup);

        public IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics =>
            Categorize<IDeviceDiagnostic>(p => p.DiagnosticGroup);

        public IReadOnlyList<IDataSourceProperty> DataSources =>
            ListedProperties().Where(p => p.IsDataSource).Cast<IDataSourceProperty>().ToList();

        /// <summary>The properties this container lists as settings, diagnostics and data sources.</summary>
        protected virtual IEnumerable<DeviceProperty> ListedProperties()
        {
            lock (_propertyGate)
            {
                return _order.ToList();
            }
        }

        public IReadOnlyList<DeviceProperty> RegisteredProperties
        {
            get
            {
                lock (_propertyGate)
                {
                    return _order.ToList();
                }
            }
        }

        internal void OnPropertyListed(DeviceProperty property)
        {
        }

        private IReadOnlyList<CategorizedPropertyContainer<T>> Categorize<T>(Func<DeviceProperty, DevicePropertyGrouping?> groupOf)
            where T : IDeviceProperty
        {
            var result = new List<CategorizedPropertyContainer<T>>();
            {
                foreach (var property in ListedProperties())
                {
                    var grouping = groupOf(property);
                    if (grouping == null)
                    {
                        continue;
                    }

                    var category = result.FirstOrDefault(c => c.CategoryName == grouping.CategoryName);
                    if (category == null)
                    {
                        category = new CategorizedPropertyContainer<T>(grouping.CategoryName, grouping.CategoryDisplayName);
                        result.Add(category);
                    }

                    var group = category.PropertyGroups.FirstOrDefault(g => g.GroupName == grouping.GroupName);
                    if (group == null)
                    {
                        group = new PropertyGroup<T>(grouping.GroupName, grouping.GroupDisplayName);
                        category.PropertyGroups.Add(group);
                    }

                    group.Properties.Add((T)(object)property);
                }
            }

            return result;
        }

        /// <summary>Builds a typed property that is registered later (on this or another container).</summary>
        public static DeviceProperty<T> CreateProperty<T>(string propertyName, DevicePropertyMetadata metadata,
            DevicePropertyValueMetadata valueMetadata) =>
            new(propertyName, metadata?.DisplayName ?? propertyName, metadata?.Description, validator: valueMetadata?.Validator,
                formatter: valueMetadata?.Formatter, units: valueMetadata?.Units);

        public static DeviceProperty<T> CreateProperty<T>(DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata) =>
            CreateProperty<T>(metadata.DisplayName, metadata, valueMetadata);

        public DeviceProperty RegisterProperty<T>(string propertyName, DevicePropertyMetadata metadata,
            DevicePropertyValueMetadata valueMetadata, T defaultValue = default!)
        {
            var property = new DeviceProperty(this, propertyName, typeof(T), metadata, valueMetadata, defaultValue);
            lock (_propertyGate)
            {
                if (_properties.TryGetValue(propertyName, out var existing))
                {
                    _order.Remove(existing);
                }

                _properties[propertyName] = property;
                _order.Add(property);
            }

            return property;
        }

        public DeviceProperty RegisterProperty<T>(string propertyName, DevicePropertyMetadata metadata) =>
            RegisterProperty<T>(propertyName, metadata, new DevicePropertyValueMetadata());

        /// <summary>Registers a property built outside the container (the generic DeviceProperty/DeviceSetting): it joins this container.</summary>
        public TProperty RegisterProperty<TProperty>(TProperty property) where TProperty : DeviceProperty
        {
            property.Owner = this;
            lock (_propertyGate)
            {
                if (_properties.TryGetValue(property.Name, out var existing))
                {
                    _order.Remove(existing);
                }

                _properties[property.Name] = property;
                _order.Add(property);
            }

            return property;
        }

        public DeviceProperty RegisterProperty<T>(Expression<Func<T>> property, DevicePropertyMetadata metadata,
            DevicePropertyValueMetadata valueMetadata, T defaultValue = default!) =>
            RegisterProperty(GetPropertyName(property), metadata, valueMetadata, defaultValue);

        /// <summary>Registers a property that has no CLR property behind it on this container.</summary>
        public DeviceProperty RegisterDetachedProperty<T>(string propertyName, DevicePropertyMetadata metadata,
            DevicePropertyValueMetadata valueMetadata) =>
            RegisterProperty<T>(propertyName, metadata, valueMetadata);

        /// <summary>Registers a property built outside the container as a setting listed in <paramref name="group" />.</summary>
        public TProperty RegisterSetting<TProperty>(TProperty setting, DevicePropertyGrouping? group = null) where TProperty : DeviceProperty
        {
            RegisterProperty(setting).AsSetting(group ?? setting.SettingGroup);
            return setting;
        }

        public void UnregisterSetting(IDeviceProperty setting, DevicePropertyGrouping? group = null) => UnregisterProperty(setting);

        public void UnregisterProperty(string propertyName)
        {
            lock (_propertyGate)
            {
                if (_properties.Remove(propertyName, out var property))
                {
                    _order.Remove(property);
                    // An unregistered property keeps its value on its own until it is registered again.
                    property.Owner = null!;
                }
            }
        }

        public void UnregisterProperty(IDeviceProperty property)
        {
            if (property != null && GetPropertyOrNull(property.Name) is { } own && ReferenceEquals(own, property))
            {
                UnregisterProperty(property.Name);
            }
        }

        public void UnregisterDiagnostic(IDeviceProperty property, DevicePropertyGrouping? group = null)
        {
            if (property is DeviceProperty p && (group == null || p.DiagnosticGroup == group))
            {
                p.DiagnosticGroup = null;
            }
        }

        public void UnregisterDataSource(IDeviceProperty property)
        {
            if (property is DeviceProperty p)
            {
                p.IsDataSource = false;
            }
        }

        public bool HasProperty(string propertyName)
        {
            lock (_propertyGate)
            {
                return _properties.ContainsKey(propertyName);
            }
        }

        private DeviceProperty? GetPropertyOrNull(string propertyName)
        {
            lock (_propertyGate)
            {
                return _properties.GetValueOrDefault(propertyName);
            }
        }

        public DeviceProperty GetProperty(string propertyName) =>
            GetPropertyOrNull(propertyName) ??
            throw new KeyNotFoundException($"{Name} has no property named {propertyName}.");

        public DeviceProperty GetProperty<T>(Expression<Func<T>> property) => GetProperty(GetPropertyName(property));

        protected static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            return body is MemberExpression member
                ? member.Member.Name
                : throw new ArgumentException("The expression must name a property.", nameof(property));
        }

        protected T GetPropertyValue<T>([CallerMemberName] string propertyName = null!)
        {
            var value = GetProperty(propertyName).Value;
            return value is null ? default! : (T)ConvertTo(value, typeof(T));
        }

        protected T GetPropertyValue<T>(Expression<Func<T>> property) => GetPropertyValue<T>(GetPropertyName(property));

        protected void SetPropertyValue<T>(T value, [CallerMemberName] string propertyName = null!) =>
            SetPropertyValue(propertyName, (object?)value);

        protected void SetPropertyValue<T>(Expression<Func<T>> property, T value) =>
            SetPropertyValue(GetPropertyName(property), (object?)value);

        /// <summary>Validates and stores the value; throws <see cref="PropertyValueValidationException" /> if invalid.</summary>
        public void SetPropertyValue(string propertyName, object? value)
        {
            var property = GetProperty(propertyName);
            value = ConvertTo(value, property.ValueType);
            var reason = property.Validator?.Validate(value);
            if (reason != null)
            {
                throw new PropertyValueValidationException(propertyName, value, reason);
            }

            Store(property, value, true);
        }

        protected bool TrySetPropertyValueWithCoerce<T>(T value, [CallerMemberName] string propertyName = null!) =>
            TrySetPropertyValue(propertyName, value, true);

        protected bool TrySetPropertyValueWithCoerce(string propertyName, object? value) =>
            TrySetPropertyValue(propertyName, value, true);

        public bool TrySetPropertyValue(string propertyName, object? value, bool coerce = false, bool raiseEvents = true)
        {
            var property = GetPropertyOrNull(propertyName);
            if (property == null)
            {
                return false;
            }

            try
            {
                value = ConvertTo(value, property.ValueType);
                if (property.Validator?.Validate(value) != null)
                {
                    if (!coerce)
                    {
                        return false;
                    }

                    value = ConvertTo(property.Validator.Coerce(value), property.ValueType);
                }
            }
            catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
            {
                Logger.LogWarning("Cannot set {Property} to {Value}: {Error}", propertyName, value, e.Message);
                return false;
            }

            Store(property, value, raiseEvents);
            return true;
        }

        private void Store(DeviceProperty property, object? value, bool raiseEvents)
        {
            var old = property.Value;
            property.StoreValue(value);
            property.RaiseValueReceived(old, value);
            if (raiseEvents && !Equals(old, value))
            {
                var pending = RaiseDevicePropertyChanged(new DevicePropertyChangedEventArgs(property, old, value));
                if (!pending.IsCompletedSuccessfully)
                {
                    _ = ObserveAsync(pending.AsTask());
                }
            }
        }

        private async Task ObserveAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "A property change handler of {Name} failed", Name);
            }
        }

        private static object? ConvertTo(object? value, Type type)
        {
            if (value == null)
            {
                return null;
            }

            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }

            if (target.IsEnum)
            {
                return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value);
            }

            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            {
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }

            return value;
        }

        protected virtual ValueTask RaiseDevicePropertyChanged(DevicePropertyChangedEventArgs e)
        {
            DevicePropertyChanged?.Invoke(this, e);
            return ValueTask.CompletedTask;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                DisposeAsyncCore().AsTask().GetAwaiter().GetResult();
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (!_disposed)
            {
                _disposed = true;
                await DisposeAsyncCore().ConfigureAwait(false);
            }

            GC.SuppressFinalize(this);
        }

        protected virtual ValueTask DisposeAsyncCore() => ValueTask.CompletedTask;
    }

    public interface IDeviceModule : IComponentContainer, IAsyncDisposable
    {
        string? ModuleName { get; }

        bool IsDiagnosticsEnabled { get; }

        Task EnableDiagnostics();

        Task DisableDiagnostics();

        Task SaveSettings();

        Task RefreshSettings();
    }

    /// <summary>A part of a device with its own properties (a receiver module, a manager ...).</summary>
    public abstract class DeviceModule : ComponentContainer, IDeviceModule
    {
        protected DeviceModule(ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
        }

        public virtual string? ModuleName => GetType().Name;

        /// <summary>
        /// Sets a property by name. Declared here as well so that a module's call with a name and a text value
        /// (SetPropertyValue(nameof(P), text)) binds to it rather than to the caller-named generic form.
        /// </summary>
        public new void SetPropertyValue(string propertyName, object? value) => base.SetPropertyValue(propertyName, value);

        public override string Name => ModuleName ?? base.Name;

        public virtual bool IsEnabled { get; protected set; }

        public bool IsDiagnosticsEnabled { get; private set; }

        /// <summary>Where <see cref="LogDiagnosticData" /> writes its rows, if anywhere.</summary>
        public DiagnosticLogger? DiagnosticLogger { get; set; }

        public async Task EnableDiagnostics()
        {
            await EnableDiagnosticsCore();
            IsDiagnosticsEnabled = true;
        }

        public async Task DisableDiagnostics()
        {
            await DisableDiagnosticsCore();
            IsDiagnosticsEnabled = false;
        }

        public Task SaveSettings() => SaveSettingsCore();

        public Task RefreshSettings() => RefreshSettingsCore();

        /// <summary>Writes the diagnostic values as one row (time, then name=value pairs) to the diagnostic logger.</summary>
        protected void LogDiagnosticData()
        {
            var values = new List<object?> { DateTime.Now.ToString("O", CultureInfo.InvariantCulture) };
            foreach (var category in Diagnostics)
            {
                foreach (var group in category.PropertyGroups)
                {
                    foreach (var property in group.Properties)
                    {
                        values.Add($"{property.Name}={property.Value}");
                    }
                }
            }

            DiagnosticLogger?.Log(values.ToArray());
        }

        protected virtual Task EnableDiagnosticsCore() => Task.CompletedTask;

        protected virtual Task DisableDiagnosticsCore() => Task.CompletedTask;

        protected virtual Task SaveSettingsCore() => Task.CompletedTask;

        protected virtual Task RefreshSettingsCore() => Task.CompletedTask;
    }

    public interface IDevice : IEnableable, IComponentContainer, IInfoProvider, IAsyncDisposable, IDisposable
    {
        new string Name { get; }

        string Version { get; }

        bool SupportsEmulation { get; }

        bool EnableEmulator { get; set; }

        IReadOnlyList<DeviceModule> DeviceModules { get; }

        Task SaveSettings();

        Task Disable(bool force);

        event EventHandler<AsyncEventArgs>? SettingsChanged;

        event EventHandler<EnabledEventArgs>? Enabled;

        event EventHandler<DisabledEventArgs>? Disabled;

        event EventHandler<ErrorEventArgs>? ErrorOccurred;

        event EventHandler<WarningEventArgs>? WarningOccurred;

        /// <summary>The change request holding the device (stubs/Host/Cone/SettingsTransfer.cs), null when there is none.</summary>
        DeviceChangeRequest? Request { get; }

        string Status { get; }

        Task DeviceChangeRequestAsync(bool stopDevices, Action onStopping);

        Task RestoreAsync();

        void ClearErrors();

        CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row);

        PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row);
    }

    /// <summary>
    /// A device the host enables and disables. <see cref="Enable" /> runs <see cref="EnableDevice" />,
    /// <see cref="Disable()" /> raises Disabling (which a handler may cancel), runs <see cref="DisableDevice" />
    /// and raises Disabled.
    /// </summary>
    public abstract partial class Device : ComponentContainer, IDevice, IDeviceModule
    {
        /// <summary>A device also works as a module of another device (the firmware device under the device the host enables).</summary>
        string? IDeviceModule.ModuleName => Name;

        private readonly List<DeviceModule> _modules = new();
        private readonly SemaphoreSlim _stateGate = new(1, 1);

        protected Device(ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
        }

        public abstract override string Name { get; }

        public virtual string Version => GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;

        public bool IsEnabled { get; protected set; }

        public bool SupportsEmulation { get; protected set; }

        public virtual bool EnableEmulator { get; set; }

        public bool IsDiagnosticsEnabled { get; private set; }

        public IReadOnlyList<DeviceModule> DeviceModules => _modules;

        private DiagnosticLogger? _diagnosticLogger;

        /// <summary>Where the device (and its modules) write diagnostic rows, if anywhere.</summary>
        public DiagnosticLogger? DiagnosticLogger
        {
            get => _diagnosticLogger;
            set
            {
                _diagnosticLogger = value;
                foreach (var module in _modules)
                {
                    module.DiagnosticLogger = value;
                }
            }
        }

        public event EventHandler<AsyncEventArgs>? SettingsChanged;

        public event EventHandler<EnabledEventArgs>? Enabled;

        public event EventHandler<DisabledEventArgs>? Disabled;

        public event EventHandler<AsyncCancelEventArgs>? Disabling;

        public event EventHandler<ErrorEventArgs>? ErrorOccurred;

        public event EventHandler<WarningEventArgs>? WarningOccurred;

        protected void RaiseErrorOccurred(ErrorEventArgs args)
        {
            _lastError = args.Exception;
            ErrorOccurred?.Invoke(this, args);
        }

        protected void RaiseWarningOccurred(WarningEventArgs args)
        {
            Logger.LogWarning("{Device}: {Warning}", Name, args.Message);
            WarningOccurred?.Invoke(this, args);
        }

        private readonly List<ComponentContainer> _addedModules = new();

        /// <summary>A device lists its own properties and those of its modules.</summary>
        protected override IEnumerable<DeviceProperty> ListedProperties() =>
            base.ListedProperties().Concat(_modules.SelectMany(m => m.RegisteredProperties))
                .Concat(_addedModules.ToList().SelectMany(m => m.RegisteredProperties));

        /// <summary>Adds a module (or a device working as one): its properties are listed as this device's and its changes forwarded.</summary>
        protected Task AddModule(object module)
        {
            var container = module as ComponentContainer ??
                            throw new ArgumentException($"{module?.GetType().Name} is not a device module.", nameof(module));
            if (!_addedModules.Contains(container))
            {
                container.DevicePropertyChanged += WhenModulePropertyChanged;
                _addedModules.Add(container);
            }

            return Task.CompletedTask;
        }

        protected void RemoveModule(object module)
        {
            if (module is ComponentContainer container && _addedModules.Remove(container))
            {
                container.DevicePropertyChanged -= WhenModulePropertyChanged;
            }
        }

        private void WhenModulePropertyChanged(object? sender, DevicePropertyChangedEventArgs e) => _ = RaiseDevicePropertyChanged(e);

        /// <summary>Adds a module without forwarding its property changes as the device's.</summary>
        protected void AddModuleWithoutEvents(IDeviceModule module)
        {
            var deviceModule = module as DeviceModule ??
                               throw new ArgumentException($"{module?.GetType().Name} is not a device module.", nameof(module));
            deviceModule.DiagnosticLogger ??= DiagnosticLogger;
            _modules.Add(deviceModule);
        }

        public async Task<bool> Enable()
        {
            await _stateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsEnabled)
                {
                    return true;
                }

                Logger.LogInformation("Enabling {Device}", Name);
                _enablingDevice = true;
                try
                {
                    IsEnabled = await EnableDevice().ConfigureAwait(false);
                }
                finally
                {
                    _enablingDevice = false;
                }

                if (IsEnabled)
                {
                    Enabled?.Invoke(this, new EnabledEventArgs(this));
                }

                return IsEnabled;
            }
            finally
            {
                _stateGate.Release();
            }
        }

        private volatile bool _disablingDevice;
        private volatile bool _enablingDevice;

        public Task Disable() => Disable(false);

        /// <summary>Disables the device; with <paramref name="force" /> a cancel request from a handler is ignored.</summary>
        public async Task Disable(bool force)
        {
            // A disable that the device's own handlers ask for while it is being disabled (a module reporting its
            // disconnect) is this same disable: it returns at once instead of waiting on the gate held here.
            if (_disablingDevice)
            {
                return;
            }

            // A device whose enable fails disables itself from inside its enable (undoing what it set up): that runs
            // its disable steps at once, within the enable that holds the gate.
            if (_enablingDevice)
            {
                Logger.LogInformation("Disabling {Device} while enabling", Name);
                _disablingDevice = true;
                try
                {
                    await DisableDevice().ConfigureAwait(false);
                }
                finally
                {
                    _disablingDevice = false;
                }

                return;
            }

            await _stateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                var disabling = new AsyncCancelEventArgs();
                await RaiseDisabling(disabling).ConfigureAwait(false);
                if (disabling.Cancel && !force)
                {
                    Logger.LogInformation("Disabling {Device} was cancelled", Name);
                    return;
                }

                Logger.LogInformation("Disabling {Device}", Name);
                _disablingDevice = true;
                try
                {
                    await DisableDevice().ConfigureAwait(false);
                }
                finally
                {
                    _disablingDevice = false;
                }

                IsEnabled = false;
                await RaiseDeviceDisabled(new DisabledEventArgs(this)).ConfigureAwait(false);
            }
            finally
            {
                _stateGate.Release();
            }
        }

        public async Task SaveSettings() => await SaveSettingsCore().ConfigureAwait(false);

        public async Task EnableDiagnostics()
        {
            await EnableDiagnosticsCore();
            IsDiagnosticsEnabled = true;
            DiagnosticsEnabled?.Invoke(this, EventArgs.Empty);
        }

        public async Task DisableDiagnostics()
        {
            await DisableDiagnosticsCore();
            IsDiagnosticsEnabled = false;
            DiagnosticsDisabled?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? DiagnosticsEnabled;

        public event EventHandler? DiagnosticsDisabled;

        protected abstract Task<bool> EnableDevice();

        protected abstract Task DisableDevice();

        /// <summary>Saves the device's modules (and the devices working as its modules) with it.</summary>
        protected virtual async Task SaveSettingsCore()
        {
            foreach (var module in SettingsModules)
            {
                await module.SaveSettings().ConfigureAwait(false);
            }
        }

        /// <summary>The modules whose settings are saved and refreshed with the device's.</summary>
        private List<IDeviceModule> SettingsModules => _modules.Concat<object>(_addedModules.ToList()).OfType<IDeviceModule>().Distinct().ToList();

        protected virtual Task EnableDiagnosticsCore() => Task.CompletedTask;

        protected virtual Task DisableDiagnosticsCore() => Task.CompletedTask;

        protected virtual async ValueTask RaiseDisabling(AsyncCancelEventArgs args)
        {
            await Disabling.InvokeAsync(this, args).ConfigureAwait(false);
        }

        public virtual async ValueTask RaiseDeviceDisabled(DisabledEventArgs args)
        {
            if (args.Reason != null)
            {
                Logger.LogWarning("{Device} disabled: {Reason}", Name, args.Reason);
            }

            await Disabled.InvokeAsync(this, args).ConfigureAwait(false);
        }

        /// <summary>Raises <see cref="SettingsChanged" /> and waits for the handlers that use HandleAsync.</summary>
        protected async ValueTask RaiseSettingsSaved()
        {
            await SettingsChanged.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        /// <summary>The current value of a data source, with the current values of its dependencies.</summary>
        public virtual CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row)
        {
            return new CycleValue(dataSource.Value, dataSource.DevicePropertyUnits, CaptureDependencies(dataSource));
        }

        public virtual PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row) =>
            GetPlotValue(dataSource, observer, completedCycles);

        public virtual PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles)
        {
            return new PlotValue(dataSource.Value, dataSource.DevicePropertyUnits, CaptureDependencies(dataSource));
        }

        private static ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> CaptureDependencies(IDataSourceProperty dataSource)
        {
            var builder = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
            foreach (var dependency in dataSource.Dependencies)
            {
                builder[dependency.GetId()] = new DevicePropertyValueCapture(dependency, dependency.Value);
            }

            return builder.ToImmutable();
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            if (IsEnabled)
            {
                await Disable(true).ConfigureAwait(false);
            }

            await base.DisposeAsyncCore().ConfigureAwait(false);
        }
    }

    /// <summary>An event whose handlers may ask to cancel the action, awaited like <see cref="AsyncEventArgs" />.</summary>
    public class AsyncCancelEventArgs : AsyncEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class EnabledEventArgs : AsyncEventArgs
    {
        public EnabledEventArgs(IDevice device) => Device = device;

        /// <summary>A module (a controller ...) that was enabled.</summary>
        public EnabledEventArgs(DeviceModule module) => Module = module;

        public IDevice Device { get; }

        public IDeviceModule? Module { get; }
    }

    public class DisabledEventArgs : AsyncEventArgs
    {
        public DisabledEventArgs(IDevice device) => Device = device;

        /// <summary>A module (a controller ...) that was disabled.</summary>
        public DisabledEventArgs(DeviceModule module) => Module = module;

        public IDeviceModule? Module { get; }

        public DisabledEventArgs(IDevice device, string? reason, bool unexpected, bool recoverable, Exception? error = null)
        {
            Device = device;
            Reason = reason;
            Unexpected = unexpected;
            Recoverable = recoverable;
            Error = error;
        }

        public IDevice Device { get; }

        /// <summary>Why the device was disabled (shown to the user), if it was not asked to.</summary>
        public string? Reason { get; }

        public bool Unexpected { get; }

        public bool Recoverable { get; }

        public Exception? Error { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception) => Exception = exception;

        public Exception Exception { get; }

        public string Message => Exception?.Message;

        /// <summary>Set by a handler that has dealt with the error.</summary>
        public bool Ignore { get; set; }
    }

    public class DeviceEnableException : Exception
    {
        public DeviceEnableException(string message)
            : base(message)
        {
        }

        public DeviceEnableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>The value a data source had at a cycle, with its dependencies.</summary>
    public record CycleValue(object? Value, DevicePropertyUnits Units,
        IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
    {
        public static CycleValue WithoutDependencies(object? value, DevicePropertyUnits units) =>
            new(value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }

    /// <summary>A plot value of a grain gauge's data source.</summary>
    public record GrainGagePlotValue(object? Value, DevicePropertyUnits Units,
            IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
        : PlotValue(Value, Units, DependencyValues)
    {
        public new static GrainGagePlotValue WithoutDependencies(object? value, DevicePropertyUnits units) =>
            new(value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }

    /// <summary>The value a data source gives a completed plot, with its dependencies.</summary>
    public record PlotValue(object? Value, DevicePropertyUnits Units,
        IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
    {
        public static PlotValue WithoutDependencies(object? value, DevicePropertyUnits units) =>
            new(value, units, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
    }

    /// <summary>Appends diagnostic rows to a CSV file in the working directory.</summary>
    public class DiagnosticLogger
    {
        private readonly object _gate = new();

        public DiagnosticLogger(string fileName) => FileName = fileName;

        public string FileName { get; }

        public void Log(params object?[] values)
        {
            var line = string.Join(",", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
            lock (_gate)
            {
                File.AppendAllText(FileName, line + Environment.NewLine);
            }
        }
    }

    public enum CollectionMode
    {
        Strip,
        Cumulative,
        Test,
        Target,
        Plot,
        Weight
    }

    public class CollectionEventArgs : AsyncEventArgs
    {
        public CollectionEventArgs(int observer, int currentCycle, bool flushCycle)
        {
            Observer = observer;
            CurrentCycle = currentCycle;
            FlushCycle = flushCycle;
        }

        public int Observer { get; }
        public int CurrentCycle { get; }
        public bool FlushCycle { get; }
    }

    public class CollectionEnabledChangedArgs : AsyncEventArgs
    {
        public CollectionEnabledChangedArgs(bool oldValue, bool newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public bool OldValue { get; }
        public bool NewValue { get; }
    }

    public interface ICycleScriptRunner
    {
        bool HasRunningOrQueuedCycleScript(CycleScriptType scriptType, int observer);
    }

    /// <summary>A device that collects plot data (grain gauge, planter ...).</summary>
    public interface IPlotCollector : IDevice
    {
        bool CollectionEnabled { get; }
        CollectionMode CollectionMode { get; }
        bool IsCycling { get; }
        bool IsPlotInProgress { get; }
        int TotalObservers { get; }
        Task StopCollection();
        event EventHandler<CollectionEnabledChangedArgs>? CollectionEnabledChanged;
        event EventHandler<CollectionEventArgs>? CycleStarted;
        event EventHandler<CollectionEventArgs>? CycleCompleted;
        bool IsDiagnosticsEnabled { get; }
        event EventHandler? DiagnosticsEnabled;
        event EventHandler? DiagnosticsDisabled;
        IReadOnlyList<IPlotCollectorAttachment> AttachedDevices => Array.Empty<IPlotCollectorAttachment>();
    }

    public interface IHMGrainGage : IPlotCollector
    {
        ICycleScriptRunner ScriptRunner { get; }
        Task RunTripCycle();
        Task SimulateRemoteEnter();
        event EventHandler<ErrorEventArgs>? OnPreviewCommandFailed;
    }

    public interface ISubCycleDevice
    {
        int MaxSubCycleCount { get; }
    }

    public interface ICollectionInfo
    {
        string CollectionVerbage { get; }
    }

    public interface ITraitRepetitionAware
    {
        bool AreAllTraitsRepetitive { get; }
    }

    /// <summary>An attachment (GNSS ...) that a plot collector calls around its cycles and plots.</summary>
    public interface IPlotCollectorAttachment : IDevice
    {
        IPlotCollector? AttachedParent { get; }
        Task AttachToCollector(IPlotCollector collector);
        Task DetachFromCollector(IPlotCollector collector);
        Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush);
        Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush);
        Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush);
        Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted);
        Task PostPlotHook(int observer, int currentCycle, int completedCycles);
        Task CompletePlot(int observer, int currentCycle, int completedCycles);
        Task PreScriptHook(int observer, CycleScriptType scriptType);
        Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception? exception);
    }
}

namespace ELBELIA.Devices.Scripting
{
    public enum CycleScriptType
    {
        Cycle,
        Plot
    }

    public enum DeviceScriptStatus
    {
        Completed,
        Failed,
        Cancelled
    }
}
