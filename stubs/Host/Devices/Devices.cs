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

        void UnregisterDiagnostic(IDeviceProperty property, DevicePropertyGrouping? group = null);

        void UnregisterDataSource(IDeviceProperty property);

        void SetPropertyValue(string propertyName, object? value);

        bool TrySetPropertyValue(string propertyName, object? value, bool coerce = false, bool raiseEvents = true);
    }

    /// <summary>
    /// Holds the registered properties of a device or module. Values are validated when set; a change raises
    /// <see cref="DevicePropertyChanged" /> through <see cref="RaiseDevicePropertyChanged" />.
    /// </summary>
    public abstract class ComponentContainer : IComponentContainer, IInfoProvider, IDisposable, IAsyncDisposable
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

        public void UnregisterProperty(string propertyName)
        {
            lock (_propertyGate)
            {
                if (_properties.Remove(propertyName, out var property))
                {
                    _order.Remove(property);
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

        /// <summary>Sets a stored setting's value (coerced into range when asked).</summary>
        public bool SetSetting(string propertyName, object? value, bool coerce) => TrySetPropertyValue(propertyName, value, coerce);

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

        CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row);

        PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row);
    }

    /// <summary>
    /// A device the host enables and disables. <see cref="Enable" /> runs <see cref="EnableDevice" />,
    /// <see cref="Disable()" /> raises Disabling (which a handler may cancel), runs <see cref="DisableDevice" />
    /// and raises Disabled.
    /// </summary>
    public abstract class Device : ComponentContainer, IDevice
    {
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

        public bool EnableEmulator { get; set; }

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

        /// <summary>A device lists its own properties and those of its modules.</summary>
        protected override IEnumerable<DeviceProperty> ListedProperties() =>
            base.ListedProperties().Concat(_modules.SelectMany(m => m.RegisteredProperties));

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
                IsEnabled = await EnableDevice().ConfigureAwait(false);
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
        }

        public async Task DisableDiagnostics()
        {
            await DisableDiagnosticsCore();
            IsDiagnosticsEnabled = false;
        }

        protected abstract Task<bool> EnableDevice();

        protected abstract Task DisableDevice();

        protected virtual Task SaveSettingsCore() => Task.CompletedTask;

        protected virtual Task EnableDiagnosticsCore() => Task.CompletedTask;

        protected virtual Task DisableDiagnosticsCore() => Task.CompletedTask;

        protected virtual async ValueTask RaiseDisabling(AsyncCancelEventArgs args)
        {
            await Disabling.InvokeAsync(this, args).ConfigureAwait(false);
        }

        public virtual ValueTask RaiseDeviceDisabled(DisabledEventArgs args)
        {
            Disabled?.Invoke(this, args);
            return ValueTask.CompletedTask;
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

    public class EnabledEventArgs : EventArgs
    {
        public EnabledEventArgs(IDevice device) => Device = device;

        public IDevice Device { get; }
    }

    public class DisabledEventArgs : EventArgs
    {
        public DisabledEventArgs(IDevice device) => Device = device;

        public IDevice Device { get; }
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
        Cumulative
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
        Flush,
        Calibration
    }

    public enum DeviceScriptStatus
    {
        Completed,
        Failed,
        Cancelled
    }
}
