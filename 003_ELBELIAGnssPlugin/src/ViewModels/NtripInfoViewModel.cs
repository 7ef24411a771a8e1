/*
 * Shows the live NTRIP correction state for the plugin's GNSS module and lets the user start or
 * stop NTRIP. On appearing it subscribes to the controller's log, state and button-label events,
 * the manager's connection events and the NMEA feed. It replays recent status log lines into an
 * NMEA console and raises change notifications. State-derived flags and the button text are
 * computed on each read, so Invalidate refreshes them together. Parsed GNS and GGA sentences
 * update the correction age and fix-mode text. Handlers are detached again before each re-hook and
 * on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Ntrip;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using LogLevel = GARRINIX.Ntrip.LogLevel;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class NtripInfoViewModel : ScreenViewModel<NtripInfoMessage>, IScreenChangeMessageDefaultProvider
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IGnssPlugin _plugin;
        private readonly IAsyncDispatcher _dispatcher;
        /// <summary>
        /// Created lazily by ConsoleViewModel; Dispose disposes and nulls it, so a later read would
        /// build a fresh one.
        /// </summary>
        private NmeaConsoleViewModel _consoleViewModel;
        /// <summary>
        /// The toolkit's source generator turns these fields into the observable DiffAge,
        /// DiffStatus and DiffUsed properties.
        /// </summary>
        [ObservableProperty]
        private string _diffAge;
        [ObservableProperty]
        private string _diffStatus;
        [ObservableProperty]
        private string _diffUsed;
        /// <summary>
        /// True only while ToggleNtrip runs, so IsNtripStarted reads true as soon as the user
        /// presses the button.
        /// </summary>
        private bool _ntripStarting;

        public NtripInfoViewModel(IGnssPlugin plugin, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            // Each dependency is required; a null argument throws ArgumentNullException at
            // construction.
            this._plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            this._dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        /// <summary>
        /// Reads 0 when there is no controller; refreshed on every status log event.
        /// </summary>
        public int BytesReceived => this.NtripController?.TotalBytesReceived ?? 0;

        public NmeaConsoleViewModel ConsoleViewModel => this._consoleViewModel ??= new NmeaConsoleViewModel(this._dispatcher, this._loggerFactory.CreateLogger<NmeaConsoleViewModel>());

        public bool IsNtripApplied => this.NtripState == NtripState.CorrectionsApplied;

        public bool IsNtripConnecting => this.NtripState == NtripState.Connecting;

        public bool IsNtripDisconnected => this.NtripState == NtripState.Disconnected;

        /// <summary>
        /// A missing controller or Inactive state means disabled; any state outside the listed ones
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public bool IsNtripEnabled => this.NtripController?.State switch
        {
            null or NtripState.Inactive => false,
            NtripState.Disconnected or NtripState.Connecting or NtripState.CorrectionsApplied => true,
            _ => throw new ArgumentOutOfRangeException()
        };

        public bool IsNtripStarted => this._ntripStarting || this.NtripManager?.ConnectionState is NtripConnectionState.Connected;

        /// <summary>
        /// When the connection state is null, as with no manager, the text falls back to the start
        /// button's label or "Disabled". Any unlisted connection state throws.
        /// </summary>
        public string NtripButtonText => this.NtripManager?.ConnectionState switch
        {
            null => this.NtripController?.StartNtripConfiguration?.StartButtonParameter.Label ?? "Disabled",
            NtripConnectionState.Disconnected => GARRINIX.Properties.Resources.StartNtripRtk,
            NtripConnectionState.Connected => GARRINIX.Properties.Resources.StopNtripRtk,
            _ => throw new ArgumentOutOfRangeException()
        };

        public NtripController NtripController => this._plugin?.GnssModule.NtripManager?.Controller;

        public GnssNtripManager NtripManager => this._plugin?.GnssModule.NtripManager;

        /// <summary>
        /// Inactive whenever NTRIP is disabled or there is no controller, so the three Is*
        /// flags are all false then.
        /// </summary>
        public NtripState NtripState => this.IsNtripEnabled && this.NtripController is not null
            ? this.NtripController.State
            : NtripState.Inactive;

        /// <summary>
        /// A receiver is tested first, so a device that is both a receiver and a processor supplies
        /// its NmeaProcessor rather than itself.
        /// </summary>
        private INmeaProcessor NmeaDevice => this._plugin?.GnssModule.GnssDevice switch
        {
            IGnssReceiver receiver => receiver?.NmeaProcessor,
            INmeaProcessor processor => processor,
            _ => null
        };

        public override async Task OnAppeared(NtripInfoMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);

            // The console is shown even when no controller exists, so the error line appended
            // below is visible.
            this.ConsoleViewModel.IsVisible = true;

            if (this.NtripController is null)
            {
                this.Logger.LogError("No NTRIP device available when NTRIP info screen loaded");
                this.AppendLog(new Tuple<DateTime, LogLevel, string>(DateTime.Now, LogLevel.Error, "NO NTRIP DEVICE DETECTED"));
            }
            else
            {
                this.Logger.LogWarning("NTRIP device existed previously when NTRIP info screen was loaded");

                // Detaching first keeps a repeated appearance from subscribing every handler
                // twice.
                this.UnhookNtripDevice();

                this.NtripController.LogStatusChanged += this.OnLogStatusChanged;
                if (this.NtripController.StartNtripConfiguration is not null)
                {
                    this.NtripController.StartNtripConfiguration.StartButtonParameter.LabelChanged += this.OnLabelChanged;
                }

                this.NtripController.StateChanged += this.OnNtripStateChanged;

                if (this.NtripManager is not null)
                {
                    this.NtripManager.ConnectionStateChanged += this.OnNtripStateChanged;
                }

                var nmeaDevice = this.NmeaDevice;
                if (nmeaDevice is not null)
                {
                    nmeaDevice.NmeaReceived += this.OnNmeaReceived;
                }

                var count = 0;

                List<Tuple<DateTime, LogLevel, string>> log;
                // The log is copied under a lock on the list itself so the replay loop walks a
                // fixed snapshot.
                lock (this.NtripController.StatusLog)
                {
                    log = new List<Tuple<DateTime, LogLevel, string>>(this.NtripController.StatusLog);
                }

                foreach (var item in log)
                {
                    count++;
                    // A line is replayed if it is under 20 s old, if the log holds fewer than 5
                    // lines, or if it is among the last five. With 12 entries, count must exceed
                    // 7, so only entries 8 to 12 pass on position.
                    if ((DateTime.Now - item.Item1).TotalSeconds < 20 || this.NtripController.StatusLog.Count < 5 || count > this.NtripController.StatusLog.Count - 5)
                    {
                        // Replayed lines pass lagAppend false, while live lines from
                        // OnLogStatusChanged use the default true.
                        this.AppendLog(item, false);
                    }
                }

                this.Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The console is hidden before it is disposed. Nulling it lets ConsoleViewModel
            // rebuild it on its next read.
            if (this._consoleViewModel is not null)
            {
                this._consoleViewModel.IsVisible = false;
                this._consoleViewModel.Dispose();
                this._consoleViewModel = null;
            }

            // Unhooking keeps the controller, manager and NMEA source from calling back into a
            // disposed view model.
            this.UnhookNtripDevice();
        }

        private void AppendLog(Tuple<DateTime, LogLevel, string> item, bool lagAppend = true)
        {
            // Debug lines never reach the console.
            if (item.Item2 is LogLevel.Debug)
            {
                return;
            }

            // A line renders as the time followed by the message, for example "14:03:07.250
            // Connected", and is coloured by its level.
            this.ConsoleViewModel.AppendText($"{item.Item1:HH:mm:ss.fff} {item.Item3}{Environment.NewLine}", this.ToColor(item.Item2), invalidateScroll: true, lagAppend: lagAppend);
        }

        /// <summary>
        /// Returns null when the device is not an IGnssReceiver; ToggleNtrip passes that result
        /// straight to the start action.
        /// </summary>
        private IGnssReceiver GetReceiver() => this._plugin?.GnssModule.GnssDevice as IGnssReceiver;

        /// <summary>
        /// Every state-derived property is computed rather than stored, so each one is announced
        /// here after any state or connection change.
        /// </summary>
        private void Invalidate()
        {
            this.OnPropertyChanged(nameof(this.IsNtripConnecting));
            this.OnPropertyChanged(nameof(this.IsNtripEnabled));
            this.OnPropertyChanged(nameof(this.IsNtripApplied));
            this.OnPropertyChanged(nameof(this.IsNtripDisconnected));
            this.OnPropertyChanged(nameof(this.NtripButtonText));
            this.OnPropertyChanged(nameof(this.NtripState));
            this.OnPropertyChanged(nameof(this.IsNtripStarted));
        }

        /// <summary>
        /// The button label feeds NtripButtonText when there is no connection state.
        /// </summary>
        private void OnLabelChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(nameof(this.NtripButtonText));
            this.OnPropertyChanged(nameof(this.IsNtripStarted));
        }

        private void OnLogStatusChanged(object sender, Tuple<DateTime, LogLevel, string> e)
        {
            this.AppendLog(e);
            this.OnPropertyChanged(nameof(this.BytesReceived));
        }

        /// <summary>
        /// Only the message type is compared, so "GNS" and "GGA" match whatever talker prefix the
        /// sentence has.
        /// </summary>
        private void OnNmeaReceived(object sender, NmeaEventArgs e)
        {
            foreach (var nmeaString in e.NmeaStrings)
            {
                var span = NmeaString.GetMessage(nmeaString).AsSpan();
                if (span.SequenceEqual("GNS".AsSpan()))
                {
                    if (NmeaString.TryParseString(nmeaString, out NmeaStringGns result))
                    {
                        // A null correction age leaves the previous DiffAge on screen.
                        if (result.AgeOfDiffCorr != null)
                        {
                            this.DiffAge = Convert.ToString(result.AgeOfDiffCorr);
                        }

                        if (result.GpsMode != null)
                        {
                            // Mode letters match either case; any other letter shows the
                            // sentence's GlonassMode text instead.
                            this.DiffStatus = result.GpsMode.Value switch
                            {
                                'N' or 'n' => Resources.No_fix,
                                'A' or 'a' => Resources.Autonomous,
                                'D' or 'd' => Resources.Differential,
                                'P' or 'p' => Resources.Precise,
                                'R' or 'r' => Resources.RTK,
                                'F' or 'f' => Resources.RTK_Float,
                                'E' or 'e' => Resources.Estimated,
                                'M' or 'm' => Resources.Manual_input,
                                'S' or 's' => Resources.Simulator,
                                _ => result.GlonassMode.ToString()
                            };
                        }
                    }
                }
                else
                {
                    // GGA updates only the correction age, never the fix-mode text.
                    if (span.SequenceEqual("GGA".AsSpan()))
                    {
                        if (NmeaString.TryParseString(nmeaString, out NmeaStringGga result))
                        {
                            if (result.AgeOfDiffCorr != null)
                            {
                                this.DiffAge = Convert.ToString(result.AgeOfDiffCorr);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the controller's StateChanged and the manager's ConnectionStateChanged, since
        /// both affect the same computed flags.
        /// </summary>
        private void OnNtripStateChanged(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        /// <summary>
        /// Maps each level to a hex RGB colour for the console; an unknown level throws.
        /// </summary>
        private string ToColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Info:
                    return "#004D40";
                case LogLevel.Warn:
                    return "#483D8B";
                case LogLevel.AdvancedDebug:
                    return "#FFAC00";
                case LogLevel.Error:
                    return "#F44336";
                case LogLevel.Fatal:
                    return "#FF0000";
                case LogLevel.Debug:
                    return "#2F4F4F";
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
        }

        /// <summary>
        /// The toolkit generates a ToggleNtripCommand from this method for the view to bind.
        /// </summary>
        [RelayCommand]
        private async Task ToggleNtrip()
        {
            if (this.NtripController is not null)
            {
                try
                {
                    this._ntripStarting = true;
                    this.OnPropertyChanged(nameof(this.IsNtripStarted));

                    // With a start configuration, the device command comes from the first action
                    // of the start button. An empty action list makes First throw, and that error
                    // is reported below.
                    if (this.NtripController.StartNtripConfiguration is not null)
                    {
                        // sends the correct command to the device
                        this.NtripController.StartNtripConfiguration.StartButtonParameter.Actions.First().Action(this.GetReceiver());
                    }
                    else
                    {
                        // Without a start configuration the manager is toggled from its current
                        // connection state. The controller is read through the manager, so a
                        // non-null controller means the manager is non-null too.
                        switch (this.NtripManager.ConnectionState)
                        {
                            case NtripConnectionState.Disconnected:
                                await this.NtripManager.Connect();
                                break;
                            case NtripConnectionState.Connected:
                                this.NtripManager.Disconnect();
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred because it usually carries the
                    // device or connection cause.
                    UserNotificationPost.SendError(ex.InnerException?.Message ?? ex.Message,
                        string.Format(Resources._0__Failure, "NTRIP"));
                }
                finally
                {
                    // Reset in finally so a failed toggle cannot leave IsNtripStarted stuck at
                    // true.
                    this._ntripStarting = false;
                }
            }

            // Raised after the reset so the view drops the starting state, including when no
            // controller existed.
            this.OnPropertyChanged(nameof(this.IsNtripStarted));
        }

        private void UnhookNtripDevice()
        {
            // With no controller, nothing is detached at all, including the manager and NMEA
            // handlers.
            if (this.NtripController is null)
            {
                return;
            }

            // Removing a handler that is not attached does nothing, which is why OnAppeared can
            // call this before every hook.
            this.NtripController.LogStatusChanged -= this.OnLogStatusChanged;
            if (this.NtripController.StartNtripConfiguration is not null)
            {
                this.NtripController.StartNtripConfiguration.StartButtonParameter.LabelChanged -= this.OnLabelChanged;
            }

            this.NtripController.StateChanged -= this.OnNtripStateChanged;
            if (this.NmeaDevice is INmeaProcessor nmeaSource)
                nmeaSource.NmeaReceived -= this.OnNmeaReceived;

            if (this.NtripManager is not null)
            {
                this.NtripManager.ConnectionStateChanged -= this.OnNtripStateChanged;
            }
        }

        /// <summary>
        /// Default navigation target for this screen, built with the parameterless constructor and
        /// ViewContext.None.
        /// </summary>
        public IScreenChangeMessage CreateScreenMessage() => new NtripInfoMessage();
    }
}
