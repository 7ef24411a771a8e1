// Stands in for the host's VCG actuator commands (ELBELIA.Devices.VCG.Commands: ActuatorCommandsBase<T>,
// VCGActuatorCommandsWrapper<T>): one actuator output of an actuator module, addressed by its module's node and its
// configuration index (0x5110 + output - 1). It sends open/close commands to the module (RPDO2), follows the state
// the module reports for it (TPDO4) with the open/close it is waiting for as pending, counts as connected while its
// module's heartbeat is heard, lists its settings (name, open/close names, type, transition and open times, limit
// switches) while connected, and stores/queries the ones kept on the module by SDO. The wrapper forwards all of it to
// the actuator it wraps, so a device can add its own behaviour around an actuator.
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;
using Microsoft.Extensions.Logging;
using SELVEREN.Common.Units;

namespace ELBELIA.Devices.VCG.Commands
{
    public abstract class ActuatorCommandsBase<TModule> : ComponentContainer, IVCGActuatorCommands where TModule : IVCGModule
    {
        public const short FirstConfigurationIndex = 0x5110;

        /// <summary>An open or close not reported done within the transition time plus this is dropped.</summary>
        private static readonly TimeSpan PendingMargin = TimeSpan.FromSeconds(2);

        private readonly SdoClientCommand _sdo;
        private IVCGCommandProcessor? _processor;
        private DateTime _lastHeard = DateTime.MinValue;
        private DateTime _pendingSince;

        protected ActuatorCommandsBase(short sdoIndex, int commandKey, TModule module, byte gatewayNodeId, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            SdoIndex = sdoIndex;
            CommandKey = commandKey;
            Module = module;
            ReceiverNodeId = gatewayNodeId;
            ModuleNumber = gatewayNodeId - WellKnownAddress.FirstActuatorModule + 1;
            RelativeModuleActuatorNumber = sdoIndex - FirstConfigurationIndex + 1;
            AbsoluteActuatorNumber = (ModuleNumber - 1) * 8 + RelativeModuleActuatorNumber;
            PropertyNameSuffix = $"{ModuleNumber}_{RelativeModuleActuatorNumber}";
            _sdo = new SdoClientCommand(module, gatewayNodeId);

            PropertyGroup = new DevicePropertyGrouping("Actuators", $"Actuator{PropertyNameSuffix}", 0, AbsoluteActuatorNumber)
            {
                GroupDisplayName = GetAuxDisplayName(),
            };
            var ms = new DevicePropertyUnits(Unit.Milliseconds);
            CustomNameProperty = new DeviceSetting<string>($"CustomName{PropertyNameSuffix}", "Name", "The name the actuator is shown with.",
                PropertyGroup, validator: new StringPropertyValueValidator(), defaultValue: GetAuxDisplayName());
            CustomOpenNameProperty = new DeviceSetting<string>($"CustomOpenName{PropertyNameSuffix}", "Open Name",
                "What opening the actuator is called.", PropertyGroup, validator: new StringPropertyValueValidator(), defaultValue: "Open");
            CustomCloseNameProperty = new DeviceSetting<string>($"CustomCloseName{PropertyNameSuffix}", "Close Name",
                "What closing the actuator is called.", PropertyGroup, validator: new StringPropertyValueValidator(), defaultValue: "Close");
            OpenStateTimeProperty = new DeviceSetting<int>($"OpenStateTime{PropertyNameSuffix}", "Open State Time",
                "How long the actuator stays open when it is cycled.", PropertyGroup, validator: new NumericPropertyValueValidator(0, 60000),
                formatter: new NumericValueFormatter(), units: ms, defaultValue: 500);
            ActuatorTypeProperty = new VCGDeviceSetting<ActuatorType>($"ActuatorType{PropertyNameSuffix}", "Actuator Type",
                "How the output drives its valve.", PropertyGroup, _sdo, sdoIndex, 0, new EnumValidator<ActuatorType>(),
                new EnumPickListValueFormatter<ActuatorType>(t => t.GetDisplayName()), defaultValue: ActuatorType.NormallyClosed);
            OpenTransitionTimeProperty = new VCGDeviceSetting<int>($"OpenTransitionTime{PropertyNameSuffix}", "Open Transition Time",
                "How long the actuator takes to open.", PropertyGroup, _sdo, sdoIndex, 2, new NumericPropertyValueValidator(0, 10000),
                new NumericValueFormatter(), ms);
            CloseTransitionTimeProperty = new VCGDeviceSetting<int>($"CloseTransitionTime{PropertyNameSuffix}", "Close Transition Time",
                "How long the actuator takes to close.", PropertyGroup, _sdo, sdoIndex, 3, new NumericPropertyValueValidator(0, 10000),
                new NumericValueFormatter(), ms);
            LimitSwitchOnCloseProperty = new VCGDeviceSetting<bool>($"LimitSwitchOnClose{PropertyNameSuffix}", "Limit Switch On Close",
                "Whether a limit switch reports the actuator closed.", PropertyGroup, _sdo, sdoIndex, 4, formatter: new YesNoBooleanFormatter());
            LimitSwitchOnOpenProperty = new VCGDeviceSetting<bool>($"LimitSwitchOnOpen{PropertyNameSuffix}", "Limit Switch On Open",
                "Whether a limit switch reports the actuator open.", PropertyGroup, _sdo, sdoIndex, 5, formatter: new YesNoBooleanFormatter());
        }

