/*
 * Keeps the NTRIP connection settings for the GNSS plugin, persists them through the managed
 * settings interface with the password protected by Windows DPAPI, and drives an NtripController
 * from them. GetSettings and LoadSettings round-trip the same seven setting names, and the
 * password is stored as Base64 of the ProtectedData output. AttachController swaps controllers:
 * the old one is disconnected and unsubscribed, and the new one is subscribed and, when AutoStart
 * is set, connected at once. Connect resolves the caster to an IPv4 address and maps each failure
 * to an NtripConnectionException reason, which SetupController turns into an error toast while
 * other callers must catch it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta;
using GARRINIX.Ntrip;
using DorneBex.Mvvm.Notification;
using DorneBex.Settings;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

#nullable disable
public class GnssNtripManager : IManagedSettingsProvider
{
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; the two calls must use the same bytes or
    /// stored passwords stop decrypting.
    /// </summary>
    private static readonly byte[] SettingsEntropy = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

    private readonly ILogger _logger;
    private string _username;
    private SecureString _password;

    public GnssNtripManager(NtripController ntripController, ILogger<GnssNtripManager> logger)
    {
        Controller = ntripController;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public event EventHandler<NtripConnectionStateChangedEventArgs> ConnectionStateChanged;

    public bool AutoStart { get; set; }

    public string CasterAddress { get; set; }

    /// <summary>
    /// Falls back to the enum's default value while no controller is attached.
    /// </summary>
    public NtripConnectionState ConnectionState => Controller?.ConnectionState ?? default;

    public NtripController Controller { get; private set; }

    public string MountPoint { get; set; }

    public SecureString Password
    {
        get => _password;
        // An empty SecureString is stored as null, so Connect counts only a password with at least
        // one character as a credential.
        set => _password = value != null && value.Length > 0 ? value : null;
    }

    public int Port { get; set; }

    public bool SendGga { get; set; }

    public string Username
    {
        get => _username;
        set
        {
            // Trims first so whitespace-only input also becomes null; for example " bob " is kept
            // as "bob" and "   " becomes null, which Connect reads as no username.
            var trimmed = value?.Trim() ?? string.Empty;
            _username = trimmed.Length > 0 ? trimmed : null;
        }
    }

    public IEnumerable<Setting> GetSettings()
    {
        // These names are the ones LoadSettings matches; Port, SendGga and AutoStart are written
        // with ToString so int.TryParse and bool.TryParse can read them back.
        return
        [
            new Setting("Caster", CasterAddress),
            new Setting("Port", Port.ToString()),
            new Setting("Username", Username),
            new Setting("Password", EncryptSetting(Password.ToInsecureString())),
            new Setting("MountPoint", MountPoint),
            new Setting("SendGga", SendGga.ToString()),
            new Setting("AutoStart", AutoStart.ToString())
        ];
    }

    /// <summary>
    /// Applies each setting in order; unknown names are ignored, and a name that appears twice ends
    /// with its last value. A value that fails to parse is logged and leaves the property as it
    /// was.
    /// </summary>
    public void LoadSettings(IEnumerable<Setting> settings)
    {
        foreach (var setting in settings)
        {
            switch (setting.Name)
            {
                case "Caster":
                    CasterAddress = setting.Value;
                    break;
                case "Port":
                    // Only 1 to 65535 is accepted: "0", "70000" or "abc" falls through to the
                    // warning and Port keeps its previous value.
                    if (int.TryParse(setting.Value, out var port) && port > 0 && port <= 65535)
                    {
                        Port = port;
                        break;
                    }

                    _logger.LogWarning("Failed to initialize NTRIP port setting from string: \"{Setting}\".",
                        setting.Value);
                    break;
                case "Username":
                    Username = setting.Value;
                    break;
                case "Password":
                    // Leaves Password unchanged on failure, and the loop goes on with the
                    // remaining settings.
                    try
                    {
                        Password = DecryptSetting(setting.Value).ToSecureString();
                    }
                    catch (Exception ex) when (ex is FormatException or CryptographicException)
                    {
                        _logger.LogWarning("Failed to initialize NTRIP password setting: {Exception}.", ex.Message);
                    }

                    break;
                case "MountPoint":
                    MountPoint = setting.Value;
                    break;
                case "SendGga":
                    if (bool.TryParse(setting.Value, out var sendGga))
                    {
                        SendGga = sendGga;
                        break;
                    }

                    _logger.LogWarning("Failed to initialize SendGga setting from string: \"{Setting}\".",
                        setting.Value);
                    break;
                case "AutoStart":
                    if (bool.TryParse(setting.Value, out var autoStart))
                    {
                        AutoStart = autoStart;
                    }
                    else
                    {
                        _logger.LogWarning("Failed to initialize AutoStart setting from string: \"{Setting}\".",
                            setting.Value);
                    }

                    break;
            }
        }
    }

    private static string EncryptSetting(string value)
    {
        // Empty or whitespace-only input is saved as an empty string rather than protected, and
        // DecryptSetting maps an empty string straight back.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Encoding.Unicode (UTF-16) here must match DecryptSetting, which decodes with the same
        // encoding.
        var plainBytes = Encoding.Unicode.GetBytes(value);
        // LocalMachine scope lets any process on this computer unprotect the value, while the same
        // Base64 copied to another computer fails with CryptographicException.
        var protectedBytes = ProtectedData.Protect(plainBytes, SettingsEntropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string DecryptSetting(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Malformed Base64 or data protected elsewhere throws here; LoadSettings logs and ignores
        // it.
        var protectedBytes = Convert.FromBase64String(value);
        var plainBytes = ProtectedData.Unprotect(protectedBytes, SettingsEntropy, DataProtectionScope.LocalMachine);
        return Encoding.Unicode.GetString(plainBytes);
    }

    /// <summary>
    /// Passing null only detaches the current controller. The old controller is detached before the
    /// property is replaced so its events no longer reach this manager.
    /// </summary>
    public async Task AttachController(NtripController controller)
    {
        if (Controller is not null)
        {
            DetachController(Controller);
        }

        Controller = controller;
        if (controller is not null)
        {
            await SetupController(controller);
        }
    }

    /// <summary>
    /// Reports every failure by throwing NtripConnectionException rather than returning a status;
    /// SetupController catches it, other callers must.
    /// </summary>
    public async Task Connect()
    {
        IPAddress casterIp;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(CasterAddress);
            // Only the first resolved IPv4 address is tried, as the NTRIP socket is IPv4; none makes
            // First throw, which is reported as a DNS lookup failure.
            casterIp = addresses.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }
        catch (Exception)
        {
            // Every exception from resolution, such as the ArgumentNullException from a null
            // CasterAddress, becomes DnsLookupFailure, and the original exception is not kept.
            throw new NtripConnectionException(NtripConnectionFailureReason.DnsLookupFailure);
        }

        // Basic authentication is chosen when either value is set, so a username with no password
        // still sends Basic with a null password in the credential.
        var hasCredentials = Username != null || Password != null;
        var authenticationType = hasCredentials ? NTripAuthenticationType.Basic : NTripAuthenticationType.None;

        try
        {
            Controller.Connect(casterIp.GetAddressBytes(), Port, MountPoint, authenticationType,
                new NetworkCredential(Username, Password), SendGga);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning("Error occurred while starting NTRIP: {Exception}.", ex.Message);
            throw new NtripConnectionException(NtripConnectionFailureReason.Unauthorized, ex);
        }
        catch (IOException ex)
        {
            _logger.LogWarning("Error occurred while starting NTRIP: {Exception}.", ex.Message);
            throw new NtripConnectionException(NtripConnectionFailureReason.Timeout, ex);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException also catches derived types such as ArgumentNullException, so those
            // too are reported as InvalidMountPoint.
            _logger.LogWarning("Error occurred while starting NTRIP: {Exception}.", ex.Message);
            throw new NtripConnectionException(NtripConnectionFailureReason.InvalidMountPoint, ex);
        }
        catch (Exception ex)
        {
            // Comes last so the specific clauses above take precedence; the original exception is
            // kept as InnerException.
            _logger.LogWarning("Error occurred while starting NTRIP: {Exception}.", ex.Message);
            throw new NtripConnectionException(NtripConnectionFailureReason.Unknown, ex);
        }
    }

    /// <summary>
    /// Returns without effect when no controller is attached or it is not connected.
    /// </summary>
    public void Disconnect()
    {
        if (Controller is null)
        {
            return;
        }

        if (Controller.Connected)
        {
            Controller.Disconnect();
        }
    }

    /// <summary>
    /// Disconnects before unsubscribing, so events raised during that disconnect can still reach
    /// this manager's handlers.
    /// </summary>
    private void DetachController(NtripController ntripController)
    {
        if (ntripController.Connected)
        {
            ntripController.Disconnect();
        }

        ntripController.Disconnected -= OnNtripDisconnected;
        ntripController.ConnectionStateChanged -= OnControllerStateChanged;
    }

    /// <summary>
    /// Re-raises the controller's state changes with this manager as sender, so subscribers need
    /// not track which controller is attached.
    /// </summary>
    private void OnControllerStateChanged(object sender, NtripConnectionStateChangedEventArgs eventArgs)
    {
        ConnectionStateChanged?.Invoke(this, eventArgs);
    }

    private void OnNtripDisconnected(object sender, NtripStreamDisconnectedEventArgs e)
    {
        // Only disconnects flagged Unexpected raise a warning toast; others pass silently.
        if (e.Unexpected)
        {
            ToastNotificationPost.SendWarning(
                Properties.Resources.GnssModule_OnNtripDisconnected_NTRIP_lost_connection_,
                Properties.Resources.GnssModule_OnNtripDisconnected_NTRIP_lost_connection_);
        }
    }

    /// <summary>
    /// Subscribes before the AutoStart check so events arrive even when Connect is called later.
    /// </summary>
    private async Task SetupController(NtripController ntripController)
    {
        ntripController.Disconnected += OnNtripDisconnected;
        ntripController.ConnectionStateChanged += OnControllerStateChanged;

        if (!AutoStart)
        {
            return;
        }

        try
        {
            // Failures are logged and shown as an error toast but not rethrown, so
            // AttachController completes even when auto-start fails.
            await Connect();
            await ToastNotification.ShowSuccess(
                Properties.Resources
                    .NtripSetupViewModel_NtripControllerOnConnectionStateChanged_NTRIP_connected_successfully_,
                Properties.Resources.NTRIP);
        }
        catch (NtripConnectionException ex)
        {
            // Each reason picks its own resource message; a reason not listed here throws
            // ArgumentOutOfRangeException from inside this catch.
            var message = ex.Reason switch
            {
                NtripConnectionFailureReason.DnsLookupFailure => Properties.Resources
                    .GnssNtripManager_SetupController_Unable_to_start_NTRIP__Failed_to_resolve_caster_address_,
                NtripConnectionFailureReason.Timeout => Properties.Resources
                    .GnssNtripManager_SetupController_Unable_to_start_NTRIP__Error_establishing_connection_to_server_,
                NtripConnectionFailureReason.Unauthorized => Properties.Resources
                    .GnssNtripManager_SetupController_Unable_to_start_NTRIP__Unauthorized_,
                NtripConnectionFailureReason.InvalidMountPoint => Properties.Resources
                    .GnssNtripManager_SetupController_Unable_to_start_NTRIP__Invalid_mount_point_,
                NtripConnectionFailureReason.Unknown => Properties.Resources
                    .GnssNtripManager_SetupController_Unable_to_start_NTRIP_,
                _ => throw new ArgumentOutOfRangeException()
            };

            _logger.LogError(message);
            await ToastNotification.ShowError(message,
                Properties.Resources.GnssNtripManager_SetupController_Unable_to_start_NTRIP);
        }
    }
}

public class NtripConnectionException : Exception
{
    /// <summary>
    /// Passes a null message to Exception, so Message is the base default text and callers read
    /// Reason for the cause.
    /// </summary>
    public NtripConnectionException(NtripConnectionFailureReason reason, Exception innerException = null) : base(null,
        innerException)
    {
        Reason = reason;
    }

    public NtripConnectionFailureReason Reason { get; }
}
