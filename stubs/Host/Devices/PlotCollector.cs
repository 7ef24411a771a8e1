// Stand-in for the host program's plot-collector base (ELBELIA.Devices.PlotCollector) and its cycle queuing mode
// (CycleQueuingMode): a device that collects plot data, switched to collecting by the host, raising plot and cycle
// events around which it calls its attachments' hooks (the GNSS attachment ...), claimed by a settings screen while it
// writes, restarted on request; the host records each plot it completes (Hosting/PlotRecorder).
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;

// The scripting service and device script runner it takes are in stubs/Host/H2/Scripting.cs.

namespace ELBELIA.Devices
{
    /// <summary>How the host queues the cycles a plot collector registers for a plot.</summary>
    public enum CycleQueuingMode
    {
        SingleCycle,
        MultipleCycles,
        RegisterOneCycle,
        AllOrNothing
    }

    /// <summary>
    /// A device that collects plot data. The host attaches its attachments (<see cref="AttachDevice" />), switches
    /// collection on and off (<see cref="StartCollection()" />, <see cref="StopCollection()" />) and asks for manual
    /// cycles (<see cref="ManualCycle" />); the device reports plots and cycles through <see cref="OnPlotStarted" />,
    /// <see cref="OnCycleStarted" />, <see cref="OnCycleCompleted" /> and <see cref="OnPlotCompleted" />, which call the
    /// attachments' hooks and raise the events.
    /// </summary>
    public abstract class PlotCollector : Device, IPlotCollector
    {
        private readonly List<IPlotCollectorAttachment> _attachedDevices = new();
        private readonly object _claimGate = new();
        private object? _claimOwner;
        private bool _isCycling;

        protected PlotCollector(IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            ScriptRunner = scriptRunner;
        }

        public IDeviceScriptRunner ScriptRunner { get; }

        public virtual CycleQueuingMode CycleQueuingMode => CycleQueuingMode.SingleCycle;

        public virtual bool SupportsScripts => true;

        public virtual bool SupportsCountdown => false;

        public virtual bool IsManualCycleAllowed => false;

        public virtual bool IsDeveloperModeActive { get; set; }

        public virtual int TotalObservers => 1;

        public virtual bool CanCollectInMode(CollectionMode collectionMode) => true;

        public bool CollectionEnabled { get; private set; }

        public CollectionMode CollectionMode { get; set; }

        public bool IsCycling
        {
            get => _isCycling;
            protected set => _isCycling = value;
        }

        public bool IsPlotInProgress { get; private set; }

        /// <summary>The host's harvest, which records each completed plot into the active map (set by the host).</summary>
        public ELBELIA.Alta.Hosting.PlotRecorder? Recorder { get; set; }

        public IReadOnlyList<IPlotCollectorAttachment> AttachedDevices
        {
            get
            {
                lock (_attachedDevices)
                {
                    return _attachedDevices.ToList();
                }
            }
        }

        public event EventHandler<CollectionEnabledChangedArgs>? CollectionEnabledChanged;

        public event EventHandler<CollectionEventArgs>? PlotStarted;

        public event EventHandler<CollectionEventArgs>? PlotCompleted;

        public event EventHandler<CollectionEventArgs>? CycleStarted;

        public event EventHandler<CollectionEventArgs>? CycleCompleted;

        /// <summary>The device asks the host to run a cycle (the host answers with <see cref="ManualCycle" />).</summary>
        public event EventHandler? CycleRequested;

        public event EventHandler? DeveloperModeActiveChanged;

        /// <summary>The host attaches an attachment to this collector.</summary>
        public Task AttachDevice(IPlotCollectorAttachment attachment) => Attach(attachment);

        public Task DetachDevice(IPlotCollectorAttachment attachment) => Detach(attachment);

        /// <summary>The host prepares the device and switches collection on in <see cref="CollectionMode" />.</summary>
        public async Task StartCollection()
        {
            if (!CanCollectInMode(CollectionMode))
            {
                throw new InvalidOperationException($"{Name} cannot collect in {CollectionMode} mode.");
            }

            await SetupForCollectCore().ConfigureAwait(false);
            foreach (var attachment in AttachedDevices)
            {
                if (attachment is ELBELIA.Alta.Plugins.ICollectionAware setup)
                {
                    await setup.SetupForCollect().ConfigureAwait(false);
                }
            }

            await StartCollection(CollectionMode).ConfigureAwait(false);
            await SetCollectionEnabled(true).ConfigureAwait(false);
        }

        /// <summary>The host switches collection off.</summary>
        public async Task StopCollection()
        {
            if (!CollectionEnabled)
            {
                return;
            }

            await StopCollection(CollectionMode).ConfigureAwait(false);
            await SetCollectionEnabled(false).ConfigureAwait(false);
        }

        /// <summary>The host's cycle button (or a cycle the device requested).</summary>
        public Task ManualCycle() => Cycle(CollectionMode);

        /// <summary>A screen claims the device while it changes the device's settings; false if another owner has it.</summary>
        public Task<bool> ClaimAsync(object owner)
        {
            lock (_claimGate)
            {
                if (_claimOwner != null && !ReferenceEquals(_claimOwner, owner))
                {
                    return Task.FromResult(false);
                }

                _claimOwner = owner;
                return Task.FromResult(true);
            }
        }