        public short SdoIndex { get; }

        public int CommandKey { get; }

        public TModule Module { get; }

        public byte ReceiverNodeId { get; }

        public int ModuleNumber { get; }

        public int AbsoluteActuatorNumber { get; }

        public int RelativeModuleActuatorNumber { get; }

        public string PropertyNameSuffix { get; }

        public DevicePropertyGrouping? PropertyGroup { get; }

        protected IComponentContainer PropertyContainer => this;

        public override string Name => $"Actuator{PropertyNameSuffix}";

        public override string DisplayName => CustomNameProperty.Value ?? GetAuxDisplayName();

        public DeviceSetting<string> CustomNameProperty { get; }
        public DeviceSetting<string> CustomOpenNameProperty { get; }
        public DeviceSetting<string> CustomCloseNameProperty { get; }
        public DeviceSetting<int> OpenStateTimeProperty { get; }
        public VCGDeviceSetting<ActuatorType> ActuatorTypeProperty { get; }
        public VCGDeviceSetting<int> OpenTransitionTimeProperty { get; }
        public VCGDeviceSetting<int> CloseTransitionTimeProperty { get; }
        public VCGDeviceSetting<bool> LimitSwitchOnOpenProperty { get; }
        public VCGDeviceSetting<bool> LimitSwitchOnCloseProperty { get; }

        public ActuatorType ActuatorType => ActuatorTypeProperty.Value;
        public int OpenTransitionTime => OpenTransitionTimeProperty.Value;
        public int CloseTransitionTime => CloseTransitionTimeProperty.Value;
        public int OpenStateTime => OpenStateTimeProperty.Value;
        public string OpenVerb => CustomOpenNameProperty.Value;
        public string CloseVerb => CustomCloseNameProperty.Value;

        public VCGActuatorState State { get; private set; } = VCGActuatorState.FullyOpen;
        public bool IsOpen => State == VCGActuatorState.FullyOpen;
        public bool IsClosed => State == VCGActuatorState.FullyClosed;
        public bool OpenPending { get; private set; }
        public bool ClosePending { get; private set; }
        public bool CyclePending { get; private set; }
        public bool IsPending => OpenPending || ClosePending || CyclePending;
        public bool HasPending => IsPending;

        public bool IsConnected { get; private set; }

        public bool IsUnipolar { get; set; }

        public bool IsHandler => true;

        public event EventHandler<ActuatorStateChangedEventArgs>? StateChanged;

        public event EventHandler<AsyncEventArgs>? IsConnectedChanged;

        protected override IEnumerable<DeviceProperty> UnregisteredProperties => Settings.Where(s => !HasSetting(s));

        private IEnumerable<DeviceProperty> Settings => new DeviceProperty[]
        {
            CustomNameProperty, CustomOpenNameProperty, CustomCloseNameProperty, ActuatorTypeProperty, OpenTransitionTimeProperty,
            CloseTransitionTimeProperty, OpenStateTimeProperty, LimitSwitchOnOpenProperty, LimitSwitchOnCloseProperty,
        };

        public string GetAuxDisplayName() => $"Aux {AbsoluteActuatorNumber}";

        /// <summary>Lists the settings as connection allows and takes the connection from the bus.</summary>
        public virtual async Task Initialize()
        {
            await InvalidateSettings().ConfigureAwait(false);
            await InvalidateConnected().ConfigureAwait(false);
        }

