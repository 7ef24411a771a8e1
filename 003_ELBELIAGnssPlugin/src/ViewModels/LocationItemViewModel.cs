/*
 * Base view model for one displayed GNSS reading. It subscribes to the host's current receiver and
 * passes each received position to the subclass's Update, or takes the empty-data path when a
 * position is missing. Setting Data to a new value other than NoData arms a watchdog task. The
 * watchdog polls every 200 ms, and once ten seconds pass with no Data assignment it stores NoData
 * and calls OnWatchdogTimeout. A device change re-subscribes to the new receiver, and Dispose
 * unhooks events, cancels the watchdog and waits up to about 300 ms for it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Devices;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
	public abstract partial class LocationItemViewModel : ViewModelBase 
	{
		/// <summary>
		/// Placeholder for "no value"; the Data setter compares against it to decide whether to arm
		/// the watchdog.
		/// </summary>
		public const string NoData = "-";

		[ObservableProperty] private string _caption;
		[ObservableProperty] private IGnssReceiver _receiver;
		[ObservableProperty] private string _units;

		private CancellationTokenSource _cancellationTokenSource;
		private string _data;
		private Task _watchDog;
		/// <summary>
		/// Deadline the watchdog loop runs until; every assignment to Data pushes it ten seconds
		/// past the current time.
		/// </summary>
		private DateTime _watchDogDueTime;
		/// <summary>
		/// Set while a watchdog should be running; cleared on timeout and in Dispose, and checked
		/// so a second watchdog is not armed.
		/// </summary>
		private bool _watchDogEnabled;

		protected LocationItemViewModel(IGnssReceiverHost receiverHost, ILoggerFactory loggerFactory) : base(loggerFactory)
		{
			ReceiverHost = receiverHost;
			ReceiverHost.CurrentGnssDeviceChanged += WhenCurrentDeviceChanges;
			// Picks up the receiver that is already current, since the host event only reports
			// later changes.
			UpdateReceiver();
		}

		public string Data
		{
			get { return _data; }
			set
			{
				if (SetProperty(ref _data, value))
				{
					// there was a change
					_watchDogDueTime = DateTime.Now.AddSeconds(10.0);
					// Only a real value arms the watchdog. For example, going from "-" to "12.3"
					// starts it, while "12.3" to "12.4" with a watchdog already enabled only moves
					// the deadline.
					if ((value != NoData) && !_watchDogEnabled)
					{
						// start watchdog
						_watchDogEnabled = true;
						if (_watchDog?.IsCompleted == false)
						{
							Logger.LogWarning("Watchdog already exists for {Caption}", Caption);
							// Start a fresh watchdog once the finishing one has completed.
							_watchDog.ContinueWith(_ =>
							{
								// Rechecked inside the continuation because Dispose may have
								// cleared the flag, or another start may have replaced the task,
								// before the old one completed.
								if (_watchDogEnabled && _watchDog?.IsCompleted != false)
								{
									_cancellationTokenSource = new CancellationTokenSource();
									_watchDog = StartWatchDog();
								}
							}, TaskScheduler.Default);
							return;
						}

						_cancellationTokenSource = new CancellationTokenSource();
						_watchDog = StartWatchDog();
					}
				}

				// Runs even when SetProperty saw no change, so a repeated identical reading still
				// keeps the watchdog from timing out.
				_watchDogDueTime = DateTime.Now.AddSeconds(10.0);
			}
		}

		public IGnssReceiverHost ReceiverHost { get; }

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			ReceiverHost.CurrentGnssDeviceChanged -= WhenCurrentDeviceChanges;

			if (Receiver != null)
			{
				Receiver.GnssPositionReceived -= WhenPositionIsReceived;
			}

			_watchDogDueTime = DateTime.Now;
			_watchDogEnabled = false;
			// Cancelling makes the 200 ms delay inside the watchdog throw, so its loop returns
			// instead of waiting out the deadline.
			_cancellationTokenSource?.Cancel();
			if (_watchDog is { } watchDog && !watchDog.IsCompleted && !watchDog.IsCanceled)
			{
				try
				{
					var timeoutWatch = Stopwatch.StartNew();
					// Polls with short delays instead of blocking on the task, which caps the wait
					// at roughly 300 ms before logging and moving on.
					while (!_watchDog.IsCompleted && !_watchDog.IsCanceled)
					{
						if (timeoutWatch.ElapsedMilliseconds > 300)
						{
							Logger.LogInformation("Timeout waiting for watchdog {Caption}. Task Status: {Status}", Caption, _watchDog.Status);
							break;
						}

						Task.Delay(10).Wait();
					}
				}
				catch (Exception e) when (e is AggregateException or TaskCanceledException)
				{
					Logger.LogDebug(e, "Cancelled {Caption} watchdog.", Caption);
				}
				catch (Exception e)
				{
					Logger.LogWarning(e, "Error cancelling watchdog {Caption} watchdog.", Caption);
				}
			}

			// The source is disposed only after the wait and then set to null, so a second Dispose
			// call skips this block.
			if (_cancellationTokenSource is { } tokenSource)
			{
				try
				{
					tokenSource.Dispose();
					_cancellationTokenSource = null;
				}
				catch (ObjectDisposedException)
				{
					/* do nothing */
				}
			}

			_watchDog = null;
		}

		/// <summary>
		/// Default handling for a position event that carries no position; subclasses may override
		/// it to clear more state.
		/// </summary>
		protected virtual void OnEmptyDataReceived()
		{
			Data = NoData;
			Units = string.Empty;
		}

		/// <summary>
		/// Generated change hook for Receiver; a null new receiver is not forwarded to
		/// OnReceiverUpdated.
		/// </summary>
		partial void OnReceiverChanged(IGnssReceiver oldValue, IGnssReceiver newValue)
		{
			if (newValue != null)
			{
				OnReceiverUpdated(oldValue, newValue);
			}
		}

		protected virtual void OnReceiverUpdated(IGnssReceiver previous, IGnssReceiver receiver)
		{
		}

		protected abstract void Update(GnssPosition position);

		protected virtual void OnWatchdogTimeout()
		{
		}

		/// <summary>
		/// Clears the shown value and signals a timeout before switching, so a reading from the old
		/// device is not left on screen.
		/// </summary>
		protected virtual void WhenCurrentDeviceChanges(object sender, EventArgs e)
		{
			Data = NoData;
			OnWatchdogTimeout();
			UpdateReceiver();
		}

		private async Task StartWatchDog()
		{
			// Skips the start if the task held in _watchDog is still running.
			if (_watchDog?.IsCompleted == false)
			{
				Logger.LogWarning("Watchdog exists for {Caption}", Caption);
				return;
			}

			_watchDogEnabled = true;
			await Task.Run(async () =>
			{
				do
				{
					try
					{
						// The 200 ms step is how quickly a moved deadline or a cancellation is
						// noticed.
						await Task.Delay(TimeSpan.FromMilliseconds(200), _cancellationTokenSource.Token);
					}
					catch (TaskCanceledException exception)
					{
						Logger.LogDebug(exception, "Cancelled watchdog on {Caption}.", Caption);
						return;
					}
				}
				while ((_watchDogDueTime - DateTime.Now).TotalMilliseconds > 0 && !_cancellationTokenSource.IsCancellationRequested);

				// False when Dispose has already cleared the flag, so no timeout is reported
				// during teardown.
				if (_watchDogEnabled)
				{
					Logger.LogInformation("Timeout receiving {Caption}. Previous data {Data}", Caption, Data);
					_watchDogEnabled = false;
					// Writes the field instead of Data, so the setter does not run on the pool
					// thread; the notification after the awaited task reports the change.
					_data = NoData;
					OnWatchdogTimeout();
				}
			}, _cancellationTokenSource.Token);
			OnPropertyChanged(nameof(Data));
			Logger.LogDebug("Watchdog timeout complete");
		}

		/// <summary>
		/// Unsubscribes the old receiver first. If the host has no current receiver, Receiver keeps
		/// the old instance but no longer gets its events.
		/// </summary>
		private void UpdateReceiver()
		{
			if (Receiver != null)
			{
				Receiver.GnssPositionReceived -= WhenPositionIsReceived;
			}

			if (ReceiverHost.Current is { } current)
			{
				Receiver = current;
				Receiver.GnssPositionReceived += WhenPositionIsReceived;
			}
		}

		private void WhenPositionIsReceived(object sender, GnssPositionReceivedEventArgs e)
		{
			if (e.Position is { } position)
			{
				Update(position);
			}
			else
			{
				OnEmptyDataReceived();
			}
		}

		/// <summary>
		/// Re-renders from the receiver's latest position, or from the empty state when it has
		/// none.
		/// </summary>
		private void WhenUnitsChange(object sender, EventArgs e)
		{
			if (Receiver != null)
			{
				if (Receiver.Position is { } position)
				{
					Update(position);
				}
				else
				{
					OnEmptyDataReceived();
				}
			}
		}
	}
}
