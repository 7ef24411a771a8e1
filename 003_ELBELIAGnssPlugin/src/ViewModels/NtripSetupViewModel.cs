/*
 * Backs the NTRIP setup screen: it keeps an editable copy of the NTRIP manager's caster, port,
 * credentials, mount point, GGA and auto-start settings, and compares them with a snapshot taken
 * at the last pull to decide whether saving is allowed. PullSettings copies manager values into
 * the bound properties and refreshes the snapshot, while PushSettings writes them back, saves the
 * plugin settings and pulls again. The three commands run their work through Task.Run, so
 * bound-collection and property updates in those paths go through the dispatcher. OnAppeared
 * pulls, subscribes to connection-state changes and validates; Dispose unsubscribes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Properties;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core;
using SELVEREN.Common.Core.IO;
using GARRINIX.Ntrip;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class NtripSetupViewModel : ScreenViewModel<NtripSetupMessage>, IScreenChangeMessageDefaultProvider
{
    #region Private Fields

    /// <summary>
    /// Marshals MountPoints edits and the bulk property assignments in PullSettings, which are
    /// reached from thread-pool work started by the commands.
    /// </summary>
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;
    private readonly GnssNtripManager _ntripManager;
    private readonly IGnssPlugin _plugin;
    private readonly ISocketProvider _socketProvider;
    /// <summary>
    /// Snapshot of the values as last read from the manager by PullSettings; HasDirtySettings
    /// compares the live properties against these fields.
    /// </summary>
    private bool _storedAutoStart;
    private string _storedCasterAddress;
    private string _storedMountPoint;
    private ushort _storedPort;
    private bool _storedSendGga;
    private string _storedUsername;

    #endregion

    #region Properties

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    private bool _autoStart;

    /// <summary>
    /// A change re-evaluates both PushSettings and ToggleNtrip, since both depend on HasErrors and
    /// the Required rule fails on a blank address.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleNtripCommand))]
    [NotifyDataErrorInfo]
    [DorneBex.Mvvm.ViewModel.Validation.Required(
        ErrorMessageResourceName = nameof(Resource.Validation_0_Is_Required),
        ErrorMessageResourceType = typeof(Resource),
        ErrorArguments = new object[] { nameof(Resources.NtripSetupViewModel_Caster_Address) },
        ErrorArgumentsResourceType = typeof(Resources))]
    private string _casterAddress;

    /// <summary>
    /// Password is a SecureString and has no stored copy to compare with, so any assignment marks
    /// it dirty; PullSettings clears this flag after it assigns Password itself.
    /// </summary>
    private bool _passwordDirty;

    [ObservableProperty]
    private bool _mountPointFetchInProgress;

    [ObservableProperty]
    private bool _ntripEnabled;

    [ObservableProperty]
    private bool _ntripToggleInProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    private System.Security.SecureString _password;

    /// <summary>
    /// Validated by NtripPortAttribute, which rejects zero.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleNtripCommand))]
    [NotifyDataErrorInfo]
    [NtripPort(
        ErrorMessageResourceName = nameof(Resources.NtripSetupViewModel_Invalid_Port_Value),
        ErrorMessageResourceType = typeof(Resources))]
    private ushort _port;

    /// <summary>
    /// Required, so a null selection, as PullSettings sets for a blank stored mount point, fails
    /// validation and blocks both commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleNtripCommand))]
    [NotifyDataErrorInfo]
    [DorneBex.Mvvm.ViewModel.Validation.Required(
        ErrorMessageResourceName = nameof(Resource.Validation_0_Is_Required),
        ErrorMessageResourceType = typeof(Resource),
        ErrorArguments = new object[] { nameof(Resources.NtripSetupViewModel_Mount_Point) },
        ErrorArgumentsResourceType = typeof(Resources))]
    private string _selectedMountPoint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    private bool _sendGga;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirtySettings))]
    [NotifyCanExecuteChangedFor(nameof(PushSettingsCommand))]
    private string _username;

    /// <summary>
    /// True while any field differs from the snapshot or the password was set since the last pull.
    /// For example, after a pull with Port 2101, typing 2102 makes it true, and typing 2101 again
    /// makes it false unless another field or the password changed.
    /// </summary>
    private bool HasDirtySettings =>
        CasterAddress != _storedCasterAddress ||
        Port != _storedPort ||
        Username != _storedUsername ||
        _passwordDirty ||
        SelectedMountPoint != _storedMountPoint ||
        SendGga != _storedSendGga ||
        AutoStart != _storedAutoStart;

    /// <summary>
    /// Filled from the caster source table by FetchMountPoints; PullSettings also adds the stored
    /// mount point so the current selection has a matching item before any fetch.
    /// </summary>
    public ObservableCollection<string> MountPoints { get; } = new();
    #endregion


    public NtripSetupViewModel(IAsyncDispatcher dispatcher, IGnssPlugin plugin, ISocketProvider socketProvider, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
        _socketProvider = socketProvider ?? throw new ArgumentNullException(nameof(socketProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        // The manager is captured once here and used by PullSettings, PushSettings and the event
        // subscription.
        _ntripManager = _plugin.GnssModule.NtripManager;
    }

    /// <summary>
    /// Runs on every Password assignment, including the one in PullSettings.
    /// </summary>
    partial void OnPasswordChanged(System.Security.SecureString value)
    {
        _passwordDirty = true;
    }

    #region Command Funcs

    /// <summary>
    /// Resolves the caster, downloads its source table and replaces MountPoints with the stream
    /// mount points. A failure while resolving or fetching shows an error, logs it and returns
    /// early; the finally block still clears the progress flag. When the controller is null,
    /// nothing is fetched.
    /// </summary>
    private async Task FetchMountPoints()
    {
        MountPointFetchInProgress = true;
        // Disposing the progress message at method exit removes it on every path, including the
        // early returns.
        await using var progress = await ProgressMessage.ShowAsync();
        try
        {
            var ntripController = _plugin?.GnssModule?.NtripManager.Controller;
            if (ntripController != null)
            {
                IPAddress address;
                try
                {
                    address = GetHostAddress();
                }
                catch (Exception ex)
                {
                    UserNotificationPost.SendError(
                        Properties.Resources
                            .NtripSetupViewModel_FetchMountPoints_Unable_to_resolve_caster_address_,
                        Properties.Resources.NtripSetupViewModel_FetchMountPoints_Invalid_Address);
                    Logger.LogInformation(ex, "Failed to resolve address for caster: {Address}", CasterAddress);
                    return;
                }

                GARRINIX.Ntrip.NtripSourceTable? sourceTable;
                try
                {
                    // The address is passed as raw bytes, so only the resolved IP reaches the
                    // fetch, not the host name.
                    sourceTable = NtripSourceTable.Fetch(address.GetAddressBytes(), Port, _socketProvider,
                        _loggerFactory.CreateLogger<NtripSourceTable>());
                }
                catch (Exception ex)
                {
                    UserNotificationPost.SendError(
                        Properties.Resources
                            .NtripSetupViewModel_FetchMountPoints_Unable_to_fetch_NTRIP_source_table_,
                        Resource.Error);
                    Logger.LogInformation(ex, "Failed to fetch NTRIP source table");
                    return;
                }

                // Runs on the dispatcher because this method executes on a thread-pool thread and
                // MountPoints is bound to the view.
                _dispatcher.Invoke(() =>
                {
                    MountPoints.Clear();
                    MountPoints.AddRange(sourceTable.Streams.Select(n => n.MountPoint));
                    // With no stored mount point or an empty table, the current selection is left
                    // as it was.
                    if (!string.IsNullOrWhiteSpace(_storedMountPoint) && MountPoints.Any())
                    {
                        // Matches by substring, so the first listed name containing the stored one
                        // wins; a stored "RTCM3" would select "RTCM3_EU" if it comes first. When
                        // nothing matches, the selection becomes null and fails the Required rule.
                        SelectedMountPoint = MountPoints.FirstOrDefault(mp => mp.Contains(_storedMountPoint));
                    }
                });
            }
        }
        finally
        {
            MountPointFetchInProgress = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanFetchMountPoints))]
    private Task FetchMountPointsAsync() => Task.Run(FetchMountPoints);
    /// <summary>
    /// Async relay commands in the toolkit also refuse concurrent runs by default, independent of
    /// this flag.
    /// </summary>
    private bool CanFetchMountPoints() => !MountPointFetchInProgress;

    /// <summary>
    /// Accepts a literal IP first; otherwise it resolves the name through DNS and returns an IPv4
    /// result. If DNS returns only IPv6 addresses, First throws InvalidOperationException, which
    /// FetchMountPoints reports as an unresolvable caster address.
    /// </summary>
    private IPAddress GetHostAddress()
    {
        // if we can parse straight away then we're fine
        if (IPAddress.TryParse(CasterAddress, out var parsedAddress))
        {
            return parsedAddress;
        }

        // should throw socketException if not found
        var hosts = Dns.GetHostAddresses(CasterAddress);
        if (hosts.Length == 0)
        {
            throw new Exception("No host entries associated with address.");
        }

        // When several addresses resolve, the first IPv4 one in resolver order is used.
        return hosts.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
    }

    /// <summary>
    /// Subscribed in OnAppeared and removed in Dispose.
    /// </summary>
    private void NtripControllerOnConnectionStateChanged(object sender,
        NtripConnectionStateChangedEventArgs ntripConnectionStateChangedEventArgs)
    {
        // Every state other than Connected shows as disabled. The success toast appears only when
        // the new state is Connected.
        NtripEnabled = ntripConnectionStateChangedEventArgs.NewState == NtripConnectionState.Connected;
        if (NtripEnabled)
        {
            var message = Properties.Resources.NtripSetupViewModel_NtripControllerOnConnectionStateChanged_NTRIP_connected_successfully_;
            var title = Properties.Resources.NTRIP;
            ToastNotificationPost.SendSuccess(message, title);
        }
    }

    /// <summary>
    /// Assigns the properties before copying them into the snapshot, so HasDirtySettings reads
    /// false afterwards. _passwordDirty must be reset after Password is assigned, because that
    /// assignment sets it to true. The snapshot fields raise no notifications, so the dirty flag
    /// and the push command are refreshed explicitly at the end.
    /// </summary>
    private void PullSettings()
    {
        _dispatcher.Invoke(() =>
        {
            CasterAddress = _ntripManager.CasterAddress;
            // Convert.ToUInt16 throws rather than wrapping when the manager's value lies outside
            // the ushort range.
            Port = Convert.ToUInt16(_ntripManager.Port);
            Username = _ntripManager.Username;
            Password = _ntripManager.Password;
            SendGga = _ntripManager.SendGga;
            AutoStart = _ntripManager.AutoStart;

            // A blank or whitespace mount point is treated as none, which leaves the Required rule
            // to flag it.
            var mountPoint = string.IsNullOrWhiteSpace(_ntripManager.MountPoint)
                ? null
                : _ntripManager.MountPoint;
            if (mountPoint != null && !MountPoints.Contains(_ntripManager.MountPoint))
            {
                MountPoints.Add(_ntripManager.MountPoint);
            }

            SelectedMountPoint = mountPoint;

            _storedCasterAddress = CasterAddress;
            _storedPort = Port;
            _storedUsername = Username;
            _storedMountPoint = SelectedMountPoint;
            _storedSendGga = SendGga;
            _storedAutoStart = AutoStart;
            _passwordDirty = false;

            OnPropertyChanged(nameof(HasDirtySettings));
            PushSettingsCommand.InvalidateCanExecute();
        });
    }

    /// <summary>
    /// Writes every edited value to the manager and persists the settings. It then pulls the values
    /// back so the snapshot matches what the manager now holds, which clears the dirty state and
    /// disables the push command.
    /// </summary>
    private async Task PushSettings()
    {
        _ntripManager.CasterAddress = CasterAddress;
        _ntripManager.Port = Port;
        _ntripManager.Username = Username;
        _ntripManager.Password = Password;
        _ntripManager.MountPoint = SelectedMountPoint;
        _ntripManager.SendGga = SendGga;
        _ntripManager.AutoStart = AutoStart;

        await _plugin.SaveSettings();

        PullSettings();
    }

    [RelayCommand(CanExecute = nameof(CanPushSettings))]
    private Task PushSettingsAsync() => Task.Run(PushSettings);

    private bool CanPushSettings()
    {
        // Saving needs both valid input and at least one change since the last pull.
        return !HasErrors && HasDirtySettings;
    }

    [RelayCommand(CanExecute = nameof(CanToggleNtrip))]
    private Task ToggleNtripAsync() => Task.Run(ToggleNtrip);
    /// <summary>
    /// Requires valid input, because enabling NTRIP pushes the current settings before connecting.
    /// </summary>
    private bool CanToggleNtrip() => !HasErrors && !NtripToggleInProgress;
    #endregion


    /// <summary>
    /// Disconnects when the manager reports Connected; otherwise it applies and saves the screen's
    /// settings, checks for a receiver and connects. Only NtripConnectionException is translated
    /// into user messages, and any other exception leaves the method after finally clears the
    /// in-progress flag. A successful connection is announced by the state-change handler, not
    /// here.
    /// </summary>
    private async Task ToggleNtrip()
    {
        NtripToggleInProgress = true;
        await using var progress = await ProgressMessage.ShowAsync();
        try
        {
            var gnssNtripManager = _plugin.GnssModule.NtripManager;
            if (gnssNtripManager.ConnectionState == NtripConnectionState.Connected)
            {
                gnssNtripManager.Disconnect();
            }
            else
            {
                // The settings are applied before Connect so that the connection uses the values
                // on screen rather than the last saved ones.
                await PushSettings();
                await _plugin.SaveSettings();

                // Without an attached receiver, the user is warned and no connection is attempted.
                if (_plugin.GnssModule.GnssDevice == null)
                {
                    UserNotificationPost.SendWarning(
                        Properties.Resources
                            .NtripSetupViewModel_ToggleNtrip_No_receiver_is_currently_attached__NTRIP_cannot_start_,
                        Properties.Resources.NtripSetupViewModel_ToggleNtrip_No_Receiver);
                }
                else
                {
                    try
                    {
                        await gnssNtripManager.Connect();
                    }
                    catch (NtripConnectionException ex)
                    {
                        // Each failure reason maps to its own message; a DNS failure reuses the
                        // fetch command's address-resolution texts.
                        switch (ex.Reason)
                        {
                            case NtripConnectionFailureReason.DnsLookupFailure:

                                UserNotificationPost.SendError(
                                    Properties.Resources
                                        .NtripSetupViewModel_FetchMountPoints_Unable_to_resolve_caster_address_,
                                    Properties.Resources.NtripSetupViewModel_FetchMountPoints_Invalid_Address);
                                Logger.LogInformation(ex, "Failed to resolve address for caster: {Address}", CasterAddress);

                                break;

                            case NtripConnectionFailureReason.Timeout:

                                UserNotificationPost.SendError(
                                    Properties.Resources
                                        .NtripSetupViewModel_ToggleNtrip_Error_communicating_with_NTRIP_server_,
                                    Resource.Error);

                                Logger.LogInformation(ex, "IOException occurred while connecting to NTRIP server");

                                break;

                            case NtripConnectionFailureReason.Unauthorized:

                                UserNotificationPost.SendError(
                                    Properties.Resources.NtripSetupViewModel_ToggleNtrip_NTRIP_server_returned_401_Unauthorized_,
                                    Resource.Error);

                                Logger.LogInformation("NTRIP server returned 401 unauthorized");

                                break;

                            case NtripConnectionFailureReason.InvalidMountPoint:

                                UserNotificationPost.SendError(
                                    Properties.Resources.NtripSetupViewModel_ToggleNtrip_Invalid_mount_point_,
                                    Resource.Error);

                                Logger.LogInformation(ex, "Invalid mount point error");

                                break;

                            default:

                                // Adds a blank line and the inner exception's message; when there
                                // is no inner exception, only the two line breaks are appended.
                                var innerMessage = Environment.NewLine + Environment.NewLine + ex.InnerException?.Message;

                                UserNotificationPost.SendError(
                                    Properties.Resources.NtripSetupViewModel_ToggleNtrip_Unable_to_start_NTRIP_ +
                                    innerMessage,
                                    Resource.Error);

                                Logger.LogInformation(ex, "Error connecting to NTRIP server");
                                break;

                        }
                    }
                }
            }
        }
        finally
        {
            NtripToggleInProgress = false;
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    private class NtripPortAttribute : ValidationAttribute
    {
        /// <summary>
        /// Accepts a ushort or a string that parses as one; anything else counts as 0. For example,
        /// "2101" passes, while "0", "abc" and "70000" all become 0 and fail. The null message is
        /// replaced by ValidationAttribute.GetValidationResult with the resource message configured
        /// on the field.
        /// </summary>
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            var port = value is ushort p
                ? p
                : value is string s && ushort.TryParse(s, out var p2)
                    ? p2
                    : (ushort)0;
            return port > 0 ? ValidationResult.Success : new ValidationResult(null);
        }
    }

    /// <summary>
    /// Pulls first, so the properties hold the manager's values, then reads the current connection
    /// state before subscribing so the toggle reflects it at once. Validating all properties last
    /// makes errors visible immediately and keeps HasErrors accurate for the command CanExecute
    /// checks.
    /// </summary>
    public override async Task OnAppeared(NtripSetupMessage message)
    {
        await base.OnAppeared(message);
        PullSettings();
        NtripEnabled = _ntripManager.ConnectionState == NtripConnectionState.Connected;
        _ntripManager.ConnectionStateChanged += NtripControllerOnConnectionStateChanged;
        ValidateAllProperties();
    }

    protected override void Dispose(bool disposing)
    {
        // Removes the handler so the manager no longer references this transient view model or
        // updates it after disposal.
        _ntripManager.ConnectionStateChanged -= NtripControllerOnConnectionStateChanged;
        base.Dispose(disposing);
    }

    #region IScreenChangeMessageDefaultProvider

    public IScreenChangeMessage CreateScreenMessage()
    {
        // Builds the default screen message around this instance.
        return new NtripSetupMessage(this);
    }

    #endregion
}