        public async Task InvalidateConnected(bool? isConnected = null)
        {
            var connected = isConnected ?? (_processor?.CanPort.CommunicatingAddresses.Contains(ReceiverNodeId) ?? false);
            if (connected == IsConnected)
            {
                return;
            }

            IsConnected = connected;
            if (connected)
            {
                _lastHeard = DateTime.UtcNow;
            }
            else
            {
                ResetPending();
            }

            await InvalidateSettings().ConfigureAwait(false);
            await IsConnectedChanged.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        public Task Open() => Actuate(ActuatorCommandType.Open);

        public Task Close() => Actuate(ActuatorCommandType.Close);

        public void ResetPending()
        {
            OpenPending = false;
            ClosePending = false;
            CyclePending = false;
        }

        public void Reset()
        {
            ResetPending();
            _sdo.Reset();
        }

        public void AttachProcessor(IVCGCommandProcessor? processor)
        {
            _processor = processor;
            _sdo.AttachProcessor(processor);
        }

        public void OnTick(DateTime now)
        {
            _sdo.OnTick(now);
            if (IsPending && now - _pendingSince > TimeSpan.FromMilliseconds(Math.Max(OpenTransitionTime, CloseTransitionTime)) + PendingMargin)
            {
                Logger.LogWarning("{Actuator} did not report the end of its transition", DisplayName);
                ResetPending();
            }

            if (IsConnected && now - _lastHeard > ActuatorModule.HeartbeatTimeout)
            {
                _ = Disconnect();
            }
        }

        public void ProcessReply(CanDataReceivedEventArgs args)
        {
            _sdo.ProcessReply(args);
            var frame = args.Data;
            if (args.Handled || frame.Sender != ReceiverNodeId)
            {
                return;
            }

            if (frame.PacketType == PacketType.Nmt && frame.Data.Length == 1)
            {
                _lastHeard = DateTime.UtcNow;
                if (!IsConnected && (NodeState)frame.Data[0] == NodeState.Operational)
                {
                    _ = Connect();
                }
            }
            else if (frame.PacketType == PacketType.TPDO4 && frame.Data.Length >= 3 && frame.Data[1] == RelativeModuleActuatorNumber)
            {
                UpdateState((VCGActuatorState)frame.Data[2]);
                args.Handled = true;
            }
        }

        /// <summary>Re-lists the settings: all of them while connected, none otherwise.</summary>
        protected virtual Task InvalidateSettings()
        {
            OpenStateTimeProperty.Advanced = OpenStateIsAdvanced();
            OpenTransitionTimeProperty.Advanced = CloseTransitionTimeProperty.Advanced = TransitionSettingsIsAdvanced();
            foreach (var setting in Settings)
            {
                if (IsConnected)
                {
                    RegisterSetting(setting, PropertyGroup);
                }
                else if (HasSetting(setting))
                {
                    UnregisterSetting(setting);
                }
            }

            return Task.CompletedTask;
        }

        protected virtual bool OpenStateIsAdvanced() => false;

        protected virtual bool TransitionSettingsIsAdvanced() => false;

        private async Task Actuate(ActuatorCommandType command)
        {
            var processor = _processor is { IsEnabled: true } running && IsConnected
                ? running
                : throw new ActuationException($"{DisplayName} is not connected.");
            var target = command == ActuatorCommandType.Open ? VCGActuatorState.FullyOpen : VCGActuatorState.FullyClosed;
            if (State != target)
            {
                OpenPending = command == ActuatorCommandType.Open;
                ClosePending = command == ActuatorCommandType.Close;
                _pendingSince = DateTime.UtcNow;
            }

            await processor.Send(new CanData(0, WellKnownAddress.Host, ReceiverNodeId,
                new byte[] { (byte)command, (byte)RelativeModuleActuatorNumber, 0, 0 }, PacketType.RPDO2)).ConfigureAwait(false);
        }

        private void UpdateState(VCGActuatorState state)
        {
            var old = State;
            State = state;
            if (state == VCGActuatorState.FullyOpen)
            {
                OpenPending = false;
                CyclePending = false;
            }
            else if (state == VCGActuatorState.FullyClosed)
            {
                ClosePending = false;
            }

            if (old != state)
            {
                StateChanged?.Invoke(this, new ActuatorStateChangedEventArgs(old, state));
            }
        }

        private async Task Connect()
        {
            try
            {
                await InvalidateConnected(true).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{Actuator} failed on connecting", DisplayName);
            }
        }

        private async Task Disconnect()
        {
            try
            {
                await InvalidateConnected(false).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{Actuator} failed on disconnecting", DisplayName);
            }
        }
    }

    /// <summary>An actuator that forwards everything to the actuator it wraps.</summary>
    public abstract class VCGActuatorCommandsWrapper<T> : IVCGActuatorCommands where T : IVCGActuatorCommands
    {
        protected VCGActuatorCommandsWrapper()
        {
        }

        public T ActuatorImplementation { get; protected set; } = default!;