        public Task<bool> TryReleaseClaimAsync(object owner)
        {
            lock (_claimGate)
            {
                if (!ReferenceEquals(_claimOwner, owner))
                {
                    return Task.FromResult(false);
                }

                _claimOwner = null;
                return Task.FromResult(true);
            }
        }

        /// <summary>The host restarts the device: disabled, then enabled again (it reads its settings anew).</summary>
        public async Task RequestRestartAsync()
        {
            Logger.LogInformation("Restarting {Device}", Name);
            var emulator = EnableEmulator;
            await Disable(true).ConfigureAwait(false);
            EnableEmulator = emulator;
            await Enable().ConfigureAwait(false);
        }

        protected virtual async Task Attach(IPlotCollectorAttachment attachment)
        {
            lock (_attachedDevices)
            {
                if (_attachedDevices.Contains(attachment))
                {
                    return;
                }

                _attachedDevices.Add(attachment);
            }

            await attachment.AttachToCollector(this).ConfigureAwait(false);
        }

        protected virtual async Task Detach(IPlotCollectorAttachment attachment)
        {
            lock (_attachedDevices)
            {
                if (!_attachedDevices.Remove(attachment))
                {
                    return;
                }
            }

            await attachment.DetachFromCollector(this).ConfigureAwait(false);
        }

        protected virtual Task Cycle(CollectionMode collectionMode) => Task.CompletedTask;

        protected override Task<bool> EnableDevice() => Task.FromResult(true);

        protected override async Task DisableDevice()
        {
            if (CollectionEnabled)
            {
                await StopCollection().ConfigureAwait(false);
            }
        }

        protected virtual Task NotifyCountdownTimerStarted(CollectionMode collectionMode) => Task.CompletedTask;

        protected virtual Task OnCountdownTimerExpired(CollectionMode collectionMode) => Task.CompletedTask;

        protected virtual Task SetupForCollectCore() => Task.CompletedTask;

        protected virtual Task StartCollection(CollectionMode collectionMode) => Task.CompletedTask;

        protected virtual Task StopCollection(CollectionMode collectionMode) => Task.CompletedTask;

        protected virtual ValueTask RaiseSettingsChanged() => RaiseSettingsSaved();

        protected void RaiseCycleRequested() => CycleRequested?.Invoke(this, EventArgs.Empty);

        protected void RaiseDeveloperModeActiveChanged() => DeveloperModeActiveChanged?.Invoke(this, EventArgs.Empty);

        private async Task SetCollectionEnabled(bool enabled)
        {
            var old = CollectionEnabled;
            CollectionEnabled = enabled;
            Logger.LogInformation("{Device} collection {State}", Name, enabled ? "on" : "off");
            await CollectionEnabledChanged.InvokeAsync(this, new CollectionEnabledChangedArgs(old, enabled)).ConfigureAwait(false);
        }

        /// <summary>A plot starts: the attachments' pre-plot hooks, then <see cref="PlotStarted" />.</summary>
        protected async Task OnPlotStarted(int observer, int currentCycle)
        {
            IsPlotInProgress = true;
            foreach (var attachment in AttachedDevices)
            {
                await attachment.PrePlotHook(observer, currentCycle, currentCycle - 1).ConfigureAwait(false);
            }

            await PlotStarted.InvokeAsync(this, new CollectionEventArgs(observer, currentCycle, false)).ConfigureAwait(false);
        }

        protected async Task OnCycleStarted(int observer, int currentCycle, bool flushCycle)
        {
            foreach (var attachment in AttachedDevices)
            {
                await attachment.PreCycleHook(observer, currentCycle, currentCycle - 1, flushCycle).ConfigureAwait(false);
            }

            await CycleStarted.InvokeAsync(this, new CollectionEventArgs(observer, currentCycle, flushCycle)).ConfigureAwait(false);
        }

        protected async Task OnCycleCompleted(int observer, int currentCycle, bool flushCycle)
        {
            await CycleCompleted.InvokeAsync(this, new CollectionEventArgs(observer, currentCycle, flushCycle)).ConfigureAwait(false);
            foreach (var attachment in AttachedDevices)
            {
                await attachment.PostCycleHook(observer, currentCycle, currentCycle, flushCycle).ConfigureAwait(false);
                await attachment.CompleteCycle(observer, currentCycle, currentCycle, flushCycle).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A plot is complete: <see cref="PlotCompleted" />, the attachments' post-plot hooks, the host's record of the
        /// plot (<see cref="Recorder" />) and the attachments' plot completion.
        /// </summary>
        protected virtual async Task OnPlotCompleted(int observer, int completedCycles)
        {
            IsPlotInProgress = false;
            // The plot the host's navigator is at, taken before the handlers move it on.
            var plot = Recorder?.PlotOf(observer);
            await PlotCompleted.InvokeAsync(this, new CollectionEventArgs(observer, completedCycles, false)).ConfigureAwait(false);
            foreach (var attachment in AttachedDevices)
            {
                await attachment.PostPlotHook(observer, completedCycles, completedCycles).ConfigureAwait(false);
            }

            if (plot != null)
            {
                await Recorder!.Record(this, plot, observer, completedCycles).ConfigureAwait(false);
            }

            foreach (var attachment in AttachedDevices)
            {
                await attachment.CompletePlot(observer, completedCycles, completedCycles).ConfigureAwait(false);
            }
        }
    }
}
