/*
 * Shows a live console of GNSS receiver traffic and lets the user send typed commands to the
 * device. UpdateReceiver runs when the screen appears and whenever the host's current device
 * changes. It attaches handlers to the host's receiver, or to an enabled emulator plugin's device,
 * and gathers the matching detach actions in one CompositeDisposable. The handlers (NMEA
 * sentences, parse failures, device errors, pulses, informational logs, position timing) format
 * text and pass it to AppendText. AppendText batches bursts through a locked queue, and
 * InternalAppendText then marshals each append to the dispatcher, trims the text box and times the
 * update to enter or leave a slow mode that drops appends. LoadTextBox must supply the text box
 * before anything is drawn.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using DorneBex.Core;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ELBELIA.Alta.Plugins;
using ELBELIA.Gnss.Plugin.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
	[Injectable(InjectAs.Transient)]
	public partial class NmeaConsoleViewModel : ScreenViewModel<NmeaConsoleMessage>, IScreenChangeMessageDefaultProvider
	{
		/// <summary>
		/// Once the text box holds more than this many lines, it is trimmed before the next append.
		/// </summary>
		private const int MaxLineCount = 1000;

		private readonly Stopwatch _additionalOverhead = new Stopwatch();
		/// <summary>
		/// Pending (text, color) pairs, locked on the queue itself; capped at 60 entries by
		/// dropping the oldest.
		/// </summary>
		private readonly Queue<Tuple<string, string>> _appendTextBuffer = new Queue<Tuple<string, string>>();
		/// <summary>
		/// Restarted by every flush; an AppendText call less than 100 ms after a flush is queued
		/// instead of drawn.
		/// </summary>
		private readonly Stopwatch _appendTextElapsed = Stopwatch.StartNew();
		private readonly IAsyncDispatcher _dispatcher;
		private readonly Stopwatch _firstToFirst = new Stopwatch();
		private readonly int _linesPerSet;
		/// <summary>
		/// Runs while a deferred scroll waiter is pending, so only one waiter exists at a time.
		/// </summary>
		private readonly Stopwatch _lastScrollRequest = new Stopwatch();
		private readonly Stopwatch _positionOverhead = new Stopwatch();
		private readonly IPluginAccessor _pluginAccessor;
		private readonly IGnssReceiverHost _receiverHost;
		/// <summary>
		/// Time since the last scroll-to-end request, used to throttle scrolling.
		/// </summary>
		private readonly Stopwatch _scrollStopWatch = new Stopwatch();
		/// <summary>
		/// Runs while slow mode is active; appends within 110 ms of its restart are skipped unless
		/// logging is hidden.
		/// </summary>
		private readonly Stopwatch _slowTimer = new Stopwatch();
		/// <summary>
		/// Background task that waits and then flushes the queue; replaced only when null or
		/// completed.
		/// </summary>
		private Task? _appendTask;
		private ITextBox? _console;
		private IDisposable? _deviceSubscriptions;
		/// <summary>
		/// Set by HIDE LOG or HIDE NMEA; suppresses NMEA, pulse, informational and processed-data
		/// output.
		/// </summary>
		private bool _hideLogging;
		/// <summary>
		/// Deadline for a deferred scroll; each throttled request moves it.
		/// </summary>
		private DateTime _invalidateScrollTime;
		[ObservableProperty]
		private bool _isPerformanceClocking;
		[ObservableProperty]
		private bool _isVisible;
		private string? _lastReceived;
		/// <summary>
		/// Consecutive within-budget appends while in slow mode; more than 15 ends slow mode.
		/// </summary>
		private int _quickUpdates;
		private IGnssReceiver? _receiver;
		[ObservableProperty]
		private string? _sendText;
		private bool _showTimestamps;
		private bool _slowUpdate;
		private IGnssDataProvider? _subscribedProvider;

		[ObservableProperty]
		private bool _isAutoScroll = true;

		[ObservableProperty]
		private bool _isRunning = true;

		public ObservableCollection<string> Commands { get; } = new ObservableCollection<string>();

		/// <summary>
		/// Subscribes to device changes and seeds the history with the two commands that toggle log
		/// hiding.
		/// </summary>
		[ActivatorUtilitiesConstructor]
		public NmeaConsoleViewModel(IGnssReceiverHost receiverHost, IPluginAccessor pluginAccessor, IAsyncDispatcher dispatcher, ILogger<NmeaConsoleViewModel> logger)
			: base(logger)
		{
			_receiverHost = receiverHost ?? throw new ArgumentNullException(nameof(receiverHost));
			_pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
			_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

			_receiverHost.CurrentGnssDeviceChanged += WhenCurrentDeviceChanges;
			Commands.Add("HIDE LOG");
			Commands.Add("SHOW LOG");
		}

		/// <summary>
		/// Receiver host and plugin accessor stay unset here, so no device-change subscription is
		/// made and GetNmeaDevice returns null.
		/// </summary>
		public NmeaConsoleViewModel(IAsyncDispatcher dispatcher, ILogger<NmeaConsoleViewModel> logger)
			: base(logger)
		{
			_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		}

		/// <summary>
		/// DisplayNmeaData falls back to this brush when the caller passes none.
		/// </summary>
		public string AlternatingBrush => IsAlternateColor == false ? "#483D8B" : "#2F4F4F";

		public bool IsAlternateColor { get; set; }

		public bool ShowTimestamps
		{
			// Reads true whenever performance clocking is on, whatever the stored flag holds.
			get { return IsPerformanceClocking || _showTimestamps; }
			set { SetProperty(ref _showTimestamps, value); }
		}

		protected bool IsSynchronizedNmeaDevice
		{
			get { return _receiver is SynchronizedNmeaReceiver; }
		}

		protected SynchronizedNmeaGnssDevice? SynchronizedNmeaDevice
		{
			get { return (_receiver as SynchronizedNmeaReceiver)?.SynchronizedNmea; }
		}

		IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage()
		{
			return new NmeaConsoleMessage();
		}

		/// <summary>
		/// The base runs first, then the console rebinds so the current device is subscribed on
		/// every appearance.
		/// </summary>
		public override async Task OnAppeared(NmeaConsoleMessage? message)
		{
			await base.OnAppeared(message);
			await UpdateReceiver();
		}

		private async Task<IGnssDataProvider?> GetDataProvider()
		{
			// The host's current device wins if it is an NMEA device; otherwise the fallback
			// device's provider is used.
			var dataProvider = (_receiverHost.Current as INmeaGnssDevice)?.DataProvider;
			return dataProvider ?? (await GetNmeaDevice())?.DataProvider;
		}

		/// <summary>
		/// Returns the bound receiver if there is one; otherwise the first enabled device-interface
		/// plugin implementing IGnssPlugin whose emulator is enabled. That device is cast to
		/// INmeaGnssDevice, giving null if it is not one.
		/// </summary>
		private async Task<INmeaGnssDevice?> GetNmeaDevice()
		{
			if (_receiver != null)
			{ return _receiver; }

			if (_pluginAccessor == null)
			{
				return null;
			}

			foreach (var plugin in _pluginAccessor.AllEnabledDeviceInterfaces.OfType<IGnssPlugin>())
			{
				var emulator = await plugin.GetEmulator();
				if (emulator?.IsEnabled == true)
				{
					return plugin.GnssModule.GnssDevice as INmeaGnssDevice;
				}
			}

			return null;
		}

		/// <summary>
		/// Text is dropped while the screen is hidden. Within 100 ms of the last flush, with
		/// lagAppend set, text is queued for the flush task. Otherwise the queue is flushed and the
		/// text is drawn at once. Example: a sentence arriving 150 ms after a flush is drawn and
		/// restarts the clock. The next one, 20 ms later, is queued and starts the task. That task
		/// polls at 20, 120 and 220 ms, then flushes at about 320 ms.
		/// </summary>
		public void AppendText(string text, string? color = null, bool invalidateScroll = true, bool lagAppend = true)
		{
			if (IsVisible == false)
			{
				// Prevent trying to add text when we're on another screen
				return;
			}

			if (_appendTextElapsed.ElapsedMilliseconds < 100 && lagAppend)
			{
				lock (_appendTextBuffer)
				{
					// A new flush task starts only when none exists or the previous one finished.
					if (_appendTask?.IsCompleted != false)
					{
						_appendTask = Task.Run(async () =>
						{
							// The wait ends early when the screen is hidden, but the queue is
							// still flushed.
							while (_appendTextElapsed.ElapsedMilliseconds < 250 && IsVisible)
							{
								await Task.Delay(100);
							}
							if (_appendTextBuffer.Count > 0)
							{
								InvalidateAppendTextBuffer();
							}
							return;
						});
					}

					_appendTextBuffer.Enqueue(Tuple.Create(text, color));

					// If we're to flood with too many entries, start throwing them away
					if (_appendTextBuffer.Count > 60)
					{
						var entry = _appendTextBuffer.Dequeue();
						Logger.LogInformation("Too much data to display {Excluded}", entry);
					}
				}
				return;
			}

			// Flushing first keeps older queued text ahead of this text.
			InvalidateAppendTextBuffer();
			InternalAppendText(text, color, invalidateScroll);
		}

		/// <summary>
		/// Every UI path uses this text box, so output appears only after this call.
		/// </summary>
		public void LoadTextBox(ITextBox consoleTextBox)
		{
			_console = consoleTextBox;
			_console.IsReadOnly = true;
		}

		/// <summary>
		/// Setting IsVisible false makes later AppendText calls return at once and resets slow mode
		/// through OnIsVisibleChanged.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			UnsubscribeReceiver();
			if (_receiverHost != null)
				_receiverHost.CurrentGnssDeviceChanged -= WhenCurrentDeviceChanges;

			IsVisible = false;
		}

		/// <summary>
		/// Send is enabled only for non-whitespace text; OnSendTextChanged re-queries it.
		/// </summary>
		private bool CanSend()
		{
			return !string.IsNullOrWhiteSpace(SendText);
		}

		[RelayCommand]
		private void Clear()
		{
			_dispatcher.BeginInvoke(_console.Clear);
		}

		/// <summary>
		/// Builds one block with a line per sentence and appends it in a single call with one
		/// brush. Nothing is drawn without a text box, or while paused unless overrideIsRunning is
		/// set.
		/// </summary>
		private void DisplayNmeaData(NmeaEventArgs e, bool overrideIsRunning = false, string? brush = null)
		{
			if (_console == null || (!IsRunning && !overrideIsRunning))
			{
				return;
			}

			if (brush == null)
			{ brush = AlternatingBrush; }

			var sb = new StringBuilder();
			foreach (string nmea in e.NmeaStrings)
			{
				// Decide if we want to prepend a timestamp
				var timeStamp = string.Empty;
				if (IsPerformanceClocking || ShowTimestamps)
				{
					// Uses the event's local receive time when present, else the current UTC time,
					// to the millisecond.
					timeStamp = (e.LocalReceiveTime ?? DateTime.UtcNow).ToString("HH:mm:ss.fff") + " ";
				}

				// Did we construct this sentence from a series of bytes? If so, it might not be printable with the nmea[start index, end index]
				var rawBytes = nmea.AsMemory().Span.ToArray().Select(c => (byte)c).ToArray();
				// Hex output applies only to the parse-failure brush. It prefers the event's raw
				// bytes over the truncated chars; BitConverter renders dash-separated pairs such
				// as "24-47".
				if (brush == "#0000FF" && IsBinary(rawBytes.AsSpan()))
				{
					List<byte> originalBytes = new List<byte>();
					if (e.RawData is { Length: > 0 })
					{ originalBytes = new List<byte>(e.RawData.ToArray()); }
					else
					{ originalBytes.AddRange(rawBytes); }

					var hexBytes = BitConverter.ToString(originalBytes.ToArray());
					sb.AppendLine(timeStamp + hexBytes);
				}
				else
				{
					sb.AppendLine(timeStamp + nmea);
				}
			}

			AppendText(sb.ToString(), brush);
		}

		/// <summary>
		/// Gives the time budget in ms for one UI append: the update interval clamped to 60..250.
		/// Example: an interval of 1000 ms gives 250, 20 ms gives 60 and 100 ms gives 100. With no
		/// bound receiver but an emulator device, the budget is 100.
		/// </summary>
		private async Task<int> GetMaximumAllowedUIUpdateTime()
		{
			var rate = ReceiverUpdateRates.Zero;
			if (_receiver is HemisphereReceiver hemisphereReceiver)
			{
				var targetRate = hemisphereReceiver.TargetUpdateRate;
				// A Hemisphere target rate of One (1 Hz) is ignored here, so the estimated rate
				// decides instead.
				if (targetRate != ReceiverUpdateRates.Zero && targetRate != ReceiverUpdateRates.One)
				{ rate = hemisphereReceiver.TargetUpdateRate; }
			}

			if (rate == ReceiverUpdateRates.Zero && _receiver != null)
			{
				// A zero estimate is treated as a rate of One.
				rate = _receiver.EstimatedUpdateRate;
				if (rate == ReceiverUpdateRates.Zero)
				{ rate = ReceiverUpdateRates.One; }
			}
			else if (_receiver == null && await GetNmeaDevice() is not null)
			{
				return 100;
			}

			return Math.Min(250, Math.Max(60, rate.ToMilliseconds()));
		}

		private void InternalAppendText(string text, string? color, bool invalidateScroll)
		{
			// In slow mode, text arriving within 110 ms of the slow timer's restart is skipped,
			// but not while logging is hidden.
			if (_slowTimer.IsRunning && _slowTimer.ElapsedMilliseconds < 110 && !_hideLogging)
			{
				Logger.LogDebug("Skipping append of '{Text}' to UI because update rate is too fast", text);
				return;
			}

			// Append the text to the screen
			Logger.LogDebug("CONSOLE: {Text}", text.TrimEnd());
			// Appending, trimming and timing all run on the dispatcher; SafeFireAndForget keeps
			// its exceptions from reaching the caller.
			_dispatcher.InvokeAsync(async () =>
			{
				if (_console != null)
				{
					var timer = Stopwatch.StartNew();
					if (_console.LineCount > MaxLineCount)
					{
						// The Math.Max floor keeps at least 10 lines after trimming.
						_console.ReduceTo(Math.Max(_linesPerSet * 4 + 3, 10));
					}

					_console.AppendText(text, color);

					if (invalidateScroll)
					{
						// During slow mode, scrolling waits until the slow timer passes 1 s; the
						// 750 ms threshold further throttles it.
						if (!_slowTimer.IsRunning || _slowTimer.ElapsedMilliseconds > 1000)
						{
							InvalidateScroll(750);
						}
					}

					var elasped = timer.ElapsedMilliseconds;
					var maximumUIUpdateTime = await GetMaximumAllowedUIUpdateTime();
					// Over budget: the quick-update count resets and slow mode begins if not yet
					// active. A warning is drawn unless one came within 500 ms, and the restart
					// opens a new 110 ms drop window.
					if (elasped > maximumUIUpdateTime)
					{
						if (_receiver != null)
						{
							Logger.LogWarning("Console screen is slower than the estimated update rate {UpdateRate}. UI update time: {Elapsed:N1} ms",
								_receiver.EstimatedUpdateRate,
								timer.ElapsedMilliseconds);
						}

						_quickUpdates = 0;

						if (!_slowUpdate || !_slowTimer.IsRunning)
						{
							_slowUpdate = true;

							if (!_slowTimer.IsRunning || _slowTimer.ElapsedMilliseconds > 500)
							{
								if (_hideLogging)
								{
									_console.AppendText($"Slow performance detected. Took {timer.ElapsedMilliseconds} ms to update UI\n", "#FF0000");
								}
								else
								{
									_console.AppendText("Update rate is too fast for terminal to keep up on this device. Messages will be missed.\nHIDE LOG is recommended.", "#FF0000");
								}
							}

							_slowTimer.Restart();
						}
					}
					else if (_slowUpdate)
					{
						// Example: the 16th consecutive append within budget stops the slow timer,
						// so appends are no longer skipped.
						++_quickUpdates;
						if (_quickUpdates > 15)
						{
							Logger.LogInformation("Removing slow append restriction after successful 15 updates");
							_slowUpdate = false;
							_slowTimer.Stop();
						}
					}
				}
			})
			.SafeFireAndForget();
		}

		private void InvalidateAppendTextBuffer()
		{
			// The clock restarts even when the queue is empty, so appends in the next 100 ms are
			// queued.
			_appendTextElapsed.Restart();

			lock (_appendTextBuffer)
			{
				if (_appendTextBuffer.Count == 0)
				{
					return;
				}

				Logger.LogDebug("Appending {Count} delayed console messages", _appendTextBuffer.Count);

				string? currentColor = null;
				string text = string.Empty;
				// Consecutive entries with the same color merge into one append. Example:
				// (a,X),(b,X),(c,Y) gives "ab" in X, then "c" in Y. The lock is held throughout,
				// so concurrent AppendText calls wait to enqueue.
				while (_appendTextBuffer.Count > 0)
				{
					var entry = _appendTextBuffer.Dequeue();
					if (currentColor == null || currentColor == entry.Item2)
					{
						text = text + entry.Item1;
						currentColor = entry.Item2;
					}
					else
					{
						InternalAppendText(text, currentColor, false);
						text = entry.Item1;
						currentColor = entry.Item2;
					}
				}

				InternalAppendText(text, currentColor, false);
			}
		}

		private void InvalidateCommands()
		{
			SendCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// Scrolls at once if no scroll has happened yet or requiredTimeElapsed has passed since
		/// the last one. Otherwise it sets a deadline for the remaining time, at least 100 ms.
		/// Example: required 750 ms, last scroll 200 ms ago, deadline in 550 ms.
		/// </summary>
		private void InvalidateScroll(int requiredTimeElapsed = 350)
		{
			if (IsAutoScroll == false)
			{
				return;
			}

			if (IsRunning == false)
			{
				return;
			}

			if (_scrollStopWatch.IsRunning == false || _scrollStopWatch.ElapsedMilliseconds > requiredTimeElapsed)
			{
				_scrollStopWatch.Restart();
				_dispatcher.BeginInvoke(_console.ScrollToEnd);
			}
			else
			{
				var time = Math.Max(requiredTimeElapsed - Convert.ToInt32(_scrollStopWatch.ElapsedMilliseconds), 100);
				_invalidateScrollTime = DateTime.Now.AddMilliseconds(time);

				// Later requests only move the deadline; the single waiter polls every 100 ms for
				// at most 1 s, then retries with a 100 ms threshold.
				if (_lastScrollRequest.IsRunning)
				{
					return;
				}

				_lastScrollRequest.Restart();
				Task.Run(async () =>
				{
					while (DateTime.Now < _invalidateScrollTime && _lastScrollRequest.ElapsedMilliseconds < 1000)
					{
						await Task.Delay(100);
					}

					_lastScrollRequest.Stop();
					InvalidateScroll(100);
					return;
				}).SafeFireAndForget();
			}
		}

		private bool IsBinary(Span<char> data)
		{
			// Any char above 0x7F counts as binary; an empty span gives false.
			for (int i = 0; i < data.Length; ++i)
			{ if (data[i] > 0x7f) return true; }

			return false;
		}

		private bool IsBinary(Span<byte> data)
		{
			// An empty payload counts as text, not binary.
			if (data.IsEmpty)
			{ return false; }

			for (int i = 0; i < data.Length; ++i)
			{ if (data[i] > 0x7f) return true; }

			return false;
		}

		/// <summary>
		/// Logs the raw bytes as hex when present, otherwise the sentences joined with newlines,
		/// plus any parse-failure message.
		/// </summary>
		private void LogNmeaData(NmeaEventArgs e)
		{
			var data = e.RawData is { Length: > 0 } ? Convert.ToHexString(e.RawData) : e.NmeaStrings?.Aggregate(string.Empty, (accumulator, rawNmea) => accumulator + (string)rawNmea + Environment.NewLine) ?? string.Empty;
			if (e.Message != null)
			{ Logger.LogDebug("PARSE FAIL MESSAGE: {Message}", e.Message); }

			// Log the unmatched data as a debug message
			Logger.LogDebug("UNHANDLED: {TimeStamp:HH:mm:ss.fff}{Data}", e.TimeStamp, data.Trim());
		}

		private void OnDataProcessed(object? sender, GnssProcessedDataEventArgs e)
		{
			// NMEA data goes to WhenNmeaReceived; other processed data shows the message and a
			// bracketed payload, as UTF-8 when no byte exceeds 0x7F and hex otherwise.
			if (e != null && e.IsNmea && e.NmeaEventArgs != null)
			{ WhenNmeaReceived(sender, e.NmeaEventArgs); return; }

			if (_hideLogging == false)
			{
				var timeStamp = string.Empty;
				if (ShowTimestamps)
				{ timeStamp = $"{DateTime.UtcNow:HH:mm:ss.fff} "; }

				var dataText = " [" + (!IsBinary(e.Data) ? Encoding.UTF8.GetString(e.Data) : Convert.ToHexString(e.Data)) + "]";
				AppendText($"{timeStamp}{e.Message}{dataText}", "#9932CC");
			}
		}

		[RelayCommand(CanExecute = nameof(CanSend))]
		private async Task Send()
		{
			if (string.IsNullOrEmpty(SendText))
			{
				ToastNotificationPost.SendWarning("The command was empty. No data was sent.", "No data sent");
				return;
			}

			// Requires an enabled data provider even for the local keywords below.
			var dataProvider = await GetDataProvider();
			if (dataProvider?.IsEnabled != true)
			{
				ToastNotificationPost.SendWarning($"No enabled serial device found to send command '{SendText}'", "Failed To Send Command");
				return;
			}

			var text = SendText;
			// The hide keywords are checked first, so text containing both HIDE LOG and SHOW LOG
			// hides. SHOW LOG while not hidden reaches the device like any other command.
			if (text == "HIDE NMEA" || text.Contains("HIDE LOG"))
			{
				_hideLogging = true;
				AppendText("HIDING NMEA/LOGGING DATA. To turn logging on again send 'SHOW LOG'\n", "#FF4500");
				// Logging is now hidden, so the slow-mode skip in InternalAppendText cannot drop
				// this flushed confirmation.
				InvalidateAppendTextBuffer();
			}
			else if ((text == "SHOW NMEA" || text.Contains("SHOW LOG")) && _hideLogging == true)
			{
				_hideLogging = false;
				AppendText("SHOWING NMEA/LOGGING DATA\n", "#32CD32");
			}
			else if (text == "SHOW DIAGNOSTICS")
			{
				IsPerformanceClocking = true;
				AppendText("Enabling diagnostic data\n", "#9932CC");
			}
			else if (text == "HIDE DIAGNOSTICS")
			{
				IsPerformanceClocking = false;
				AppendText("Hiding diagnostic data\n", "#9932CC");
			}
			else if (dataProvider.IsEnabled)
			{
				// A newline is appended. The bound receiver takes the command if present, else the
				// data provider. A failure is logged and shown, but history and echo still follow.
				try
				{
					if (_receiver != null)
					{ _receiver.SendCommand(text + Environment.NewLine); }
					else
					{ dataProvider.SendCommand(text + Environment.NewLine); }
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, "Failed to send command: {Text}", text);
					await UserNotification.ShowError(ex.Message, $"Failed to send '{text}'");
				}
			}
			else
			{
				await ToastNotification.ShowError("Receiver is not enabled to send command", "Receiver is not enabled");
				return;
			}

			// History is most-recent-first without duplicates; a repeated command moves to the
			// top. Keywords enter it too.
			if (!Commands.Contains(text))
			{
				Commands.Insert(0, text);
			}
			else
			{
				var index = Commands.IndexOf(text);
				Commands.Move(index, 0);
			}

			// Add this command locally, we don't need to wait for the device to echo it
			var timeStamp = string.Empty;
			if (ShowTimestamps)
			{ timeStamp = $"{DateTime.UtcNow:HH:mm:ss.fff} "; }

			AppendText(string.Format("{1}>> {0}\n", text, timeStamp), "#32CD32");
			// Clearing the text disables Send through OnSendTextChanged.
			SendText = null;
		}

		[RelayCommand]
		private void TogglePerformanceClocking()
		{
			IsPerformanceClocking = !IsPerformanceClocking;
		}

		[RelayCommand]
		private void ToggleRunning()
		{
			IsRunning = !IsRunning;
		}

		/// <summary>
		/// Detaches DataProcessed and disposes the gathered subscriptions.
		/// </summary>
		private void UnsubscribeReceiver()
		{
			if (_receiver != null)
			{
				_receiver.DataProcessed -= OnDataProcessed;
			}

			_deviceSubscriptions?.Dispose();
		}

		/// <summary>
		/// With a host receiver, NMEA arrives through DataProcessed, so NmeaReceived is attached
		/// directly only for the fallback device. Parse failures, errors, positions, pulses and
		/// synchronized informational logs are attached in both cases.
		/// </summary>
		private async Task UpdateReceiver()
		{
			UnsubscribeReceiver();

			var deviceSubscriptions = new CompositeDisposable();
			_receiver = _receiverHost.Current;
			if (_receiver != null)
			{
				_receiver.DataProcessed += OnDataProcessed;
			}

			var nmeaReceiver = (_receiver as INmeaGnssDevice) ?? await GetNmeaDevice();
			if (nmeaReceiver is not null)
			{
				if (_receiver == null)
				{
					nmeaReceiver.NmeaReceived += WhenNmeaReceived;
					deviceSubscriptions.Add(Disposable.Create(nmeaReceiver, (d) => nmeaReceiver.NmeaReceived -= WhenNmeaReceived));
				}
				nmeaReceiver.NmeaParseFailed += WhenNmeaParseFails;
				nmeaReceiver.Error += WhenNmeaErrorOccurs;
				nmeaReceiver.GnssPositionReceived += WhenPositionReceived;
				deviceSubscriptions.Add(Disposable.Create(nmeaReceiver, (d) =>
				{
					d.NmeaParseFailed -= WhenNmeaParseFails;
					d.Error -= WhenNmeaErrorOccurs;
					d.GnssPositionReceived -= WhenPositionReceived;
				}));

				// Subscribe to see pulse events
				_subscribedProvider = nmeaReceiver.DataProvider;
				_subscribedProvider.PulseReceived += WhenPulseReceived;
				deviceSubscriptions.Add(Disposable.Create(_subscribedProvider, (p) => p.PulseReceived -= WhenPulseReceived));

				if (IsSynchronizedNmeaDevice)
				{
					SynchronizedNmeaDevice.InformationalLog += WhenInformationalLogReceived;
					deviceSubscriptions.Add(Disposable.Create(SynchronizedNmeaDevice, (d) => d.InformationalLog -= WhenInformationalLogReceived));
				}
			}

			InvalidateCommands();
			// Stored last so the next rebind or Dispose detaches everything added here.
			_deviceSubscriptions = deviceSubscriptions;
		}

		private void WhenCurrentDeviceChanges(object? sender, EventArgs e)
		{
			UpdateReceiver().SafeFireAndForget();
		}

		/// <summary>
		/// Shown unless logging is hidden; logged only while the screen is visible.
		/// </summary>
		private void WhenInformationalLogReceived(object? sender, NmeaEventArgs e)
		{
			var timeStamp = string.Empty;
			if (ShowTimestamps)
			{ timeStamp = DateTime.UtcNow.ToString("HH:mm:ss.fff ");	}

			if (e.Message != null)
			{
				if (_hideLogging)
				{ return; }

				if (IsVisible)
				{
					Logger.LogDebug(e.Message);
				}

				AppendText(timeStamp + e.Message + Environment.NewLine, "#673AB7");
			}
		}

		private void WhenNmeaErrorOccurs(object? sender, GnssDeviceErrorEventArgs e)
		{
			// The timestamp is taken when the error arrives, not when the dispatcher runs the
			// append.
			var now = DateTime.UtcNow;
			if (e.Exception != null)
			{
				if (IsVisible)
				{
					Logger.LogError(e.Exception, "Error received from attached GNSS device");
				}

				_dispatcher.BeginInvoke(() =>
				{
					if (_console.LineCount > MaxLineCount)
					{
						_console.ReduceTo(_linesPerSet + 1);
					}

					var timeStamp = string.Empty;
					if (ShowTimestamps)
					{ timeStamp = now.ToString("HH:mm:ss.fff ");	}

					AppendText(timeStamp + e.Exception.Message + Environment.NewLine, "#FF0000");
					InvalidateScroll(350);
				});
			}
		}

		/// <summary>
		/// While visible, binary raw data is drawn as hex, and other failures go through
		/// DisplayNmeaData with an override so they appear even while paused. While hidden, they
		/// are only logged.
		/// </summary>
		private void WhenNmeaParseFails(object? sender, NmeaEventArgs e)
		{
			if (IsVisible)
			{
				// On a screen display binary data more isn't shown, so we don't need to bother encoding strings
				if (IsBinary(e.RawData))
				{ AppendText(Convert.ToHexString(e.RawData) + Environment.NewLine, "#0000FF"); }
				else
				{ DisplayNmeaData(e, overrideIsRunning: true, brush: "#0000FF"); }
			}
			else
			{ LogNmeaData(e); }
		}

		private void WhenNmeaReceived(object? sender, NmeaEventArgs e)
		{
			_additionalOverhead.Restart();

			// Only the first sentence is kept; a non-null one means the whole event is displayed
			// unless logging is hidden.
			_lastReceived = (string)e.NmeaStrings.FirstOrDefault();
			if (_lastReceived != null)
			{
				if (_hideLogging == false)
				{ DisplayNmeaData(e); }
			}
			// Might be a REAMRK line
			else if (e.Message != null && _hideLogging == false)
			{
				var timeStamp = string.Empty;
				if (ShowTimestamps)
				{ timeStamp = $"{e.LocalReceiveTime ?? DateTime.UtcNow:HH:mm:ss.fff} "; }

				AppendText(timeStamp + e.Message, "#9932CC");
			}
		}

		/// <summary>
		/// With clocking on and the console running, prints one timing line per position. The
		/// overhead line is added only when that stopwatch exceeds 1 ms.
		/// </summary>
		private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
		{
			if (IsPerformanceClocking && IsRunning && e.Position != null)
			{
				var extra = string.Empty;
				if (_positionOverhead.ElapsedMilliseconds > 1)
				{
					extra = $"\t{_positionOverhead.ElapsedMilliseconds} ms position overhead\n";
				}

				extra += $"{DateTime.UtcNow:HH:mm.ss.fff} {e.Position.GetElapsedTime().TotalMilliseconds:N2} ms RX time. GNSS: {e.Position.TimeStamp:HH:mm.ss.fff} Local: {e.Position.ReceiveTime:HH:mm.ss.fff}\n";
				AppendText(extra, "#FF9800");
			}
		}

		private void WhenPulseReceived(object? sender, EventArgs e)
		{
			if (_hideLogging)
			{
				return;
			}

			// Always carries a timestamp, whatever ShowTimestamps holds.
			AppendText($"{DateTime.UtcNow:HH:mm:ss.fff} PPS received\n", "#0000FF");
		}

		partial void OnIsVisibleChanged(bool value)
		{
			// Any visibility change clears slow mode, so drops from an earlier session don't carry
			// over.
			_slowUpdate = false;
			_slowTimer.Stop();
		}

		partial void OnSendTextChanged(string? value)
		{
			InvalidateCommands();
		}
	}
}