        public int CommandKey => ActuatorImplementation.CommandKey;
        public byte ReceiverNodeId => ActuatorImplementation.ReceiverNodeId;
        public bool IsHandler => ActuatorImplementation.IsHandler;
        public string Name => ActuatorImplementation.Name;
        public string DisplayName => ActuatorImplementation.DisplayName;
        public ActuatorType ActuatorType => ActuatorImplementation.ActuatorType;
        public bool IsOpen => ActuatorImplementation.IsOpen;
        public bool IsClosed => ActuatorImplementation.IsClosed;
        public bool OpenPending => ActuatorImplementation.OpenPending;
        public bool ClosePending => ActuatorImplementation.ClosePending;
        public bool CyclePending => ActuatorImplementation.CyclePending;
        public bool IsPending => ActuatorImplementation.IsPending;
        public bool HasPending => ActuatorImplementation.HasPending;
        public string OpenVerb => ActuatorImplementation.OpenVerb;
        public string CloseVerb => ActuatorImplementation.CloseVerb;
        public int OpenTransitionTime => ActuatorImplementation.OpenTransitionTime;
        public int CloseTransitionTime => ActuatorImplementation.CloseTransitionTime;
        public int OpenStateTime => ActuatorImplementation.OpenStateTime;
        public bool IsUnipolar
        {
            get => ActuatorImplementation.IsUnipolar;
            set => ActuatorImplementation.IsUnipolar = value;
        }
        public int ModuleNumber => ActuatorImplementation.ModuleNumber;
        public int AbsoluteActuatorNumber => ActuatorImplementation.AbsoluteActuatorNumber;
        public int RelativeModuleActuatorNumber => ActuatorImplementation.RelativeModuleActuatorNumber;
        public VCGActuatorState State => ActuatorImplementation.State;
        public bool IsConnected => ActuatorImplementation.IsConnected;
        public DeviceSetting<string> CustomNameProperty => ActuatorImplementation.CustomNameProperty;
        public DeviceSetting<string> CustomOpenNameProperty => ActuatorImplementation.CustomOpenNameProperty;
        public DeviceSetting<string> CustomCloseNameProperty => ActuatorImplementation.CustomCloseNameProperty;
        public DeviceSetting<int> OpenStateTimeProperty => ActuatorImplementation.OpenStateTimeProperty;
        public VCGDeviceSetting<ActuatorType> ActuatorTypeProperty => ActuatorImplementation.ActuatorTypeProperty;
        public VCGDeviceSetting<int> OpenTransitionTimeProperty => ActuatorImplementation.OpenTransitionTimeProperty;
        public VCGDeviceSetting<int> CloseTransitionTimeProperty => ActuatorImplementation.CloseTransitionTimeProperty;
        public VCGDeviceSetting<bool> LimitSwitchOnOpenProperty => ActuatorImplementation.LimitSwitchOnOpenProperty;
        public VCGDeviceSetting<bool> LimitSwitchOnCloseProperty => ActuatorImplementation.LimitSwitchOnCloseProperty;
        public DevicePropertyGrouping? PropertyGroup => ActuatorImplementation.PropertyGroup;
        public string PropertyNameSuffix => ActuatorImplementation.PropertyNameSuffix;

        public event EventHandler<ActuatorStateChangedEventArgs>? StateChanged
        {
            add => ActuatorImplementation.StateChanged += value;
            remove => ActuatorImplementation.StateChanged -= value;
        }

        public event EventHandler<AsyncEventArgs>? IsConnectedChanged
        {
            add => ActuatorImplementation.IsConnectedChanged += value;
            remove => ActuatorImplementation.IsConnectedChanged -= value;
        }

        public virtual Task Initialize() => ActuatorImplementation.Initialize();
        public Task InvalidateConnected(bool? isConnected = null) => ActuatorImplementation.InvalidateConnected(isConnected);
        public Task Open() => ActuatorImplementation.Open();
        public Task Close() => ActuatorImplementation.Close();
        public void ResetPending() => ActuatorImplementation.ResetPending();
        public string GetAuxDisplayName() => ActuatorImplementation.GetAuxDisplayName();
        public void Reset() => ActuatorImplementation.Reset();
        public void ProcessReply(CanDataReceivedEventArgs args) => ActuatorImplementation.ProcessReply(args);
        public void AttachProcessor(IVCGCommandProcessor? processor) => ActuatorImplementation.AttachProcessor(processor);
        public void OnTick(DateTime now) => ActuatorImplementation.OnTick(now);
        public virtual void Dispose() => ActuatorImplementation.Dispose();
    }
}
